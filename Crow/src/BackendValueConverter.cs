/*
 * Newtonsoft.Json converter that reads backend chart values, each arriving as a JSON object whose
 * "S" property holds the value as text, into the primitive, string, array and enum types listed in
 * _types. CanConvert admits a type only by exact membership in that list. ReadJson then finds the
 * branch whose type equals objectType. Numbers are parsed with the invariant culture, arrays are
 * split on commas, and enums are handed to Util.EnumParse or ToEnumArray. WriteJson goes the other
 * way, emitting a double as a JSON number and any other value as its ToString text. WriteValue,
 * WriteObject and WriteArray form a separate recursive writer that walks dictionaries and
 * sequences element by element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class BackendValueConverter : JsonConverter
{
	/// <summary>
	/// The types the converter claims. When the converter is registered with the serializer,
	/// ReadJson and WriteJson are only consulted for types in this list. A type added here without
	/// a matching branch in ReadJson reaches the fallback that logs an error and returns null.
	/// </summary>
	private static readonly Type[] _types = new Type[66]
	{
		typeof(int),
		typeof(double),
		typeof(string),
		typeof(string[]),
		typeof(bool),
		typeof(long),
		typeof(float),
		typeof(Chart.StageType),
		typeof(Chart.CostType),
		typeof(Chart.CostType[]),
		typeof(Enum),
		typeof(int[]),
		typeof(float[]),
		typeof(double[]),
		typeof(Chart.Stat),
		typeof(Chart.Stat[]),
		typeof(Chart.EnemyType),
		typeof(Chart.EnemyType[]),
		typeof(Chart.CalculateType),
		typeof(Chart.CalculateType[]),
		typeof(Chart.SkillAttribute),
		typeof(Chart.SkillAttribute[]),
		typeof(Chart.SkillType),
		typeof(Chart.SkillType[]),
		typeof(Chart.SkillCoefficient),
		typeof(Chart.SkillCoefficient[]),
		typeof(Chart.SkillTarget),
		typeof(Chart.SkillTarget[]),
		typeof(Chart.SkillPassiveType),
		typeof(Chart.SkillPassiveType[]),
		typeof(Chart.MissionType),
		typeof(Chart.MissionType[]),
		typeof(Chart.SkillPassiveConditionType1),
		typeof(Chart.SkillPassiveConditionType2),
		typeof(Chart.GachaType),
		typeof(Chart.DungeonCategory),
		typeof(BattleManager.Type),
		typeof(Chart.PassType),
		typeof(Chart.PassPopupType),
		typeof(Chart.ShopCategory),
		typeof(Chart.ShopSubCategory),
		typeof(Chart.ShopPeriod),
		typeof(Chart.ShopPriceType),
		typeof(Chart.MissionCategory),
		typeof(Chart.TutorialAction),
		typeof(Chart.GuideMissionCompletionType),
		typeof(GuideTooltip.Direction),
		typeof(Chart.ShopLabelType),
		typeof(Chart.ClaimContents),
		typeof(Chart.ClaimContents[]),
		typeof(Chart.ContentsCategory),
		typeof(Chart.ContentsSubCategory),
		typeof(Chart.CostumeParts),
		typeof(Chart.NewAttendanceRewardType),
		typeof(Chart.ContentsLockType),
		typeof(Chart.EventMissionType),
		typeof(CostItem.Type),
		typeof(CostItem.Type[]),
		typeof(Chart.EventType),
		typeof(Chart.ArtifactCategory),
		typeof(Chart.ArtifactType),
		typeof(Chart.EventMinigameSlotType),
		typeof(Chart.EventMinigameDirection),
		typeof(Chart.RaidBossAttackType),
		typeof(Chart.RaidBossAttackType[]),
		typeof(Chart.KnightPartsType)
	};

	/// <summary>
	/// Set copy of _types, so CanConvert is a hash lookup rather than a scan for every member the
	/// serializer visits. Matching is by exact Type, so a derived type or an unlisted enum is not
	/// converted, and typeof(Enum) matches only a member declared as System.Enum itself.
	/// </summary>
	private static readonly HashSet<Type> _typeSet = new HashSet<Type>(_types);

	/// <summary>
	/// Writes a dictionary as a JSON object, sending each value through WriteValue so nested
	/// dictionaries and sequences recurse. Properties come out in the dictionary's enumeration
	/// order.
	/// </summary>
	private void WriteObject(JsonWriter writer, object value)
	{
		writer.WriteStartObject();
		IDictionary<object, object> dictionary = value as IDictionary<object, object>;
		foreach (KeyValuePair<object, object> item in dictionary)
		{
			// JSON property names are strings, so each key is stringified; an int key 3 becomes
			// property "3".
			writer.WritePropertyName(item.Key.ToString());
			WriteValue(writer, item.Value);
		}
		writer.WriteEndObject();
	}

	/// <summary>
	/// Writes a sequence as a JSON array with one WriteValue call per element, so elements that are
	/// themselves objects or arrays recurse.
	/// </summary>
	private void WriteArray(JsonWriter writer, object value)
	{
		writer.WriteStartArray();
		IEnumerable<object> enumerable = value as IEnumerable<object>;
		foreach (object item in enumerable)
		{
			WriteValue(writer, item);
		}
		writer.WriteEndArray();
	}

	/// <summary>
	/// Classifies value by the token type Newtonsoft.Json builds from it. An Object token goes to
	/// WriteObject, an Array token goes to WriteArray, and anything else, such as a number, string
	/// or boolean, is written directly as a primitive.
	/// </summary>
	private void WriteValue(JsonWriter writer, object value)
	{
		// FromObject converts the value once only to read its token type; the chosen branch then
		// writes the original value.
		switch (JToken.FromObject(value).Type)
		{
		case JTokenType.Object:
			WriteObject(writer, value);
			break;
		case JTokenType.Array:
			WriteArray(writer, value);
			break;
		default:
			writer.WriteValue(value);
			break;
		}
	}

	/// <summary>
	/// A double is written as a JSON number and every other value as a JSON string from ToString,
	/// so an int 5 becomes the string "5" while a double stays numeric.
	/// </summary>
	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
	{
		if (value is double)
		{
			writer.WriteValue((double)value);
		}
		else
		{
			writer.WriteValue(value.ToString());
		}
	}

	/// <summary>
	/// Loads the whole token, takes its "S" property as text and converts that text to objectType,
	/// returning from the first branch whose type equals objectType. For example {"S":"1.5"} read
	/// as float gives 1.5f, and read as string gives "1.5".
	/// </summary>
	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		JToken jToken = JToken.Load(reader);
		if (jToken != null)
		{
			// Every branch converts this one string; an object without an S property yields null
			// here.
			string s = jToken.Value<string>("S");
			if (objectType == typeof(string))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S;
			}
			// Comma-separated text becomes a string array with no trimming, so "a, b" yields "a"
			// and " b". A null or empty value yields an empty array rather than an array holding
			// one empty element.
			if (objectType == typeof(string[]))
			{
				BackendCustom.Data data = new BackendCustom.Data
				{
					S = s
				};
				if (string.IsNullOrEmpty(data.S))
				{
					return new string[0];
				}
				return data.S.Split(',');
			}
			// Numeric branches parse with the invariant culture, so "1.5" reads the same on a
			// device whose locale uses a comma as decimal separator. These branches have no empty
			// check, so text that is not a valid number makes Parse throw.
			if (objectType == typeof(double))
			{
				return double.Parse(new BackendCustom.Data
				{
					S = s
				}.S, CultureInfo.InvariantCulture);
			}
			if (objectType == typeof(long))
			{
				return long.Parse(new BackendCustom.Data
				{
					S = s
				}.S, CultureInfo.InvariantCulture);
			}
			if (objectType == typeof(int))
			{
				return int.Parse(new BackendCustom.Data
				{
					S = s
				}.S, CultureInfo.InvariantCulture);
			}
			// bool.Parse accepts only true or false text, ignoring case and surrounding
			// whitespace; text such as "1" throws FormatException.
			if (objectType == typeof(bool))
			{
				return bool.Parse(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(float))
			{
				return float.Parse(new BackendCustom.Data
				{
					S = s
				}.S, CultureInfo.InvariantCulture);
			}
			// A single enum value goes through Util.EnumParse with the enum as its type argument,
			// and the same pattern repeats for each enum below.
			if (objectType == typeof(Chart.CostType))
			{
				return Util.EnumParse<Chart.CostType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			// An enum array goes through the ToEnumArray extension on the string, typed by the
			// element enum.
			if (objectType == typeof(Chart.CostType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.CostType>();
			}
			if (objectType == typeof(Chart.StageType))
			{
				return Util.EnumParse<Chart.StageType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			// Only hit when the member's declared type is System.Enum itself, not for a concrete
			// enum.
			if (objectType == typeof(Enum))
			{
				return Util.EnumParse<Enum>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Enum[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Enum>();
			}
			// Same comma split as the string array, then each piece is parsed with the invariant
			// culture: "3,10,25" gives {3, 10, 25}. A single non-numeric piece makes the whole
			// conversion throw.
			if (objectType == typeof(int[]))
			{
				BackendCustom.Data data2 = new BackendCustom.Data
				{
					S = s
				};
				if (string.IsNullOrEmpty(data2.S))
				{
					return new int[0];
				}
				return data2.S.Split(',').Select((string x) => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			}
			// Same split-and-parse as int[], giving for example {0.5f, 1.25f} from "0.5,1.25".
			if (objectType == typeof(float[]))
			{
				BackendCustom.Data data3 = new BackendCustom.Data
				{
					S = s
				};
				if (string.IsNullOrEmpty(data3.S))
				{
					return new float[0];
				}
				return data3.S.Split(',').Select((string x) => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			}
			if (objectType == typeof(Chart.Stat))
			{
				return Util.EnumParse<Chart.Stat>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.Stat[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.Stat>();
			}
			if (objectType == typeof(double[]))
			{
				BackendCustom.Data data4 = new BackendCustom.Data
				{
					S = s
				};
				if (string.IsNullOrEmpty(data4.S))
				{
					return new double[0];
				}
				return data4.S.Split(',').Select((string x) => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			}
			if (objectType == typeof(Chart.EnemyType))
			{
				return Util.EnumParse<Chart.EnemyType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.EnemyType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.EnemyType>();
			}
			if (objectType == typeof(Chart.CalculateType))
			{
				return Util.EnumParse<Chart.CalculateType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.CalculateType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.CalculateType>();
			}
			if (objectType == typeof(Chart.SkillAttribute))
			{
				return Util.EnumParse<Chart.SkillAttribute>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillAttribute[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.SkillAttribute>();
			}
			if (objectType == typeof(Chart.SkillTarget))
			{
				return Util.EnumParse<Chart.SkillTarget>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillTarget[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.SkillTarget>();
			}
			if (objectType == typeof(Chart.SkillType))
			{
				return Util.EnumParse<Chart.SkillType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.SkillType>();
			}
			if (objectType == typeof(Chart.SkillTarget))
			{
				return Util.EnumParse<Chart.SkillTarget>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillTarget[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.SkillTarget>();
			}
			if (objectType == typeof(Chart.SkillCoefficient))
			{
				return Util.EnumParse<Chart.SkillCoefficient>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillCoefficient[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.SkillCoefficient>();
			}
			if (objectType == typeof(Chart.SkillPassiveType))
			{
				return Util.EnumParse<Chart.SkillPassiveType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillPassiveType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.SkillPassiveType>();
			}
			if (objectType == typeof(Chart.MissionType))
			{
				return Util.EnumParse<Chart.MissionType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.MissionType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.MissionType>();
			}
			if (objectType == typeof(Chart.SkillPassiveConditionType1))
			{
				return Util.EnumParse<Chart.SkillPassiveConditionType1>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.SkillPassiveConditionType2))
			{
				return Util.EnumParse<Chart.SkillPassiveConditionType2>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.GachaType))
			{
				return Util.EnumParse<Chart.GachaType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.DungeonCategory))
			{
				return Util.EnumParse<Chart.DungeonCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(BattleManager.Type))
			{
				return Util.EnumParse<BattleManager.Type>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.PassType))
			{
				return Util.EnumParse<Chart.PassType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.PassPopupType))
			{
				return Util.EnumParse<Chart.PassPopupType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ShopCategory))
			{
				return Util.EnumParse<Chart.ShopCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ShopSubCategory))
			{
				return Util.EnumParse<Chart.ShopSubCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ShopPeriod))
			{
				return Util.EnumParse<Chart.ShopPeriod>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ShopPriceType))
			{
				return Util.EnumParse<Chart.ShopPriceType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.MissionCategory))
			{
				return Util.EnumParse<Chart.MissionCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.TutorialAction))
			{
				return Util.EnumParse<Chart.TutorialAction>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.GuideMissionCompletionType))
			{
				return Util.EnumParse<Chart.GuideMissionCompletionType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(GuideTooltip.Direction))
			{
				return Util.EnumParse<GuideTooltip.Direction>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ShopLabelType))
			{
				return Util.EnumParse<Chart.ShopLabelType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ClaimContents))
			{
				return Util.EnumParse<Chart.ClaimContents>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ClaimContents[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.ClaimContents>();
			}
			if (objectType == typeof(Chart.ContentsCategory))
			{
				return Util.EnumParse<Chart.ContentsCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ContentsSubCategory))
			{
				return Util.EnumParse<Chart.ContentsSubCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.CostumeParts))
			{
				return Util.EnumParse<Chart.CostumeParts>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.NewAttendanceRewardType))
			{
				return Util.EnumParse<Chart.NewAttendanceRewardType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ContentsLockType))
			{
				return Util.EnumParse<Chart.ContentsLockType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.EventMissionType))
			{
				return Util.EnumParse<Chart.EventMissionType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(CostItem.Type))
			{
				return Util.EnumParse<CostItem.Type>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(CostItem.Type[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<CostItem.Type>();
			}
			if (objectType == typeof(Chart.EventType))
			{
				return Util.EnumParse<Chart.EventType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ArtifactCategory))
			{
				return Util.EnumParse<Chart.ArtifactCategory>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.ArtifactType))
			{
				return Util.EnumParse<Chart.ArtifactType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.EventMinigameSlotType))
			{
				return Util.EnumParse<Chart.EventMinigameSlotType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.EventMinigameDirection))
			{
				return Util.EnumParse<Chart.EventMinigameDirection>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.RaidBossAttackType))
			{
				return Util.EnumParse<Chart.RaidBossAttackType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			if (objectType == typeof(Chart.RaidBossAttackType[]))
			{
				return new BackendCustom.Data
				{
					S = s
				}.S.ToEnumArray<Chart.RaidBossAttackType>();
			}
			if (objectType == typeof(Chart.KnightPartsType))
			{
				return Util.EnumParse<Chart.KnightPartsType>(new BackendCustom.Data
				{
					S = s
				}.S);
			}
			// Reached when objectType passed CanConvert but matched no branch above; the error is
			// logged and the member receives null.
			Debug.LogError("Code not implemented yet!");
		}
		return null;
	}

	/// <summary>
	/// When the converter is registered in the serializer's converter list, the serializer asks
	/// this before using it, so only types in _typeSet reach ReadJson and WriteJson.
	/// </summary>
	public override bool CanConvert(Type objectType)
	{
		return _typeSet.Contains(objectType);
	}
}

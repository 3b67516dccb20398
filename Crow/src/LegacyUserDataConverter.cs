using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LitJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UniRx;
using System.Collections;

/// <summary>
/// Reads and writes saved player data for the types listed in _types. Many collection types are
/// written as a JSON string that itself holds serialized JSON, so the read side accepts both that
/// string form and a plain token. The read side also accepts the older typed-wrapper format.
/// </summary>
public class LegacyUserDataConverter : JsonConverter
{

    /// <summary>
    /// Writes a value that JToken.FromObject classifies as an object. Keys are written through
    /// ToString, and each value is written through WriteValue.
    /// </summary>
    void WriteObject(JsonWriter writer, object value)
    {
        writer.WriteStartObject();

        IDictionary<object, object> tmpDic = value as IDictionary<object, object>;

        foreach (KeyValuePair<object, object> a in tmpDic)
        {
            writer.WritePropertyName(a.Key.ToString());
            WriteValue(writer, a.Value);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes each element through WriteValue, so nested objects and arrays are written
    /// recursively.
    /// </summary>
    void WriteArray(JsonWriter writer, object value)
    {
        writer.WriteStartArray();

        IEnumerable<object> tmp = value as IEnumerable<object>;

        foreach (object o in tmp)
        {
            WriteValue(writer, o);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// JToken.FromObject is used only to pick the branch. Objects and arrays recurse, and
    /// everything else is written as a single scalar.
    /// </summary>
    void WriteValue(JsonWriter writer, object value)
    {
        JTokenType jtokenType = JToken.FromObject(value).Type;
        switch (jtokenType)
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
    /// Branch order matters. The currency map and the reward-history record are tested before the
    /// generic cases. Most dictionaries and List&lt;int&gt; below are written as a JSON string, not
    /// as a nested object or array, and the read side relies on that.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        ReactiveDictionary<Chart.CostType, double> currencyStorage = value as ReactiveDictionary<Chart.CostType, double>;
        if (currencyStorage != null)
        {
            writer.WriteStartObject();

            foreach (KeyValuePair<Chart.CostType, double> pair in currencyStorage)
            {
                // Server-owned currencies are never written. ReadJson drops them too, so they
                // never pass through this converter in either direction.
                if (Chart.IsServerOwnedCostType(pair.Key))
                    continue;

                // The key is written as the enum name, which the read side parses back with
                // Enum.TryParse.
                writer.WritePropertyName(pair.Key.ToString());
                writer.WriteValue(pair.Value);
            }
            writer.WriteEndObject();

            return;
        }

        // This is written as a plain object with four fields. The history goes through the
        // serializer, so its entries follow the serializer's settings.
        User.RewardHistoryData rewardHistory = value as User.RewardHistoryData;
        if (rewardHistory != null)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("tableName");
            writer.WriteValue(rewardHistory.tableName);
            writer.WritePropertyName("history");
            serializer.Serialize(writer, rewardHistory.history);
            writer.WritePropertyName("RequiresRepair");
            writer.WriteValue(rewardHistory.RequiresRepair);
            writer.WritePropertyName("CorruptHistoryEvidence");
            writer.WriteValue(rewardHistory.CorruptHistoryEvidence);
            writer.WriteEndObject();
            return;
        }

        // Scalars and primitive arrays are written as plain JSON values. Only the collections
        // further down are string-encoded.
        if (value is double)
        {
            writer.WriteValue((double)value);
            return;
        }

        if (value is long)
        {
            writer.WriteValue((long)value);
            return;
        }

        if (value is int)
        {
            writer.WriteValue((int)value);
            return;
        }

        if (value is int[])
        {
            int[] val = (int[])value;
            writer.WriteStartArray();
            for (var i = 0; i < val.Length; i++)
                writer.WriteValue(val[i]);
            
            writer.WriteEndArray();
            return;
        }

        if (value is bool[])
        {
            bool[] val = (bool[])value;
            writer.WriteStartArray();

            for (var i = 0; i < val.Length; i++)
                writer.WriteValue(val[i]);
            writer.WriteEndArray();
            return;
        }

        if (value is float[])
        {
            float[] val = (float[])value;
            writer.WriteStartArray();
            for (var i = 0; i < val.Length; i++)
                writer.WriteValue(val[i]);
            
            writer.WriteEndArray();
            return;
        }

        if (value is double[])
        {
            double[] val = (double[])value;
            writer.WriteStartArray();
            for (var i = 0; i < val.Length; i++)
                writer.WriteValue(val[i]);
            writer.WriteEndArray();
            return;
        }

        if (value is long[])
        {
            long[] val = (long[])value;
            writer.WriteStartArray();
            for (var i = 0; i < val.Length; i++)
                writer.WriteValue(val[i]);
            
            writer.WriteEndArray();
            return;
        }

        if (value is bool)
        {
            writer.WriteValue((bool)value);
            return;
        }

        if (value is float)
        {
            writer.WriteValue((float)value);
            return;
        }

        // This is the first string-encoded form. For example, {1: 5} is written as the JSON string
        // "{\"1\":5}", not as an object.
        if (value is Dictionary<int, int>)
        {
            Dictionary<int, int> dic = (Dictionary<int, int>)value;
            Dictionary<int, int> dic2 = new Dictionary<int, int>();

            foreach (KeyValuePair<int, int> a in dic)
            {
                dic2.Add(a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        // The inner map is rebuilt one entry at a time, so an outer key whose inner map is empty
        // is dropped. For example, {1: {}, 2: {3: 4}} is written as "{\"2\":{\"3\":4}}".
        if (value is Dictionary<int, Dictionary<int, int>>)
        {
            Dictionary<int, Dictionary<int, int>> dic = (Dictionary<int, Dictionary<int, int>>)value;
            Dictionary<int, Dictionary<int, int>> dic3 = new Dictionary<int, Dictionary<int, int>>();

            foreach (KeyValuePair<int, Dictionary<int, int>> a in dic)
            {
                foreach (KeyValuePair<int, int> b in a.Value)
                {
                    if (dic3.ContainsKey(a.Key))
                    {
                        dic3[a.Key].Add(b.Key, b.Value);
                    }
                    else
                    {
                        dic3.Add(a.Key, new Dictionary<int, int> { { b.Key, b.Value } });
                    }
                }
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic3));
            return;
        }

        // Enum keys are written as their integer values, not their names.
        if (value is Dictionary<GameData.CostType, int>)
        {
            Dictionary<GameData.CostType, int> dic = (Dictionary<GameData.CostType, int>)value;
            Dictionary<int, int> dic2 = new Dictionary<int, int>();

            foreach (KeyValuePair<GameData.CostType, int> a in dic)
            {
                dic2.Add((int)a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }
        if (value is Dictionary<GameData.CostType, double>)
        {
            Dictionary<GameData.CostType, double> dic = (Dictionary<GameData.CostType, double>)value;
            Dictionary<int, double> dic2 = new Dictionary<int, double>();

            foreach (KeyValuePair<GameData.CostType, double> a in dic)
            {
                dic2.Add((int)a.Key, a.Value);
            }
            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        // An outer key with an empty inner map is dropped here as well.
        if (value is Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>)
        {
            Dictionary<int, Dictionary<GameData.UpgradeAbility, int>> dic = (Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>)value;
            Dictionary<int, Dictionary<int, int>> dic3 = new Dictionary<int, Dictionary<int, int>>();

            foreach (KeyValuePair<int, Dictionary<GameData.UpgradeAbility, int>> a in dic)
            {
                foreach (KeyValuePair<GameData.UpgradeAbility, int> b in a.Value)
                {
                    if (dic3.ContainsKey(a.Key))
                    {
                        if (dic3[a.Key].ContainsKey((int)b.Key))
                        {
                            dic3[a.Key][(int)b.Key] = b.Value;
                        }
                        else
                        {
                            dic3[a.Key].Add((int)b.Key, b.Value);
                        }
                    }
                    else
                    {
                        dic3.Add(a.Key, new Dictionary<int, int> { { (int)b.Key, b.Value } });
                    }
                }
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic3));
            return;
        }

        if (value is List<int>)
        {
            List<int> li = (List<int>)value;
            List<int> li2List = new List<int>();

            for (int i = 0; i < li.Count; i++)
            {
                li2List.Add(li[i]);
            }

            writer.WriteValue(JsonConvert.SerializeObject(li2List));
            return;
        }

        if (value is Dictionary<int, List<int>>)
        {
            Dictionary<int, List<int>> dic = (Dictionary<int, List<int>>)value;
            Dictionary<int, List<int>> dic2 = new Dictionary<int, List<int>>();

            foreach (KeyValuePair<int, List<int>> a in dic)
            {
                dic2[a.Key] = a.Value.Select(x => x).ToList();
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        if (value is Dictionary<int, Dictionary<int, List<RankupOption>>>)
        {
            Dictionary<int, Dictionary<int, List<RankupOption>>> dic = (Dictionary<int, Dictionary<int, List<RankupOption>>>)value;
            Dictionary<int, Dictionary<int, List<RankupOption>>> dic2 = new Dictionary<int, Dictionary<int, List<RankupOption>>>();

            foreach (KeyValuePair<int, Dictionary<int, List<RankupOption>>> a in dic)
            {
                foreach (KeyValuePair<int, List<RankupOption>> b in a.Value)
                {
                    if (dic2.ContainsKey(a.Key))
                    {
                        dic2[a.Key].Add(b.Key, b.Value);
                    }
                    else
                    {
                        dic2.Add(a.Key, new Dictionary<int, List<RankupOption>> { { b.Key, b.Value } });
                    }
                }
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }


        // The rebuild goes three levels deep. A middle or outer key whose maps are all empty is
        // dropped, because entries are created only while copying a leaf.
        if (value is Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>)
        {
            Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>> dic = (Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>)value;
            Dictionary<int, Dictionary<int, Dictionary<int, int>>> dic2 = new Dictionary<int, Dictionary<int, Dictionary<int, int>>>();

            foreach (KeyValuePair<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>> a in dic)
            {
                foreach (KeyValuePair<int, Dictionary<GameData.UpgradeAbility, int>> b in a.Value)
                {
                    foreach (KeyValuePair<GameData.UpgradeAbility, int> c in b.Value)
                    {
                        if (dic2.ContainsKey(a.Key))
                        {
                            if (dic2[a.Key].ContainsKey(b.Key))
                            {
                                dic2[a.Key][b.Key].Add((int)c.Key, c.Value);
                            }
                            else
                            {
                                dic2[a.Key].Add(b.Key, new Dictionary<int, int> { { (int)c.Key, c.Value } });
                            }
                        }
                        else
                        {
                            Dictionary<int, Dictionary<int, int>> test = new Dictionary<int, Dictionary<int, int>>();
                            test.Add(b.Key, new Dictionary<int, int> { { (int)c.Key, c.Value } });
                            dic2.Add(a.Key, test);
                        }
                    }
                }
            }
            
            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            
            return;
        }

        // Keys are written as the integer value of the enum.
        if (value is Dictionary<GameData.EquipmentType, int>)
        {
            Dictionary<GameData.EquipmentType, int> dic = (Dictionary<GameData.EquipmentType, int>)value;
            Dictionary<int, int> dic2 = new Dictionary<int, int>();

            foreach (KeyValuePair<GameData.EquipmentType, int> a in dic)
            {
                if (dic2.ContainsKey((int)a.Key))
                {
                    dic2[(int)a.Key] = a.Value;
                }
                else
                {
                    dic2.Add((int)a.Key, a.Value);
                }
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        // Keys are written as integers. The read side parses each key with Util.EnumParse.
        if (value is Dictionary<BattleManager.Type, int>)
        {
            Dictionary<BattleManager.Type, int> dic = (Dictionary<BattleManager.Type, int>)value;
            Dictionary<int, int> dic2 = new Dictionary<int, int>();

            foreach (KeyValuePair<BattleManager.Type, int> a in dic)
            {
                dic2[(int)a.Key] = a.Value;
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        if (value is Dictionary<int, List<EquipmentOption>>)
        {
            Dictionary<int, List<EquipmentOption>> dic = (Dictionary<int, List<EquipmentOption>>)value;
            Dictionary<int, List<EquipmentOption>> dic2 = new Dictionary<int, List<EquipmentOption>>();

            foreach (KeyValuePair<int, List<EquipmentOption>> a in dic)
            {
                dic2.Add(a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        if (value is Dictionary<GameData.SummonType, int>)
        {
            Dictionary<GameData.SummonType, int> dic = (Dictionary<GameData.SummonType, int>)value;
            Dictionary<int, int> dic2 = new Dictionary<int, int>();

            foreach (KeyValuePair<GameData.SummonType, int> a in dic)
            {
                dic2.Add((int)a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        if (value is Dictionary<int, double>)
        {
            Dictionary<int, double> dic = (Dictionary<int, double>)value;
            Dictionary<int, double> dic2 = new Dictionary<int, double>();

            foreach (KeyValuePair<int, double> a in dic)
            {
                dic2.Add(a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        if (value is Dictionary<int, long>)
        {
            Dictionary<int, long> dic = (Dictionary<int, long>)value;
            Dictionary<int, long> dic2 = new Dictionary<int, long>();

            foreach (KeyValuePair<int, long> a in dic)
            {
                dic2.Add(a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        if (value is Dictionary<int, List<User.OptionData>>)
        {
            Dictionary<int, List<User.OptionData>> dic = (Dictionary<int, List<User.OptionData>>)value;
            Dictionary<int, List<User.OptionData>> dic2 = new Dictionary<int, List<User.OptionData>>();

            foreach (KeyValuePair<int, List<User.OptionData>> a in dic)
            {
                dic2.Add(a.Key, a.Value);
            }

            writer.WriteValue(JsonConvert.SerializeObject(dic2));
            return;
        }

        // Enum keys are written as their names, which the read side parses with Util.EnumParse.
        if (value is Dictionary<Chart.Stat, User.RewardBuff> || value is Dictionary<Chart.SkillAttribute, User.SkillBonus>)
        {
            writer.WriteValue(JsonConvert.SerializeObject(value));
            return;
        }

        var rewardHistoryInfo = value as List<User.RewardHistoryInfo>;
        if (rewardHistoryInfo != null)
        {
            writer.WriteStartArray();
            foreach (User.RewardHistoryInfo rewardInfo in rewardHistoryInfo)
            {
                serializer.Serialize(writer, rewardInfo);
            }
            writer.WriteEndArray();
            return;
        }

        if (value is string)
        {
            writer.WriteValue((string)value);
            return;
        }

        // A null adsPlayTime is written as an empty string, so the field is always present as a
        // string.
        if (value is User.GachaInfo)
        {
            User.GachaInfo gachaInfo = (User.GachaInfo)value;
            writer.WriteStartObject();
            writer.WritePropertyName("adsPlayTime");
            writer.WriteValue(gachaInfo.adsPlayTime != null ? gachaInfo.adsPlayTime : "");
            writer.WritePropertyName("adsCount");
            writer.WriteValue(gachaInfo.adsCount);
            writer.WritePropertyName("adsTotalCount");
            writer.WriteValue(gachaInfo.adsTotalCount);
            writer.WritePropertyName("count");
            writer.WriteValue(gachaInfo.count);
            writer.WritePropertyName("level");
            writer.WriteValue(gachaInfo.level);
            writer.WritePropertyName("receiveLevel");
            writer.WriteValue(gachaInfo.receiveLevel);
            writer.WritePropertyName("currentCount");
            writer.WriteValue(gachaInfo.currentCount);
            writer.WriteEndObject();
            return;
        }

        // Types with no branch here are logged and written as their ToString text. That text is
        // not read back as the original type.
        Debug.Log("LegacyUserDataConverter type " + value.GetType() + " not implemented");

        writer.WriteValue(value.ToString());
    } // END WriteJson

    /// <summary>
    /// Stands in for a reward history that could not be parsed. It is an empty list that keeps the
    /// original token as compact JSON text in Evidence, so callers can tell it apart from a
    /// genuinely empty history and keep what was stored.
    /// </summary>
    internal sealed class UnreadableRewardHistory : List<User.RewardHistoryInfo>
    {
        internal readonly string Evidence;

        internal UnreadableRewardHistory(JToken token)
        {
            Evidence = token.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Each supported type accepts its current form first and then falls back to the older
    /// typed-wrapper form. In that form numbers are text under N, strings are under S, booleans are
    /// under BOOL, lists are under L and maps are under M. An unsupported type is logged and yields
    /// null.
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JToken token = JToken.Load(reader);
        if (token != null)
        {
            if (objectType == typeof(ReactiveDictionary<Chart.CostType, double>))
            {
                var legacyCurrencies = token as JObject;
                // A non-object currency map fails the whole read rather than yielding an empty
                // map.
                if (!(token is JObject))
                {
                    throw new JsonSerializationException("Currency map must be an object.");
                }

                ReactiveDictionary<Chart.CostType, double> currencies = new ReactiveDictionary<Chart.CostType, double>();
                foreach (JProperty pair in legacyCurrencies.Properties())
                {
                    Chart.CostType type;
                    // A key that does not parse throws before the ownership check runs, so one bad
                    // key rejects the whole map.
                    if (!Enum.TryParse(pair.Name, out type))
                    {
                        throw new JsonSerializationException("Invalid currency key.");
                    }

                    // Server-owned currencies in stored data are dropped, which mirrors the write
                    // side.
                    if (!Chart.IsServerOwnedCostType(type))
                        currencies.Add(type, pair.Value.Value<double>());
                }

                return currencies;
            }

            // A missing field keeps the default from a new RewardHistoryData. A tableName or
            // CorruptHistoryEvidence that is JSON null is skipped too.
            if (objectType == typeof(User.RewardHistoryData))
            {
                var root = token as JObject;
                if (root == null)
                {
                    throw new JsonSerializationException("Reward history root must be an object.");
                }

                var data = new User.RewardHistoryData();
                if (root["tableName"] != null && root["tableName"].Type != JTokenType.Null)
                {
                    data.tableName = root["tableName"].ToObject<string>(serializer);
                }
                // An explicit null history is present but is not an array, so ReadRewardHistory
                // returns an UnreadableRewardHistory for it. A missing history key leaves the
                // default.
                if (root["history"] != null)
                {
                    data.history = ReadRewardHistory(root["history"], serializer);
                }
                if (root["RequiresRepair"] != null)
                {
                    data.RequiresRepair = root["RequiresRepair"].ToObject<bool>(serializer);
                }
                if (root["CorruptHistoryEvidence"] != null && root["CorruptHistoryEvidence"].Type != JTokenType.Null)
                {
                    data.CorruptHistoryEvidence = root["CorruptHistoryEvidence"].ToObject<string>(serializer);
                }

                return data;
            }

            // Integer and float tokens are read directly. Any other token is taken as a legacy
            // wrapper whose N holds the number as text, parsed with the invariant culture, so
            // "12.5" gives 12.5 on every device locale.
            if (objectType == typeof(double))
            {
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                    return (double)token.Value<double>();
                else
                    return (double)double.Parse(JsonConvert.DeserializeObject<BackendCustom.Data>(token.ToString()).N, CultureInfo.InvariantCulture);
                
            }

            // Only Integer tokens take the direct path. Anything else, a float token included, is
            // treated as a legacy wrapper.
            if (objectType == typeof(long))
            {
                if (token.Type == JTokenType.Integer)
                    return token.Value<long>();
                else
                    return long.Parse(JsonConvert.DeserializeObject<BackendCustom.Data>(token.ToString()).N, CultureInfo.InvariantCulture);
                
            }

            if (objectType == typeof(int))
            {
                if (token.Type == JTokenType.Integer)
                {
                    return token.Value<int>();
                }
                else
                    return int.Parse(JsonConvert.DeserializeObject<BackendCustom.Data>(token.ToString()).N, CultureInfo.InvariantCulture);
            }
            // The current form is a plain JSON array. Anything else is treated as the legacy L
            // list.
            if (objectType == typeof(int[]))
            {
                if (token.Type == JTokenType.Array)
                {
                    var array = token.ToObject<int[]>();
                    var managedArray = ExtensionMethods.CreateInitializedIntArray(array.Length);
                    for (int i = 0; i < array.Length; i++)
                        ExtensionMethods.SetIntArrayValue(managedArray, i, array[i]);
                    return managedArray;
                }

                // 이전 버전의 jsondata
                var list = JsonConvert.DeserializeObject<BackendCustom.ListData>(token.ToString());
                // Each legacy element's N text is parsed with int.Parse, so an element that is not
                // numeric throws FormatException.
                var data = ExtensionMethods.CreateInitializedIntArray(list.L.Length);
                for (int i = 0; i < list.L.Length; i++)
                    ExtensionMethods.SetIntArrayValue(data, i, int.Parse(list.L[i].N, CultureInfo.InvariantCulture));

                return data;
            }

            if (objectType == typeof(double[]))
            {
                if (token.Type == JTokenType.Array)
                {
                    var array = token.ToObject<double[]>();
                    var managedArray = ExtensionMethods.CreateInitializedDoubleArray(array.Length);
                    for (int i = 0; i < array.Length; i++)
                        ExtensionMethods.SetDoubleArrayValue(managedArray, i, array[i]);
                    return managedArray;
                }
                // 이전 버전의 jsondata
                var list = JsonConvert.DeserializeObject<BackendCustom.ListData>(token.ToString());
                var data = ExtensionMethods.CreateInitializedDoubleArray(list.L.Length);
                for (int i = 0; i < list.L.Length; i++)
                    ExtensionMethods.SetDoubleArrayValue(data, i, double.Parse(list.L[i].N, CultureInfo.InvariantCulture));

                return data;
            }

            if (objectType == typeof(bool))
            {
                if (token.Type == JTokenType.Boolean)
                    return token.Value<bool>();
                else
                    return JsonConvert.DeserializeObject<BackendCustom.Data>(token.ToString()).BOOL;
            }

            if (objectType == typeof(bool[]))
            {
                if (token.Type == JTokenType.Array)
                {
                    var array = token.ToObject<bool[]>();
                    var managedArray = ExtensionMethods.CreateInitializedBoolArray(array.Length);
                    for (int i = 0; i < array.Length; i++)
                        ExtensionMethods.SetBoolArrayValue(managedArray, i, array[i]);
                    return managedArray;
                }

                // 이전 버전의 jsondata
                var list = JsonConvert.DeserializeObject<BackendCustom.ListData>(token.ToString());
                // Legacy boolean elements carry their value in BOOL, not in N.
                var data = ExtensionMethods.CreateInitializedBoolArray(list.L.Length);
                for (int i = 0; i < list.L.Length; i++)
                    ExtensionMethods.SetBoolArrayValue(data, i, list.L[i].BOOL);

                return data;
            }

            if (objectType == typeof(float))
            {
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                    return (float)token.Value<float>();
                else
                    return (float)float.Parse(JsonConvert.DeserializeObject<BackendCustom.Data>(token.ToString()).N, CultureInfo.InvariantCulture);
            }

            // A non-string token is read as a legacy wrapper, and its S field is returned.
            if (objectType == typeof(string))
            {
                if (token.Type == JTokenType.String)
                    return token.Value<string>();
                else
                    return JsonConvert.DeserializeObject<BackendCustom.Data>(token.ToString()).S;
            }

            if (objectType == typeof(Dictionary<int, int>))
            {
                Dictionary<int, int> dic = new Dictionary<int, int>();
                // A string token is the string-encoded form from WriteJson. Other tokens are null
                // here and go to the branch below.
                string serialized = token.Type == JTokenType.String ? token.Value<string>() : null;

                if (serialized != null)
                {
                    // An empty string gives an empty map.
                    if (string.IsNullOrEmpty(serialized))
                        return dic;

                    Dictionary<int, int> result = JsonConvert.DeserializeObject<Dictionary<int, int>>(serialized);

                    foreach (KeyValuePair<int, int> a in result)
                    {
                        dic.Add(a.Key, a.Value);
                    }
                    return dic;
                }
                else
                {
                    if (string.IsNullOrEmpty(token.ToString()))
                        return dic;

                    // A plain object with no "M" key is the current form. An object with "M" is a
                    // legacy typed map and goes through LitJson instead.
                    if (token.Type == JTokenType.Object && !((JObject)token).ContainsKey("M"))
                    {
                        foreach (KeyValuePair<int, int> a in token.ToObject<Dictionary<int, int>>())
                        {
                            dic.Add(a.Key, a.Value);
                        }
                        return dic;
                    }

                    var jmap = Util.JMap(LitJson.JsonMapper.ToObject(token.ToString()));

                    foreach (string key in jmap.Keys)
                    {
                        // Each legacy key must parse as an invariant-culture integer, or
                        // FormatException is thrown.
                        dic.Add(int.Parse(key, CultureInfo.InvariantCulture), Util.JInt(jmap[key]));
                    }
                    return dic;
                }
            }

            // Both the string-encoded and plain forms are read the same way. Empty text or JSON
            // null gives an empty map.
            if (objectType == typeof(Dictionary<int, List<int>>))
            {
                Dictionary<int, List<int>> dic = new Dictionary<int, List<int>>();
                string json = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();

                if (!string.IsNullOrEmpty(json))
                {
                    Dictionary<int, List<int>> result = JsonConvert.DeserializeObject<Dictionary<int, List<int>>>(json);
                    if (result != null)
                    {
                        foreach (KeyValuePair<int, List<int>> a in result)
                        {
                            dic.Add(a.Key, a.Value.Select(x => x).ToList());
                        }
                    }
                }

                return dic;
            }

            // As on the write side, an outer key whose inner map is empty is dropped while
            // copying.
            if (objectType == typeof(Dictionary<int, Dictionary<int, int>>))
            {
                Dictionary<int, Dictionary<int, int>> result = JsonConvert.DeserializeObject<Dictionary<int, Dictionary<int, int>>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, Dictionary<int, int>> tmp = new Dictionary<int, Dictionary<int, int>>();

                foreach (KeyValuePair<int, Dictionary<int, int>> a in result)
                {
                    foreach (KeyValuePair<int, int> b in a.Value)
                    {
                        if (tmp.ContainsKey(a.Key))
                        {
                            tmp[a.Key].Add(b.Key, b.Value);
                        }
                        else
                        {
                            tmp.Add(a.Key, new Dictionary<int, int> { { b.Key, b.Value } });
                        }
                    }
                }

                return tmp;
            }

            if (objectType == typeof(Dictionary<GameData.CostType, int>))
            {
                Dictionary<GameData.CostType, int> result = JsonConvert.DeserializeObject<Dictionary<GameData.CostType, int>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<GameData.CostType, int> dic = new Dictionary<GameData.CostType, int>();

                foreach (KeyValuePair<GameData.CostType, int> a in result)
                {
                    dic.Add(a.Key, a.Value);
                }

                return dic;
            }
            if (objectType == typeof(Dictionary<GameData.CostType, double>))
            {
                Dictionary<GameData.CostType, double> result = JsonConvert.DeserializeObject<Dictionary<GameData.CostType, double>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<GameData.CostType, double> dic = new Dictionary<GameData.CostType, double>();

                foreach (KeyValuePair<GameData.CostType, double> a in result)
                {
                    dic.Add(a.Key, a.Value);
                }

                return dic;
            }

            // An outer key with an empty inner map is dropped here as well.
            if (objectType == typeof(Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>))
            {
                Dictionary<int, Dictionary<GameData.UpgradeAbility, int>> result = JsonConvert.DeserializeObject<Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, Dictionary<GameData.UpgradeAbility, int>> tmp = new Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>();

                foreach (KeyValuePair<int, Dictionary<GameData.UpgradeAbility, int>> a in result)
                {
                    foreach (KeyValuePair<GameData.UpgradeAbility, int> b in a.Value)
                    {
                        if (tmp.ContainsKey(a.Key))
                        {
                            tmp[a.Key].Add(b.Key, b.Value);
                        }
                        else
                        {
                            tmp.Add(a.Key, new Dictionary<GameData.UpgradeAbility, int> { { b.Key, b.Value } });
                        }
                    }
                }

                return tmp;
            }
            // The token may be a plain array, or a string holding a JSON array. A string that does
            // not parse as JSON is ignored here and falls through to the legacy path below.
            if (objectType == typeof(List<int>))
            {
                List<int> dic = new List<int>();
                JToken jsonArray = null;

                if (token.Type == JTokenType.Array)
                {
                    jsonArray = token;
                }
                else if (token.Type == JTokenType.String)
                {
                    try { jsonArray = JToken.Parse(token.Value<string>()); } catch { }
                }

                if (jsonArray != null && jsonArray.Type == JTokenType.Array)
                {
                    foreach (var item in jsonArray)
                    {
                        dic.Add(item.Value<int>());
                    }
                    return dic;
                }

                // This is the legacy path: a typed list read with LitJson and the Util helpers.
                var jlist = Util.JList(LitJson.JsonMapper.ToObject(token.Type == JTokenType.String ? token.Value<string>() : token.ToString()));

                for (int i = 0; i < jlist.Count; i++)
                {
                    dic.Add(Util.JInt(jlist[i]));
                }
                
                return dic;
            }
            // An outer key with an empty inner map is dropped while copying.
            if (objectType == typeof(Dictionary<int, Dictionary<int, List<RankupOption>>>))
            {
                Dictionary<int, Dictionary<int, List<RankupOption>>> result = JsonConvert.DeserializeObject<Dictionary<int, Dictionary<int, List<RankupOption>>>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, Dictionary<int, List<RankupOption>>> tmp = new Dictionary<int, Dictionary<int, List<RankupOption>>>();

                foreach (KeyValuePair<int, Dictionary<int, List<RankupOption>>> a in result)
                {
                    foreach (KeyValuePair<int, List<RankupOption>> b in a.Value)
                    {
                        if (tmp.ContainsKey(a.Key))
                        {
                            tmp[a.Key].Add(b.Key, b.Value);
                        }
                        else
                        {
                            tmp.Add(a.Key, new Dictionary<int, List<RankupOption>> { { b.Key, b.Value } });
                        }
                    }
                }

                return tmp;
            }

            // A key whose nested maps are all empty is dropped while copying.
            if (objectType == typeof(Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>))
            {
                Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>> result = JsonConvert.DeserializeObject<Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>> tmp = new Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>();

                foreach (KeyValuePair<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>> a in result)
                {
                    foreach (KeyValuePair<int, Dictionary<GameData.UpgradeAbility, int>> b in a.Value)
                    {
                        foreach (KeyValuePair<GameData.UpgradeAbility, int> c in b.Value)
                        {
                            if (tmp.ContainsKey(a.Key))
                            {
                                if (tmp[a.Key].ContainsKey(b.Key))
                                {
                                    tmp[a.Key][b.Key].Add(c.Key, c.Value);
                                }
                                else
                                {
                                    tmp[a.Key].Add(b.Key, new Dictionary<GameData.UpgradeAbility, int> { { c.Key, c.Value } });
                                }
                            }
                            else
                            {
                                Dictionary<int, Dictionary<GameData.UpgradeAbility, int>> yo = new Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>();
                                yo.Add(b.Key, new Dictionary<GameData.UpgradeAbility, int> { { c.Key, c.Value } });
                                tmp.Add(a.Key, yo);
                            }
                        }
                    }
                }

                return tmp;
            }
            if (objectType == typeof(Dictionary<GameData.EquipmentType, int>))
            {
                Dictionary<GameData.EquipmentType, int> result = JsonConvert.DeserializeObject<Dictionary<GameData.EquipmentType, int>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<GameData.EquipmentType, int> tmp = new Dictionary<GameData.EquipmentType, int>();

                foreach (KeyValuePair<GameData.EquipmentType, int> a in result)
                {
                    tmp.Add(a.Key, a.Value);
                }

                return tmp;
            }
            if (objectType == typeof(Dictionary<int, List<EquipmentOption>>))
            {
                Dictionary<int, List<EquipmentOption>> result = JsonConvert.DeserializeObject<Dictionary<int, List<EquipmentOption>>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, List<EquipmentOption>> tmp = new Dictionary<int, List<EquipmentOption>>();

                foreach (KeyValuePair<int, List<EquipmentOption>> pair in result)
                {
                    tmp.Add(pair.Key, pair.Value);
                }

                return tmp;
            }
            if (objectType == typeof(Dictionary<GameData.SummonType, int>))
            {
                Dictionary<GameData.SummonType, int> result = JsonConvert.DeserializeObject<Dictionary<GameData.SummonType, int>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<GameData.SummonType, int> dic = new Dictionary<GameData.SummonType, int>();

                foreach (KeyValuePair<GameData.SummonType, int> a in result)
                {
                    dic.Add(a.Key, a.Value);
                }

                return dic;
            }
            if (objectType == typeof(Dictionary<int, double>))
            {
                Dictionary<int, double> result = JsonConvert.DeserializeObject<Dictionary<int, double>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, double> dic = new Dictionary<int, double>();

                foreach (KeyValuePair<int, double> a in result)
                {
                    dic.Add(a.Key, a.Value);
                }

                return dic;
            }
            if (objectType == typeof(Dictionary<int, long>))
            {
                Dictionary<int, long> result = JsonConvert.DeserializeObject<Dictionary<int, long>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, long> dic = new Dictionary<int, long>();

                foreach (KeyValuePair<int, long> a in result)
                {
                    dic.Add(a.Key, a.Value);
                }

                return dic;
            }

            if (objectType == typeof(Dictionary<int, List<User.OptionData>>))
            {
                Dictionary<int, List<User.OptionData>> result = JsonConvert.DeserializeObject<Dictionary<int, List<User.OptionData>>>(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                Dictionary<int, List<User.OptionData>> dic = new Dictionary<int, List<User.OptionData>>();

                foreach (KeyValuePair<int, List<User.OptionData>> pair in result)
                {
                    dic.Add(pair.Key, pair.Value);
                }

                return dic;
            }
            // This map is read only through LitJson and the legacy wrapper helpers. Each entry
            // needs id, endTime, exp and level. Unlike GachaInfo, these fields have no defaults.
            if (objectType == typeof(Dictionary<Chart.Stat, User.RewardBuff>))
            {
                Dictionary<Chart.Stat, User.RewardBuff> dic = new Dictionary<Chart.Stat, User.RewardBuff>();
                LitJson.JsonData dtc = Util.JMap(LitJson.JsonMapper.ToObject(token.Type == JTokenType.String ? token.Value<string>() : token.ToString()));

                foreach (string key in dtc.Keys)
                {
                    Chart.Stat newkey = Util.EnumParse<Chart.Stat>(key);
                    User.RewardBuff rbd = new User.RewardBuff();
                    var rbddata = Util.JMap(dtc[key]);


                    rbd.id = int.Parse(GetLitN(rbddata["id"]), CultureInfo.InvariantCulture);
                    rbd.stat = (Chart.Stat)int.Parse(GetLitN(rbddata["id"]), CultureInfo.InvariantCulture);
                    rbd.endTime = GetLitS(rbddata["endTime"]);
                    rbd.exp = int.Parse(GetLitN(rbddata["exp"]), CultureInfo.InvariantCulture);
                    rbd.level = int.Parse(GetLitN(rbddata["level"]), CultureInfo.InvariantCulture);

                    dic.Add(newkey, rbd);
                }

                return dic;
            }

            // attribute comes from the map key. id, exp and level come from the entry.
            if (objectType == typeof(Dictionary<Chart.SkillAttribute, User.SkillBonus>))
            {
                Dictionary<Chart.SkillAttribute, User.SkillBonus> dic = new Dictionary<Chart.SkillAttribute, User.SkillBonus>();
                var jdata = Util.JMap(LitJson.JsonMapper.ToObject(token.Type == JTokenType.String ? token.Value<string>() : token.ToString()));

                foreach (string key in jdata.Keys)
                {
                    Chart.SkillAttribute newkey = Util.EnumParse<Chart.SkillAttribute>(key);
                    User.SkillBonus sbn = new User.SkillBonus();
                    sbn.attribute = newkey;
                    var sbndata = Util.JMap(jdata[key]);
                    sbn.id = int.Parse(GetLitN(sbndata["id"]), CultureInfo.InvariantCulture);
                    sbn.exp = int.Parse(GetLitN(sbndata["exp"]), CultureInfo.InvariantCulture);
                    sbn.level = int.Parse(GetLitN(sbndata["level"]), CultureInfo.InvariantCulture);

                    dic.Add(newkey, sbn);
                }

                return dic;
            }

            if (objectType == typeof(Dictionary<BattleManager.Type, int>))
            {
                Dictionary<BattleManager.Type, int> dic = new Dictionary<BattleManager.Type, int>();
                var jdata = Util.JMap(LitJson.JsonMapper.ToObject(token.Type == JTokenType.String ? token.Value<string>() : token.ToString()));

                foreach (string key in jdata.Keys)
                {
                    BattleManager.Type newkey = Util.EnumParse<BattleManager.Type>(key);
                    int value = int.Parse(GetLitN(jdata[key]), CultureInfo.InvariantCulture);

                    dic.Add(newkey, value);
                }

                return dic;
            }

            if (objectType == typeof(List<User.RewardHistoryInfo>))
            {
                return ReadRewardHistory(token, serializer);
            }

            // This reads both a plain object and a legacy M map. An empty object with no M returns
            // a new GachaInfo without reading any field.
            if (objectType == typeof(User.GachaInfo))
            {
                User.GachaInfo gachaInfo = new User.GachaInfo();
                var toJson = LitJson.JsonMapper.ToObject(token.Type == JTokenType.String ? token.Value<string>() : token.ToString());
                if (toJson == null || (!toJson.ContainsKey("M") && toJson.Keys.Count == 0))
                    return gachaInfo;
                var gachaData = Util.JMap(toJson);

                gachaInfo.adsPlayTime = GetLitS(gachaData["adsPlayTime"]);
                gachaInfo.adsCount = ParseN(gachaData, "adsCount");
                gachaInfo.count = ParseD(gachaData, "count");
                // level defaults to 1, not 0, when it is missing, empty or not numeric.
                gachaInfo.level = ParseN(gachaData, "level", 1);
                gachaInfo.receiveLevel = ParseN(gachaData, "receiveLevel");
                gachaInfo.currentCount = ParseD(gachaData, "currentCount");
                gachaInfo.adsTotalCount = ParseN(gachaData, "adsTotalCount");

                return gachaInfo;
            }

            // No branch matched. The method falls through and returns null.
            Debug.LogError("Code not implemented yet!");
        }

        return null;
    } // END ReadJson


    /// <summary>
    /// Accepts a JSON string holding the history, an array, or a legacy object whose only key is
    /// "L", with each entry optionally wrapped in an object whose only key is "M". Any malformed
    /// entry turns the whole result into an UnreadableRewardHistory, and nothing is partly kept.
    /// Only the exception types in the filter are absorbed, and any other exception propagates.
    /// </summary>
    static List<User.RewardHistoryInfo> ReadRewardHistory(JToken token, JsonSerializer serializer)
    {
        try
        {
            JToken current = token;
            if (current.Type == JTokenType.String)
            {
                current = JToken.Parse(current.Value<string>());
            }

            JObject currentObject = current as JObject;
            // Unwrapping needs L to be the only key. An object holding L and other fields is left
            // as is and is reported as unreadable below.
            if (currentObject != null && currentObject.Count == 1 && currentObject["L"] != null)
            {
                current = currentObject["L"];
            }

            JArray array = current as JArray;
            if (array == null)
            {
                // Evidence is taken from the original token, not the unwrapped one, so it matches
                // what was stored, string encoding included.
                return new UnreadableRewardHistory(token);
            }

            List<User.RewardHistoryInfo> historyList = new List<User.RewardHistoryInfo>();
            foreach (JToken entry in array)
            {
                JToken entryValue = entry;
                JObject entryObject = entryValue as JObject;
                // Only an object whose single key is "M" is unwrapped. Entries in the current form
                // are used as they are.
                if (entryObject != null && entryObject.Count == 1 && entryObject["M"] != null)
                {
                    entryValue = entryObject["M"];
                }

                JObject info = entryValue as JObject;
                // couponId is required. For example, if one entry of three lacks it, the result is
                // unreadable and the other two are discarded as well.
                if (info == null || info["couponId"] == null)
                {
                    return new UnreadableRewardHistory(token);
                }

                // The entry is passed as compact JSON text to the LitJson-based constructor.
                User.RewardHistoryInfo historyInfo = new User.RewardHistoryInfo(LitJson.JsonMapper.ToObject(entryValue.ToString(Formatting.None)));
                // A couponId of zero or less is treated as corrupt, the same as a missing one.
                if (historyInfo.couponId <= 0)
                {
                    return new UnreadableRewardHistory(token);
                }

                // rewardDatas is read again through the serializer whenever it is present and not
                // null, replacing whatever the constructor set.
                JToken rewardDatasToken = info["rewardDatas"];
                if (rewardDatasToken != null && rewardDatasToken.Type != JTokenType.Null)
                {
                    historyInfo.rewardDatas = rewardDatasToken.ToObject<CostItem.Data[]>(serializer);
                }

                historyList.Add(historyInfo);
            }

            return historyList;
        }
        catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException)
        {
            return new UnreadableRewardHistory(token);
        }
    }

    /// <summary>
    /// Types are compared exactly, so derived types such as UnreadableRewardHistory do not match.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        for (int i = 0; i < _types.Length; i++)
        {
            if (_types[i] == objectType)
            {
                return true;
            }
        }

        return false;
    } // END CanConvert

    static string GetLitN(JsonData f)
    {
        return Util.JN(f);
    }

    static string GetLitS(JsonData f)
    {
        return Util.JS(f);
    }

    /// <summary>
    /// Missing, empty or non-numeric values give defaultVal. Values are parsed as doubles and
    /// truncated toward zero, so "3.9" gives 3 and "-2.5" gives -2.
    /// </summary>
    static int ParseN(JsonData m, string key, int defaultVal = 0)
    {
        if (!m.ContainsKey(key)) return defaultVal;
        string val = GetLitN(m[key]);
        if (string.IsNullOrEmpty(val)) return defaultVal;
        if (double.TryParse(val, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return (int)d;
        return defaultVal;
    }

    /// <summary>
    /// Missing, empty or non-numeric values give defaultVal. Fractions are kept.
    /// </summary>
    static double ParseD(JsonData m, string key, double defaultVal = 0)
    {
        if (!m.ContainsKey(key)) return defaultVal;
        string val = GetLitN(m[key]);
        if (string.IsNullOrEmpty(val)) return defaultVal;
        if (double.TryParse(val, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return d;
        return defaultVal;
    }

    /// <summary>
    /// This list must match the branches in both WriteJson and ReadJson. A type listed here without
    /// a branch is logged and falls back to ToString on write and to null on read.
    /// </summary>
    readonly Type[] _types =
{
        typeof(int),
        typeof(int[]),
        typeof(List<int>),
        typeof(float),
        typeof(float[]),
        typeof(double),
        typeof(double[]),
        typeof(bool),
        typeof(bool[]),
        typeof(long),
        typeof(long[]),
        typeof(string),
        typeof(ReactiveDictionary<Chart.CostType, double>),
        typeof(Dictionary<int,int>),
        typeof(Dictionary<int,List<int>>),
        typeof(Dictionary<int, Dictionary<int, int>>),
        typeof(Dictionary<GameData.CostType, int>),
        typeof(Dictionary<GameData.CostType, double>),
        typeof(Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>),
        typeof(Dictionary<int, Dictionary<int, List<RankupOption>>>),
        typeof(Dictionary<int,Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>>),
        typeof(Dictionary<GameData.EquipmentType, int >),
        typeof(Dictionary<int, List<EquipmentOption>>),
        typeof(Dictionary<GameData.SummonType, int>),
        typeof(Dictionary<int, double>),
        typeof(Dictionary<int, long>),
        typeof(Dictionary<int, List<User.OptionData>>),
        typeof(Dictionary<Chart.Stat, User.RewardBuff>),
        typeof(Dictionary<Chart.SkillAttribute, User.SkillBonus>),
        typeof(Dictionary<BattleManager.Type, int>),
        typeof(List<User.RewardHistoryInfo>),
        typeof(User.RewardHistoryData),
        typeof(User.GachaInfo)
    };
// END _types

} // END LegacyUserDataConverter

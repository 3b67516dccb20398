/*
 * Holds the player's profile row: level, exp, scores, ranks, stage, server, time zone and the
 * equipped item slots. The JSON constructor reads each key that is present and registers the value
 * with DataManager as a baseline. GetParam later compares the current fields against that baseline
 * and puts only changed ones into the save payload. Create fills defaults for a new profile
 * instead. Slot arrays hold fixed positions: four equipment slots, six skill slots by default, and
 * three costume and three knight part slots indexed by enum value minus one. Most mutators save
 * asynchronously, but the Set helpers for equipment, skills and options only change fields.
 */
using static Chart;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace User
{
	public class PlayerData : UserData
	{
		#region Field

		/// <summary>
		/// One slot: an item id with its level and limit. The clearing and default paths leave id 0
		/// in a slot to mean nothing is equipped there.
		/// </summary>
		public class EquipmentData
		{
			public int id;
			public int level;
			public int limit;
		}

		/// <summary>
		/// Plain copy of a slot for the save payload. The constructor copies the three ints when
		/// GetParam runs, so later edits to the slot do not change a payload that is already built.
		/// </summary>
		public class EquipmentDecrypted
		{
			public int id;
			public int level;
			public int limit;
			public EquipmentDecrypted(EquipmentData data)
			{
				id = data.id;
				level = data.level;
				limit = data.limit;
			}
		}


		public string nickname;

		public double Exp;

		public int Level;

		public int StageBonus;

		public int AvatarIdx;

		public int AvatarLimit;    // 아바타 레벨(영웅 승급단계를 이걸로 반영함)

		public int BattleScoreRank;

		public double BattleScore;

		/// <summary>
		/// Slots used by SetWeapon (0), SetCore (1), SetSpirit (2) and SetRing (3).
		/// </summary>
		public EquipmentData[] Equipments;
		public EquipmentData[] Skills;

		public OptionData[] OptionDatas;

		public int Stage;			// 스테이지 찾을 때 사용하는 인덱스 idle index의 커넥트 클리어 필드
		public int Server;			// 서버 분류 용
		public int IdleRank;
		/// <summary>
		/// Only ever raised, through UpdateIdleRankScore.
		/// </summary>
		public double IdleRankDamage;
		public string TimeZoneId;

		public EquipmentData[] KnightParts;

		public EquipmentData[] CostumeEquipments;

		public string inDate;

		#endregion //Field
		#region Function
		public PlayerData()
		{
		}
		public PlayerData(PlayerData resource)
		{
		}

		/// <summary>
		/// Thin wrappers over the Util JSON readers; GetN returns numbers as text, which the
		/// constructor parses.
		/// </summary>
		static string GetN(LitJson.JsonData f) => Util.JN(f);
		static string GetS(LitJson.JsonData f) => Util.JS(f);
		static bool GetBool(LitJson.JsonData f) => Util.JBool(f);
		static LitJson.JsonData GetList(LitJson.JsonData f) => Util.JList(f);
		static LitJson.JsonData GetMap(LitJson.JsonData f) => Util.JMap(f);

		/// <summary>
		/// Every key is optional. A present key is parsed into its field and registered under the
		/// same key name that GetParam checks, so the key strings in both places must match.
		/// </summary>
		public PlayerData(string tableName, LitJson.JsonData json)
		{
			this.tableName = tableName;

			if (json.ContainsKey("nickname"))
			{
				this.nickname = GetS(json["nickname"]);
				// RegistUserData stores the loaded value as the baseline that IsChangeUserData
				// compares against in GetParam.
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "nickname", this.nickname);
			}
			if (json.ContainsKey("Level"))
			{
				this.Level = int.Parse(GetN(json["Level"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Level", this.Level);
			}
			if (json.ContainsKey("BattleScore"))
			{
				// Parsing with the invariant culture makes the decimal point '.', so text such as
				// "1234.5" reads the same on every device locale.
				this.BattleScore = double.Parse(GetN(json["BattleScore"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "BattleScore", this.BattleScore);
			}
			if (json.ContainsKey("Exp"))
			{
				this.Exp = double.Parse(GetN(json["Exp"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Exp", this.Exp);
			}
			if (json.ContainsKey("Stage"))
			{
				this.Stage = int.Parse(GetN(json["Stage"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Stage", this.Stage);
			}
			if (json.ContainsKey("StageBonus"))
			{
				this.StageBonus = int.Parse(GetN(json["StageBonus"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "StageBonus", this.StageBonus);
			}
			if (json.ContainsKey("AvatarIdx"))
			{
				this.AvatarIdx = int.Parse(GetN(json["AvatarIdx"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "AvatarIdx", this.AvatarIdx);
			}
			if (json.ContainsKey("AvatarLimit"))
			{
				this.AvatarLimit = int.Parse(GetN(json["AvatarLimit"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "AvatarLimit", this.AvatarLimit);
			}
			if (json.ContainsKey("BattleScoreRank"))
			{
				this.BattleScoreRank = int.Parse(GetN(json["BattleScoreRank"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "BattleScoreRank", this.BattleScoreRank);
			}
			if (json.ContainsKey("Server"))
			{
				this.Server = int.Parse(GetN(json["Server"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Server", this.Server);
			}
            else
            {
				// A missing Server is derived from the current locale and, unlike a loaded one, is
				// not registered here.
				this.Server = Singleton<BackendManager>.Instance.GetServerIdx(Singleton<TextManager>.Instance.locale);
            }
			
			if (json.ContainsKey("IdleRank"))
			{
				this.IdleRank = int.Parse(GetN(json["IdleRank"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "IdleRank", this.IdleRank);
			}
			if (json.ContainsKey("IdleRankDamage"))
			{
				this.IdleRankDamage = double.Parse(GetN(json["IdleRankDamage"]), CultureInfo.InvariantCulture);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "IdleRankDamage", this.IdleRankDamage);
			}
			// An empty TimeZoneId counts as missing, and the system zone is used without
			// registering it.
			if (json.ContainsKey("TimeZoneId") && !string.IsNullOrEmpty(GetS(json["TimeZoneId"])))
			{
				this.TimeZoneId = GetS(json["TimeZoneId"]);
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "TimeZoneId", this.TimeZoneId);
			}
			else
			{
				this.TimeZoneId = Singleton<DataManager>.Instance.GetSystemTimeZoneId();
			}
			

			// There are always 4 slots: 0 weapon, 1 core, 2 spirit, 3 ring, matching the setters.
			// Entries past the fourth are ignored, and missing entries stay as empty slots with id
			// 0.
			if (json.ContainsKey("Equipments"))
			{
				this.Equipments = new EquipmentData[4];
				var _list = GetList(json["Equipments"]);
				for (int i = 0; i < 4; i++)
				{
					this.Equipments[i] = new EquipmentData();
					if (_list.Count > i)
					{
						LitJson.JsonData eq = GetMap(_list[i]);
						this.Equipments[i].id = int.Parse(GetN(eq["id"]), CultureInfo.InvariantCulture);
						this.Equipments[i].level = int.Parse(GetN(eq["level"]), CultureInfo.InvariantCulture);
						this.Equipments[i].limit = int.Parse(GetN(eq["limit"]), CultureInfo.InvariantCulture);
					}
				}
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Equipments", this.Equipments.CheckData());
			}
			else
			{
				this.Equipments = new EquipmentData[4];
				for (int i = 0; i < 4; i++)
				{
					this.Equipments[i] = new EquipmentData();
				}
			}

			if (json.ContainsKey("Skills"))
			{
				var _list = GetList(json["Skills"]);
				// The array length follows the saved list, so any number of skills is kept; only a
				// missing key gives the six empty default slots.
				this.Skills = new EquipmentData[_list.Count];
				for (int i = 0; i < _list.Count; i++)
				{
					this.Skills[i] = new EquipmentData();
					LitJson.JsonData eq = GetMap(_list[i]);
					this.Skills[i].id = int.Parse(GetN(eq["id"]), CultureInfo.InvariantCulture);
					this.Skills[i].level = int.Parse(GetN(eq["level"]), CultureInfo.InvariantCulture);
					this.Skills[i].limit = int.Parse(GetN(eq["limit"]), CultureInfo.InvariantCulture);
				}
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Skills", this.Skills.CheckData());
			}
			else
			{
				// Default slots are not registered with DataManager.
				this.Skills = new EquipmentData[6];
				for (int i = 0; i < 6; i++)
				{
					this.Skills[i] = new EquipmentData();
				}
			}

			// No default array is built here, so without this key OptionDatas keeps its default
			// null.
			if (json.ContainsKey("OptionDatas"))
			{
				var _list = GetList(json["OptionDatas"]);
				this.OptionDatas = new OptionData[_list.Count];
				for (int i = 0; i < _list.Count; i++)
				{
					this.OptionDatas[i] = new OptionData();
					LitJson.JsonData eq = GetMap(_list[i]);
					this.OptionDatas[i].id = (Stat)int.Parse(GetN(eq["id"]), CultureInfo.InvariantCulture);
					this.OptionDatas[i].grade = int.Parse(GetN(eq["grade"]), CultureInfo.InvariantCulture);
					this.OptionDatas[i].value = double.Parse(GetN(eq["value"]), CultureInfo.InvariantCulture);
					this.OptionDatas[i].isLock = GetBool(eq["isLock"]);
				}
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "OptionDatas", this.OptionDatas.CheckData());
			}

			// The three slots are built before reading, so a shorter saved list leaves the rest
			// empty and Math.Min drops extra entries. Example: two saved entries fill slots 0 and
			// 1, and slot 2 stays id 0.
			this.CostumeEquipments = new EquipmentData[3];
			for (int i = 0; i < this.CostumeEquipments.Length; i++)
			{
				this.CostumeEquipments[i] = new EquipmentData();
			}

			if (json.ContainsKey("CostumeEquipments"))
			{
				var _list = GetList(json["CostumeEquipments"]);
				var length = Math.Min(_list.Count, this.CostumeEquipments.Length);
				for (int i = 0; i < length; i++)
				{
					this.CostumeEquipments[i] = new EquipmentData();

					LitJson.JsonData eq = GetMap(_list[i]);
					this.CostumeEquipments[i].id = int.Parse(GetN(eq["id"]), CultureInfo.InvariantCulture);
					this.CostumeEquipments[i].level = int.Parse(GetN(eq["level"]), CultureInfo.InvariantCulture);
					this.CostumeEquipments[i].limit = int.Parse(GetN(eq["limit"]), CultureInfo.InvariantCulture);
				}
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "CostumeEquipments", this.CostumeEquipments.CheckData());
			}

			// Three empty slots are prepared first; saved entries then replace them from slot 0
			// upward.
			this.KnightParts = new EquipmentData[3];
			for (int i = 0; i < this.KnightParts.Length; i++)
			{
				this.KnightParts[i] = new EquipmentData();
			}
			if (json.ContainsKey("KnightParts"))
			{
				var _list = GetList(json["KnightParts"]);
				for (int i = 0; i < _list.Count; i++)
				{
					this.KnightParts[i] = new EquipmentData();

					LitJson.JsonData eq = GetMap(_list[i]);
					this.KnightParts[i].id = int.Parse(GetN(eq["id"]), CultureInfo.InvariantCulture);
					this.KnightParts[i].level = int.Parse(GetN(eq["level"]), CultureInfo.InvariantCulture);
					this.KnightParts[i].limit = int.Parse(GetN(eq["limit"]), CultureInfo.InvariantCulture);
				}
				Singleton<DataManager>.Instance.RegistUserData(this.tableName, "KnightParts", this.KnightParts.CheckData());
			}
		}

		/// <summary>
		/// Defaults for a new profile: level 1, no exp, empty slots, server taken from the locale
		/// and time zone taken from the system.
		/// </summary>
		public override UserData Create(string name)
		{
			UnityEngine.Debug.Log("PlayerData.Create");
			this.tableName = name;

			this.Exp = 0;
			this.Level = 1;
			this.StageBonus = 0;

			// The new profile takes the nickname BackendManager offers. Create registers nothing
			// with DataManager, unlike the JSON constructor.
			this.nickname = Singleton<BackendManager>.Instance.FreeNick;

			this.Equipments = new EquipmentData[4];
			for (int i = 0; i < this.Equipments.Length; i++)
			{
				this.Equipments[i] = new EquipmentData();
			}

			this.Skills = new EquipmentData[6];
			for (int i = 0; i < this.Skills.Length; i++)
			{
				this.Skills[i] = new EquipmentData();
			}

			this.CostumeEquipments = new EquipmentData[3];
			for (int i = 0; i < this.CostumeEquipments.Length; i++)
			{
				this.CostumeEquipments[i] = new EquipmentData();
			}
			this.Server = Singleton<BackendManager>.Instance.GetServerIdx(Singleton<TextManager>.Instance.locale);
			this.TimeZoneId = Singleton<DataManager>.Instance.GetSystemTimeZoneId();
			this.KnightParts = new EquipmentData[3];
			for (int i = 0; i < this.KnightParts.Length; i++)
			{
				this.KnightParts[i] = new EquipmentData();
			}

			return this;
		}

		#endregion //Function

		#region GetN/Set
		public void SetOptionData(List<OptionData> datas)
		{
			// Each element is copied into a new OptionData, so later edits to the caller's objects
			// do not reach the stored array. Nothing is saved here.
			this.OptionDatas = new OptionData[datas.Count];
			for (int i = 0; i < datas.Count; i++)
			{
				this.OptionDatas[i] = new OptionData();
				this.OptionDatas[i].id = datas[i].id;
				this.OptionDatas[i].grade = datas[i].grade;
				this.OptionDatas[i].isLock = datas[i].isLock;
				this.OptionDatas[i].value = datas[i].value;
			}
		}

		public void SetWeapon(int id, int level, int limit)
		{
			// When the array is missing, a four-slot array is created whose other slots stay null
			// until set.
			if (this.Equipments == null)
			{
				this.Equipments = new EquipmentData[4];
			}
			// The slot object is replaced, not edited, and nothing is saved; the caller saves.
			this.Equipments[0] = new EquipmentData();
			this.Equipments[0].id = id;
			this.Equipments[0].level = level;
			this.Equipments[0].limit = limit;
		}

		public void SetCore(int id, int level, int limit)
		{
			if (this.Equipments == null)
			{
				this.Equipments = new EquipmentData[4];
			}
			this.Equipments[1] = new EquipmentData();
			this.Equipments[1].id = id;
			this.Equipments[1].level = level;
			this.Equipments[1].limit = limit;
		}

		public void SetRing(int id, int level, int limit)
		{
			if (this.Equipments == null)
			{
				this.Equipments = new EquipmentData[4];
			}
			this.Equipments[3] = new EquipmentData();
			this.Equipments[3].id = id;
			this.Equipments[3].level = level;
			this.Equipments[3].limit = limit;
		}

		/// <summary>
		/// A fresh slot object is created, so the spirit's limit is always 0.
		/// </summary>
		public void SetSpirit(int id, int level)
		{
			if (this.Equipments == null)
			{
				this.Equipments = new EquipmentData[4];
			}
			this.Equipments[2] = new EquipmentData();
			this.Equipments[2].id = id;
			this.Equipments[2].level = level;
		}

		public void SetSkill(EquipmentData[] skills)
		{
			// Stores the caller's array itself, so later changes to that array show up here.
			this.Skills = skills;
		}



		/// <summary>
		/// Builds the save payload from changed fields only; array fields are compared through
		/// CheckData.
		/// </summary>
		public override Param GetParam()
		{
			Param param = new Param();
	

			// Normalising null to "" keeps null out of both the comparison and the payload.
			if (this.nickname == null)
				this.nickname = "";
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "nickname", this.nickname))
				param.Add("nickname", this.nickname);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Exp", this.Exp))
				param.Add("Exp", this.Exp);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Level", this.Level))
				param.Add("Level", this.Level);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "StageBonus", this.StageBonus))
				param.Add("StageBonus", this.StageBonus);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "BattleScore", this.BattleScore))
				param.Add("BattleScore", this.BattleScore);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "AvatarIdx", this.AvatarIdx))
				param.Add("AvatarIdx", this.AvatarIdx);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "AvatarLimit", this.AvatarLimit))
				param.Add("AvatarLimit", this.AvatarLimit);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "BattleScoreRank", this.BattleScoreRank))
				param.Add("BattleScoreRank", this.BattleScoreRank);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "IdleRank", this.IdleRank))
				param.Add("IdleRank", this.IdleRank);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "IdleRankDamage", this.IdleRankDamage))
				param.Add("IdleRankDamage", this.IdleRankDamage);

			// The array is compared through its CheckData result, and on change every slot is
			// copied into the payload, not just the changed ones.
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Equipments", this.Equipments.CheckData()))
			{
				EquipmentDecrypted[] encryptlist = new EquipmentDecrypted[this.Equipments.Length];
				for (int i = 0; i < encryptlist.Length; i++)
				{
					encryptlist[i] = new EquipmentDecrypted(this.Equipments[i]);
				}
				param.Add("Equipments", encryptlist);
			}

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Skills", this.Skills.CheckData()))
			{
				EquipmentDecrypted[] encryptlist = new EquipmentDecrypted[this.Skills.Length];
				for (int i = 0; i < encryptlist.Length; i++)
				{
					encryptlist[i] = new EquipmentDecrypted(this.Skills[i]);
				}
				param.Add("Skills", encryptlist);
			}

			// OptionDatas goes into the payload as the array itself, without the slot copy used
			// for the equipment arrays.
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "OptionDatas", this.OptionDatas.CheckData()))
				param.Add("OptionDatas", this.OptionDatas);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Stage", this.Stage))
				param.Add("Stage", this.Stage);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Server", this.Server))
				param.Add("Server", this.Server);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "CostumeEquipments", this.CostumeEquipments.CheckData()))
			{
				EquipmentDecrypted[] encryptlist = new EquipmentDecrypted[this.CostumeEquipments.Length];
				for (int i = 0; i < encryptlist.Length; i++)
				{
					encryptlist[i] = new EquipmentDecrypted(this.CostumeEquipments[i]);
				}
				param.Add("CostumeEquipments", encryptlist);
			}

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "TimeZoneId", this.TimeZoneId))
				param.Add("TimeZoneId", this.TimeZoneId);

			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "KnightParts", this.KnightParts.CheckData()))
			{
				EquipmentDecrypted[] encryptlist = new EquipmentDecrypted[this.KnightParts.Length];
				for (int i = 0; i < encryptlist.Length; i++)
				{
					encryptlist[i] = new EquipmentDecrypted(this.KnightParts[i]);
				}
				param.Add("KnightParts", encryptlist);
			}

			return param;
		}

		public void PlayerLevelup(int level)
		{
			// Only raises the level; an equal or lower value does nothing and saves nothing.
			if (this.Level < level)
			{
				this.Level = level;
				this.SaveData(false, true);

				// The mission gets the absolute level, not the number of levels gained.
				Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Account_Level, level, 0, false);

				// Each refresh runs only when that manager exists, so the level can be raised
				// without them.
				if (Singleton<ContentLockManager>.HasInstance)
				{
					Singleton<ContentLockManager>.Instance.UpdateContents();

				}
                if (Singleton<UIManager>.HasInstance)
                {
                    Singleton<UIManager>.Instance.UpdateSkillSet();
                }
			}
		}

		public void LevelupStageBonus()
		{
			this.StageBonus++;
			this.SaveData(false, true);
		}

		public void ChargeExp(double exp)
		{
			this.Exp += exp;
			this.SaveData(false, true);
		}

		public void SetAvatar(int id, int limit)
		{
			this.AvatarIdx = id;
			this.AvatarLimit = limit;
			this.SaveData(false, true);
		}

		public void SetRank(int rank)
		{
			this.BattleScoreRank = rank;
			this.SaveData(false, true);
		}

		public override void SaveData(bool force = false, bool async = true)
		{
			base.SaveData(force, async);
		}

		public void UpdateIdleRankScore(double score)
		{
			// Keeps the best damage; a lower or equal score is dropped without saving.
			if (this.IdleRankDamage < score)
			{
				this.IdleRankDamage = score;
				this.SaveData();
			}
		}

		public void EquipCostume(int id, CostumeParts parts)
		{
			if (CostumeEquipments == null)
			{
				this.CostumeEquipments = new EquipmentData[3];
			}
			
			// The slot is the enum value minus one, so a part with value 1 uses slot 0. Equipping
			// the id already worn takes it off by zeroing the slot in place.
			if (this.CostumeEquipments[(int)parts - 1] != null && this.CostumeEquipments[(int)parts - 1].id == id)
			{
				this.CostumeEquipments[(int)parts - 1].id = 0;
				this.CostumeEquipments[(int)parts - 1].level = 0;
				this.CostumeEquipments[(int)parts - 1].limit = 0;
			}
			else
			{
				// Level and limit are copied from the owned costume data at equip time.
				var info = Singleton<DataManager>.Instance.GetCostumeData(id);

				this.CostumeEquipments[(int)parts - 1] = new EquipmentData();
				this.CostumeEquipments[(int)parts - 1].id = id;
				this.CostumeEquipments[(int)parts - 1].level = info.level;
				this.CostumeEquipments[(int)parts - 1].limit = info.limit;

				// 착용 Mission ++
				Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Costume_Equip, 1, (int)parts, true);
				MissionType missioneType = (parts == CostumeParts.Head) ? MissionType.Costume_Head_Equip : (parts == CostumeParts.Body)? MissionType.Costume_Body_Equip:MissionType.Costume_Weapon_Equip;
				Singleton<DataManager>.Instance.UpdateMissionCount(missioneType, 1, id, true);
			}

			// Missions are counted only when putting something on, never when taking it off. Head
			// and Body have their own specific mission types; every other part counts as the
			// weapon type.
			this.SaveData(false, true);
		}
					
		public int GetEquipCostumeId(CostumeParts parts)
		{
			// Example: a part value of 4 gives index 3, which grows the array to four slots; a
			// value of 0 or less returns 0.
			int index = (int)parts-1;
			if (index < 0)
			{
				return 0;
			}
			if (CostumeEquipments == null)
			{
				// The new slots are null, and a null slot reads as id 0.
				this.CostumeEquipments = new EquipmentData[Mathf.Max(3, index + 1)];
			}
			else if (CostumeEquipments.Length <= index)
			{
				Array.Resize(ref CostumeEquipments, Mathf.Max(3, index + 1));
			}
			
			return this.CostumeEquipments[index] != null ? this.CostumeEquipments[index].id : 0;
		}

		public void EquipKnightParts(int id, int level, KnightPartsType type)
		{
			if (this.KnightParts == null)
			{
				// Giving id 0, or the id already in the slot, clears the slot. A new equip sets
				// only id and level, so limit stays 0.
				this.KnightParts = new EquipmentData[3];
			}
			
			// A null slot always takes the else branch, so equipping id 0 into it stores an entry
			// whose id is 0.
			if (this.KnightParts[(int)type - 1] != null && (this.KnightParts[(int)type - 1].id == id || id == 0))
			{
				this.KnightParts[(int)type - 1].id = 0;
				this.KnightParts[(int)type - 1].level = 0;
				this.KnightParts[(int)type - 1].limit = 0;
			}
			else
			{
				this.KnightParts[(int)type - 1] = new EquipmentData();
				this.KnightParts[(int)type - 1].id = id;
				this.KnightParts[(int)type - 1].level = level;
			}

			this.SaveData(false, true);
		}

		public int GetKnightPartsId(CostumeParts parts)
		{
			if (this.KnightParts == null)
			{
				// The slot is the enum value minus one, and an empty slot reads as 0.
				this.KnightParts = new EquipmentData[3];
			}
			return this.KnightParts[(int)parts - 1] != null ? this.KnightParts[(int)parts - 1].id : 0;
		}

		public int GetKnightPartsLevel(CostumeParts parts)
		{
			if (this.KnightParts == null)
			{
				this.KnightParts = new EquipmentData[3];
			}
			// Reads the level the same way as the id, with an empty slot giving 0.
			return this.KnightParts[(int)parts - 1] != null ? this.KnightParts[(int)parts - 1].level : 0;
		}
		#endregion //GetN/Set
	}
}

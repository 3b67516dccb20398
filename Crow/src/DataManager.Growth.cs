/*
 * Keeps DataManager's cached user data, time zone and growth stats consistent. IsChangeUserData
 * compares each new field value with the snapshot in compareUserDatas and calls RegistUserData
 * only when the value differs. ResetUserDatas stops the pending coroutines and then empties every
 * cache. Time zone ids are resolved from the player table, the TimeZone chart or the system zone
 * list. Growth levelups write to the user tables and report progress to missions, and
 * CompleteLevelup schedules a delayed stat and battle score refresh. The stat getters multiply a
 * chart row's per-level increase by the user's level and round to the stat's Data_Round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using LitJson;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UniRx;
using User;
using static Newtonsoft.Json.JsonConvert;
using TimeZoneInfo = System.TimeZoneInfo;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Returns false only when a snapshot already exists for tableName/varName and equals val.
    /// Otherwise it passes val to RegistUserData and returns true. Arrays, lists and dictionaries
    /// are compared element by element with SequenceEqual, because Equals on them would compare
    /// references.
    /// </summary>
    public bool IsChangeUserData(string tableName, string varName, object val)
	{
		// With no snapshot for this pair, control falls through to the registration step. So the
		// first call for any table and field always reports a change.
		if (compareUserDatas.ContainsKey(tableName) && compareUserDatas[tableName].ContainsKey(varName))
		{
			// Types are matched exactly with GetType. A type not listed here, including a derived
			// type, goes to the Equals fallback at the end of the chain.
			if (val.GetType() == typeof(double[]))
			{
				if (((double[])val).SequenceEqual((double[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(int[]))
			{
				if (((int[])val).SequenceEqual((int[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(bool[]))
			{
				if (((bool[])val).SequenceEqual((bool[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(PlayerData.EquipmentData[]))
			{
				if (((PlayerData.EquipmentData[])val).SequenceEqual((PlayerData.EquipmentData[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(OptionData[]))
			{
				if (((OptionData[])val).SequenceEqual((OptionData[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(RewardBuffDecrypted[]))
			{
				if (((RewardBuffDecrypted[])val).SequenceEqual((RewardBuffDecrypted[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(SkillBonusDecrypted[]))
			{
				if (((SkillBonusDecrypted[])val).SequenceEqual((SkillBonusDecrypted[])compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(List<int>))
			{
				if (((List<int>)val).SequenceEqual((List<int>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(Dictionary<int, int>))
			{
				// Dictionaries are compared as sequences of key/value pairs in enumeration order.
				// The same entries stored in a different order can count as changed.
				if (((Dictionary<int, int>)val).SequenceEqual((Dictionary<int, int>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(Dictionary<int, List<int>>))
			{
				if (((Dictionary<int, List<int>>)val).SequenceEqual((Dictionary<int, List<int>>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(Dictionary<BattleManager.Type, int>))
			{
				if (((Dictionary<BattleManager.Type, int>)val).SequenceEqual((Dictionary<BattleManager.Type, int>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(Dictionary<int, List<SkillPotentialData>>))
			{
				if (((Dictionary<int, List<SkillPotentialData>>)val).SequenceEqual((Dictionary<int, List<SkillPotentialData>>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(Dictionary<PassType, int>))
			{
				if (((Dictionary<PassType, int>)val).SequenceEqual((Dictionary<PassType, int>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (val.GetType() == typeof(Dictionary<int, MissionProgressType[]>))
			{
				// Mission progress is compared by hand. Every key in the new map must exist in the
				// old map with an equal-length array and equal elements. Keys found only in the
				// old map are not checked. Example: old {1:[a,b]} and new {1:[a,b]} returns false,
				// while new {1:[a,c]} registers val and returns true.
				Dictionary<int, MissionProgressType[]> oldData = (Dictionary<int, MissionProgressType[]>)compareUserDatas[tableName][varName];
				Dictionary<int, MissionProgressType[]> newData = (Dictionary<int, MissionProgressType[]>)val;
				foreach (KeyValuePair<int, MissionProgressType[]> data in newData)
				{
					if (!oldData.ContainsKey(data.Key) || oldData[data.Key].Length != data.Value.Length)
					{
						RegistUserData(tableName, varName, val);
						return true;
					}
					else
					{
						for (int i = 0; i < data.Value.Length; i++)
						{
							if (oldData[data.Key][i] != data.Value[i])
							{
								RegistUserData(tableName, varName, val);
								return true;
							}
						}
					}
				}
				return false;
			}
			else if (val.GetType() == typeof(Dictionary<int, List<string>>))
			{
				if (((Dictionary<int, List<string>>)val).SequenceEqual((Dictionary<int, List<string>>)compareUserDatas[tableName][varName]))
				{
					return false;
				}
			}
			else if (compareUserDatas[tableName][varName].Equals(val))
			{
				return false;
			}
		}
		
		RegistUserData(tableName, varName, val);
		return true;
	}
	/// <summary>
	/// Coroutines are stopped before the collections are cleared, so no delayed refresh runs
	/// against emptied data. StatusManager and FirebaseUserDataManager are told first, and only if
	/// they exist.
	/// </summary>
	public void ResetUserDatas()
    {
        if (rewardBuffUiRefresh != null)
		{
			StopCoroutine(rewardBuffUiRefresh);
			rewardBuffUiRefresh = null;
		}

		if (Singleton<StatusManager>.HasInstance)
        {
			Singleton<StatusManager>.Instance.InvalidateStats();
        }

		if (Singleton<FirebaseUserDataManager>.HasInstance)
        {
            Singleton<FirebaseUserDataManager>.Instance.NotifyUserDataReset();
        }

		if (updateCoroutine != null)
        {
			StopCoroutine(updateCoroutine);
		}

        if (completeAutoStageMoveCoroutine != null)
        {
            StopCoroutine(completeAutoStageMoveCoroutine);
        }

        if (gachaRateUpCoroutine != null)
        {
            StopCoroutine(gachaRateUpCoroutine);
        }

        if (pendingAlertFlush != null)
        {
            StopCoroutine(pendingAlertFlush);
        }
        // The alert queue and the combat reward batch depth go back to their idle values even if
        // no flush coroutine was running.
        pendingAlertFlush = null;
        pendingAlerts = PendingAlert.None;
        combatRewardBatchDepth = 0;

		// Clearing these handles lets the next CompleteLevelup start a fresh coroutine instead of
		// stopping one that is already gone.
		updateCoroutine = null;
        completeAutoStageMoveCoroutine = null;
        gachaRateUpCoroutine = null;

		// The counters are disposed and replaced rather than set to zero. Subscribers of the old
		// instances do not receive values from the new ones.
		playTime?.Dispose();
		monsterKill?.Dispose();

		playTime = new LongReactiveProperty(0);
		monsterKill = new LongReactiveProperty(0);

		userDatas.Clear();
        // Clearing the snapshots makes IsChangeUserData report every field as changed the next
        // time it is called after the reset.
        compareUserDatas.Clear();
        eventTableIsolation.Clear();
        ResetUserDataCorruptionRepairState();
        weaponList.Clear();
		coreList.Clear();
		ringList.Clear();
		skillList.Clear();
		skillBonusList.Clear();
		avatarList.Clear();
		spiritList.Clear();
		costumeDatasWeapon.Clear();
		costumeDatasHead.Clear();
		costumeDatasBody.Clear();
		normalStageDatas.Clear();
		gachaDatas.Clear();
        artifactDatas = null;
		currentGachaRateUp.Clear();
        currentOfflineInfo = null;
        currentHottime = null;
        ResetHottimeCache();
        eventCoinDropCostType = CostType.None;
        currentDropEventCostType = CostType.None;
        isShowPassAccess = false;
        isShowPassMonster = false;
        _equipmentComposeCount = 0;
        refundSkillMTL = 0;
        refundSkillDatas = null;
        selfReportLog = string.Empty;
    }

    /// <summary>
    /// Takes the local UTC offset in seconds at ACManager's current time, then looks for a TimeZone
    /// chart row with the same Time and falls back to the first system zone with that offset. It
    /// returns an empty string if neither matches. Example: UTC+9 gives 32400, which matches a
    /// chart row whose Time is 32400.
    /// </summary>
    public string GetSystemTimeZoneId()
    {
        int offset = (int)TimeZoneInfo.Local.GetUtcOffset(ACManager.Instance.dateTime.ToUniversalTime()).TotalSeconds;
        if (chartDatas.ContainsKey(Chart.TableName.TimeZone))
        {
            Chart.TimeZoneInfo data = GetChart<Chart.TimeZoneTable>("TimeZone").rows.FirstOrDefault(x => x.Time == offset);
            if (data != null) return data.TimeZoneId;
        }

        TimeZoneInfo info = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(x => x.GetUtcOffset(ACManager.Instance.dateTime.ToUniversalTime()).TotalSeconds == offset);
        if (info != null) return info.Id;

        return "";
    }

    /// <summary>
    /// Returns an empty string when the Player table is not loaded.
    /// </summary>
    public string GetTimeZoneId()
    {
        if (userDatas.ContainsKey(User.TableName.Player))
        {
            return ((PlayerData)userDatas[User.TableName.Player]).TimeZoneId;
        }

        return "";
    }

    /// <summary>
    /// Resolution order: an empty id gives the local zone, a system zone id gives that zone, and a
    /// chart id gives a custom fixed-offset zone with no daylight saving. An id missing from the
    /// chart gives the local zone. If the chart is not loaded, offset stays 0 and the custom zone
    /// is UTC+0 under the given id.
    /// </summary>
    public TimeZoneInfo GetTimeZoneInfo(string timeZoneId)
    {
        if (string.IsNullOrEmpty(timeZoneId)) return TimeZoneInfo.Local;

        if (TimeZoneInfo.GetSystemTimeZones().Any(x => x.Id == timeZoneId))
        {
            return TimeZoneInfo.GetSystemTimeZones().SingleOrDefault(x => x.Id == timeZoneId);
        }

        int offset = 0;
        if (chartDatas.ContainsKey(Chart.TableName.TimeZone))
        {
            var timeZoneChart = GetChart<Chart.TimeZoneTable>("TimeZone");
            if (timeZoneChart.rows.Any(x => x.TimeZoneId == timeZoneId))
            {
                offset = timeZoneChart.rows.SingleOrDefault(x => x.TimeZoneId == timeZoneId).Time;
            }
            else
            {
                return TimeZoneInfo.Local;
            }
        }

        // Example: a chart Time of 19800 becomes TimeSpan(0,0,19800), which is +05:30.
        // CreateCustomTimeZone throws if the offset is not a whole number of minutes or lies
        // outside ±14 hours.
        return TimeZoneInfo.CreateCustomTimeZone(timeZoneId, new TimeSpan(0, 0, offset), timeZoneId, timeZoneId);
    }

	/// <summary>
	/// Arrays of different length are unequal. Otherwise every pair up to the first mismatch is
	/// written to the log.
	/// </summary>
	private bool isEqual(int[] arr1, int[] arr2)
	{
		if (arr1.Length != arr2.Length) return false;
		for(int ii = 0; ii < arr1.Length; ii++)
		{
			Debug.Log(arr1[ii] + " | " + arr2[ii]);
			if (arr1[ii] != arr2[ii]) return false;
		}
		return true;
	}

	/// <summary>
	/// Searches the Coin chart by CoinTable_Title first. It then searches the Treasure chart for a
	/// row whose Res_Image text equals the enum name, and returns the name localized through
	/// TextManager. It returns empty if neither chart matches, and SingleOrDefault throws if more
	/// than one row matches.
	/// </summary>
	public string GetCostName(CostType type)
	{
		if (GetChart<Chart.CoinTable>(Chart.TableName.Coin).rows.Any(x => x.CoinTable_Title == type))
		{
			return TextManager.Get(GetChart<Chart.CoinTable>(Chart.TableName.Coin).rows.SingleOrDefault(x => x.CoinTable_Title == type).Coin_Name);
		}
		else if (GetChart<Chart.GrowthRuneTable>(Chart.TableName.Treasure).rows.Any(x => x.Res_Image.ToString() == type.ToString()))
		{
			return TextManager.Get(GetChart<Chart.GrowthRuneTable>(Chart.TableName.Treasure).rows.SingleOrDefault(x => x.Res_Image.ToString() == type.ToString()).Treasure_Name);
		}
		return string.Empty;
	}

	/// <summary>
	/// Uses the same two-chart lookup as GetCostName but returns the row id, or 0 when no row
	/// matches.
	/// </summary>
	public int GetCostIdx(CostType type)
	{
		if (GetChart<Chart.CoinTable>(Chart.TableName.Coin).rows.Any(x => x.CoinTable_Title == type))
		{
			return GetChart<Chart.CoinTable>(Chart.TableName.Coin).rows.SingleOrDefault(x => x.CoinTable_Title == type).CoinTable_Id;
		}
		else if (GetChart<Chart.GrowthRuneTable>(Chart.TableName.Treasure).rows.Any(x => x.Res_Image.ToString() == type.ToString()))
		{
			return GetChart<Chart.GrowthRuneTable>(Chart.TableName.Treasure).rows.SingleOrDefault(x => x.Res_Image.ToString() == type.ToString()).TreasureTable_Id;
		}

        return 0;
	}

    /// <summary>
    /// The completion callback is registered before TransactionTable, so it is in place when the
    /// transaction finishes. The popup is shown only if a PopupManager exists at that moment.
    /// </summary>
    public void SaveUserData(bool showMessage)
    {
        if (showMessage)
        {
            Singleton<BackendManager>.Instance.SaveTransactionComplete(() => {
                if (Singleton<PopupManager>.HasInstance)
                {
                    Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Data_Save/Complete"));
                }
            });
        }
        Singleton<BackendManager>.Instance.TransactionTable(false);
    }

    /// <summary>
    /// Every loaded table calls SaveData(false, true) first, and then a single transaction is sent.
    /// The completion message is always requested.
    /// </summary>
    public void SaveAllData()
    {
        foreach (KeyValuePair<string, UserData> pair in userDatas)
        {
            pair.Value.SaveData(false, true);
        }

        Singleton<BackendManager>.Instance.SaveTransactionComplete(() => {
            if (Singleton<PopupManager>.HasInstance)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Data_Save/Complete"));
            }
        });
        Singleton<BackendManager>.Instance.TransactionTable(false);
    }

    /// <summary>
    /// Ids are returned in chart row order.
    /// </summary>
    public int[] GetGrowthLevelIds()
    {
        return ((GrowthLevelTable)chartDatas[Chart.TableName.StatGrow]).rows.Select(x => x.StatGrow_Id).ToArray();
    }

    public int[] GetGrowthHighIds()
    {
        return ((HighLevelTable)chartDatas[Chart.TableName.HighLevel]).rows.Select(x => x.HighStatGrowTable_Id).ToArray();
    }

    /// <summary>
    /// Array.Find returns null when no row has this stat, so reading the id then throws.
    /// </summary>
    public int GetGrowthLevelId(Stat stat)
    {
        return Array.Find(((GrowthLevelTable)chartDatas[Chart.TableName.StatGrow]).rows, x => x.Passive_Skill == stat).StatGrow_Id;
    }

    public int GetGrowthHighId(Stat stat)
    {
        return Array.Find(((HighLevelTable)chartDatas[Chart.TableName.HighLevel]).rows, x => x.Passive_Skill == stat).HighStatGrowTable_Id;
    }

    /// <summary>
    /// Joins each chart row with the user's level by finding its id's position in user.Id, then
    /// sorts by Sort_Index. An id missing from user.Id makes IndexOf return -1, and the indexing
    /// then throws.
    /// </summary>
    public List<GrowthLevelupList.Data> GetGrowthLevelupDatas()
    {
        if (!chartDatas.ContainsKey(Chart.TableName.StatGrow))
        {
            return null;		
        }

        GrowthLevelTable chart = (GrowthLevelTable)chartDatas[Chart.TableName.StatGrow];
        GrowthLevelData user = (GrowthLevelData)userDatas["GrwothData"];

        List<GrowthLevelupList.Data> datas = new List<GrowthLevelupList.Data>();

        for (int i = 0; i < chart.rows.Length; i++)
        {
            GrowthLevelupList.Data data = new GrowthLevelupList.Data();
            data.info = chart.rows[i];
            data.id = chart.rows[i].StatGrow_Id;
            data.level = user.Level[Array.IndexOf(user.Id, chart.rows[i].StatGrow_Id)];
            datas.Add(data);
        }

        return datas.OrderBy(x => x.info.Sort_Index).ToList();
    }

    /// <summary>
    /// Same join as GetGrowthLevelupDatas, but left in chart order without sorting.
    /// </summary>
    public List<GrowthLevelupHighList.Data> GetGrowthHighDatas()
    {
        if (!chartDatas.ContainsKey(Chart.TableName.HighLevel))
        {
            return null;
        }

        HighLevelTable chart = (HighLevelTable)chartDatas[Chart.TableName.HighLevel];
        GrowthHighData user = (GrowthHighData)userDatas["GrowthHighData"];

        List<GrowthLevelupHighList.Data> datas = new List<GrowthLevelupHighList.Data>();

        for (int i = 0; i < chart.rows.Length; i++)
        {
            GrowthLevelupHighList.Data data = new GrowthLevelupHighList.Data();
            data.info = chart.rows[i];
            data.id = chart.rows[i].HighStatGrowTable_Id;
            data.level = user.Level[Array.IndexOf(user.Id, chart.rows[i].HighStatGrowTable_Id)];
            datas.Add(data);
        }

        return datas;
    }

    /// <summary>
    /// The user level is raised first, so GetLevel below reads the new level for the mission
    /// update. The loop throws if two rows share the stat. If no row has the stat, row stays null
    /// and the mission call throws.
    /// </summary>
    public void GrowthLevelLevelup(Stat stat, int count)
    {
        GrowthLevelData user = (GrowthLevelData)userDatas["GrwothData"];
        user.Levelup(stat, count);

        GrowthLevelTable chart = (GrowthLevelTable)chartDatas[Chart.TableName.StatGrow];
        GrowthLevelInfo row = null;
        for (int i = 0; i < chart.rows.Length; i++)
        {
            if (chart.rows[i].Passive_Skill == stat)
            {
                if (row != null)
                {
                    throw new InvalidOperationException("Duplicate GrowthLevel row for stat " + stat);
                }
                row = chart.rows[i];
            }
        }
        // Reports both the level now reached and the number of levels gained in one mission
        // update.
        UpdateMissionCountPair(MissionType.Growth_StatGrow_Level,  user.GetLevel(row.StatGrow_Id), row.StatGrow_Id, false, MissionType.Growth_StatGrow_Level_Count, count, row.StatGrow_Id, true);
    }

    /// <summary>
    /// Same flow as GrowthLevelLevelup, against the HighLevel chart and the GrowthHighData table.
    /// </summary>
    public void GrowthHighLevelup(Stat stat, int count)
    {
        GrowthHighData user = (GrowthHighData)userDatas["GrowthHighData"];
        user.Levelup(stat, count);

        HighLevelTable chart = (HighLevelTable)chartDatas[Chart.TableName.HighLevel];
        HighLevelInfo row = null;
        for (int i = 0; i < chart.rows.Length; i++)
        {
            if (chart.rows[i].Passive_Skill == stat)
            {
                if (row != null)
                {
                    throw new InvalidOperationException("Duplicate HighLevel row for stat " + stat);
                }
                row = chart.rows[i];
            }
        }
        UpdateMissionCountPair(MissionType.Growth_High_Level, user.GetLevel(row.HighStatGrowTable_Id), row.HighStatGrowTable_Id, false, MissionType.Growth_High_Level_Count, count,  row.HighStatGrowTable_Id, true);
    }

	/// <summary>
	/// Waits one second before recalculating. Without a player character, player stats are updated
	/// before the battle score. With one, the battle score is computed inside the combat refresh
	/// scope and player stats are updated after it. Content locks are updated one frame later.
	/// </summary>
	private IEnumerator UpdateDelay()
	{
		yield return Yielders.Get(1.0f);

		bool hasPlayer = Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.GetPlayerCharacter() != null;
		if (!hasPlayer && Singleton<BattleManager>.HasInstance)
		{
			Singleton<BattleManager>.Instance.UpdatePlayerCharacterStat();
		}
		using (BattleScoreCombatRefreshScope.EnterIf(hasPlayer))
		{
			Singleton<StatusManager>.Instance.UpdateBattleScore();
			if (hasPlayer && Singleton<BattleManager>.HasInstance)
			{
				Singleton<BattleManager>.Instance.UpdatePlayerCharacterStat();
			}
		}

		yield return null;
		
		if (Singleton<ContentLockManager>.HasInstance)
		{
			Singleton<ContentLockManager>.Instance.UpdateContents();
		}
	}

    /// <summary>
    /// Stats are invalidated at once, but the refresh is restarted on every call. Example: calls at
    /// 0s, 0.4s and 0.8s produce a single UpdateDelay run, which recalculates at about 1.8s.
    /// </summary>
    public void CompleteLevelup()
    {
        if (Singleton<StatusManager>.HasInstance)
        {
            Singleton<StatusManager>.Instance.InvalidateStats();
        }

        if (updateCoroutine != null)
        {
            StopCoroutine(updateCoroutine);
        }
        updateCoroutine = StartCoroutine(UpdateDelay());
    }

    /// <summary>
    /// Result is Increase_Per_Traning times the level, rounded to Data_Round decimals with
    /// Math.Round's default banker's rounding. Example: 0.5 × 13 = 6.5 with Data_Round 0 gives 6.
    /// </summary>
    public double GetGrowthLevelStat(Stat stat)
    {
        GrowthLevelInfo row = FindGrowthLevelRow(stat);
        if (row == null)
        {
            return 0;
        }

        GrowthLevelData user = (GrowthLevelData)userDatas["GrwothData"];
        return Math.Round(row.Increase_Per_Traning * user.GetLevel(row.StatGrow_Id), GetPossesionInfo(stat).Data_Round);
    }

    /// <summary>
    /// Returns 0 when the table is not loaded, the stat has no row, or the row id is 0.
    /// </summary>
    public double GetGrowthHighStat(Stat stat)
    {
        if (!userDatas.ContainsKey("GrowthHighData")) 
        { 
            return 0; 
        }

        HighLevelInfo row = FindHighLevelRow(stat);
        if (row == null || row.HighStatGrowTable_Id == 0)
        {
            return 0;
        }

        GrowthHighData user = (GrowthHighData)userDatas["GrowthHighData"];
        return Math.Round(row.Increase_Per_Traning * user.GetLevel(row.HighStatGrowTable_Id), GetPossesionInfo(stat).Data_Round);
    }

    public double GetGrowthUpgradeStat(Stat stat)
    {
        GrowthUpgradeInfo row = FindGrowthUpgradeRow(stat);
        if (row == null || row.LevelStatGrow_Id == 0)
        {
            return 0;
        }

        // The GrowthUpgradeData table is read from the "GrowthLevelData" key, while
        // GetGrowthLevelStat reads "GrwothData".
        GrowthUpgradeData user = (GrowthUpgradeData)userDatas["GrowthLevelData"];
        return Math.Round(row.Increase_Per_Traning * user.GetLevel(row.LevelStatGrow_Id), GetPossesionInfo(stat).Data_Round);
    }

    public double GetGrowthRuneStat(Stat stat)
    {
        GrowthRuneInfo row = FindGrowthRuneRow(stat);
        if (row == null || row.TreasureTable_Id == 0)
        {
            return 0;
        }

		GrowthRuneData user = (GrowthRuneData)userDatas["TreasureData"];
		return Math.Round(row.Increase_Per_Treasure * user.GetLevel(row.TreasureTable_Id), GetPossesionInfo(stat).Data_Round);
	}

	/// <summary>
	/// A JobStage index of 1 adds nothing. Otherwise the row for idx − 1 is used, or
	/// FindJobStageRowOrMax's fallback row. Its reward values for this stat are summed with the
	/// stat's entries in the current option preset. Example: idx 4 reads row 3.
	/// </summary>
	public double GetGrowthOptionStat(Stat stat)
	{
		int idx = GetStageIdx(BattleManager.Type.JobStage);
		if (idx == 1)
		{
			return 0;
		}

		double ret = 0;
		JobStageTable chart = GetChart<JobStageTable>(Chart.TableName.JobStage);
		JobStageInfo row = FindJobStageRowOrMax(chart.rows, idx - 1);

		for (int i = 0; i < row.Reward_Possesion_Type.Length; i++)
		{
			if (row.Reward_Possesion_Type[i] == stat)
			{
				ret += row.Reward_Possesion_Value[i];
			}
		}
		List<OptionData> datas = GetTable<GrowthOptionData>(User.TableName.GrowthOption).Preset[GetOptionSetNum()];
		for (int i = 0; i < datas.Count; i++)
		{
			if (datas[i].id == stat)
			{
				ret += datas[i].value;
			}
		}
		return ret;
	}

	/// <summary>
	/// Avatars at level 0 contribute nothing, even if GetStat would return a value for them.
	/// </summary>
	public double GetAvatarStat(Stat stat)
	{
		var datas = GetAvatarDatas();
		double ret = 0;
		for (int i = 0; i < datas.Count; i++)
		{
			if (datas[i].level != 0)
			{
				ret += datas[i].GetStat(stat);
			}
		}
		return ret;
	}

	/// <summary>
	/// Only skills above level 0 count. The limit stat adds its value on a type match. For move and
	/// attack speed, a passive skill with no conditions, duration or stack count and a matching
	/// Passive_Stat_Type also adds its current coefficient view value.
	/// </summary>
	public double GetSkillStat(Stat stat)
	{
		List<SkillList.Data> datas = GetSkillListDatas();
		double ret = 0;
		for (int i = 0; i < datas.Count; i++)
		{
			SkillList.Data data = datas[i];
			if (data.level <= 0)
			{
				continue;
			}

			if (data.limitStat.type == stat)
			{
				ret += data.limitStat.value;
			}

			if (stat == Stat.Move_Speed_Val || stat == Stat.Attack_Speed_Val)
			{
				SkillInfo info = data.limitInfo;
				if (info != null
					&& info.Skill_Type == SkillType.Passive
					&& info.Condition_Type_1 == SkillPassiveConditionType1.None
					&& info.Condition_Type_2 == SkillPassiveConditionType2.None
					&& info.Duration_Time == 0
					&& info.Skill_Count_Stack == 0
					&& info.Passive_Stat_Type == stat)
				{
					ret += data.GetCurrentSkillCoefficientViewValue();
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// Ids are returned in chart row order, like GetGrowthLevelIds.
	/// </summary>
	public int[] GetGrowthUpgradeIds()
	{
		GrowthUpgradeTable chart = (GrowthUpgradeTable)chartDatas[Chart.TableName.LevelStatGrow];
		int[] ret = new int[chart.rows.Length];
		for (int i = 0; i < chart.rows.Length; i++)
		{
			ret[i] = chart.rows[i].LevelStatGrow_Id;
		}
		return ret;
	}

	/// <summary>
	/// Throws when no LevelStatGrow row has this stat, because Array.Find returns null.
	/// </summary>
	public int GetGrowthUpgradeId(Stat stat)
	{
		return Array.Find(((GrowthUpgradeTable)chartDatas[Chart.TableName.LevelStatGrow]).rows, x => x.Passive_Skill == stat).LevelStatGrow_Id;
	}
}

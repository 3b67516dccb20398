/*
 * Skill, skill-bonus, reward-buff, purchase, spirit and dungeon operations of the shared
 * DataManager, all keyed into two string-indexed stores: chartDatas for static table rows and
 * userDatas for mutable player records. Most mutators follow the same order: cast the user record,
 * lazily create missing arrays, change values, persist with SaveData(false, true), then notify
 * StatusManager, mission counters, UIManager or Firebase. Reward buffs keep their end time as a
 * string, which is parsed and compared against ACManager's current dateTime; once ads are removed
 * their remaining time reads as -1 and their stat applies without expiry. Spirit data is cached in
 * spiritList. Dungeon clears validate, roll rewards, spend tickets and record progress, in that
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using UnityEngine;

public partial class DataManager : Singleton<DataManager>
{
    #region Skill
    public int GetSkillSlotUnlockLevel(Int32 slotIdx)
    {
        // The slot index is zero-based, but the constant key is built from slotIdx + 1, so slot 0
        // reads the key formatted with 1. The constant is truncated to int.
        return (int)GetConstValue(string.Format(unlockConstFormat, slotIdx + 1));
    }

    public void LevelupSkill(int id)
    {
        var data = (User.SkillData)userDatas["SkillData"];
        data.Levelup(id);
        // The persisted record changes first so that UpdateSkillData(id) recomputes from the new
        // level.
        UpdateSkillData(id);
    }

    public void LimitupSkill(int id, int useCount)
    {
        var data = (User.SkillData)userDatas["SkillData"];
        data.LimitUp(id, useCount);
        UpdateSkillData(id);
        // Of the three skill mutators here, only the limit-up also recalculates the battle score.
        Singleton<StatusManager>.Instance.UpdateBattleScore();
    }

    public void BreakSkill(int id, int useCount)
    {
        var data = (User.SkillData)userDatas["SkillData"];
        data.Break(id, useCount);
        UpdateSkillData(id);
    }
    #endregion Skill

    #region StringArray
    public string[] GetStringArray(int id)
    {
        var data = (Chart.StringArrayTable)chartDatas["StringArray"];
        // Expects one row per id; SingleOrDefault throws if two rows share the same
        // StringArrayTable_Id.
        return data.rows.SingleOrDefault(x => x.StringArrayTable_Id == id).Reference_Column;
    }
    #endregion StringArray

    #region Skill Bonus
    public Chart.SkillBonusInfo[] GetSkillBonusInfo()
    {
        return ((Chart.SkillBonusTable)chartDatas["SkillBonus"]).rows;
    }

    public void ChargeSkillExp(Chart.SkillAttribute property)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        // SkillBonus is created on first use, so callers never need to initialise it.
        if (userData.SkillBonus == null)
            userData.CreateSkillBonus();

        var data = userData.SkillBonus.SingleOrDefault(x => x.attribute == property);
        data.exp++;
        // The persisted counter is saved before the in-memory skillBonusList entry is bumped,
        // keeping both at the same exp.
        userData.SaveData(false, true);
        SkillBonusList.Data skillBonusData = skillBonusList.SingleOrDefault(x => x.info.Skill_Property == property);
        skillBonusData.exp.Value++;
    }

    public SkillBonusList.Data LevelupSkillBonus(Chart.SkillAttribute attribute, int useExp)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        if (userData.SkillBonus == null)
            userData.CreateSkillBonus();

        var data = userData.SkillBonus.SingleOrDefault(x => x.attribute == attribute);
        // useExp is subtracted as given, with no check against the stored exp; the caller decides
        // the cost.
        data.exp -= useExp;
        data.level++;
        userData.SaveData(false, true);

        // The level mission receives the new absolute level, while the count mission adds 1 with
        // the trailing true flag.
        UpdateMissionCount(Chart.MissionType.Skill_Bonus_Level, data.level, (int)attribute);
        UpdateMissionCount(Chart.MissionType.Skill_Bonus_Level_Count, 1, (int)attribute, true);

        SkillBonusList.Data skillBonusData = UpdateSkillBonusData(attribute);
        // The scope is entered only when a battle player exists, the same condition that guards
        // the player stat refresh inside it.
        using (BattleScoreCombatRefreshScope.EnterIf(Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.GetPlayerCharacter() != null))
        {
            Singleton<StatusManager>.Instance.UpdateBattleScore();
            if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.GetPlayerCharacter() != null)
            {
                Singleton<BattleManager>.Instance.UpdatePlayerCharacterStat();
            }
        }

        return skillBonusData;
    }
    #endregion Skill Bonus

    #region Reward Buff
    public Chart.Stat[] GetRewardBuffStats()
    {
        // The stat list comes only from the level-1 row.
        var info = FindRewardBuffInfo(1);
        return info.RewardBuff_Type;
    }

    public int GetRewardBuffNeedExp(Chart.Stat stat, int level)
    {
        Chart.RewardBuffInfo info = FindRewardBuffInfo(level);
        if (info != null)
        {
            int index = Array.IndexOf(info.RewardBuff_Type, stat);
            // Returns the level row's RewardBuff_Exp for any stat, or 0 when no row matches the
            // level.
            return info.RewardBuff_Exp;
        }
        return 0;
    }

    /// <summary>
    /// Builds one view entry per persisted buff, combining user progress with values from the chart
    /// row of its current level.
    /// </summary>
    public List<BuffList.Data> GetRewardBuffList()
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        if (userData.RewardBuff == null)
            userData.CreateRewardBuff();

        List<BuffList.Data> datas = new List<BuffList.Data>();
        for (int i = 0; i < userData.RewardBuff.Length; ++i)
        {
            BuffList.Data data = new BuffList.Data();
            data.id = userData.RewardBuff[i].id;
            data.statType = userData.RewardBuff[i].stat;
            data.level = userData.RewardBuff[i].level;
            data.currentExp = userData.RewardBuff[i].exp;

            var info = FindRewardBuffInfo(data.level);
            if (info != null)
            {
                int index = Array.IndexOf(info.RewardBuff_Type, data.statType);
                // The value is picked by the stat's position in RewardBuff_Type; for example, a
                // stat at index 2 takes RewardBuff_Value[2].
                data.statValue = info.RewardBuff_Value[index];
                data.needExp = info.RewardBuff_Exp;
            }

            data.endTime = userData.RewardBuff[i].endTime.ToDateTime();
            // With ads removed this is -1 rather than a countdown.
            data.remainTime = GetRewardBuffRemainTime(data.statType);

            datas.Add(data);
        }
        return datas;
    }

    public int GetRewardBuffRemainTime(Chart.Stat stat)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        // Checked before the lazy creation, so with ads removed the buff array is left as it is.
        if (userData.IsRemoveAdvertise)
            return -1;

        if (userData.RewardBuff == null)
            userData.CreateRewardBuff();

        var statBuff = userData.RewardBuff.SingleOrDefault(x => x.stat == stat);
        if (statBuff == null || string.IsNullOrEmpty(statBuff.endTime))
            return 0;

        // Whole seconds remaining, truncated; an end time 90.7 s ahead gives 90, and a past or
        // missing end time gives 0.
        var span = statBuff.endTime.ToDateTime() - ACManager.Instance.dateTime;
        if (span.TotalSeconds > 0d)
            return (int)span.TotalSeconds;
        return 0;
    }

    public void ChargeRewardBuffExp()
    {
        ChargeRewardBuffExp(1);
    }

    public void ChargeRewardBuffExp(int killCount)
    {
        if (killCount <= 0)
            return;
        // Each eligible buff gains the constant times killCount; a constant of 5 and 3 kills add
        // 15.
        var addExp = (int)GetConstValue("RewardBuff_Enemy_Kill_Exp_Obtain") * killCount;
        var userData = (User.PeriodData)userDatas["PeriodicData"];

        // Creating the array alone counts as a change, so it is saved even when no buff gains exp.
        bool dirty = false;
        if (userData.RewardBuff == null)
        {
            userData.CreateRewardBuff();
            dirty = true;
        }
        for (int i = 0; i < userData.RewardBuff.Length; ++i)
        {
            var rewardBuff = userData.RewardBuff[i];
            int restTime = GetRewardBuffRemainTime(rewardBuff.stat);
            // Nonzero covers active buffs and also every buff once ads are removed, because the
            // remaining time is then -1.
            if (restTime != 0)
            {
                rewardBuff.exp += addExp;
                dirty = true;
            }
        }

        if (!dirty)
            return;
        userData.SaveData(false, true);

        // At most one pending refresh is kept, so bursts of kills trigger a single UI update;
        // StartCoroutine is only called while this component is active and enabled.
        if (rewardBuffUiRefresh == null && isActiveAndEnabled)
            rewardBuffUiRefresh = StartCoroutine(RefreshRewardBuffUiSoon());
    }

    private IEnumerator RefreshRewardBuffUiSoon()
    {
        // Realtime wait, so the delay is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(0.25f);
        // The handle is cleared before refreshing so that the next charge can schedule a new
        // refresh.
        rewardBuffUiRefresh = null;
        if (Singleton<UIManager>.HasInstance)
            Singleton<UIManager>.Instance.UpdateBuffList();
        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.UpdatePopup<PopupBuff>();
    }

    public int GetRewardBuffUseCount(Chart.Stat stat)
    {
        int remainTime = GetRewardBuffRemainTime(stat);
        if (remainTime == 0)
            return 0;

        float applyTime = (float)GetConstValue("RewardBuff_Apply_Time");
        // Counts apply-time periods still covered, rounded up: 1500 s left with a 600 s apply time
        // gives 2.5, reported as 3. A remaining time of -1 rounds up to 0 when the apply time
        // exceeds one second.
        return Mathf.CeilToInt(remainTime / applyTime);
    }

    public void RewardBuffOn(Chart.Stat stat)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        if (userData.RewardBuff == null)
            userData.CreateRewardBuff();

        var statBuff = userData.RewardBuff.SingleOrDefault(x => x.stat == stat);
        // An active buff is extended from its current end time: 100 s left plus a 1800 s apply
        // time ends 1900 s from now. Otherwise the new period starts now.
        if (GetRewardBuffRemainTime(stat) > 0)
            statBuff.endTime = statBuff.endTime.ToDateTime().AddSeconds(GetConstValue("RewardBuff_Apply_Time")).ToString();
        else
            statBuff.endTime = ACManager.Instance.dateTime.AddSeconds(GetConstValue("RewardBuff_Apply_Time")).ToString();
        userData.SaveData(false, true);

        Singleton<StatusManager>.Instance.UpdateBattleScore();
    }

    public void RewardBuffFirstOn(Chart.Stat stat)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        if (userData.RewardBuff == null)
            userData.CreateRewardBuff();

        var statBuff = userData.RewardBuff.SingleOrDefault(x => x.stat == stat);
        // Sets the end time from now using the first-apply duration, replacing any time that was
        // left.
        statBuff.endTime = ACManager.Instance.dateTime.AddSeconds(GetConstValue("RewardBuff_First_Apply_Time")).ToString();
        userData.SaveData(false, true);

        Singleton<StatusManager>.Instance.UpdateBattleScore();
    }

    // 설정테이블에 만들 수 있는 최대레벨보다 유저데이터에 기록된 최대레벨이 클 경우에 해당 문제를 해결하기 위한 로직
    private void CheckRewardBuffMaxLevel()
    {
        var playerBuffConstInfo = GetChart<Chart.RewardBuffTable>("RewardBuff");
        var userData = GetTable<User.PeriodData>("PeriodicData");
        // The largest RewardBufftable_Id is used as the top level, so table ids serve as level
        // numbers.
        var maxLevel = playerBuffConstInfo.rows.Max(x => x.RewardBufftable_Id);
        for (int i = 0; i < userData.RewardBuff.Length; ++i)
        {
            // 유저가 버그로 인하여 설정된 최대레벨 보다 높게되어있을경우 최대레벨로 맞춰줌
            if (userData.RewardBuff[i].level > maxLevel)
            {
                userData.RewardBuff[i].level = maxLevel;
            }
        }
    }

    /// <summary>
    /// Returns false when the stat has no buff or is already at the top level; otherwise raises the
    /// level by one, deducts exp and reports the change.
    /// </summary>
    public bool LevelupRewardBuff(Chart.Stat stat)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        if (userData.RewardBuff == null)
            userData.CreateRewardBuff();

        var buffInfo = userData.RewardBuff.SingleOrDefault(x => x.stat == stat);
        if (buffInfo != null)
        {
            // 유저데이터에 남아있는 레벨이 설정테이블에서 가장 높은레벨인 경우
            var ta = (Chart.RewardBuffTable)chartDatas["RewardBuff"];
            var maxLevel = ta.rows.Max(x => x.RewardBufftable_Id);
            // Looked up before the level increment, so the exp cost is that of the level being
            // left.
            var costInfo = FindRewardBuffInfo(buffInfo.level);
            if (maxLevel <= buffInfo.level)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Max_Level_Achieve"));
                return false;
            }
            buffInfo.level++;
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Bag/Avatar/Levelup/Btn/Max_Level"));
            // The exp is deducted without checking that enough has been stored; callers are
            // expected to check beforehand.
            buffInfo.exp -= costInfo.RewardBuff_Exp;
            Singleton<StatusManager>.Instance.UpdateBattleScore();

            // Maps the four listed stats to 1–4 and leaves every other stat at 0; the same number
            // keys the mission and the Firebase "type" field.
            int logType = 0;

            switch (stat)
            {
                case Chart.Stat.Last_Attack_Up_Per:
                    logType = 1;
                    break;
                case Chart.Stat.Exp_Up_Val:
                    logType = 2;
                    break;
                case Chart.Stat.Gold_Up_Val:
                    logType = 3;
                    break;
                case Chart.Stat.EquipMTL_Percent_Up_Val:
                    logType = 4;
                    break;
            }

            UpdateMissionCount(Chart.MissionType.RewardBuff_Level, buffInfo.level, logType);
            Singleton<FirebaseManager>.Instance.Log("log_buff_up",
            new FirebaseManager.LogParam("buff_lv", buffInfo.level.ToString()),
            new FirebaseManager.LogParam("type", logType.ToString()),
            new FirebaseManager.LogParam("skip_flag", IsRemoveAdvertise() ? "1" : "2")
            );

            Singleton<UIManager>.Instance.UpdateBuffList();

            return true;
        }

        return false;
    }

    public void PurchaseRemoveAdvertise()
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        userData.IsRemoveAdvertise = true;
        userData.SaveData(false, true);

        // The battle score changes because buffs with ad removal skip their expiry in
        // GetRewardBuffStat.
        Singleton<StatusManager>.Instance.UpdateBattleScore();
        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.CheckAutoSurprise();
            Singleton<UIManager>.Instance.UpdateFreeAdvertiseRemainTime();
        }
    }

    public void PurchaseAutoSurpriseBox()
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        userData.IsAutoSurpriseBox = true;
        userData.SaveData(false, true);

        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.CheckAutoSurprise();
        }
    }

    public void PurchaseAutoStageMove()
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        userData.IsAutoStageMove = true;
        userData.SaveData(false, true);

        // Besides the persisted purchase flag, the live GameManager setting is switched on at
        // once.
        if (!Singleton<GameManager>.Instance.isAutoStageMove)
        {
            Singleton<GameManager>.Instance.isAutoStageMove = true;
        }
    }
    #endregion Reward Buff

    #region Spirit
    public int[] GetPetIds()
    {
        var spiritData = (Chart.PetTable)chartDatas["SpiritStat"];
        // Spirit ids come from the "SpiritStat" chart in table order.
        return spiritData.rows.Select(x => x.Spirit_Id).ToArray();
    }

    public List<PetList.Data> GetPetListDatas()
    {
        // A non-empty cache is returned as it is; otherwise it is filled into the existing
        // spiritList.
        if (spiritList != null && spiritList.Count > 0)
            return spiritList;

        var ownerData = (Chart.PetTable)chartDatas["SpiritStat"];
        var spiritData = (User.PetData)userDatas["FlameData"];

        for (int i = 0; i < ownerData.rows.Length; ++i)
        {
            PetList.Data data = new PetList.Data();
            data.id = ownerData.rows[i].Spirit_Id;

            // The user level is taken from the same position in Level that the id holds in Id, so
            // both user arrays must stay parallel.
            int idIndex = Array.IndexOf(spiritData.Id, data.id);

            data.level = spiritData.Level[idIndex];
            data.info = ownerData.rows[i];
            data.isEquip = spiritData.EquipmentId == data.id;

            spiritList.Add(data);
        }
        return spiritList;
    }

    public PetList.Data GetPetData(int id)
    {
        // Searches only the cache, so it yields null until GetPetListDatas has filled it.
        return spiritList.SingleOrDefault(x => x.id == id);
    }

    public PetList.Data LevelupSpirit(int id)
    {
        var data = spiritList.SingleOrDefault(x => x.id == id);
        var ownerData = (User.PetData)userDatas["FlameData"];

        // The user record and the cached entry are both raised so that they stay equal.
        ownerData.Levelup(id);
        data.level++;

        // The level mission receives the new level and the count mission adds 1, each keyed by the
        // spirit id.
        UpdateMissionCount(Chart.MissionType.Equipment_Spirit_Level, data.level, id);
        UpdateMissionCount(Chart.MissionType.Equipment_Spirit_Level_Count, 1, id, true);

        return data;
    }

    public void EquipSpirit(int id)
    {
        // The previous flag is cleared first so that at most one cached entry is marked as
        // equipped.
        var beforeEquip = spiritList.SingleOrDefault(x => x.isEquip);
        if (beforeEquip != null)
            beforeEquip.isEquip = false;

        var recentEquip = spiritList.SingleOrDefault(x => x.id == id);
        recentEquip.isEquip = true;

        var ownerData = (User.PetData)userDatas["FlameData"];
        ownerData.EquipmentId = id;
        ownerData.SaveData(false, true);

        UpdateMissionCount(Chart.MissionType.Equipment_Spirit_Equip, 1, id, true);
    }

    public PetList.Data GetEquipSpirit()
    {
        // SingleOrDefault would throw if more than one entry were flagged; EquipSpirit keeps only
        // one flagged.
        if (spiritList.Exists(x => x.isEquip))
            return spiritList.SingleOrDefault(x => x.isEquip);
        return null;
    }
    #endregion Spirit

    #region Dungeon
    public List<DungeonList.Data> GetDungeonDatas(Chart.DungeonCategory category)
    {
        List<DungeonList.Data> datas = new List<DungeonList.Data>();

        var sourceData = (Chart.DungeonTable)chartDatas["Dungeon"];
        for (int i = 0; i < sourceData.rows.Length; ++i)
        {
            if (category != sourceData.rows[i].Category)
                continue;

            DungeonList.Data data = new DungeonList.Data();
            data.id = sourceData.rows[i].DungeonTable_Id;
            data.info = sourceData.rows[i];

            datas.Add(data);
        }
           
        // Sorted by Sort_Index ascending; OrderBy is stable, so rows with equal indexes keep their
        // table order.
        return datas.OrderBy(x => x.info.Sort_Index).ToList();
    }

    public int GetDungeonTableId(BattleManager.Type type)
    {
        var table = (Chart.DungeonTable)chartDatas["Dungeon"];
        var data = table.rows.SingleOrDefault(x => x.Reference_Data == type);
        if (data != null)
            return data.DungeonTable_Id;
        // 0 means no dungeon row references this battle type.
        return 0;
    }

    public Chart.DungeonInfo GetDungeonInfo(BattleManager.Type type)
    {
        var table = (Chart.DungeonTable)chartDatas["Dungeon"];
        return table.rows.SingleOrDefault(x => x.Reference_Data == type);
    }

    public Chart.CostType GetDungeonEnterCostType(BattleManager.Type type)
    {
        // JobStage, GateStage, IdleRankStage and any unlisted type keep None, which callers treat
        // as needing no ticket.
        Chart.CostType costType = Chart.CostType.None;

        switch (type)
        {
            case BattleManager.Type.SkillStage:
                costType = Chart.CostType.SkillStageTicket;
                break;
            case BattleManager.Type.CoinStage:
                costType = Chart.CostType.CoinStageTicket;
                break;
            case BattleManager.Type.EquipmentStage:
                costType = Chart.CostType.EquipmentStageTicket;
                break;
            case BattleManager.Type.TreasureStage:
                costType = Chart.CostType.TreasureStageTicket;
                break;
            case BattleManager.Type.AvatarStage:
                costType = Chart.CostType.AvatarStageTicket;
                break;
            case BattleManager.Type.CostumeStage:
                costType = Chart.CostType.CostumeStageTicket;
                break;
            case BattleManager.Type.DefenseStage:
                costType = Chart.CostType.DefenseStageTicket;
                break;
            case BattleManager.Type.JobStage:
                break;
            case BattleManager.Type.GateStage:
                break;
            case BattleManager.Type.IdleRankStage:
                break;
        }

        return costType;
    }

    public bool CanEnterJobStage(int stage)
    {
        // Rejects non-positive stages and any missing or mistyped stage data or JobStage chart
        // before the progress comparison.
        if (stage <= 0 || !userDatas.TryGetValue("StageData", out UserData userData) ||
            userData is not User.StageData stageData || stageData.DungeonStage == null ||
            !chartDatas.TryGetValue("JobStage", out object chartData) ||
            chartData is not Chart.JobStageTable table || table.rows == null)
            return false;

        // Only the stage equal to the user's current JobStage progress can be entered; with
        // progress at 4, only stage 4 passes.
        if (stage != stageData.GetDungeonStage(BattleManager.Type.JobStage))
            return false;

        return Array.Exists(table.rows, row => row != null && row.Idx == stage);
    }

    /// <summary>
    /// Returns an empty list for a rejected job stage and null when tickets, a stage row or a
    /// treasure row is missing, or when spending fails; otherwise returns the rolled rewards,
    /// scaled by count.
    /// </summary>
    public List<CostItem.Data> ClearDungeon(BattleManager.Type type, int stage, int count = 1)
    {
        if (type == BattleManager.Type.JobStage)
        {
            if (count != 1 || !CanEnterJobStage(stage))
                return new List<CostItem.Data>();
        }

        Chart.CostType costType = GetDungeonEnterCostType(type);
        // A cost shortfall is detected before any rolls, so nothing is spent or recorded.
        if (costType != Chart.CostType.None && !HasCost(costType, count))
            return null;

        var stageData = GetStageData(type, stage);
        if (stageData == null)
        {
            Debug.LogError($"[DataManager] ClearDungeon: no stage row for {type} {stage}.");
            return null;
        }
        List<CostItem.Data> rewardDatas = new List<CostItem.Data>();
        if (stageData.Reward_Treasure_Count > 0)
        {
            var treasureTable = (Chart.GrowthRuneTable)chartDatas["Treasure"];
            Dictionary<Chart.CostType, double> tempData = new Dictionary<Chart.CostType, double>();
            // Makes Reward_Treasure_Count times count independent draws.
            for (int order = 0; order < stageData.Reward_Treasure_Count; ++order)
            {
                for (int i = 0; i < count; i++)
                {
                    float percent = UnityEngine.Random.Range(0f, 100f);

                    int treasureId = 0;
                    // The last id is the fallback when the roll passes every bucket, for example
                    // when the percentages add up to less than 100.
                    if (stageData.Reward_Treasure_Id != null &&
                        stageData.Reward_Treasure_Id.Length > 0)
                        treasureId = stageData.Reward_Treasure_Id[stageData.Reward_Treasure_Id.Length - 1];

                    // Weighted pick by subtraction: with percentages [50, 30, 20], a roll of 65
                    // fails the first bucket, falls to 15 and lands in the second.
                    for (int j = 0; j < stageData.Reward_Treasure_Percent.Length; ++j)
                    {
                        if (percent < stageData.Reward_Treasure_Percent[j])
                        {
                            treasureId = stageData.Reward_Treasure_Id[j];
                            break;
                        }
                        else
                            percent -= stageData.Reward_Treasure_Percent[j];
                    }

                    var treasureInfo = treasureTable.rows.SingleOrDefault(x => x.TreasureTable_Id == treasureId);
                    if (treasureInfo == null)
                    {
                        Debug.LogError($"[DataManager] ClearDungeon: no treasure row {treasureId} for {type} {stage}.");
                        return null;
                    }
                    // The reward currency is parsed from the row's Res_Image name, and each draw
                    // adds 1 to that currency's total.
                    var rewardCostType = Util.EnumParse<Chart.CostType>(treasureInfo.Res_Image);
                    if (tempData.ContainsKey(rewardCostType))
                        tempData[rewardCostType] += 1;
                    else
                        tempData.Add(rewardCostType, 1d);
                }
            }

            foreach (var key in tempData.Keys)
            {
                var data = new CostItem.Data();
                data.type = CostItem.Type.COST;
                data.costType = key;
                data.amount = tempData[key];
                rewardDatas.Add(data);
            }
        }
        else
        {
            rewardDatas = ApplyDungeonRewardBonus(type, GetDungeonStageData(stageData)).rewardDatas;
            for (int i = 0; i < rewardDatas.Count; ++i)
            {
                // Amounts for a single clear are multiplied by count; a 200-gold reward for 3
                // clears becomes 600.
                rewardDatas[i].amount *= count;
            }
        }

        // Exact type match, so only EquipmentStageInfo rows themselves replace the placeholder
        // with rolled equipment.
        if (stageData.GetType() == typeof(Chart.EquipmentStageInfo))
        {
            var temp = rewardDatas.SingleOrDefault(x => x.type == CostItem.Type.RANDOM_EQUIPMENT);
            if (temp != null)
                rewardDatas.Remove(temp);
            var info = (Chart.EquipmentStageInfo)stageData;
            // Rolls Equipment_Count_Value items per clear; 2 per clear over 3 clears gives 6
            // items.
            var createCount = info.Equipment_Count_Value * count;
            for (int i = 0; i < createCount; ++i)
            {
                rewardDatas.Add(RandomEquipment(info.Grade_Percent, info.Tier_Percent));
            }
        }

        // Tickets are spent only after every reward has been rolled, so a missing row earlier
        // leaves them untouched.
        Chart.CostType costTypeForCost = GetDungeonEnterCostType(type);
        bool processSucceeded = false;
        if (costTypeForCost != Chart.CostType.None)
        {
            if (UseCost(costTypeForCost, count))
                processSucceeded = true;
            else
                processSucceeded = false;
        }
        else
        {
            processSucceeded = true;
        }

        if (processSucceeded)
        {
            var stageInfo = (User.StageData)userDatas["StageData"];
            // Progress is recorded only after a successful spend, or for free types.
            stageInfo.ClearDungeonStage(type, stage, count);

            var log = Util.GetFBRewardLog(rewardDatas);
            if (type == BattleManager.Type.JobStage)
            {
                var jobStageInfo = ((Chart.JobStageTable)chartDatas["JobStage"]).rows.SingleOrDefault(x => x.Idx == stage);
                // The job-stage mission value is the Unlock_Stat_Slot of the cleared row.
                UpdateMissionCount(Chart.MissionType.Growth_JobStat_Level, jobStageInfo.Unlock_Stat_Slot, 0);
            }
            Singleton<FirebaseManager>.Instance.Log("log_dg_result",
                new FirebaseManager.LogParam("idx", GetDungeonTableId(type).ToString()),
                new FirebaseManager.LogParam("stage", stage.ToString()),
                new FirebaseManager.LogParam("result", "1"),
                new FirebaseManager.LogParam("count", count.ToString()),
                new FirebaseManager.LogParam("reward_type", log.types),
                new FirebaseManager.LogParam("before_quan", log.before),
                new FirebaseManager.LogParam("reward_quan", log.amount),
                new FirebaseManager.LogParam("after_quan", log.after),
                new FirebaseManager.LogParam("keep_quan", GetCurrentCost(costTypeForCost).ToString())
                );

            // Dungeon_Clear receives the stage number keyed by type, while the other two missions
            // add count.
            UpdateMissionCount(Chart.MissionType.Dungeon_Clear, stage, (int)type);
            UpdateMissionCount(Chart.MissionType.Dungeon_Any_Clear, count, 0, true);
            UpdateMissionCount(Chart.MissionType.Dungeon_Clear_Count, count, (int)type, true);

            Singleton<UIManager>.Instance.UpdateAlertDungeon();
            Singleton<UIManager>.Instance.RefreshPopup<MainPopupDungeon>();

            return rewardDatas;
        }
        return null;
    }

    public double GetRewardBuffStat(Chart.Stat stat)
    {
        var userData = (User.PeriodData)userDatas["PeriodicData"];
        if (userData == null) return 0d;
        if (userData.RewardBuff == null) userData.CreateRewardBuff();
        User.RewardBuff rewardBuff = null;
        // Linear search for the first buff with this stat; 0 is returned when none exists.
        for (int i = 0; i < userData.RewardBuff.Length; ++i)
        {
            if (userData.RewardBuff[i].stat == stat)
            {
                rewardBuff = userData.RewardBuff[i];
                break;
            }
        }
        if (rewardBuff == null) return 0d;

        if (!userData.IsRemoveAdvertise)
        {
            // The expiry check is skipped with ads removed, so the level value always applies;
            // otherwise an end time in the past yields 0.
            if ((rewardBuff.endTime.ToDateTime() - ACManager.Instance.dateTime).TotalSeconds < 0) return 0d;
        }
        var info = FindRewardBuffInfo(rewardBuff.level);
        if (info == null) return 0d;
        int typeIndex = Array.IndexOf(info.RewardBuff_Type, stat);
        // The value comes from the level row at the stat's position in RewardBuff_Type.
        return info.RewardBuff_Value[typeIndex];
    }
    #endregion Dungeon

    #region Pass Item
    public Chart.PassInfoInfo GetPassInfo(Chart.PassType type, int category)
    {
        // Forwards to FindPassInfo with the same type and category.
        return FindPassInfo(type, category);
    }
    #endregion Pass Item
}

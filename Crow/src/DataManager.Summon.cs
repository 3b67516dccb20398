/*
 * Holds the summon (gacha) side of the data manager, plus skill and option presets and player
 * level tracking. GetGachaDatas builds one entry per gacha type and stores the list in the shared
 * gachaDatas field, and SummonResult later looks its type up there, so GetGachaDatas must run
 * first. Summon hands the request to BackendManager, and GetGachaItem turns each server result
 * into a reward entry. SummonResult then charges the cost, counts missions, sends analytics,
 * refreshes the cached item lists and saves. UpdatePlayerLevel works from a cache of level rows
 * sorted by id, with running experience totals, rebuilt whenever the level chart object changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Events;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Counts the fully cleared missions for a step, read from the stage judgment table.
    /// </summary>
    public int GetStageMissionAllClearCount(int step)
    {
        var data = GetTable<User.StageMissionData>("StageJudgmentData");

        return data.GetAllClearMissionCount(step);
    }

    /// <summary>
    /// Rebuilds the shared gachaDatas list on every call; earlier lists returned by this method are
    /// not updated afterwards.
    /// </summary>
    public List<SummonList.Data> GetGachaDatas()
    {
        gachaDatas = new List<SummonList.Data>();

        var gachaRateTable = (Chart.GachaRateTable)chartDatas["GachaRate"];
        var gachaData = (User.GachaData)userDatas["GachaData"];

        // Casts the integers 1 to 6 to GachaType, giving six entries in that order.
        for (int i = 1; i < 7; i++)
        {
            var data = new SummonList.Data();

            data.type = (Chart.GachaType)i;
            // Keeps only the rate rows for this gacha type, so each entry carries its own rate
            // table.
            data.rateInfos = gachaRateTable.rows.Where(x => x.Gacha_Type == data.type).ToArray();

            data.userInfo = gachaData.GetInfo(data.type);

            // Resets the daily ad count when the last ad play fell on a different calendar date
            // than the current UTC date. An empty adsPlayTime skips the reset.
            if (!string.IsNullOrEmpty(data.userInfo.adsPlayTime) && data.userInfo.adsPlayTime.ToDateTime().ToDate() != Singleton<ACManager>.Instance.dateTimeUtc.ToDate())
            {
                data.userInfo.adsCount = 0;
            }

            // Every per-type constant is looked up by putting the type name into a key format, so
            // each gacha type needs its own set of constant rows.
            data.adsTime = (int)GetConstValue(string.Format(GachaAdsTime, data.type.ToString()));
            data.adsRewardCountMin = (int)GetConstValue(string.Format(GachaAdsCountMin, data.type.ToString()));
            data.adsRewardCountMax = (int)GetConstValue(string.Format(GachaAdsCountMax, data.type.ToString()));
            data.adsCountPerDay = (int)GetConstValue(string.Format(GachaAdsCountPerDay, data.type.ToString()));
            data.price = GetConstValue(string.Format(GachaPrice, data.type.ToString()));
            // Holds the three selectable summon counts in ascending slots: min, mid and max.
            data.count = new int[3];
            data.count[0] = (int)GetConstValue(string.Format(GachaCountMin, data.type.ToString()));
            data.count[1] = (int)GetConstValue(string.Format(GachaCountMid, data.type.ToString()));
            data.count[2] = (int)GetConstValue(string.Format(GachaCountMax, data.type.ToString()));

            // Runs after rate rows and user info are set, because the level is worked out from
            // them.
            data.UpdateLevel();

            gachaDatas.Add(data);
        }

        return gachaDatas;
    }
    /// <summary>
    /// Returns whatever the callback stored before BackendManager.Summon returned; result stays
    /// null if the callback has not run by then.
    /// </summary>
    public List<GachaRewardList.Data> Summon(SummonList.Data data, int count, float[] gradeDelay, bool ads)
    {
        List<GachaRewardList.Data> result = null;
        Singleton<BackendManager>.Instance.Summon(data, count, gradeDelay, ads, delegate (List<GachaRewardList.Data> rewards) { result = rewards; });
        return result;
    }
    /// <summary>
    /// Applies a finished summon: it charges the cost, updates gacha counters, counts missions,
    /// logs to Firebase, refreshes the cached item lists and saves. It returns false only when the
    /// cost cannot be paid, and in that case nothing else changes.
    /// </summary>
    public bool SummonResult(Chart.GachaType type, List<GachaRewardList.Data> rewardSums, int level, int count, bool ads)
    {
        // Reads the list built by GetGachaDatas. SingleOrDefault throws if two entries share a
        // type.
        var gacha = gachaDatas.SingleOrDefault(x => x.type == type);

        var costData = new CostItem.Data();
        costData.type = CostItem.Type.COST;

        if (type == Chart.GachaType.Costume)
        {
            costData.costType = (Chart.CostType)49; // cp
        }
        else
        {
            costData.costType = (Chart.CostType)2; // 젬
        }
        
        // Ad summons are free. Otherwise the cost is the unit price times the summon count, so a
        // price of 300 and a count of 10 gives 3000.
        costData.amount = ads == false ? gacha.price * count : 0;

        // Records the balance before paying, so the log can show the amounts before and after.
        var pre = GetCurrentCost(costData.costType);

        if (ads == false)
        {
            // Paying first means a failed payment leaves gacha counters, missions and saved data
            // untouched.
            if (UseCost(costData.costType, costData.amount) == false)
                return false;
        }

        var gachaData = GetTable<User.GachaData>("GachaData");

        // Ad and paid summons update separate counters in the gacha user data.
        if (ads)
            gachaData.GachaAds(type, count);
        else
            gachaData.Gacha(type, count);

        // Copies each reward's item data into a plain cost item array. This array is used for the
        // mission summary and again later for the first-get checks.
        var costItems = new CostItem.Data[rewardSums.Count];
        for (int i = 0; i < rewardSums.Count; i++)
        {
            costItems[i] = new CostItem.Data();
            costItems[i].type = rewardSums[i].rewardData.type;
            costItems[i].costType = rewardSums[i].rewardData.costType;
            costItems[i].typeId = rewardSums[i].rewardData.typeId;
            costItems[i].amount = rewardSums[i].rewardData.amount;
        }

        // Mission counts use the list returned by Summary, with each amount cast to int.
        var summary = costItems.ToList().Summary();
        for (int i = 0; i < summary.Count; i++)
        {
            switch (summary[i].type)
            {
                case CostItem.Type.EQUIPMENT:
                    // Equipment rewards count toward the general equipment mission and the mission
                    // for their slot. The third argument differs per gacha type, and equipment
                    // from other gacha types counts toward nothing.
                    switch (type)
                    {
                        case Chart.GachaType.Weapon:
                            UpdateMissionCount(Chart.MissionType.Gacha_Equipment_Count, (int)summary[i].amount, 1, true);
                            UpdateMissionCount(Chart.MissionType.Gacha_Equipment_Weapon_Count, (int)summary[i].amount, summary[i].typeId, true);
                            break;
                        case Chart.GachaType.Core:
                            UpdateMissionCount(Chart.MissionType.Gacha_Equipment_Count, (int)summary[i].amount, 2, true);
                            UpdateMissionCount(Chart.MissionType.Gacha_Equipment_Core_Count, (int)summary[i].amount, summary[i].typeId, true);
                            break;
                        case Chart.GachaType.Ring:
                            UpdateMissionCount(Chart.MissionType.Gacha_Equipment_Count, (int)summary[i].amount, 3, true);
                            UpdateMissionCount(Chart.MissionType.Gacha_Equipment_Ring_Count, (int)summary[i].amount, summary[i].typeId, true);
                            break;
                        default:
                            break;
                    }
                    break;
                case CostItem.Type.SKILL:
                    UpdateMissionCount(Chart.MissionType.Gacha_Skill_Count, (int)summary[i].amount, 0, true);
                    // Skill rewards count once toward the general skill mission. They then count
                    // toward the active-skill mission or the core-skill mission, depending on the
                    // skill's type.
                    UpdateMissionCount(GetSkillData(summary[i].typeId).limitInfo.Skill_Type == Chart.SkillType.Active ? Chart.MissionType.Gacha_Skill_Active_Count : Chart.MissionType.Gacha_Skill_Core_Count, (int)summary[i].amount, summary[i].typeId, true);
                    break;
                case CostItem.Type.COSTUME:
                    // Costume rewards count toward the general costume mission, and also toward
                    // the mission for their part when the part is weapon, head or body.
                    UpdateMissionCount(Chart.MissionType.Gacha_Costume_Count, (int)summary[i].amount, summary[i].typeId, true);
                    switch (GetCostumeData(summary[i].typeId).parts)
                    {
                        case Chart.CostumeParts.Weapon:
                            UpdateMissionCount(Chart.MissionType.Gacha_Costume_Weapon_Count, (int)summary[i].amount, summary[i].typeId, true);
                            break;
                        case Chart.CostumeParts.Head:
                            UpdateMissionCount(Chart.MissionType.Gacha_Costume_Head_Count, (int)summary[i].amount, summary[i].typeId, true);
                            break;
                        case Chart.CostumeParts.Body:
                            UpdateMissionCount(Chart.MissionType.Gacha_Costume_Body_Count, (int)summary[i].amount, summary[i].typeId, true);
                            break;
                        default:
                            break;
                    }
                    break;
            }
        }

        // A single timestamp is shared by every log row from this summon, so split rows can be
        // matched up again.
        var now = Singleton<ACManager>.Instance.dateTime.Ticks;
        // Large summaries are sent as several log events of at most FirebaseGachaLogLimit entries
        // each. For example, with a limit of 10 and 23 entries, the events hold 10, 10 and 3.
        if (summary.Count > FirebaseGachaLogLimit)
        {
            var tempLog = new List<CostItem.Data>();
            // The loop uses up summary by removing each chunk from its front, and it stops when
            // summary is empty; summary is not read after this.
            for (int i = 0, tempLogCount = 0; summary.Count > 0; i++, tempLogCount++)
            {
                tempLog.Clear();

                var takeCount = summary.Count >= FirebaseGachaLogLimit ? FirebaseGachaLogLimit : summary.Count;
                tempLog.AddRange(summary.GetRange(0, takeCount));
                summary.RemoveRange(0, takeCount);
                var log = Util.GetFBRewardLog(tempLog);

                if (ads)
                {
                    // Only the first chunk carries the summon count, and the skip flag for ad
                    // summons. Later chunks carry only the reward fields and the shared keys.
                    if (tempLogCount == 0)
                    {
                        Singleton<FirebaseManager>.Instance.Log("log_gacha", new FirebaseManager.LogParam("type", ((int)type).ToString()), new FirebaseManager.LogParam("gacha_lv", level.ToString()), new FirebaseManager.LogParam("instance", now.ToString()), 
                            new FirebaseManager.LogParam("count", count.ToString()), 
                            new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after), new FirebaseManager.LogParam("skip_flag", IsRemoveAdvertise() ? "1" : "2"));
                    }
                    else
                    {
                        Singleton<FirebaseManager>.Instance.Log("log_gacha", new FirebaseManager.LogParam("type", ((int)type).ToString()), new FirebaseManager.LogParam("gacha_lv", level.ToString()), new FirebaseManager.LogParam("instance", now.ToString()),
                            new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after));
                    }
                }
                else
                {
                    // For paid summons, the first chunk also records the currency used, the
                    // balance before, the amount spent, and the balance after, which is read fresh
                    // after UseCost.
                    if (tempLogCount == 0)
                    {
                        Singleton<FirebaseManager>.Instance.Log("log_gacha", new FirebaseManager.LogParam("type", ((int)type).ToString()), new FirebaseManager.LogParam("gacha_lv", level.ToString()), new FirebaseManager.LogParam("instance", now.ToString()), new FirebaseManager.LogParam("count", count.ToString()), 
                            new FirebaseManager.LogParam("used_type", GetCostIdx(costData.costType).ToString()), new FirebaseManager.LogParam("former_quan", pre.ToString()), new FirebaseManager.LogParam("used_quan", costData.amount.ToString()), new FirebaseManager.LogParam("keep_quan", GetCurrentCost(costData.costType).ToString()), 
                            new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after));
                    }
                    else
                    {
                        Singleton<FirebaseManager>.Instance.Log("log_gacha", new FirebaseManager.LogParam("type", ((int)type).ToString()), new FirebaseManager.LogParam("gacha_lv", level.ToString()), new FirebaseManager.LogParam("instance", now.ToString()), 
                            new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after));
                    }
                }
            }
        }
        else
        {
            // Small summaries go out as one event that has the same fields as a first chunk.
            var log = Util.GetFBRewardLog(summary);
            if (ads)
            {
                Singleton<FirebaseManager>.Instance.Log("log_gacha", new FirebaseManager.LogParam("type", ((int)type).ToString()), new FirebaseManager.LogParam("gacha_lv", level.ToString()), new FirebaseManager.LogParam("instance", now.ToString()), new FirebaseManager.LogParam("count", count.ToString()), 
                    new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after), new FirebaseManager.LogParam("skip_flag", IsRemoveAdvertise() ? "1" : "2"));
            }
            else
            {
                Singleton<FirebaseManager>.Instance.Log("log_gacha", new FirebaseManager.LogParam("type", ((int)type).ToString()), new FirebaseManager.LogParam("gacha_lv", level.ToString()), new FirebaseManager.LogParam("instance", now.ToString()), new FirebaseManager.LogParam("count", count.ToString()), 
                    new FirebaseManager.LogParam("used_type", GetCostIdx(costData.costType).ToString()), new FirebaseManager.LogParam("former_quan", pre.ToString()), new FirebaseManager.LogParam("used_quan", costData.amount.ToString()), new FirebaseManager.LogParam("keep_quan", GetCurrentCost(costData.costType).ToString()), 
                    new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after));
            }
        }

        // Costume summons run only the first-get check. The skill, weapon, core and ring caches
        // are cleared and rebuilt after their check.
        switch (type)
        {
            case Chart.GachaType.Skill:
                Singleton<FirebaseManager>.Instance.CheckFirstGetSkill(costItems, 2);

                skillList.Clear();
                GetSkillListDatas(); // firebase에서 이벤트를 체크하고 업데이트 하기 위해서 미리 overwrite를 해준다.
                break;
            case Chart.GachaType.Weapon:
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(costItems, 1, 2);

                weaponList.Clear();
                GetEquipmentListDatas(EquipmentList.Type.Weapon); // firebase에서 이벤트를 체크하고 업데이트 하기 위해서 미리 overwrite를 해준다.
                break;
            case Chart.GachaType.Core:
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(costItems, 2, 2);

                coreList.Clear();
                GetEquipmentListDatas(EquipmentList.Type.Core); // firebase에서 이벤트를 체크하고 업데이트 하기 위해서 미리 overwrite를 해준다.
                break;
            case Chart.GachaType.Ring:
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(costItems, 4, 2);

                ringList.Clear();
                GetEquipmentListDatas(EquipmentList.Type.Ring); // firebase에서 이벤트를 체크하고 업데이트 하기 위해서 미리 overwrite를 해준다.
                break;
            case Chart.GachaType.Costume:
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(costItems, 5, 2);
                break;
        }

        // Runs after rewards and cost have been applied, so the battle score reflects the new
        // items.
        Singleton<StatusManager>.Instance.UpdateBattleScore();

        // Gacha counters are saved only after all the bookkeeping above has finished.
        gachaData.SaveData();

        Singleton<UIManager>.Instance.UpdateAlertSummon();

        RequestOverEquipmentCheck();

        return true;
    }

    /// <summary>
    /// Builds the fixed first skill reward from a constant skill id. It expects skillList to
    /// already contain that skill.
    /// </summary>
    public GachaRewardList.Data GachaFirstSkill()
    {
        var skillId = (int)GetConstValue("First_GachaSkill_Fix_Skill_Idx");
        // SingleOrDefault throws if skillList holds the id twice.
        var skillData = skillList.SingleOrDefault(x => x.id == skillId);

        var reward = new GachaRewardList.Data();
        reward.rewardData = new CostItem.Data();
        reward.grade = skillData.limitInfo.Grade;
        reward.rewardData.type = CostItem.Type.SKILL;
        reward.rewardData.typeId = skillId;
        reward.rewardData.amount = 1;
        return reward;
    }
    /// <summary>
    /// Converts one server summon result into a reward entry of amount 1 for the given gacha type.
    /// A null result, an unparsable id or an unknown item throws InvalidOperationException. A type
    /// that matches no case returns a reward with only an empty rewardData.
    /// </summary>
    public GachaRewardList.Data GetGachaItem(Chart.GachaType type, BackendCustom.SummonResultInfo info)
    {
        if (info == null)
        {
            throw new InvalidOperationException($"소환 결과가 비어 있습니다. type={type}");
        }

        var reward = new GachaRewardList.Data();
        reward.rewardData = new CostItem.Data();

        switch (type)
        {
            case Chart.GachaType.Weapon:
                {
                    var id = ParseSummonItemId(info.Weapon_Id, nameof(info.Weapon_Id));
                    // Uses the cached equipment entry if there is one; otherwise
                    // UpdateEquipmentData is asked for it. The same pattern is used for core and
                    // ring.
                    var data = GetEquipmentData(EquipmentList.Type.Weapon, id) ?? UpdateEquipmentData(EquipmentList.Type.Weapon, id);
                    if (data?.limitInfo == null)
                    {
                        throw new InvalidOperationException($"무기 소환 데이터를 찾을 수 없습니다. id={id}");
                    }

                    reward.grade = data.limitInfo.Grade;
                    reward.rewardData.type = CostItem.Type.EQUIPMENT;
                    reward.rewardData.typeId = data.id;
                    reward.rewardData.amount = 1;
                }
                break;
            case Chart.GachaType.Core:
                {
                    var id = ParseSummonItemId(info.Core_Id, nameof(info.Core_Id));
                    var data = GetEquipmentData(EquipmentList.Type.Core, id) ?? UpdateEquipmentData(EquipmentList.Type.Core, id);
                    if (data?.limitInfo == null)
                    {
                        throw new InvalidOperationException($"코어 소환 데이터를 찾을 수 없습니다. id={id}");
                    }

                    reward.grade = data.limitInfo.Grade;
                    reward.rewardData.type = CostItem.Type.EQUIPMENT;
                    reward.rewardData.typeId = data.id;
                    reward.rewardData.amount = 1;
                }
                break;
            case Chart.GachaType.Ring:
                {
                    var id = ParseSummonItemId(info.Ring_Id, nameof(info.Ring_Id));
                    var data = GetEquipmentData(EquipmentList.Type.Ring, id) ?? UpdateEquipmentData(EquipmentList.Type.Ring, id);
                    if (data?.limitInfo == null)
                    {
                        throw new InvalidOperationException($"반지 소환 데이터를 찾을 수 없습니다. id={id}");
                    }

                    reward.grade = data.limitInfo.Grade;
                    reward.rewardData.type = CostItem.Type.EQUIPMENT;
                    reward.rewardData.typeId = data.id;
                    reward.rewardData.amount = 1;
                }
                break;
            case Chart.GachaType.Skill:
                {
                    var id = ParseSummonItemId(info.Skill_Id, nameof(info.Skill_Id));
                    // Skills follow the same pattern: cache first, then UpdateSkillData.
                    var data = GetSkillData(id) ?? UpdateSkillData(id);
                    if (data?.limitInfo == null)
                    {
                        throw new InvalidOperationException($"스킬 소환 데이터를 찾을 수 없습니다. id={id}");
                    }

                    reward.grade = data.limitInfo.Grade;
                    reward.rewardData.type = CostItem.Type.SKILL;
                    reward.rewardData.typeId = data.id;
                    reward.rewardData.amount = 1;
                }
                break;
            case Chart.GachaType.Costume:
                {
                    var chartData = GetChart<Chart.CostumeTable>("Costume");
                    var summoned = ParseSummonItemId(info.Costume_Id, nameof(info.Costume_Id));
                    // Tries three ways in turn to resolve the costume: the cached row, an exact
                    // chart id match, then a guess from the digits of the id.
                    var data = GetCostumeRow(summoned) ?? chartData.rows.FirstOrDefault(x => x.CostumeTable_Id == summoned) ?? FindCostumeBySummonIdShape(chartData, summoned);
                    if (data == null)
                    {
                        throw new InvalidOperationException($"코스튬 소환 데이터를 찾을 수 없습니다. id={summoned}");
                    }

                    // The resolved row only fixes the part type and grade. The costume actually
                    // granted may be swapped for another one below.
                    var id = data.CostumeTable_Id;
                    var exclusiveSetIds = GetExclusiveCostumeSetIds();
                    // Candidates are the costume list entries for the same part type; the false
                    // flag is passed to GetCostumeListDatas as it stands.
                    var candidates = GetCostumeListDatas(data.Costume_Type, false);
                    var compatible = new List<CostumeList.Data>(candidates.Count);
                    for (var index = 0; index < candidates.Count; index++)
                    {
                        var candidate = candidates[index];
                        // A candidate is skipped if it has no chart info, has a different grade,
                        // belongs to an excluded set, or is still locked.
                        if (candidate.info == null ||
                            candidate.info.Grade != data.Grade ||
                            exclusiveSetIds.Contains(candidate.info.Set_Id) ||
                            !IsUnlock(candidate.info.Open_Type, candidate.info.Open_Value))
                        {
                            continue;
                        }

                        compatible.Add(candidate);
                    }

                    if (compatible.Count > 0)
                    {
                        // Picks uniformly among compatible costumes; Random.Range with int
                        // arguments excludes the upper bound.
                        id = compatible[UnityEngine.Random.Range(0, compatible.Count)].id;
                        // Grade comes from the chosen costume's row when it can be found.
                        // Otherwise the resolved row is kept.
                        data = GetCostumeRow(id) ?? data;
                    }

                    reward.grade = data.Grade;
                    reward.rewardData.type = CostItem.Type.COSTUME;
                    reward.rewardData.typeId = id;
                    reward.rewardData.amount = 1;
                }
                break;
            case Chart.GachaType.Artifact:
                {
                    var artifactId = ParseSummonItemId(info.Artifact_Id, nameof(info.Artifact_Id));
                    // SingleOrDefault throws if the artifact chart repeats an id.
                    var artifactData = this.GetChart<Chart.ArtifactTable>("Artifact").rows.SingleOrDefault(x => x.ArtifactTable_Id == artifactId);
                    if (artifactData == null)
                    {
                        throw new InvalidOperationException($"아티팩트 소환 데이터를 찾을 수 없습니다. id={artifactId}");
                    }
                    
                    // Grades of 0 or below are reported as 1.
                    reward.grade = artifactData.Grade > 0 ? artifactData.Grade : 1;
                    reward.rewardData.type = CostItem.Type.COST;
                    // Artifact rewards are given as a cost type whose enum name is built from a
                    // fixed prefix plus the artifact id, so each artifact needs a matching
                    // CostType member.
                    reward.rewardData.costType = Util.EnumParse<Chart.CostType>("Artifact_Res_Image_" + artifactId);
                    reward.rewardData.amount = 1;
                }
                break;
        }

        return reward;
    }

    /// <summary>
    /// Returns the shared cached set of costume set ids that summon replacement must avoid. Callers
    /// get the field itself, so any change they make stays in the cache.
    /// </summary>
    private HashSet<int> GetExclusiveCostumeSetIds()
    {
        var setEffect = this.GetChart<Chart.CostumeSetEffectTable>("SetEffect");
        // Rebuilds the set only when the chart object is a different instance from the one it was
        // built from; a chart edited in place is not picked up.
        if (!ReferenceEquals(setEffect, exclusiveSetSource))
        {
            exclusiveSetSource = setEffect;
            exclusiveCostumeSetIds.Clear();
            // A missing chart or missing rows leave the set with only the fixed id added below.
            if (setEffect?.rows != null)
            {
                for (var index = 0; index < setEffect.rows.Length; index++)
                {
                    exclusiveCostumeSetIds.Add(setEffect.rows[index].Set_Id);
                }
            }
        }

        // Set id 1 is added on every call; because it is a HashSet, repeat calls add nothing new.
        exclusiveCostumeSetIds.Add(1);
        return exclusiveCostumeSetIds;
    }

    /// <summary>
    /// Parses a server field's string value as a plain integer using the invariant culture. It
    /// throws with the field name when the value is null, empty or not an integer.
    /// </summary>
    private static int ParseSummonItemId(BackendCustom.Data value, string fieldName)
    {
        if (value == null || !int.TryParse(value.S, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            throw new InvalidOperationException("소환 결과 필드가 올바르지 않습니다. field=" + fieldName);
        }

        return id;
    }

    /// <summary>
    /// Last fallback for a costume id missing from the chart: it reads the part from the thousands
    /// digit and the grade from the hundreds digit, then returns the lowest-id row with that part
    /// and grade. For 31405 the part is 31 % 10 = 1 and the grade is 314 % 10 = 4.
    /// </summary>
    private static Chart.CostumeInfo FindCostumeBySummonIdShape(Chart.CostumeTable costumeTable, int costumeId)
    {
        // Ids outside 30000 to 39999 are not guessed at, and the method returns null.
        if (costumeId < 30000 || costumeId > 39999)
        {
            return null;
        }

        var part = (Chart.CostumeParts)((costumeId / 1000) % 10);
        var grade = (costumeId / 100) % 10;
        var candidate = costumeTable.rows
            .Where(x => x.Costume_Type == part && x.Grade == grade)
            .OrderBy(x => x.CostumeTable_Id)
            .FirstOrDefault();
        // A warning is logged only when a substitute row was found.
        if (candidate != null)
        {
            Debug.LogWarning($"[Summon] costume id {costumeId} is not in the Costume chart; using {candidate.CostumeTable_Id}");
        }

        return candidate;
    }

    /// <summary>
    /// Rolls a random weapon or core. Rates are percentages turned into parts of 100000: the roll
    /// walks the rate list, subtracting each slot, until it falls inside one. With grade rates 70,
    /// 25 and 5, a roll of 80000 passes the first slot, leaves 10000, and lands in the second,
    /// giving grade 2.
    /// </summary>
    public CostItem.Data RandomEquipment(float[] gradeRate, float[] tierRate)
    {
        var data = new CostItem.Data();

        // Stays 0 if the rates sum to less than 100 and the roll falls past them all.
        var grade = 0;
        var randVal = UnityEngine.Random.Range(0, 100000);
        for (int i = 0; i < gradeRate.Length; i++)
        {
            // FloorToInt drops fractions below 0.001 percent, so 12.3456 becomes 12345.
            var rate = (int)Mathf.FloorToInt(gradeRate[i] * 1000);
            if (randVal < rate)
            {
                grade = (i + 1);
                break;
            }
            randVal -= rate;
        }

        // Tier counts down from 5: the first rate slot gives tier 5, the second gives tier 4, and
        // so on. It stays 5 when no slot is hit.
        var tier = 5;
        randVal = UnityEngine.Random.Range(0, 100000);
        for (int i = 0; i < tierRate.Length; i++)
        {
            var rate = (int)Mathf.FloorToInt(tierRate[i] * 1000);
            if (randVal < rate)
            {
                tier = (5 - i);
                break;
            }
            randVal -= rate;
        }

        // Range(0, 2) returns 0 or 1, giving an even split between weapon and core.
        var rand = UnityEngine.Random.Range(0, 2);
        switch (rand)
        {
            case 0:
                // Expects exactly one weapon with the rolled grade and tier. SingleOrDefault
                // throws if there are several.
                var weapon = weaponList.SingleOrDefault(x => x.limitInfo.Grade == grade && x.limitInfo.Tier == tier);
                data.type = CostItem.Type.EQUIPMENT;
                data.typeId = weapon.id;
                data.amount = 1;
                break;
            case 1:
                var core = coreList.SingleOrDefault(x => x.limitInfo.Grade == grade && x.limitInfo.Tier == tier);
                data.type = CostItem.Type.EQUIPMENT;
                data.typeId = core.id;
                data.amount = 1;
                break;
        }

        return data;
    }

    /// <summary>
    /// Returns the skill presets as plain values, keyed by preset number.
    /// </summary>
    public Dictionary<int, List<int>> GetSkillSet() 
    {
        return GetTable<User.SkillData>("SkillData").Preset.ToPlainValues();
    }

    /// <summary>
    /// Each battle type keeps its own selected skill preset.
    /// </summary>
    public int GetSkillSetNum(BattleManager.Type type)
    {
        return GetTable<User.SkillData>("SkillData").GetPresetNum(type);
    }
    /// <summary>
    /// Uses the preset of the current BattleManager type, so BattleManager must exist.
    /// </summary>
    public int GetSkillSetNum()
    {
        return GetSkillSetNum(Singleton<BattleManager>.Instance.type);
    }

    public void SetSkillSetNum(BattleManager.Type type, int num)
    {
        GetTable<User.SkillData>("SkillData").SetSkillSetNum(type, num);
    }

    /// <summary>
    /// Falls back to the Normal battle type when there is no BattleManager yet.
    /// </summary>
    public int GetOptionSetNum()
    {
        if (Singleton<BattleManager>.HasInstance)
            return GetOptionSetNum(Singleton<BattleManager>.Instance.type);
        else 
            return GetOptionSetNum(BattleManager.Type.Normal);
    }
    public void SetOptionSetNum(BattleManager.Type type, int num)
    {
        GetTable<User.GrowthOptionData>("JobData").SetPresetNum(type, num);
        // Clears cached status values if a StatusManager exists, so stats are worked out again
        // from the new preset.
        StatusManager.InvalidateIfPresent();
    }

    public int GetOptionSetNum(BattleManager.Type type)
    {
        return GetTable<User.GrowthOptionData>("JobData").GetPresetNum(type);
    }

    /// <summary>
    /// Equips the skill into the given slot index, refreshes its cached entry, then counts one
    /// Skill_Equip mission step for that skill id.
    /// </summary>
    public void EquipActiveSkill(int id, int idx)
    {
        var skill = (User.SkillData)userDatas["SkillData"];
        skill.Equip(id, idx);

        UpdateSkillData(id);
        UpdateMissionCount(Chart.MissionType.Skill_Equip, 1, id, true);
    }

    /// <summary>
    /// Unequipping refreshes the cached skill but counts no mission.
    /// </summary>
    public void UnEquipActiveSkill(int id)
    {
        var userData = GetTable<User.SkillData>("SkillData");
        userData.UnEquip(id);

        UpdateSkillData(id);
    }

    public int GetPlayerLevel()
    {
        // Returns 0 when player data has not been loaded.
        if (userDatas.ContainsKey("PlayerData") == true)
        {
            User.PlayerData userData = (User.PlayerData)userDatas["PlayerData"];

            return userData.Level;
        }

        return 0;
    }

    /// <summary>
    /// Returns the highest cleared stage as a string, or null when the stage judgment table is
    /// missing.
    /// </summary>
    public string GetMaxStageMissionComple()
    {
        var table = GetTable<User.StageMissionData>("StageJudgmentData");
        if (table == null) return null;

        return table.GetMaxClearStage().ToString();
    }

    /// <summary>
    /// Nulling the cached rows makes the next EnsureLevelProgressCache call rebuild everything.
    /// </summary>
    private void InvalidateLevelProgressCache()
    {
        cachedLevelTable = null;
        cachedLevelSourceRows = null;
        cachedLevelRows = null;
        cachedLevelCumulativeExp = null;
    }

    /// <summary>
    /// Rebuilds the sorted level rows and the running totals only when the chart object or its rows
    /// array is a different instance, or when the cache was cleared.
    /// </summary>
    private void EnsureLevelProgressCache(Chart.LevelTable levelTable)
    {
        var sourceRows = levelTable != null ? levelTable.rows : null;
        if (ReferenceEquals(cachedLevelTable, levelTable) &&
            ReferenceEquals(cachedLevelSourceRows, sourceRows) &&
            cachedLevelRows != null &&
            cachedLevelCumulativeExp != null)
        {
            return;
        }

        cachedLevelTable = levelTable;
        cachedLevelSourceRows = sourceRows;
        // A missing chart or missing rows give empty arrays, so later lookups find no level and
        // stay at level 1.
        cachedLevelRows = sourceRows == null
            ? new Chart.LevelInfo[0]
            : sourceRows.OrderBy(x => x.LevelTable_Id).ToArray();
        cachedLevelCumulativeExp = new double[cachedLevelRows.Length];

        double accumulatedExp = 0;
        // Index 0 keeps a total of 0 and its Exp is never added. Each later row's Exp is the
        // experience needed to reach that row's level from the one before. Rows with Exp 0, 100
        // and 250 give totals of 0, 100 and 350.
        for (var index = 1; index < cachedLevelRows.Length; index++)
        {
            accumulatedExp += cachedLevelRows[index].Exp;
            cachedLevelCumulativeExp[index] = accumulatedExp;
        }
    }

    /// <summary>
    /// Binary search for the smallest index of 1 or more whose running total is above totalExp,
    /// which is the next level not yet reached. With totals of 0, 100 and 350, an experience of 150
    /// gives index 2, and an experience of 350 or more gives -1.
    /// </summary>
    private int FindNextLevelIndex(double totalExp)
    {
        var lowerBound = 1;
        var upperBound = cachedLevelCumulativeExp.Length - 1;
        var result = -1;
        while (lowerBound <= upperBound)
        {
            // Taking the midpoint this way avoids overflowing the sum of the two bounds.
            var middle = lowerBound + (upperBound - lowerBound) / 2;
            if (cachedLevelCumulativeExp[middle] > totalExp)
            {
                result = middle;
                upperBound = middle - 1;
            }
            else
            {
                lowerBound = middle + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Works out the level and the progress within it from total experience, updates the UI, and
    /// grants level rewards when the level has gone up.
    /// </summary>
    public void UpdatePlayerLevel()
    {
        User.PlayerData userData = (User.PlayerData)userDatas["PlayerData"];
        Chart.LevelTable levelTable = (Chart.LevelTable)chartDatas["Level"];
        // The cache must be ready before FindNextLevelIndex, which reads the running totals.
        EnsureLevelProgressCache(levelTable);

        var totalExp = userData.Exp;
        double nextExp = 0;
        double currentLevelStartExp = 0;
        var level = 1;
        // Row ids are expected to be consecutive, since the current level is taken as the next
        // row's id minus 1.
        var nextIndex = FindNextLevelIndex(totalExp);
        if (nextIndex >= 1)
        {
            var info = cachedLevelRows[nextIndex];
            // With totals of 0, 100 and 350 and ids 1 to 3, an experience of 150 gives level 2.
            // Its start is 350 minus 250, which is 100, so the bar shows 50 out of 250.
            level = info.LevelTable_Id - 1;
            nextExp = info.Exp;
            currentLevelStartExp = cachedLevelCumulativeExp[nextIndex] - nextExp;
        }
        else if (cachedLevelRows.Length > 1)
        {
            // Experience beyond the last total means maximum level: nextExp stays 0 and progress
            // counts from the last total.
            var maxIndex = cachedLevelRows.Length - 1;
            level = cachedLevelRows[maxIndex].LevelTable_Id;
            currentLevelStartExp = cachedLevelCumulativeExp[maxIndex];
        }

        var appliedExp = totalExp - currentLevelStartExp;
        if (Singleton<UIManager>.HasInstance)
            Singleton<UIManager>.Instance.UpdatePlayerLevelExp(level, appliedExp, nextExp);

        // Rewards are gathered before PlayerLevelup, because the level range is read from the
        // stored level as it was before the update.
        if (userData.Level < level)
        {
            var dd = new Dictionary<Chart.CostType, double>();
            for (var i = 0; i < cachedLevelRows.Length; i++)
            {
                var info = cachedLevelRows[i];
                // Sums the rewards of every level above the old one, up to and including the new
                // one, merged by cost type. Going from 2 to 4 adds the rewards of levels 3 and 4.
                if (info.LevelTable_Id > userData.Level && info.LevelTable_Id <= level &&
                    info.Reward_Type != null && info.Reward_Value != null)
                {
                    for (var j = 0; j < info.Reward_Type.Length; j++)
                    {
                        if (dd.ContainsKey(info.Reward_Type[j]) == true)
                            dd[info.Reward_Type[j]] += info.Reward_Value[j];
                        else
                            dd.Add(info.Reward_Type[j], info.Reward_Value[j]);
                    }
                }
            }
            var rewardDatas = new List<CostItem.Data>();
            foreach (var kvp in dd)
            {
                var rewardData = new CostItem.Data();
                rewardData.type = CostItem.Type.COST;
                rewardData.costType = kvp.Key;
                rewardData.amount = kvp.Value;
                rewardDatas.Add(rewardData);
            }

            var log = Util.GetFBRewardLog(rewardDatas);
            Singleton<FirebaseManager>.Instance.Log("log_user_lvup", new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after));

            // If the level-up popup is already open, its data is replaced instead of opening a
            // second one.
            var popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupLevelup>();
            if (popup != null)
                popup.SetData(level, rewardDatas);
            else
                Singleton<PopupManager>.Instance.Open<PopupLevelup>(x =>
                {
                    x.SetData(level, rewardDatas);
                });

            // Stores the new level only after the rewards and popup are prepared, so a later call
            // with no new level skips this block.
            userData.PlayerLevelup(level);

            // Level-dependent checks for attendance and offline reward alerts run after the level
            // is stored.
            Singleton<BattleManager>.Instance.CheckOpenAttendance();
            Singleton<UIManager>.Instance.UpdateAlertOfflineReward();
        }
    }

    /// <summary>
    /// Reports whether the skill with this id is currently equipped.
    /// </summary>
    public bool IsEquipSkill(int id)
    {
        var skill = (User.SkillData)userDatas["SkillData"];
        return skill.IsEquip(id);
    }
}

/*
 * Handles the mission side of the game's data layer. It raises avatar level and limit in the save
 * and reports those changes as mission progress. It builds display lists and alert flags for main,
 * new-mission and bonus entries by joining chart rows with the user's saved arrays through each
 * row's id. Progress updates go to MissionManager and, while the guide sequence is unfinished, to
 * its guide counters, then refresh the UI mission alert. Guide mission and tutorial lookups are
 * cached and rebuilt when the chart row arrays change, so EnsureGuideMissionLookups must run
 * before those caches are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Crow;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Decides whether an avatar may level up. The save must hold the id with a level array that
    /// matches its id array, and the display list must hold the id exactly once; otherwise the
    /// request is refused.
    /// </summary>
    public bool CanLevelupAvatar(int id)
    {
        var data = GetTable<User.AvatarData>("AvatarData");
        if (data == null || data.Ids == null)
            return false;

        if (Array.IndexOf(data.Ids, id) < 0)
            return false;

        if (data.Levels == null || data.Levels.Length != data.Ids.Length)
            return false;

        // Requiring exactly one matching entry keeps the SingleOrDefault in LevelupAvatar from
        // throwing on duplicates or returning null when the id is absent.
        return avatarList != null && avatarList.Count(x => x.id == id) == 1;
    }

    public AvatarList.Data LevelupAvatar(int id)
    {
        // Because this check runs first, the list lookup below can dereference its result without
        // a null check.
        if (!CanLevelupAvatar(id))
        {
            Debug.LogError("[Avatar] Levelup rejected, id not resolvable in save or list: " + id);
            return null;
        }

        // The save is updated first and the level is then read back from it, so the returned
        // display entry matches what was stored.
        GetTable<User.AvatarData>("AvatarData").Levelup(id);
        AvatarList.Data avatar = avatarList.SingleOrDefault(x => x.id == id);
        avatar.level = GetTable<User.AvatarData>("AvatarData").GetLevel(id);

        // Two missions are reported: the level mission gets the new level with sum false, and the
        // count mission gets 1 with sum true.
        UpdateMissionCount(Chart.MissionType.Equipment_Avatar_Level, GetTable<User.AvatarData>("AvatarData").GetLevel(id), id, false);
        UpdateMissionCount(Chart.MissionType.Equipment_Avatar_Level_Count, 1, id, true);

        return avatar;
    }

    public AvatarList.Data LimitupAvatar(int id)
    {
        // Follows the same order as LevelupAvatar (save, read back into the list entry, report two
        // missions) but runs no eligibility check first.
        GetTable<User.AvatarData>("AvatarData").LimitUp(id);
        AvatarList.Data avatar = avatarList.SingleOrDefault(x => x.id == id);
        avatar.limit = GetTable<User.AvatarData>("AvatarData").GetLimit(id);

        UpdateMissionCount(Chart.MissionType.Equipment_Avatar_Limit_Level, GetTable<User.AvatarData>("AvatarData").GetLimit(id), id, false);
        UpdateMissionCount(Chart.MissionType.Equipment_Avatar_Limit_Count, 1, id, true);

        return avatar;
    }

    public List<int> GetMissionIds()
    {
        // Ids come back in chart row order, including ids the user has no saved progress for.
        return ((Chart.MissionTable)chartDatas["Mission"]).rows.Select(x => x.MissionTable_Id).ToList();
    }

    public void EvaluateMainMissionAlerts(out bool reward, out bool advertise)
    {
        // Both flags stay false on every early return, so a locked or unloaded mission system
        // shows no alerts.
        reward = false;
        advertise = false;

        if (!CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Main))
            return;

        if (!chartDatas.ContainsKey("Mission") || !userDatas.ContainsKey("MissionData"))
            return;

        Chart.MissionTable chart = (Chart.MissionTable)chartDatas["Mission"];
        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];
        // CheckDate runs before any counts are read, as in GetMissionListDatas, so the alerts and
        // the list see the same saved state.
        userMission.CheckDate();
        bool adsRemoved = IsRemoveAdvertise();

        for (int i = 0; i < chart.rows.Length; i++)
        {
            Chart.MissionInfo mission = chart.rows[i];
            // A chart row with no saved entry keeps current 0 and both received flags false.
            int userMissionIndex = Array.IndexOf(userMission.Id, mission.MissionTable_Id);

            double current = 0;
            bool received = false;
            bool receivedAds = false;
            if (userMissionIndex >= 0)
            {
                current = userMission.Count[userMissionIndex];
                // This Menu_Touch mission with Mission_Id 10 counts as reaching its target once
                // IsRemoveAdvertise is true, whatever its saved count.
                if (mission.Mission_Type == Chart.MissionType.Menu_Touch && mission.Mission_Id == 10 && adsRemoved)
                    current = mission.Mission_Value;
                // Non-repeat counts are capped at the target, so a target of 5 with a saved 8 is
                // treated as 5, while a repeat mission keeps 8.
                if (mission.Category != Chart.MissionCategory.Repeat && current > mission.Mission_Value)
                    current = mission.Mission_Value;

                received = userMission.IsReceive[userMissionIndex];
                receivedAds = userMission.IsReceiveAds[userMissionIndex];
            }

            // Only missions at or past their target can raise either flag.
            if (current < mission.Mission_Value)
                continue;

            if (!reward && mission.Reward_Type != Chart.CostType.None && !received)
                reward = true;

            if (!advertise && mission.Reward_Ads_Type != Chart.CostType.None && !receivedAds)
                advertise = true;

            // Once both flags are set, later rows cannot change the result, so the scan stops
            // early.
            if (reward && advertise)
                return;
        }
    }

    public static bool IsArenaMission(Chart.MissionType type)
    {
        return type == Chart.MissionType.Arena_Battle_Count ||
               type == Chart.MissionType.Arena_Win_Count ||
               type == Chart.MissionType.Arena_Loss_Count;
    }

    public static bool AreArenaMissionsActive()
    {
        return Crow.Arena.ArenaEntryPolicy.CanUseService() &&
               Crow.Arena.ArenaSeasonClock.Phase == Crow.Arena.ArenaSeasonPhase.InProgress;
    }

    public static bool HasUnclaimedReward(MissionList.Data data)
    {
        // A missing chart row or progress below the target never counts as claimable.
        if (data.info == null || data.current < data.info.Mission_Value)
            return false;

        // A completed repeat mission is always claimable, whatever its receive flags say.
        if (data.info.Category == Chart.MissionCategory.Repeat)
            return true;

        // Otherwise the mission is claimable if either reward channel exists and has not been
        // taken yet.
        return (data.info.Reward_Type != Chart.CostType.None && !data.receive) ||
               (data.info.Reward_Ads_Type != Chart.CostType.None && !data.receiveAds);
    }

    public static bool ShouldOfferMission(MissionList.Data data, bool arenaActive)
    {
        // Rows with no chart info, any mission during an active season, and every non-arena
        // mission are always offered.
        if (data.info == null || arenaActive || !IsArenaMission(data.info.Mission_Type))
            return true;

        // Outside an active season an arena objective is offered only while its reward is unclaimed.
        return HasUnclaimedReward(data);
    }

    public List<MissionList.Data> GetMissionListDatas()
    {
        List<MissionList.Data> missionDatas = new List<MissionList.Data>();

        Chart.MissionTable chart = (Chart.MissionTable)chartDatas["Mission"];
        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];
        userMission.CheckDate();
        // The arena state is read once so every row in this list is filtered against the same
        // phase.
        bool arenaActive = AreArenaMissionsActive();

        for (int i = 0; i < chart.rows.Length; i++)
        {
            MissionList.Data data = new MissionList.Data();
            data.id = chart.rows[i].MissionTable_Id;
            data.info = chart.rows[i];

            // Missing saved entries leave current at 0 and receive and receiveAds false, so the
            // mission shows as fresh.
            if (userMission.Id.Contains(data.id))
            {
                int idx = Array.IndexOf(userMission.Id, data.id);
                data.current = userMission.Count[idx];
                // The same ad-removal override and non-repeat cap used in
                // EvaluateMainMissionAlerts, so the list and the alert agree on completion.
                if (data.info.Mission_Type == Chart.MissionType.Menu_Touch && data.info.Mission_Id == 10 && IsRemoveAdvertise())
                    data.current = data.info.Mission_Value;
                if (data.info.Category != Chart.MissionCategory.Repeat && data.current > data.info.Mission_Value)
                    data.current = data.info.Mission_Value;
                data.receive = userMission.IsReceive[idx];
                data.receiveAds = userMission.IsReceiveAds[idx];
            }

            // Unlike EvaluateMainMissionAlerts, this list hides arena missions outside an active
            // season unless they still hold an unclaimed reward.
            if (ShouldOfferMission(data, arenaActive))
                missionDatas.Add(data);
        }

        return missionDatas;
    }

    public List<NewMissionList.Data> GetNewMissionListDatas()
    {
        List<NewMissionList.Data> newMissionDatas = new List<NewMissionList.Data>();

        Chart.NewMissionTable chart = (Chart.NewMissionTable)chartDatas["NewMission"];
        // No CheckDate call precedes these reads, unlike the main mission list.
        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];

        for (int i = 0; i < chart.rows.Length; i++)
        {
            NewMissionList.Data data = new NewMissionList.Data();
            data.id = chart.rows[i].NewMissionTable_Id;
            data.info = chart.rows[i];

            if (userMission.NewMissionIds.Contains(data.id))
            {
                int idx = Array.IndexOf(userMission.NewMissionIds, data.id);
                // The shown progress comes from GetMissionCount, given the row's type, id and
                // target plus the saved count, rather than from the raw saved count.
                data.current = GetMissionCount(data.info.Mission_Type, data.info.Mission_Id, data.info.Mission_Value, userMission.NewMissionCounts[idx]);
                data.receive = userMission.NewMissionReceives[idx];
            }

            // Every chart row is added, with no filtering.
            newMissionDatas.Add(data);
        }

        return newMissionDatas;
    }

    public List<NewMissionBonusList.Data> GetNewMissionBonusListDatas()
    {
        List<NewMissionBonusList.Data> newMissionBonusDatas = new List<NewMissionBonusList.Data>();

        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];
        Chart.NewMissionBonusTable chart = GetChart<Chart.NewMissionBonusTable>("NewMissionBonus");
        // The last day is the highest Date across all new mission rows, and a bonus row is marked
        // last when its id equals that day.
        int lastDay = ((Chart.NewMissionTable)chartDatas["NewMission"]).rows.Select(x => x.Date).Max();
        // Progress toward a bonus is the number of new missions already received. For example, 7
        // received meets a Target_Value of 5 but not one of 10.
        int currentCount = userMission.NewMissionReceives.Where(x => x).Count();
        for (int i = 0; i < chart.rows.Length; i++)
        {
            NewMissionBonusList.Data data = new NewMissionBonusList.Data();
            data.id = chart.rows[i].NewMissionBonusTable_Id;
            // The bonus receive flag is looked up by the bonus id's position in the saved id
            // array.
            data.isReceive = userMission.NewMissionBonusReceives[Array.IndexOf(userMission.NewMissionBonusIds, data.id)];
            data.isLast = data.id == lastDay;
            data.info = chart.rows[i];
            data.isRewardable = currentCount >= data.info.Target_Value;
            newMissionBonusDatas.Add(data);
        }

        return newMissionBonusDatas;
    }

    public void UpdateMissionCountPair(
        Chart.MissionType typeA, double countA, int idA, bool sumA,
        Chart.MissionType typeB, double countB, int idB, bool sumB)
    {
        // Both updates are written into the reused two-slot missionUpdatePair array, so each call
        // overwrites the previous pair before handing it to MissionManager.
        missionUpdatePair[0] = new MissionManager.MissionCountUpdate
        {
            type = typeA,
            count = countA,
            id = idA,
            sum = sumA
        };
        missionUpdatePair[1] = new MissionManager.MissionCountUpdate
        {
            type = typeB,
            count = countB,
            id = idB,
            sum = sumB
        };

        Singleton<MissionManager>.Instance.UpdateMissionCounts(missionUpdatePair);

        // Guide counters take each update separately, and only while the guide sequence is
        // incomplete.
        if (!IsCompleteGuideMission())
        {
            Singleton<MissionManager>.Instance.UpdateGuideMissionCount(typeA, countA, idA, sumA);
            Singleton<MissionManager>.Instance.UpdateGuideMissionCount(typeB, countB, idB, sumB);
        }

        // The alert refresh is skipped when no UIManager exists, so counts can be updated before
        // the UI is up.
        if (Singleton<UIManager>.HasInstance)
            Singleton<UIManager>.Instance.UpdateAlertMission();
    }

    public void UpdateMissionCount(Chart.MissionType type, double count, int id = 0, bool sum = true)
    {
        Singleton<MissionManager>.Instance.UpdateMissionCount(type, count, id, sum);

        if (!IsCompleteGuideMission())
            Singleton<MissionManager>.Instance.UpdateGuideMissionCount(type, count, id, sum);

        if (Singleton<UIManager>.HasInstance)
            Singleton<UIManager>.Instance.UpdateAlertMission();
    }

    /// <summary>
    /// This private overload works on a specific chart row. It updates the saved count and
    /// MissionManager's current count by table id, and skips the guide and alert steps.
    /// </summary>
    void UpdateMissionCount(Chart.MissionInfo mission, double count, bool sum)
    {
        ((User.MissionData)userDatas["MissionData"]).UpdateCount(mission.MissionTable_Id, count, sum);
        Singleton<MissionManager>.Instance.UpdateCurrentMissionCount(mission.MissionTable_Id, count, sum);
    }

    public void ReceiveMission(int id)
    {
        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];

        Chart.MissionInfo mission = ((Chart.MissionTable)chartDatas["Mission"]).rows.SingleOrDefault(x => x.MissionTable_Id == id);
        // Claiming a daily mission adds 1 to Mission_Clear with id 1, and a weekly one with id 2.
        // Other categories add nothing.
        if (mission.Category == Chart.MissionCategory.Daily)
            UpdateMissionCount(Chart.MissionType.Mission_Clear, 1, 1, true);
        if (mission.Category == Chart.MissionCategory.Weekly)
            UpdateMissionCount(Chart.MissionType.Mission_Clear, 1, 2, true);

        // Here the mission is marked received after the clear count is reported. ReceiveMissionAds
        // marks it first.
        userMission.Receive(id);
    }

    public void ReceiveMissionAds(int id)
    {
        ((User.MissionData)userDatas["MissionData"]).ReceiveAds(id);

        Chart.MissionInfo mission = ((Chart.MissionTable)chartDatas["Mission"]).rows.SingleOrDefault(x => x.MissionTable_Id == id);
        if (mission.Category == Chart.MissionCategory.Daily)
            UpdateMissionCount(Chart.MissionType.Mission_Clear, 1, 1, true);
        if (mission.Category == Chart.MissionCategory.Weekly)
            UpdateMissionCount(Chart.MissionType.Mission_Clear, 1, 2, true);

        // Unlike UpdateMissionCount, this calls UIManager.Instance without checking HasInstance.
        Singleton<UIManager>.Instance.UpdateAlertMission();
    }

    public void ReceiveMissionRepeat(int id, double count)
    {
        ((User.MissionData)userDatas["MissionData"]).ReceiveRepeat(id, count);
        Singleton<UIManager>.Instance.UpdateAlertMission();
    }

    void EnsureGuideMissionLookups()
    {
        var guideMissionRows = GetChart<Chart.GuideMissionTable>("GuideMission").rows;
        // The cache is rebuilt when the row array reference changes. Replacing the chart array
        // triggers a rebuild, while edits made inside the same array do not.
        if (guideMissionBySortIndex == null || cachedGuideMissionRows != guideMissionRows)
        {
            cachedGuideMissionRows = guideMissionRows;
            guideMissionBySortIndex = new Dictionary<int, Chart.GuideMissionInfo>(guideMissionRows != null ? guideMissionRows.Length : 0);
            if (guideMissionRows != null)
            {
                for (int i = 0; i < guideMissionRows.Length; i++)
                {
                    Chart.GuideMissionInfo info = guideMissionRows[i];
                    // Null rows are skipped, and when two rows share a Sort_Index the first one in
                    // chart order is kept.
                    if (info != null && !guideMissionBySortIndex.ContainsKey(info.Sort_Index))
                        guideMissionBySortIndex.Add(info.Sort_Index, info);
                }
            }
        }

        var tutorialRows = GetChart<Chart.TutorialTable>("Tutorial").rows;
        // Tutorials are cached separately, so a change to only one chart rebuilds only its own
        // lookup.
        if (tutorialsByGuideMissionId != null && cachedTutorialRows == tutorialRows)
            return;

        cachedTutorialRows = tutorialRows;
        tutorialsByGuideMissionId = new Dictionary<int, Chart.TutorialInfo[]>();
        Dictionary<int, List<Chart.TutorialInfo>> buckets = new Dictionary<int, List<Chart.TutorialInfo>>();
        if (tutorialRows != null)
        {
            for (int i = 0; i < tutorialRows.Length; i++)
            {
                Chart.TutorialInfo info = tutorialRows[i];
                if (info == null)
                    continue;
                List<Chart.TutorialInfo> steps;
                // Tutorial rows are grouped by TutorialTable_Id, and that id is what
                // GetGuideMissionData matches against GuideMission_Id.
                if (!buckets.TryGetValue(info.TutorialTable_Id, out steps))
                {
                    steps = new List<Chart.TutorialInfo>();
                    buckets.Add(info.TutorialTable_Id, steps);
                }
                steps.Add(info);
            }
        }

        foreach (KeyValuePair<int, List<Chart.TutorialInfo>> pair in buckets)
        {
            // Each group is ordered by Step ascending, so steps stored as 3, 1, 2 come out as 1,
            // 2, 3.
            pair.Value.Sort((left, right) => left.Step.CompareTo(right.Step));
            tutorialsByGuideMissionId.Add(pair.Key, pair.Value.ToArray());
        }
    }

    public List<Chart.GuideMissionInfo> GetTrackedGuideMissionInfos()
    {
        // In review mode no guide missions are tracked.
        if (AppReviewMode.IsEnabled)
            return new List<Chart.GuideMissionInfo>();

        EnsureGuideMissionLookups();
        User.MissionData data = GetTable<User.MissionData>("MissionData");
        // A GuideIdx of 0 is moved to 1 so it matches the first sort index, and StatusManager is
        // invalidated after that change to the save.
        if (data.GuideIdx == 0)
        {
            data.GuideIdx = 1;
            StatusManager.InvalidateIfPresent();
        }

        int guideIndex = data.GuideIdx;
        // The lookups were refreshed above, so the cached rows passed here reflect the current
        // chart.
        return GuideMissionPolicy.BuildTrackedInfos(cachedGuideMissionRows, guideIndex);
    }


    public int GetGuideMisionLength()
    {
        // Reads the chart directly instead of the cached rows, so it works before any lookup has
        // been built.
        return ((Chart.GuideMissionTable)chartDatas["GuideMission"]).rows.Length;
    }

    public GuideMissionData GetGuideMission()
    {
        if (AppReviewMode.IsEnabled)
            return null;

        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];

        EnsureGuideMissionLookups();
        if (cachedGuideMissionRows == null || cachedGuideMissionRows.Length == 0)
            return null;

        // The last chart row's Sort_Index marks the end of the guide. With a last index of 40, a
        // GuideIdx of 41 returns null.
        if (userMission.GuideIdx > cachedGuideMissionRows[cachedGuideMissionRows.Length - 1].Sort_Index)
            return null;

        Chart.GuideMissionInfo info;
        // A GuideIdx with no row, such as a gap in the sort indices, yields null. This method does
        // not move a GuideIdx of 0 to 1.
        if (!guideMissionBySortIndex.TryGetValue(userMission.GuideIdx, out info))
            return null;
        // A row whose GuideMission_Id is 0 is treated as having no active guide mission.
        if (info == null || info.GuideMission_Id == 0)
            return null;

        return GetGuideMissionData(info);
    }

    public Chart.GuideMissionInfo GetGuideMissionInfoBySortIndex(int sortIndex)
    {
        EnsureGuideMissionLookups();
        if (guideMissionBySortIndex == null)
            return null;

        Chart.GuideMissionInfo info;
        if (!guideMissionBySortIndex.TryGetValue(sortIndex, out info))
            return null;

        return info;
    }

    public List<GuideMissionData> GetGuideMissionList()
    {
        if (AppReviewMode.IsEnabled)
            return null;

        User.MissionData userMission = (User.MissionData)userDatas["MissionData"];
        if (userMission.GuideIdx == 0)
        {
            userMission.GuideIdx = 1;
            StatusManager.InvalidateIfPresent();
        }

        EnsureGuideMissionLookups();
        if (cachedGuideMissionRows == null || cachedGuideMissionRows.Length == 0)
            return null;

        if (userMission.GuideIdx > cachedGuideMissionRows[cachedGuideMissionRows.Length - 1].Sort_Index)
            return null;

        Chart.GuideMissionInfo info;
        if (!guideMissionBySortIndex.TryGetValue(userMission.GuideIdx, out info))
            return null;
        if (info == null || info.GuideMission_Id == 0)
            return null;

        List<GuideMissionData> guideDatas = new List<GuideMissionData>();
        // The current guide mission comes first in the list.
        guideDatas.Add(GetGuideMissionData(info));
        for (int i = 0; i < cachedGuideMissionRows.Length; i++)
        {
            Chart.GuideMissionInfo candidateInfo = cachedGuideMissionRows[i];
            // Then every later row with Count_Check set is added, in chart row order. With
            // GuideIdx 3, rows 5 and 8 marked Count_Check follow it.
            if (candidateInfo.Sort_Index > userMission.GuideIdx && candidateInfo.Count_Check)
                guideDatas.Add(GetGuideMissionData(candidateInfo));
        }
        return guideDatas;
    }

    GuideMissionData GetGuideMissionData(Chart.GuideMissionInfo info)
    {
        EnsureGuideMissionLookups();
        GuideMissionData data = new GuideMissionData();
        data.idx = info.Sort_Index;
        data.info = info;
        // A guide mission with no tutorial group gets an empty array rather than null.
        if (!tutorialsByGuideMissionId.TryGetValue(info.GuideMission_Id, out data.tutorials))
            data.tutorials = new Chart.TutorialInfo[0];

        // GuideCount is indexed by Sort_Index minus 1, so Sort_Index 1 reads slot 0. Sort indices
        // must start at 1 and stay within the saved array's length.
        data.currentStep = GetMissionCount(data.info.Mission_Type, data.info.Mission_Id, data.info.Mission_Value, GetTable<User.MissionData>("MissionData").GuideCount[data.idx - 1]);
        return data;
    }
}

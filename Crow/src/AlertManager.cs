/*
 * Decides, for each game menu and tab, whether an alert indicator should show. It first checks
 * that the content is unlocked through DataManager, then tests the player's tables for something
 * claimable, affordable or upgradable. Parent checks such as IsBagAlert or IsSkillAlert OR their
 * child checks together, and most children repeat their own unlock test so a tab can call them
 * directly. Mail, notice and ranking-reward state comes from asynchronous backend and Firebase
 * queries. The first call sends a request and returns a provisional answer; the wrapped callback
 * caches the result in fields and refreshes UIManager and open popups; later calls read the cache
 * until a reset clears it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniRx;
using UnityEngine.Events;

public class AlertManager : Singleton<AlertManager>
{
    /// <summary>
    /// Mail cache. hasMail holds the backend answer and hasFirebaseMail the Firebase mailbox
    /// answer. Once checkMail is set, IsMailAlert reads these flags instead of sending new
    /// requests.
    /// </summary>
    bool hasMail;
    bool hasFirebaseMail;
    bool checkMail;

    /// <summary>
    /// Notice cache filled by SetHasNotice. checkNotice blocks repeated backend requests until
    /// ResetMailAlert clears it.
    /// </summary>
    bool hasNotice;
    bool checkNotice;
    /// <summary>
    /// Incremented by ResetForAccountSwitch. CreateAccountCallback captures the current value, so
    /// callbacks created before a switch see a mismatch and are dropped.
    /// </summary>
    int accountGeneration;

    /// <summary>
    /// Ranking-reward cache. checkRankingReward marks that the backend request was already sent;
    /// hasRankingReward holds its answer.
    /// </summary>
    bool checkRankingReward;
    bool hasRankingReward;

    /// <summary>
    /// Block size for season-event attendance days. IsSeasonEventAttendanceAdvertiseAlert groups
    /// days into blocks of this many to find where the current block starts.
    /// </summary>
    const int eventShowAttendanceCount = 7;

    /// <summary>
    /// 성장
    /// </summary>
    public bool IsGrowthAlert()
    {
        // The growth menu gate comes first: while it is locked, no growth alert shows even if a
        // sub-tab would qualify.
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main))
            return false;

        return IsGrowthLevelupAlert() || IsGrowthUpgradeAlert() || IsGrowthRuneAlert();
    }
    public bool IsGrowthLevelupAlert() 
    {
        return false;
    }
    public bool IsGrowthHighLevelupAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.HighStatGrow))
            return false;

        // True when any high-stat entry is below its chart maximum level and HasCost accepts the
        // next level's coin cost in that entry's price type.
        return DataManager.Instance.GetGrowthHighDatas().Exists(x =>
        {
            return x.level < x.info.Max_Stat_Level_Count && 
                DataManager.Instance.HasCost(x.info.Upgrade_Price_Type, x.GetNeedCoin());
        });
    }
    public bool IsGrowthUpgradeAlert() 
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.LevelStatGrow))
            return false;

        return DataManager.Instance.HasAvailableGrowthUpgrade();
    }
    public bool IsGrowthRuneAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Treasure))
            return false;

        // Treasure counts are read from the user table, not from a chart.
        User.GrowthRuneData data = DataManager.Instance.GetTable<User.GrowthRuneData>("TreasureData");

        double count = 0;

        // Adds up every entry; an empty Count array leaves the total at 0, so the result is false.
        for (int i = 0; i < data.Count.Length; i++)
        {
            count += data.Count[i];
        }

        return count > 0;
    }

    /// <summary>
    /// 가방
    /// </summary>
    public bool IsBagAlert()
    {
        // Bag children below repeat this same Bag/Main gate, so each gives the same answer whether
        // called from here or directly from its own tab.
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main))
            return false;

        return IsEquipmentAlert() || IsSpiritAlert() || IsAvatarAlert() || IsCostumeAlert() || IsArtifactAlert();
    }

    public bool IsEquipmentAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main))
            return false;

        return IsWeaponAlert() || IsCoreAlert() || IsRingAlert();
    }
    public bool IsWeaponAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Weapon))
            return false;

        // Only owned items (level above 0) count. An owned item alerts when its IsAvailableLimit
        // check passes; unowned entries in the obtainable list never alert. Core and ring below
        // use the same rule.
        return DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Weapon).Exists(x => x.level > 0 && x.IsAvailableLimit());
    }
    public bool IsCoreAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Core))
            return false;

        return DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Core).Exists(x => x.level > 0 && x.IsAvailableLimit());
    }
    public bool IsRingAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Ring))
            return false;

        return DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Ring).Exists(x => x.level > 0 && x.IsAvailableLimit());
    }

    public bool IsSpiritAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.SpiritStat))
            return false;

        return DataManager.Instance.GetPetListDatas().Exists(x =>
        {
            // An owned spirit below its chart Max_Level alerts only if the player holds enough
            // FlameMTL for its next cost. The cost check is written first, so it runs for every
            // entry before the level tests.
            return DataManager.Instance.HasCost(Chart.CostType.FlameMTL, x.GetNeedCost()) && x.level > 0 && x.level < x.info.Max_Level;
        });
    }
    public bool IsAvatarAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Avatar))
            return false;

        // Any avatar whose isAvaliableLimit check passes raises the alert.
        return DataManager.Instance.GetAvatarDatas().Exists(x => x.isAvaliableLimit());
    }
    public bool IsCostumeAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Costume))
            return false;

        // Each part check repeats the Costume unlock test, so a part tab can call it alone.
        return IsCostumeWeaponAlert() || IsCostumeHeadAlert() || IsCostumeBodyAlert();
    }

    public bool IsCostumeWeaponAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Costume))
            return false;
        // Weapon, head and body each query their own costume part with the same false argument and
        // the same isAvaliableLimit test.
        return DataManager.Instance.GetCostumeListDatas(Chart.CostumeParts.Weapon, false).Exists(x => x.isAvaliableLimit());
    }
    public bool IsCostumeHeadAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Costume))
            return false;
        return DataManager.Instance.GetCostumeListDatas(Chart.CostumeParts.Head, false).Exists(x => x.isAvaliableLimit());
    }
    public bool IsCostumeBodyAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Costume))
            return false;
        return DataManager.Instance.GetCostumeListDatas(Chart.CostumeParts.Body, false).Exists(x => x.isAvaliableLimit());
    }

    public bool IsArtifactAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Artifact))
            return false;

        // Each artifact decides its own alert through IsAlert.
        return DataManager.Instance.GetArtifactDatas().Any(x => x.IsAlert());
    }

    /// <summary>
    /// 스킬
    /// </summary>
    public bool IsSkillAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main))
            return false;

        // Short-circuit order: a true active check skips the passive, bonus and produce queries.
        return IsSkillActiveAlert() || IsSkillPassiveAlert() || IsSkillBonusAlert() || IsSkillProduceAlert();
    }
    public bool IsSkillActiveAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Active))
            return false;

        // An owned active skill alerts in two cases. In the first, it is at Max_Level for its
        // current limit, count has reached needLimitCount, and Limit is below maxLimit. In the
        // second, isAvailableUnlockPotential is true. Example: level 20 with Max_Level 20, count
        // 5, needLimitCount 3, Limit 1 and maxLimit 3 gives true.
        return DataManager.Instance.GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Active).Any(x =>
        {
            return x.level > 0 &&
                ((x.level == x.limitInfo.Max_Level && x.needLimitCount <= x.count && x.limitInfo.Limit < x.maxLimit) || x.isAvailableUnlockPotential());
        });
    }

    public bool IsSkillPassiveAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Passive))
            return false;

        // Same rule as the active check, applied only to passive skills.
        return DataManager.Instance.GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Passive).Any(x =>
        {
            return x.level > 0 &&
                ((x.level == x.limitInfo.Max_Level && x.needLimitCount <= x.count && x.limitInfo.Limit < x.maxLimit) || x.isAvailableUnlockPotential());
        });
    }
    public bool IsSkillBonusAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.SkillBonus))
            return false;

        // Alerts when any bonus entry has collected at least the exp its next step needs.
        return DataManager.Instance.GetSkillBonusListData().Exists(x => x.GetNeedExp() <= x.exp.Value);
    }
    /// <summary>
    /// 스킬 비급서
    /// </summary>
    /// <returns></returns>
    public bool IsSkillProduceAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Skill_Produce))
        {
            return false;
        }

        // Takes the highest SkillProduce_Value among all rows, so the alert needs HasCost to
        // accept the largest cost. The list must not be empty, because Max throws on an empty
        // sequence.
        double needCost = DataManager.Instance.GetSkillProduceListData().Max(x => x.info.SkillProduce_Value);

        return DataManager.Instance.HasCost(Chart.CostType.SkillProduceMTL, needCost);
    }

    /// <summary>
    /// 소환
    /// </summary>
    public bool IsSummonAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main))
            return false;

        // The gacha menu alerts for a pending reward; the advertise variant below alerts for a
        // free draw.
        return DataManager.Instance.GetGachaDatas().Exists(x => x.HasReceiveReward());
    }
    public bool IsSummonAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main))
            return false;

        return DataManager.Instance.GetGachaDatas().Exists(x => x.IsFreeEnable());
    }

    /// <summary>
    /// 던전
    /// </summary>
    public bool IsDungeonAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Dungeon, Chart.ContentsSubCategory.Main))
            return false;

        // Including the ranking check means that opening the dungeon alert can send the backend
        // ranking request the first time.
        return IsDungeonNormalAlert() || IsDungeonBossAlert() || IsDungeonSpecialAlert() || IsRankingRewardAlert();
    }

    public bool IsDungeonNormalAlert()
    {
        // These category checks use each dungeon's own IsUnlock and HasCost instead of a
        // contents-lock entry. Boss and special dungeons follow the same pattern.
        return DataManager.Instance.GetDungeonDatas(Chart.DungeonCategory.Normal).Exists(x => x.IsUnlock() && x.HasCost());
    }
    public bool IsDungeonBossAlert()
    {
        return DataManager.Instance.GetDungeonDatas(Chart.DungeonCategory.Boss).Exists(x => x.IsUnlock() && x.HasCost());
    }
    public bool IsDungeonSpecialAlert()
    {
        return DataManager.Instance.GetDungeonDatas(Chart.DungeonCategory.Special).Exists(x => x.IsUnlock() && x.HasCost());
    }

    /// <summary>
    /// 상점
    /// </summary>
    public bool IsShopAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Shop, Chart.ContentsSubCategory.Main))
            return false;

        User.ShopData userData = DataManager.Instance.GetTable<User.ShopData>("ShopData");

        // Only chart row 3101 is checked. If the chart lacks it, the alert stays off.
        Chart.ShopInfo chartData = DataManager.Instance.GetShopInfo(3101);

        if (chartData == null)
            return false;

        // Alerts while the bought count is below Purchase_Limit_Count and RemainAdvertiseTime for
        // the row's Price_Value has reached zero or less.
        return userData.GetBuyCount(chartData) < chartData.Purchase_Limit_Count && userData.RemainAdvertiseTime(chartData.Price_Value) <= 0;
    }

    /// <summary>
    /// 오프라인 보상
    /// </summary>
    public bool IsOfflineRewardAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.OfflineReward, Chart.ContentsSubCategory.Main))
            return false;


        User.PeriodData userData = DataManager.Instance.GetTable<User.PeriodData>("PeriodicData");

        // Looks up the chart row for the next offline level, OfflineLevel + 1. SingleOrDefault
        // expects at most one row per ID. When no next row exists, info is null and only pending
        // rewards decide.
        Chart.OfflineRewardInfo info = DataManager.Instance.GetChart<Chart.OfflineRewardTable>("OfflineReward").rows.SingleOrDefault(x => x.OfflineRewardTable_ID == userData.OfflineLevel + 1);

        // If the next level's mission condition is already cleared, the alert shows regardless of
        // pending rewards.
        if (info != null && DataManager.Instance.IsClearMission(info.OfflineMission_Type, info.OfflineMission_Id, info.OfflineMission_Value))
            return true;

        // Otherwise, any pending offline reward entry raises the alert.
        return DataManager.Instance.GetOfflineRewardDatas().Count > 0;
    }

    /// <summary>
    /// 출석 보상 (일일)
    /// </summary>
    public bool IsAttendanceRewardAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Attendance, Chart.ContentsSubCategory.Main))
            return false;

        // Alerts while today's free attendance reward is unclaimed.
        return DataManager.Instance.GetAttendanceDatas().Exists(x => x.dateType == AttendanceList.DateType.Current && !x.isRewardFree);
    }
    public bool IsAttendanceAdvertiseRewardAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Attendance, Chart.ContentsSubCategory.Main))
            return false;

        // The ad reward counts only after today's free reward is taken and while the ad reward is
        // still unclaimed.
        return DataManager.Instance.GetAttendanceDatas().Exists(x => x.dateType == AttendanceList.DateType.Current && !x.isRewardAds && x.isRewardFree);
    }

    /// <summary>
    /// 미션 
    /// </summary>
    public bool IsMissionRewardAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Main))
            return false;

        // A mission alerts once its progress reaches Mission_Value, it has a real reward type, and
        // the reward is unclaimed. This covers every category; the methods below narrow it to
        // daily or weekly.
        return DataManager.Instance.GetMissionListDatas().Exists(x => x.current >= x.info.Mission_Value && x.info.Reward_Type != Chart.CostType.None && !x.receive);
    }
    public bool IsMissionRewardAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Main))
            return false;

        // Ad variant: it uses Reward_Ads_Type and receiveAds instead of the normal reward fields.
        return DataManager.Instance.GetMissionListDatas().Exists(x => x.current >= x.info.Mission_Value && x.info.Reward_Ads_Type != Chart.CostType.None && !x.receiveAds);
    }
    public bool IsMissionRewardDailyAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Daily))
            return false;

        // Same test as IsMissionRewardAlert, limited to daily missions.
        return DataManager.Instance.GetMissionListDatas().Exists(x => x.info.Category == Chart.MissionCategory.Daily && x.current >= x.info.Mission_Value && x.info.Reward_Type != Chart.CostType.None && !x.receive);
    }
    public bool IsMissionRewardDailyAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Daily))
            return false;

        return DataManager.Instance.GetMissionListDatas().Exists(x => x.info.Category == Chart.MissionCategory.Daily && x.current >= x.info.Mission_Value && x.info.Reward_Ads_Type != Chart.CostType.None && !x.receiveAds);
    }
    public bool IsMissionRewardWeeklyAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Weekly))
            return false;

        // Same test, limited to weekly missions.
        return DataManager.Instance.GetMissionListDatas().Exists(x => x.info.Category == Chart.MissionCategory.Weekly && x.current >= x.info.Mission_Value && x.info.Reward_Type != Chart.CostType.None && !x.receive);
    }
    public bool IsMissionRewardWeeklyAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Weekly))
            return false;
        return DataManager.Instance.GetMissionListDatas().Exists(x => x.info.Category == Chart.MissionCategory.Weekly && x.current >= x.info.Mission_Value && x.info.Reward_Ads_Type != Chart.CostType.None && !x.receiveAds);
    }
    public bool IsMissionRewardRepeatAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Repect))
            return false;

        // Repeat missions alert as soon as progress reaches the target; no received flag or reward
        // type is checked.
        return DataManager.Instance.GetMissionListDatas().Exists(x => x.info.Category == Chart.MissionCategory.Repeat && x.current >= x.info.Mission_Value);
    }

    /// <summary>
    /// 패스
    /// </summary>
    public bool IsPassRewardAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Main))
            return false;

        // Short-circuit order across the pass types; each child also tests its own sub-unlock.
        return IsPassAccessAlert() || IsPassMonsterAlert() || IsPassLevelAlert() || IsPassStageAlert() || IsPassStageMissionAlert();
    }
    /// <summary>
    /// 접속
    /// </summary>
    public bool IsPassAccessAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Access))
            return false;

        // A completed tier alerts if its free reward is unclaimed, or if either purchased track
        // (isPurchase, isPurchase2) is bought with its reward unclaimed. Example: complete, free
        // claimed, isPurchase true and isRewardPurchase false gives true.
        return DataManager.Instance.GetPassListData(Chart.PassType.Access, 0).Exists(x => x.complete && (!x.isRewardFree || (x.isPurchase && !x.isRewardPurchase) || (x.isPurchase2 && !x.isRewardPurchase2)));
    }
    public bool IsPassAccessAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Access))
            return false;

        // The ad reward alerts only on a completed tier whose free reward is already claimed, that
        // defines rewardAds, and whose ad reward is unclaimed.
        return DataManager.Instance.GetPassListData(Chart.PassType.Access, 0).Exists(x => x.complete && x.isRewardFree && x.rewardAds != null && !x.isRewardAds);
    }

    /// <summary>
    /// 몬스터
    /// </summary>
    public bool IsPassMonsterAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Monster))
            return false;

        // Same claim rule as the access pass, for the monster pass.
        return DataManager.Instance.GetPassListData(Chart.PassType.Monster, 0).Exists(x => x.complete && (!x.isRewardFree || (x.isPurchase && !x.isRewardPurchase) || (x.isPurchase2 && !x.isRewardPurchase2)));
    }
    public bool IsPassMonsterAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Monster))
            return false;

        // Same ad rule as the access pass, for the monster pass.
        return DataManager.Instance.GetPassListData(Chart.PassType.Monster, 0).Exists(x => x.complete && x.isRewardFree && x.rewardAds != null && !x.isRewardAds);
    }
    /// <summary>
    /// 레벨
    /// </summary>
    public bool IsPassLevelAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Level))
            return false;

        // Same claim rule, for the level pass.
        return DataManager.Instance.GetPassListData(Chart.PassType.Level, 0).Exists(x => x.complete && (!x.isRewardFree || (x.isPurchase && !x.isRewardPurchase) || (x.isPurchase2 && !x.isRewardPurchase2)));
    }
    /// <summary>
    /// 스테이지
    /// </summary>
    public bool IsPassStageAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Stage))
            return false;

        // Same claim rule, for the stage pass.
        return DataManager.Instance.GetPassListData(Chart.PassType.Stage, 0).Exists(x => x.complete && (!x.isRewardFree || (x.isPurchase && !x.isRewardPurchase) || (x.isPurchase2 && !x.isRewardPurchase2)));
    }
    /// <summary>
    /// 스테이지 미션
    /// </summary>
    public bool IsPassStageMissionAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.StageMission))
            return false;

        // Same claim rule, for the stage-mission pass.
        return DataManager.Instance.GetPassListData(Chart.PassType.StageMission, 0).Exists(x => x.complete && (!x.isRewardFree || (x.isPurchase && !x.isRewardPurchase) || (x.isPurchase2 && !x.isRewardPurchase2)));
    }

    public bool IsStageAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.Main))
            return false;

        return IsStageBonusAlert() || IsStageMissionRewardAlert();
    }

    public bool IsStageBonusAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.StageBonus))
            return false;

        // Alerts while the player's stage-bonus index is behind the current normal stage index.
        // Example: bonus 4 and stage 6 gives true; bonus 6 and stage 6 gives false.
        return DataManager.Instance.GetPlayerStageBonus() < DataManager.Instance.GetStageIdx(BattleManager.Type.Normal);
    }

    public bool IsStageMissionRewardAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.StageMission))
            return false;

        var normalStageDatas = DataManager.Instance.GetNormalStageDatas();

        // Returns at the first stage in any group whose mission list holds a Complete mission.
        // Stages with null missionDatas are skipped.
        foreach (var kvp in normalStageDatas)
        {
            if (kvp.Value.Exists(x => x.missionDatas != null && x.missionDatas.Exists(a => a.progress == User.MissionProgressType.Complete)))
                return true;
        }
        
        return false;
    }
    /// <summary>
    /// 메일
    /// </summary>
    public bool IsMainMailAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mail, Chart.ContentsSubCategory.Main))
            return false;

        // Both checks run before they are combined, unlike the short-circuit || used elsewhere.
        // The first call therefore sends both the mail and the notice requests.
        bool mrA = IsMailAlert();
        bool rA = IsNoticeAlert();

        return mrA || rA;
    }

    public bool IsMainMailAdvertiseAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mail, Chart.ContentsSubCategory.Main))
            return false;

        // Alerts while today's ad mail claims are below the daily limit constant.
        return DataManager.Instance.GetTable<User.MissionData>("MissionData").MailBoxAdsCount < DataManager.Instance.GetConstValue("Mail_Reward_Ads_Daily_Count");
    }

    public void ResetForAccountSwitch()
    {
        // The generation is bumped first so callbacks created for the old account compare unequal
        // and are dropped. The resets then clear cached flags so the next checks query again.
        accountGeneration++;
        ResetMailAlert();
        ResetRankingReward();
    }

    /// <summary>
    /// Wraps a server callback so it forwards a result only if this instance still exists, no
    /// account switch has happened since creation, and the same Firebase user id is still signed
    /// in.
    /// </summary>
    UnityAction<bool> CreateAccountCallback(UnityAction<bool> callback)
    {
        int generation = accountGeneration;
        // Captured when the request is made. An empty id, used when FirebaseAuthManager is absent,
        // makes the wrapper drop every result.
        string uid = FirebaseAuthManager.HasInstance ? FirebaseAuthManager.Instance.UserId : "";

        return value =>
        {
            if (this == null || generation != accountGeneration
                || string.IsNullOrEmpty(uid) || !FirebaseAuthManager.HasInstance || FirebaseAuthManager.Instance.UserId != uid)
                return;

            callback(value);
        };
    }

    public void ResetMailAlert()
    {
        // Clearing the check flags makes the next IsMailAlert and IsNoticeAlert send fresh
        // requests. Clearing the result flags hides old alerts until new answers arrive.
        checkMail = false;
        checkNotice = false;

        hasMail = false;
        hasFirebaseMail = false;
        hasNotice = false;
    }

    /// <summary>
    /// 메일
    /// </summary>
    public bool IsMailAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mail, Chart.ContentsSubCategory.Mailbox))
            return false;

        // After the first request, the cached server answer is combined with local mail in
        // ShopData. Each mail source keeps its own flag, so either source can raise the alert.
        if (checkMail)
        {
            return (hasMail || hasFirebaseMail || DataManager.Instance.GetTable<User.ShopData>("ShopData").GetMailList().Count > 0);
        }
        else
        {
            // Set before the requests go out, so calls made while they are in flight return the
            // cached path instead of sending duplicates.
            checkMail = true;

            // The Firebase watch runs only when its manager exists. Its result goes to
            // SetHasFirebaseMail, and RefreshMailAlert is passed as its second callback.
            if (FirebaseMailManager.HasInstance)
                FirebaseMailManager.Instance.WatchMailbox(CreateAccountCallback(SetHasFirebaseMail), RefreshMailAlert);
            BackendManager.Instance.HasMail(CreateAccountCallback(SetHasMail));
        }
        // Until an answer arrives, only local ShopData mail counts.
        return (DataManager.Instance.GetTable<User.ShopData>("ShopData").GetMailList().Count > 0);
    }

    public void RefreshMailAlert()
    {
        // Clearing checkMail means the next IsMailAlert call, for example from the UI update
        // below, requests both sources again.
        checkMail = false;
        if (UIManager.HasInstance)
            UIManager.Instance.UpdateAlertMail();
        // Only an open mailbox popup is updated; if none is open, nothing happens.
        PopupManager.Instance.GetCurrentPopup<PopupMailbox>()?.UpdateAlert();
    }

    void SetHasFirebaseMail(bool has)
    {
        hasFirebaseMail = has;
        // Calls SetHasMail with its own current value only to reuse its UI refresh; hasMail is
        // left unchanged.
        SetHasMail(hasMail);
    }

    public void SetHasMail(bool has)
    {
        hasMail = has;
        if (UIManager.HasInstance)
            UIManager.Instance.UpdateAlertMail();
        PopupManager.Instance.GetCurrentPopup<PopupMailbox>()?.UpdateAlert();
    }

    public void ResetRankingReward()
    {
        checkRankingReward = false;
        hasRankingReward = false;
    }

    public bool IsRankingRewardAlert()
    {
        // Like mail, the first call sends the backend request and returns false. The cached answer
        // is then used until ResetRankingReward.
        if (checkRankingReward)
        {
            return hasRankingReward;
        }

        checkRankingReward = true;

        BackendManager.Instance.HasRankReward(CreateAccountCallback(SetHasRankingReward));
        return false;
    }

    public void SetHasRankingReward(bool has)
    {
        hasRankingReward = has;
        if (UIManager.HasInstance)
        {
            // Refreshes the dungeon alert and any open dungeon main popup, then the idle-rank
            // detail popup if it is shown.
            UIManager.Instance.UpdateAlertDungeon();
            UIManager.Instance.GetCurrentPopup<MainPopupDungeon>()?.Refresh();
        }
        PopupManager.Instance.GetCurrentPopup<PopupDungeonDetailIdleRank>()?.UpdateAlert();
    }

    public bool IsNoticeAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mail, Chart.ContentsSubCategory.Notice))
            return false;

        // Same request-once pattern as the ranking reward, cleared by ResetMailAlert.
        if (checkNotice)
        {
            return hasNotice;
        }

        checkNotice = true;
        BackendManager.Instance.HasNoticeAlert(CreateAccountCallback(SetHasNotice));
        return false;
    }

    public void SetHasNotice(bool has)
    {
        hasNotice = has;
        if (UIManager.HasInstance)
            UIManager.Instance.UpdateAlertMail();
        PopupManager.Instance.GetCurrentPopup<PopupMailbox>()?.UpdateAlert();
    }

    /// <summary>
    /// 쿠폰
    /// </summary>
    public bool IsCouponAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Mail, Chart.ContentsSubCategory.Coupon))
            return false;

        List<Chart.CouponInfo> list = DataManager.Instance.GetCouponDatas();

        // Alerts when any coupon's open condition passes DataManager.IsUnlock; an empty list gives
        // false.
        if (list.Count > 0)
            return list.Exists(x => DataManager.Instance.IsUnlock(x.Open_Type, x.Open_Value));

        return false;
    }

    /// <summary>
    /// 이벤트
    /// </summary>
    public bool IsEventAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.Main))
            return false;

        return IsNewAttendanceAlert() || IsSeasonEventAlert() || IsNewMissionAlert();
    }
    public bool IsNewAttendanceAlert()
    {
        if (!DataManager.Instance.IsNewAttendanceActive())
            return false;

        User.AttendanceData userData = DataManager.Instance.GetTable<User.AttendanceData>("AttendanceData");

        // Alerts while either the week reward or the week-continue reward is unclaimed.
        return !userData.weekReceive || !userData.weekContinueReceive;
    }

    public bool IsSeasonEventAlert()
    {
        // Uses the season event currently assigned to the HUD.
        int eventId = DataManager.Instance.GetHudSeasonEventId();
        return IsSeasonEventAlert(eventId);
    }

    public bool IsSeasonEventAlert(int eventId)
    {
        // The event must exist and be unlocked before any tab is checked. Each tab check then
        // verifies its own date window and tab unlock.
        if (!DataManager.Instance.IsSeasonEvent(eventId))
            return false;

        if (!DataManager.Instance.IsSeasonEventUnlocked(eventId))
            return false;

        return IsSeasonEventAttendanceAlert(eventId) ||
               IsSeasonEventPassAlert(eventId) ||
               IsSeasonEventMinigameAlert(eventId);
    }

    public bool IsSeasonEventAttendanceAlert(int eventId)
    {
        if (!DataManager.Instance.IsSeasonEvent(eventId) || !DataManager.Instance.IsEventDate(eventId, Chart.EventType.Attendance))
            return false;

        if (!DataManager.Instance.IsSeasonEventTabUnlocked(eventId, Chart.EventType.Attendance))
            return false;

        User.EventData eventUserData = DataManager.Instance.GetTable<User.EventData>(DataManager.Instance.GetEventTableName(eventId));
        if (eventUserData == null)
            return false;

        // AttendanceCount is a 1-based day number, so day N's flag is AttendanceReward[N-1]. A
        // count of 0, or one beyond the array length, returns false before indexing. Example:
        // count 3 with flags [true, true, false] gives true.
        return eventUserData.AttendanceCount > 0 &&
               eventUserData.AttendanceCount <= eventUserData.AttendanceReward.Length &&
               !eventUserData.AttendanceReward[eventUserData.AttendanceCount - 1];
    }

    public bool IsSeasonEventAttendanceAdvertiseAlert(int eventId)
    {
        if (!DataManager.Instance.IsSeasonEvent(eventId) || !DataManager.Instance.IsEventDate(eventId, Chart.EventType.Attendance))
            return false;

        if (!DataManager.Instance.IsSeasonEventTabUnlocked(eventId, Chart.EventType.Attendance))
            return false;

        User.EventData eventUserData = DataManager.Instance.GetTable<User.EventData>(DataManager.Instance.GetEventTableName(eventId));
        if (eventUserData == null)
            return false;

        // Start index of the current block of seven days. Count 10 gives ceil(10/7) = 2, then
        // (2-1)*7 = 7. Count 7 gives 0. Count 0 gives -7.
        int dailyCloseIndex = (Mathf.CeilToInt((float)eventUserData.AttendanceCount / eventShowAttendanceCount) - 1) * eventShowAttendanceCount;
        // Index of today's day, for example 9 for count 10.
        int dailyLastIndex = eventUserData.AttendanceCount - 1;

        // Scans only earlier days in the current block, from its start up to but not including
        // today; count 10 checks indices 7 and 8. A negative start or a block that begins today
        // (count 8) skips the scan. The array must also reach today's index.
        if (dailyCloseIndex >= 0 && dailyCloseIndex < dailyLastIndex && eventUserData.AttendanceReward.Length > dailyLastIndex)
        {
            for (int i = dailyCloseIndex; i < dailyLastIndex; i++)
            {
                if (!eventUserData.AttendanceReward[i])
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Per-event row caches keyed by event id. The source array reference is kept so a cache is
    /// rebuilt whenever GetChart returns a different array.
    /// </summary>
    Chart.EventMissionInfo[] seasonMissionSource;
    readonly Dictionary<int, Chart.EventMissionInfo[]> seasonMissionRows = new Dictionary<int, Chart.EventMissionInfo[]>();
    Chart.EventRewardInfo[] seasonRewardSource;
    readonly Dictionary<int, Chart.EventRewardInfo[]> seasonRewardRows = new Dictionary<int, Chart.EventRewardInfo[]>();

    Chart.EventMissionInfo[] GetSeasonMissionRows(int eventId)
    {
        Chart.EventMissionInfo[] rows = DataManager.Instance.GetChart<Chart.EventMissionTable>("EventMission").rows;
        // Reference comparison: a newly loaded chart array empties the cache before any lookup.
        if (rows != seasonMissionSource)
        {
            seasonMissionRows.Clear();
            seasonMissionSource = rows;
        }

        if (!seasonMissionRows.TryGetValue(eventId, out Chart.EventMissionInfo[] result))
        {
            // Filtered once per event id and stored, so repeated alert checks avoid rescanning the
            // whole chart.
            result = rows.Where(x => x.Event_Id == eventId).ToArray();
            seasonMissionRows[eventId] = result;
        }

        return result;
    }

    Chart.EventRewardInfo[] GetSeasonRewardRows(int eventId)
    {
        Chart.EventRewardInfo[] rows = DataManager.Instance.GetChart<Chart.EventRewardTable>("EventReward").rows;
        if (rows != seasonRewardSource)
        {
            seasonRewardRows.Clear();
            seasonRewardSource = rows;
        }

        if (!seasonRewardRows.TryGetValue(eventId, out Chart.EventRewardInfo[] result))
        {
            // Ordered by Sort_Index because IsSeasonEventRewardAlert spends points down the rows
            // in this order.
            result = rows.Where(x => x.Event_Id == eventId).OrderBy(x => x.Sort_Index).ToArray();
            seasonRewardRows[eventId] = result;
        }

        return result;
    }

    public bool IsSeasonEventPassAlert(int eventId)
    {
        return IsSeasonEventMissionAlert(eventId) || IsSeasonEventRewardAlert(eventId);
    }

    public bool IsSeasonEventMissionAlert(int eventId)
    {
        if (!DataManager.Instance.IsSeasonEvent(eventId) || !DataManager.Instance.IsEventDate(eventId, Chart.EventType.Mission))
            return false;

        if (!DataManager.Instance.IsSeasonEventTabUnlocked(eventId, Chart.EventType.Mission))
            return false;

        User.EventData eventUserData = DataManager.Instance.GetTable<User.EventData>(DataManager.Instance.GetEventTableName(eventId));
        if (eventUserData == null)
            return false;

        bool isPurchased = DataManager.Instance.IsSeasonPassEventPurchased(eventId);
        Chart.EventMissionInfo[] rows = GetSeasonMissionRows(eventId);
        for (int i = 0; i < rows.Length; i++)
        {
            // Rows are matched to user progress by the position of their id in MissionIds.
            // MissionCounts and MissionReceives are read at that same index.
            int index = System.Array.IndexOf(eventUserData.MissionIds, rows[i].EventMissionTable_Id);
            // Rows missing from user data are skipped, as are Pass-type missions until the season
            // pass is bought.
            if (index < 0 || (!isPurchased && rows[i].EventMission_Type == Chart.EventMissionType.Pass))
                continue;

            if (eventUserData.MissionCounts[index] >= rows[i].Mission_Value && !eventUserData.MissionReceives[index])
                return true;
        }

        return false;
    }

    public bool IsSeasonEventRewardAlert(int eventId)
    {
        if (!DataManager.Instance.IsSeasonEvent(eventId) || !DataManager.Instance.IsEventDate(eventId, Chart.EventType.Reward))
            return false;

        if (!DataManager.Instance.IsSeasonEventTabUnlocked(eventId, Chart.EventType.Reward))
            return false;

        User.EventData eventUserData = DataManager.Instance.GetTable<User.EventData>(DataManager.Instance.GetEventTableName(eventId));
        if (eventUserData == null)
            return false;

        // Points are spent down the sorted rows, and each row's Target_Value is subtracted after
        // it is considered. A row therefore alerts when the points left after all earlier rows
        // cover its own target. Example: 250 points with targets 100, 100, 100 leaves 250, 150 and
        // 50 for rows one to three, so the first two qualify.
        double remainPoint = eventUserData.Points;
        bool isPurchased = DataManager.Instance.IsSeasonPassEventPurchased(eventId);
        Chart.EventRewardInfo[] rows = GetSeasonRewardRows(eventId);
        for (int i = 0; i < rows.Length; i++)
        {
            int rewardIndex = System.Array.IndexOf(eventUserData.RewardIds, rows[i].EventRewardTable_Id);
            if (rows[i].Reward_Limit_Type == Chart.ShopPeriod.Repeat)
            {
                // A repeat row first deducts the points its repeat claims already used,
                // RewardReceiveRepeatCount times Target_Value. It alerts if another full target
                // remains. It skips the subtraction at the end of the loop. Example: 50 left, 1
                // claim, target 20 leaves 30, which gives true.
                remainPoint -= eventUserData.RewardReceiveRepeatCount * rows[i].Target_Value;
                if (remainPoint >= rows[i].Target_Value)
                    return true;
                continue;
            }

            // A row with no user entry cannot alert, but it still uses up its target below.
            if (rewardIndex >= 0 && remainPoint >= rows[i].Target_Value)
            {
                // The row alerts if its free reward is unclaimed, or if the pass is bought and its
                // purchase reward is unclaimed.
                if (!eventUserData.RewardReceives[rewardIndex] ||
                    (isPurchased && !eventUserData.RewardReceivesPurchase[rewardIndex]))
                {
                    return true;
                }
            }

            remainPoint -= rows[i].Target_Value;
        }

        return false;
    }

    public bool IsSeasonEventMinigameAlert(int eventId)
    {
        if (!DataManager.Instance.IsSeasonEvent(eventId) || !DataManager.Instance.IsEventDate(eventId, Chart.EventType.Minigame))
            return false;

        if (!DataManager.Instance.IsSeasonEventTabUnlocked(eventId, Chart.EventType.Minigame))
            return false;

        // Alerts when the player holds at least one Dice.
        return DataManager.Instance.HasCost(Chart.CostType.Dice, 1);
    }

    /// <summary>
    /// 방치 보석
    /// </summary>
    public bool IsRewardBuffAlert()
    {
        // The unlock is tested with this class's CheckUnlock below rather than
        // DataManager.CheckUnlock.
        if (!CheckUnlock(Chart.ContentsCategory.RewardBuff, Chart.ContentsSubCategory.Main))
            return false;

        // Alerts when any buff's current exp has reached its needed exp.
        return DataManager.Instance.GetRewardBuffList().Exists(x => x.currentExp >= x.needExp);
    }

    public bool IsRewardBuffAdvertiseAlert()
    {
        // Also off when ads are removed.
        if (!CheckUnlock(Chart.ContentsCategory.RewardBuff, Chart.ContentsSubCategory.Main) || DataManager.Instance.IsRemoveAdvertise())
            return false;

        // Alerts when no buff has time left, which includes an empty list.
        return !DataManager.Instance.GetRewardBuffList().Exists(x => x.remainTime > 0);
    }

    public bool IsBossAlert()
    {
        Dictionary<int, List<StageSelectList.Data>> normalStageDatas = DataManager.Instance.GetNormalStageDatas();

        User.StageData userData = DataManager.Instance.GetTable<User.StageData>("StageData");

        foreach (KeyValuePair<int, List<StageSelectList.Data>> currKvp in normalStageDatas)
        {
            // Finds the boss stage in this group whose required battleScore the player's current
            // BattleScore meets. SingleOrDefault expects at most one such boss per group.
            StageSelectList.Data bossData = currKvp.Value.SingleOrDefault(x => x.isBoss && x.battleScore <= Singleton<StatusManager>.Instance.BattleScore.Value);

            // Alerts when that boss's stage is not yet in ClearedBossStage.
            if (bossData != null && !userData.ClearedBossStage.Exists(x => x == bossData.stage))
                return true;
        }

        return false;
    }

    public bool IsNewMissionAlert()
    {
        User.MissionData userData = DataManager.Instance.GetTable<User.MissionData>("MissionData");

        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.NewMission) || !DataManager.Instance.IsNewMissionActive())
            return false;

        List<NewMissionList.Data> missions = DataManager.Instance.GetNewMissionListDatas();

        // Only missions whose Date is within NewMissionDateCount count. Any completed mission that
        // is still unclaimed alerts at once.
        if (missions.Exists(x => x.current >= x.info.Mission_Value && !x.receive && x.info.Date <= userData.NewMissionDateCount))
            return true;

        // Otherwise, the number of completed and claimed missions is the bonus progress. Any
        // unclaimed bonus whose Target_Value is at most that count alerts. Example: 5 claimed with
        // an unclaimed bonus of target 5 gives true.
        int currentBonusCount = missions.Where(x => x.current >= x.info.Mission_Value && x.receive && x.info.Date <= userData.NewMissionDateCount).Count();

        return DataManager.Instance.GetNewMissionBonusListDatas().Exists(x => !x.isReceive && x.info.Target_Value <= currentBonusCount);
    }

    /// <summary>
    /// Local unlock rule. With no lock row, content is unlocked. A Dungeon_Lock row locks content
    /// while a non-Normal battle runs. Guide needs the guide index strictly past Open_Value, while
    /// Level and Stage accept equality; other open types fall back to the inverted Lock_Type flag.
    /// Example: Open_Value 10 with guide index 10 is locked, but with stage index 10 it is
    /// unlocked.
    /// </summary>
    public bool CheckUnlock(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        Chart.ContentsLockInfo info = DataManager.Instance.GetContentsLockInfo(category, subCategory);

        if (info != null)
        {
            if (info.Dungeon_Lock && BattleManager.HasInstance && BattleManager.Instance.type != BattleManager.Type.Normal)
                return false;

            switch (info.Open_Type)
            {
                case Chart.ContentsLockType.Guide:
                    return info.Open_Value < DataManager.Instance.GetGuideIdx();

                case Chart.ContentsLockType.Level:
                    return info.Open_Value <= DataManager.Instance.GetPlayerLevel();

                case Chart.ContentsLockType.Stage:
                    return info.Open_Value <= DataManager.Instance.GetStageIdx(BattleManager.Type.Normal);

                default:
                    return !info.Lock_Type;
            }
        }
        else
            return true;
    }

    public bool IsRaidEquipAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Raid, Chart.ContentsSubCategory.RaidEquipment))
            return false;

        // Each part checks its own sub-unlock after the shared raid-equipment gate.
        return IsRaidEquipHelmetAlert() || IsRaidEquipArmorAlert() || IsRaidEquipGuntletAlert();
    }

    public bool IsRaidEquipHelmetAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Raid, Chart.ContentsSubCategory.RaidEquipment_Helmet))
            return false;

        // Alerts when the knight-parts table reports a positive helmet count; armor and gauntlet
        // use their own counters the same way.
        return DataManager.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountHelmet > 0;
    }

    public bool IsRaidEquipArmorAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Raid, Chart.ContentsSubCategory.RaidEquipment_Armor))
            return false;

        return DataManager.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountArmor > 0;
    }

    public bool IsRaidEquipGuntletAlert()
    {
        if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Raid, Chart.ContentsSubCategory.RaidEquipment_Guntlet))
            return false;

        return DataManager.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountGuntlet > 0;
    }
}

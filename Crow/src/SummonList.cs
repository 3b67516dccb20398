/*
 * Holds summon state for each gacha type: rate table, user record, price and ad limits.
 * UpdateLevel derives the shown level and remaining exp from the user's stored count and walks the
 * exp thresholds in rateInfos. Each threshold passed queues a level number in rewardable, and past
 * the cap each further full last-level exp queues another maxLevel+1 entry. Receive claims the
 * first queued entry through the GachaData table, levels up while below the cap, reloads userInfo
 * and recomputes the needed exp. UpdateLevel also pushes the reached level into mission counters.
 */
using static Chart;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class SummonList : CustomList<SummonList.Data>
{
    public class Data
    {
        public GachaType type;
        public GachaRateInfo[] rateInfos;
        public User.GachaInfo userInfo;
        public int[] count;
        public double price;
        public int adsTime;
        public int adsCountPerDay;
        public int adsRewardCountMin;
        public int adsRewardCountMax;


        public int currentLevel;
        public double currentExp;
        public double currentNeedExp;

        public int MaxLevel
        {
            get
            {
                // The level of the last rate entry; Last throws if rateInfos is empty.
                return rateInfos.Last().Gacha_Level;
            }
        }

        public int GetAdsRewardCount()
        {
            // Grows by one per ad watched, up to the max. With min 2, total 5 and max 5, the sum
            // of 7 is capped to 5.
            var rewardCount = (adsRewardCountMin + userInfo.adsTotalCount);
            if (rewardCount > adsRewardCountMax)
            {
                rewardCount = adsRewardCountMax;
            }

            return rewardCount;
        }

        public bool HasReceiveReward()
        {
            return rewardable.Count > 0;
        }

        public bool IsFreeEnable()
        {
            // Costume, Ring and Artifact summons never offer the free ad pull.
            if(type == Chart.GachaType.Costume ||
                type == Chart.GachaType.Ring || 
                type == Chart.GachaType.Artifact)
            {
                return false;
            }

            // A null play time is stored as empty, which counts as never played and makes the pull
            // free.
            if (userInfo.adsPlayTime == null)
            {
                userInfo.adsPlayTime = "";
            }

            if (string.IsNullOrEmpty(userInfo.adsPlayTime))
                return true;

            var adsPlayTime = userInfo.adsPlayTime.ToDateTime();
            // Remaining cooldown equals adsTime minus the seconds since the last ad. With adsTime
            // 600 and 450 seconds elapsed, 150 remain, so the pull is not free. The daily count
            // must also stay below adsCountPerDay.
            var adsFreeTime = adsTime - (int)(Singleton<ACManager>.Instance.dateTimeUtc - adsPlayTime).TotalSeconds;

            return adsFreeTime <= 0 && userInfo.adsCount < adsCountPerDay;
        }

        /// <summary>
        /// Queue of reached but unclaimed levels. UpdateLevel appends and never clears it; Receive
        /// removes from the front.
        /// </summary>
        public List<int> rewardable = new List<int>();

        public void UpdateLevel()
        {
            // Skill and Artifact stay at level 1, with no exp processing and no mission update.
            if (type == GachaType.Skill || type == GachaType.Artifact)
            {
                currentLevel = 1;
                return;
            }

            // A stored level of 0 is treated as 1 and written back to userInfo.
            if (userInfo.level == 0)
            {
                userInfo.level = 1;
            }

            currentExp = userInfo.currentCount;
            currentLevel = userInfo.level;

            var maxLevel = 0;
            var groupType = 0;
            switch (type)
            {
                case GachaType.Weapon:
                    maxLevel = (int)DataManager.Instance.GetConstValue("Weapon_Gacha_Max_Level");
                    groupType = 1;
                    break;
                case GachaType.Core:
                    maxLevel = (int)DataManager.Instance.GetConstValue("Core_Gacha_Max_Level");
                    groupType = 2;
                    break;
                case GachaType.Ring:
                    maxLevel = (int)DataManager.Instance.GetConstValue("Ring_Gacha_Max_Level");
                    groupType = 3;
                    break;
                // Costume keeps groupType 0; types not listed keep maxLevel 0.
                case GachaType.Costume:
                    maxLevel = (int)DataManager.Instance.GetConstValue("Costume_Gacha_Max_Level");
                    break;
            }

            // Total exp needed to reach the cap, summed over levels from the current one up to
            // maxLevel minus one. At level 1 with cap 3 and exps 100 and 200, it is 300.
            var maxExp = rateInfos.Where(x => x.Gacha_Level >= currentLevel && x.Gacha_Level < maxLevel).Sum(x => x.exp);
            // At or past the cap: with 750 exp, 300 is used, levels 2 and 3 are queued,
            // floor(450/200)=2 extra entries of 4 are added, 50 exp is left and 200 is needed.
            if(currentExp >= maxExp)
            {
                // SingleOrDefault throws if more than one row has this level; when no row matches,
                // the last entry is used.
                var last = rateInfos.SingleOrDefault(x => x.Gacha_Level == maxLevel);
                if (last == null)
                {
                    last = rateInfos.Last();
                }
                
                var maxOpenedExp = last.exp;
                currentLevel = maxLevel;
                currentExp -= maxExp;

                for (int i = userInfo.level + 1; i <= currentLevel; i++)
                {
                    rewardable.Add(i);
                }

                var maxOpenedExpCount = Mathf.FloorToInt((float)currentExp / (float)maxOpenedExp);
                currentExp -= maxOpenedExp * maxOpenedExpCount;
                for (int i = 0; i < maxOpenedExpCount; i++)
                {
                    rewardable.Add(maxLevel + 1);
                }

                currentNeedExp = maxOpenedExp;
            }
            else
            {
                if(currentLevel == maxLevel)
                {
                    var last = rateInfos.SingleOrDefault(x => x.Gacha_Level == maxLevel);
                    if (last == null)
                    {
                        last = rateInfos.Last();
                    }

                    var maxOpenedExp = last.exp;
                    currentNeedExp = maxOpenedExp;
                }
                else
                {
                    // Each covered level subtracts its exp and queues the next level; the first
                    // uncovered level becomes the shown level. With 150 exp, a level-1 cost of 100
                    // and a level-2 cost of 200, level 2 is queued, 50 remains and 200 is needed.
                    for (int i = currentLevel; i <= maxLevel; i++)
                    {
                        var info = GetInfo(i);
                        if (currentExp >= info.exp)
                        {
                            currentExp -= info.exp;
                            rewardable.Add(info.Gacha_Level + 1);
                        }
                        else
                        {
                            currentLevel = info.Gacha_Level;
                            currentNeedExp = info.exp;
                            break;
                        }
                    }
                }    
            }
            // Equipment types report the reached level with groupType 1 to 3, and Costume with
            // group 0.
            switch (type)
            {
                case GachaType.Weapon:
                case GachaType.Core:
                case GachaType.Ring:
                    DataManager.Instance.UpdateMissionCount(Chart.MissionType.Gacha_Step_Equipment, currentLevel, groupType, false);
                    break;
                case GachaType.Costume:
                    DataManager.Instance.UpdateMissionCount(Chart.MissionType.Gacha_Step_Costume, currentLevel, 0, false);
                    break;
            }

        }

        public void Receive()
        {
            if (rewardable.Count > 0)
            {
                // Defaults to the last rate level, which Skill and Artifact keep.
                var maxLimitLevel = rateInfos.Last().Gacha_Level;
                switch (type)
                {
                    case GachaType.Weapon:
                        maxLimitLevel = (int)DataManager.Instance.GetConstValue("Weapon_Gacha_Max_Level");
                        break;
                    case GachaType.Core:
                        maxLimitLevel = (int)DataManager.Instance.GetConstValue("Core_Gacha_Max_Level");
                        break;
                    case GachaType.Ring:
                        maxLimitLevel = (int)DataManager.Instance.GetConstValue("Ring_Gacha_Max_Level");
                        break;
                    case GachaType.Costume:
                        maxLimitLevel = (int)DataManager.Instance.GetConstValue("Costume_Gacha_Max_Level");
                        break;
                }

                var table = DataManager.Instance.GetTable<User.GachaData>("GachaData");
                // Claims with the exp of the level below the queued entry; a queued 3 uses level
                // 2's exp.
                table.ReceiveReward(type, GetInfo(rewardable[0] - 1).exp);

                // Levelup runs only below the cap, so maxLevel+1 entries are claimed without
                // raising the level.
                if (userInfo.level < maxLimitLevel)
                {
                    table.Levelup(type);
                }

                // Reloaded after the table changes, so the current and needed exp below reflect
                // the new level, with the last row as fallback.
                userInfo = table.GetInfo(type);

                rewardable.RemoveAt(0);
                currentExp = userInfo.currentCount;
                var nextInfo = rateInfos.SingleOrDefault(x => userInfo.level == x.Gacha_Level);

                if (nextInfo == null)
                {
                    nextInfo = rateInfos.Last();
                }

                currentNeedExp = nextInfo.exp;
            }
        }

        public GachaRateInfo GetCurrentInfo
        {
            get
            {
                return GetInfo(currentLevel);
            }
        }

        public GachaRateInfo GetInfo(int level)
        {
            var ret = rateInfos.SingleOrDefault(x => x.Gacha_Level == level);

            if (ret != null)
            {
                return ret;
            }

            return rateInfos.Last();
        }
    }
}

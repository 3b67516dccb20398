/*
 * Holds per-row state for stat-upgrade lists: each Data pairs a chart entry with the current level
 * and derives values from it. The stat value rises linearly with level, and buying levels costs
 * one flat price times the count.
 */
using static Chart;
using System;
using UnityEngine;
using UnityEngine.UI;
using User;

public class GrowthUpgradeList : CustomList<GrowthUpgradeList.Data>
{
    public class Data
    {
        public Chart.GrowthUpgradeInfo info;

        public int id;
        public int level;

        public int GetMaxStatLevelStep()
        {
            var stage = DataManager.Instance.GetStageIdx(BattleManager.Type.JobStage);
            // Stage indices start at 1; past the end of Max_Stat_Level_Step the last entry
            // applies, e.g. length 3 and stage 5 give index 2.
            var stepIdx = stage - 1;
            if (stepIdx < info.Max_Stat_Level_Step.Length)
            {
                return info.Max_Stat_Level_Step[stepIdx];
            }
            else
            {
                return info.Max_Stat_Level_Step[info.Max_Stat_Level_Step.Length - 1];
            }
        }

        public string GetLockAnotherPassiveDesc()
        {
            return "";
        }
        public double GetStatValue()
        {
            // Increase_Per_Traning times level, rounded to the stat's Data_Round digits.
            return Math.Round(info.Increase_Per_Traning * level, DataManager.Instance.GetPossesionInfo(info.Passive_Skill).Data_Round);
        }
        public double GetNextStatValue()
        {
            return GetNextStatValue(1);
        }

        public double GetNextStatValue(int count)
        {
            return Math.Round(info.Increase_Per_Traning * (level + count), DataManager.Instance.GetPossesionInfo(info.Passive_Skill).Data_Round);
        }

        public double GetNeedCoin()
        {
            return GetNeedCoin(1);
        }

        /// <summary>
        ///   升 count 級的花費；NaN / ±Infinity 當成最大值，非正數當成 0。
        /// </summary>
        public double GetNeedCoin(int count)
        {
            if (count <= 0) return 0;

            // E.g. price 50 and count 4 give 200.
            var total = (double)info.StatGrow_Price_Value * count;
            if (double.IsNaN(total) || double.IsInfinity(total)) return double.MaxValue;
            return total > 0 ? total : 0;
        }
        public void UpgradeLevel()
        {
            level += 1;
        }

        public void ResetLevel()
        {
            level = 0;
        }

        public double GetAllConsumeStat()
        {
            // Level times the flat price, which is what GetNeedCoin charges for that many levels
            // before its NaN and sign checks.
            return level * info.StatGrow_Price_Value;
        }
    }
}

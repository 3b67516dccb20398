/*
 * Avatar data for the avatar list, with its stat math read from a Chart.AvatarInfo array. The last
 * info supplies the skill tables: types, base values, rates and level ranges. The info at limit -
 * 1 supplies the level cap and upgrade price for the current limit. GetStatDatas and
 * GetCurrentStatData build display rows, GetStat sums one stat's value, GetNeedLevelupCost prices
 * the next level, and isAvaliableLimit checks whether the next limit can be unlocked.
 */
using System.Collections.Generic;
using UnityEngine;

public class AvatarList : CustomList<AvatarList.Data>
{

    // =========================
    // 🚩 Data
    // =========================
    public class Data
    {
        public int equipmentLimit;
        public int id;
        public int level;
        public int limit;
        public int idx;
        /// <summary>
        /// Indexed by limit: infos[limit - 1] holds the current cap and price, and infos[limit]
        /// holds the next unlock mission. The last element holds the skill tables read at every
        /// limit.
        /// </summary>
        public Chart.AvatarInfo[] infos;

        /// <summary>
        /// Builds one row per skill of the last info, with the value taken from level alone. Rows
        /// at index limit or above are marked as preview.
        /// </summary>
        public List<StatAbilityList.Data> GetStatDatas()
        {
            List<StatAbilityList.Data> results = new List<StatAbilityList.Data>();

            int currInfo = infos.Length - 1;
            int currLimitMaxLevel = (limit == 0 || limit == 1) ? infos[0].Limit_Upgrade_Level : infos[limit - 1].Limit_Upgrade_Level;

            for (int eachSkill = 0; eachSkill < infos[currInfo].Avatar_Skill.Length; eachSkill++)
            {
                StatAbilityList.Data data = new StatAbilityList.Data();
                data.idx = eachSkill + 1;
                data.type = infos[currInfo].Avatar_Skill[eachSkill];

                int min = (infos[currInfo].Avatar_Skill_Min_Level != null) ? infos[currInfo].Avatar_Skill_Min_Level[eachSkill] : 0;
                int max = infos[currInfo].Avatar_Skill_Max_Level[eachSkill];
                // Counts the steps above the skill's start level, clamped to 0..max - min.
                // Example: level 5 and min 0 give 5 - max(0, 1) = 4, and with max 3 this is capped
                // at 3.
                int diff = level - Mathf.Max(min, 1);

                if (diff > max - min)
                    diff = max - min;

                if (diff < 0)
                    diff = 0;

                if (eachSkill > 0 && level < infos[eachSkill - 1].Limit_Upgrade_Level)
                    diff = infos[eachSkill - 1].Limit_Upgrade_Level;

                // Plus grows linearly and Multiply grows geometrically. Base 10, rate 2 and diff 3
                // give 16 under Plus and 80 under Multiply. Any other rate type leaves value
                // unset.
                switch (infos[currInfo].Avatar_Skill_Rate_Type)
                {
                    case Chart.CalculateType.Plus:
                        data.value = infos[currInfo].Avatar_Skill_Value[eachSkill] + infos[currInfo].Avatar_Skill_Rate_Value[eachSkill] * diff;
                        break;
                    case Chart.CalculateType.Multiply:
                        data.value = infos[currInfo].Avatar_Skill_Value[eachSkill] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachSkill], diff);
                        break;
                }

                data.isPreview = (eachSkill >= limit);

                results.Add(data);
            }

            return results;
        }

        /// <summary>
        /// Like GetStatDatas, but also fills nextValue, the value after one more level, and flags
        /// the first locked skill (index == limit) as new. Unlocked skills get both value and
        /// nextValue, while locked ones get only nextValue.
        /// </summary>
        public List<StatAbilityList.Data> GetCurrentStatData()
        {
            List<StatAbilityList.Data> results = new List<StatAbilityList.Data>();

            int currInfo = infos.Length - 1;
            int currLimitMaxLevel = (limit == 0 || limit == 1) ? infos[0].Limit_Upgrade_Level : infos[limit - 1].Limit_Upgrade_Level;

            Debug.Log("GetCurrentStatData   " + level + " | " + limit + " | " + currLimitMaxLevel);

            for (int eachSkill = 0; eachSkill < infos[currInfo].Avatar_Skill.Length; eachSkill++)
            {
                StatAbilityList.Data data = new StatAbilityList.Data();
                data.idx = eachSkill + 1;
                data.type = infos[currInfo].Avatar_Skill[eachSkill];

                int min = (infos[currInfo].Avatar_Skill_Min_Level != null) ? infos[currInfo].Avatar_Skill_Min_Level[eachSkill] : 0;
                int max = infos[currInfo].Avatar_Skill_Max_Level[eachSkill];
                int diff = level - Mathf.Max(min, 1);

                // Locked skills count one step fewer before clamping. Example: level 5 and min 0
                // give 3 instead of 4.
                if (limit <= eachSkill)
                    diff--;

                if (diff < 0)
                    diff = 0;

                if (diff > max - min)
                    diff = max - min;

                if (eachSkill > 0 && infos[eachSkill - 1].Limit_Upgrade_Level > min && level < infos[eachSkill - 1].Limit_Upgrade_Level)
                    diff = infos[eachSkill - 1].Limit_Upgrade_Level;

                if (limit > eachSkill)
                {
                    switch (infos[currInfo].Avatar_Skill_Rate_Type)
                    {
                        case Chart.CalculateType.Plus:
                            data.value = infos[currInfo].Avatar_Skill_Value[eachSkill] + infos[currInfo].Avatar_Skill_Rate_Value[eachSkill] * diff;
                            // At the top of the range (diff == max - min), nextValue equals value,
                            // so the row shows no further growth.
                            data.nextValue = (diff < max - min) ? infos[currInfo].Avatar_Skill_Value[eachSkill] + infos[currInfo].Avatar_Skill_Rate_Value[eachSkill] * (diff + 1) : data.value;
                            break;
                        case Chart.CalculateType.Multiply:
                            data.value = infos[currInfo].Avatar_Skill_Value[eachSkill] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachSkill], diff);
                            data.nextValue = (diff < max - min) ? infos[currInfo].Avatar_Skill_Value[eachSkill] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachSkill], diff + 1) : data.value;
                            break;
                    }
                }
                else
                {
                    switch (infos[currInfo].Avatar_Skill_Rate_Type)
                    {
                        case Chart.CalculateType.Plus:
                            data.nextValue = infos[currInfo].Avatar_Skill_Value[eachSkill] + infos[currInfo].Avatar_Skill_Rate_Value[eachSkill] * diff;
                            break;
                        case Chart.CalculateType.Multiply:
                            data.nextValue = infos[currInfo].Avatar_Skill_Value[eachSkill] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachSkill], diff);
                            break;
                    }
                }

                data.isPreview = (eachSkill >= limit);
                data.isNew = (eachSkill == limit);

                results.Add(data);
            }

            Debug.Log(results.Count);

            return results;
        }

        /// <summary>
        /// Sums the value of every unlocked skill whose type equals stat, so a stat listed twice
        /// adds twice. Only the first min(limit, skill count) skills count.
        /// </summary>
        public double GetStat(Chart.Stat stat)
        {
            double result = 0;

            // Clamps limit to the info count in place, so the field stays changed after the call.
            if (limit > infos.Length)
                limit = infos.Length;

            int currInfo = infos.Length - 1;
            // Limits 0 and 1 both read the first info's cap.
            int currLimitMaxLevel = (limit == 0 || limit == 1) ? infos[0].Limit_Upgrade_Level : infos[limit - 1].Limit_Upgrade_Level;

            int checkMax = Mathf.Min(limit, infos[currInfo].Avatar_Skill.Length);
            for (int eachLimit = 0; eachLimit < checkMax; eachLimit++)
            {
                if (infos[currInfo].Avatar_Skill[eachLimit] == stat)
                {
                    // Skills with a positive start level are clamped to their own range. The
                    // others use level - 1 steps, capped by the current limit's upgrade level.
                    int minLevel = (infos[currInfo].Avatar_Skill_Min_Level != null && eachLimit < infos[currInfo].Avatar_Skill_Min_Level.Length) ? infos[currInfo].Avatar_Skill_Min_Level[eachLimit] : 0;
                    if (minLevel > 0)
                    {
                        int maxLevel = infos[currInfo].Avatar_Skill_Max_Level[eachLimit];
                        // Example: level 12, minLevel 5 and maxLevel 10 give clamp(7, 0, 5) = 5
                        // steps.
                        int haveLevel = Mathf.Clamp(level - minLevel, 0, maxLevel - minLevel);
                        result += infos[currInfo].Avatar_Skill_Rate_Type == Chart.CalculateType.Multiply
                            ? infos[currInfo].Avatar_Skill_Value[eachLimit] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachLimit], haveLevel)
                            : infos[currInfo].Avatar_Skill_Value[eachLimit] + infos[currInfo].Avatar_Skill_Rate_Value[eachLimit] * haveLevel;
                    }
                    else
                    {
                        switch (infos[currInfo].Avatar_Skill_Rate_Type)
                        {
                            case Chart.CalculateType.Plus:
                                // Levels 0 and 1 give the base value. Above that, the steps are
                                // level - 1, but never more than currLimitMaxLevel - 1. Example:
                                // cap 20, level 25, base 10 and rate 2 give 10 + 2 * 19 = 48.
                                result += (level == 0 || level == 1) ? infos[currInfo].Avatar_Skill_Value[eachLimit] : (level <= currLimitMaxLevel) ? infos[currInfo].Avatar_Skill_Value[eachLimit] + infos[currInfo].Avatar_Skill_Rate_Value[eachLimit] * (level - 1) : infos[currInfo].Avatar_Skill_Value[eachLimit] + infos[currInfo].Avatar_Skill_Rate_Value[eachLimit] * (currLimitMaxLevel - 1);
                                break;
                            case Chart.CalculateType.Multiply:
                                result += (level == 0 || level == 1) ? infos[currInfo].Avatar_Skill_Value[eachLimit] : (level <= currLimitMaxLevel) ? infos[currInfo].Avatar_Skill_Value[eachLimit] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachLimit], level - 1) : infos[currInfo].Avatar_Skill_Value[eachLimit] * Mathf.Pow((float)infos[currInfo].Avatar_Skill_Rate_Value[eachLimit], currLimitMaxLevel - 1);
                                break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Cost of the next level. It is 0 with no limit or once level reaches the current cap, and
        /// otherwise Upgrade_Price * level ^ Upgrade_Price_Rate, rounded. Example: price 100, rate
        /// 1.5 and level 4 give 100 * 8 = 800.
        /// </summary>
        public double GetNeedLevelupCost()
        {
            if (limit == 0)
                return 0;

            if (level >= infos[limit - 1].Limit_Upgrade_Level)
                return 0;

            return System.Math.Round(infos[limit - 1].Upgrade_Price * System.Math.Pow(level, infos[limit - 1].Upgrade_Price_Rate));
        }

        /// <summary>
        /// True only when a next info exists, level sits exactly at the current cap, and
        /// DataManager reports the next info's unlock mission cleared. The &amp;&amp; order keeps
        /// the index reads in range: limit &gt;= 1 guards infos[limit - 1], and limit &lt;
        /// infos.Length guards infos[limit].
        /// </summary>
        public bool isAvaliableLimit()
        {
            return limit >= 1 && limit < infos.Length && level == infos[limit - 1].Limit_Upgrade_Level && Singleton<DataManager>.Instance.IsClearMission(infos[limit].Avatar_Unlock_Mission, infos[limit].Avatar_Unlock_Mission_Id, infos[limit].Avatar_Unlock_MIssion_Value);
        }

    }
}

/*
 * Row data for the pet list, pairing a pet's chart info with its level; skill value and next cost
 * grow linearly from the unlock values.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class PetList : CustomList<PetList.Data>
{
    public class Data
    {
        public int id;
        public int level;
        public PetInfo info;
        public bool isEquip;

        public double GetSkillValue()
        {
            if (level == 0)
                return info.Unlock_Passive_Skill_Value;

            // Example: unlock value 10, increase 2, level 4 gives 10 + 3*2 = 16; levels 0 and 1
            // both give the unlock value.
            return info.Unlock_Passive_Skill_Value + (level - 1) * info.Passive_Skill_Increase_Value;
        }

        public double GetNeedCost()
        {
            if (level == 0)
                return info.Unlock_Passive_Skill_Price_Value;

            return info.Unlock_Passive_Skill_Price_Value + (level - 1) * info.Passive_Skill_Price_Value;
        }
    }
}

/*
 * Holds the data behind one knight parts list entry. An entry is either a random box of a part
 * type with a count, or a single part whose info row is found by id in the KnightParts chart. Its
 * helpers turn that row, the level and the rolled bonus into an icon path, a level-up cost, three
 * stats and a disassembly reward. Each is computed on request from the current fields.
 */
using System;
using System.Linq;
using System.Text;
using static Chart;
using Crow.Guild;
using Newtonsoft.Json;
using UnityEngine;
using User;

public class KnightPartsList : CustomList<KnightPartsList.Data>
{
    /// <summary>
    /// The list item treats any boxType other than None as a random box showing count; None means a
    /// single part described by id, level and info.
    /// </summary>
    public class Data
    {   
        public KnightPartsType boxType;
        public int count;
        
        public int id;
        public int level;
        public KnightPartsInfo info;
        public double bonusValue;
        public KnightPartsPotenList.Data[] potenDatas;
        public bool isLock;
        public bool[] presetEquip;
        
        public Data()
        {

        }

        /// <summary>
        /// Copies id and level and finds the chart row with the same id; info stays null if no row
        /// matches, and SingleOrDefault throws if two rows share the id.
        /// </summary>
        public Data(User.PlayerData.EquipmentData equipment)
        {
            id = equipment.id;
            level = equipment.level;
            info = Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts").rows.SingleOrDefault(x => x.KnightPartsTable_Id == id);
        }

        /// <summary>
        /// Box types map to fixed box art; a part uses the Graphic/KnightParts/ folder plus the
        /// row's resource name, or an empty string when info is null.
        /// </summary>
        public string GetIconPath() {
            switch (boxType)
            {
                case KnightPartsType.Helmet:
                    return "Graphic/Cost/KnightParts_RandomParts1";
                case KnightPartsType.Armor:
                    return "Graphic/Cost/KnightParts_RandomParts2";
                case KnightPartsType.Guntlet:
                    return "Graphic/Cost/KnightParts_RandomParts3";
                default:
                    if (info == null) return string.Empty;
                    return new StringBuilder().Append("Graphic/KnightParts/").Append(info.KnightParts_Resource).ToString();
            }
        }

        /// <summary>
        /// Levels 0 and 1 cost the base price; higher levels cost round(price × level^rate), e.g.
        /// price 100, rate 1.5, level 4 gives 100 × 8 = 800.
        /// </summary>
        public CostItem.Data GetLevelupCost()
        {
            return new CostItem.Data
            {
                type = CostItem.Type.COST,
                costType = CostType.EquipMTL,
                amount = level == 0 || level == 1 ? info.Level_Up_Price : Math.Round(info.Level_Up_Price * Math.Pow(level, info.Level_Up_Price_Rate))
            };
        }

        /// <summary>
        /// Grows geometrically with level as base value × rate^level, so base 10, rate 1.1, level 2
        /// gives 12.1, and level 0 gives the base value.
        /// </summary>
        public StatData equipStat
        {
            get
            {
                return new StatData
                {
                    type = info.Equip_Skill,
                    value = info.Equip_Skill_Value * Mathf.Pow(info.Equip_Skill_Rate_Value, level)
                };
            }
        }

        public StatData bonusStat
        {
            get
            {
                return new StatData
                {
                    type = info.Bonus_Skill,
                    value = bonusValue
                };
            }
        }

        public StatData specialStat
        {
            get
            {
                return new StatData
                {
                    type = info.Special_Skill,
                    value = info.Special_Skill_Value
                };
            }
        }

        /// <summary>
        /// Grades above 5 yield the SSS per-part constant; every grade up to 5 yields the S
        /// constant.
        /// </summary>
        public CostItem.Data GetBreakReward()
        {
            return new CostItem.Data
            {
                type = CostItem.Type.COST,
                costType = CostType.KnightPartsMTL,
                amount = info.Parts_Grade > 5 ? Singleton<DataManager>.Instance.GetConstValue("Disassemble_KnightPartsMTL_Per_KnightParts_Grade_SSS") : Singleton<DataManager>.Instance.GetConstValue("Disassemble_KnightPartsMTL_Per_KnightParts_Grade_S")
            };
        }
    }
}

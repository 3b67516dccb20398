/*
 * Fills a profile popup from one User.PlayerData: text fields first, then equipment slots, the
 * skill list and the growth option list. Equipment is read only when the array has exactly three
 * entries: index 0 is the weapon, 1 the core and 2 the spirit. Each slot is shown only for an id
 * above 0. Weapon, core and skill entries look up their chart row by id and limit. The skill and
 * option sections are skipped when their arrays are null or empty, leaving those lists as they
 * were.
 */
using System.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

public class PopupProfileChat : Popup
{
    [SerializeField]
    private Text nicknameText = null;
    [SerializeField]
    private SkeletonGraphic skeleton = null;
    [SerializeField]
    private Text battleScoreText = null;
    [SerializeField]
    private Text rankingText = null;
    [SerializeField]
    private Text stageText = null;

    [Header("main")]
    [SerializeField]
    private GameObject mainObj = null;

    [SerializeField]
    private EquipmentListItem weapon = null;
    [SerializeField]
    private EquipmentListItem core = null;
    [SerializeField]
    private EquipmentListItem ring = null;
    [SerializeField]
    private PetListItem spirit = null;

    [SerializeField]
    private SkillList skillSetList = null;

    [SerializeField]
    private GrowthOptionList optionList = null;

    public void SetData(User.PlayerData playerData)
    {
        skeleton.SetSkin();
        nicknameText.text = playerData.nickname;
        battleScoreText.text = playerData.BattleScore.ToCurrencyString();
        // Rank 1234 shows as "1,234"; the separator depends on the current culture.
        rankingText.text = string.Format("{0:n0}", playerData.BattleScoreRank);
        stageText.text = playerData.Stage.ToString();

        // With any other array length, none of the three slots is touched.
        if (playerData.Equipments != null && playerData.Equipments.Length == 3)
        {
            if (playerData.Equipments[0].id > 0)
            {
                weapon.gameObject.SetActive(true);
                EquipmentList.Data weaponData = new EquipmentList.Data();
                weaponData.id = playerData.Equipments[0].id;
                weaponData.level = playerData.Equipments[0].level;
                // SingleOrDefault yields null when no chart row matches both id and limit, and
                // throws if more than one row matches.
                weaponData.limitInfo = Singleton<DataManager>.Instance.GetChart<Chart.WeaponTable>("Weapon").rows.SingleOrDefault(x => x.WeaponTable_Id == weaponData.id && x.Limit == playerData.Equipments[0].limit);
                weapon.SetData(weaponData);
            }
            else
            {
                weapon.gameObject.SetActive(false);
            }

            if (playerData.Equipments[1].id > 0)
            {
                core.gameObject.SetActive(true);
                EquipmentList.Data coreData = new EquipmentList.Data();
                coreData.id = playerData.Equipments[1].id;
                coreData.level = playerData.Equipments[1].level;
                // Core rows come from the Core chart, using the same id-and-limit match as
                // weapons.
                coreData.limitInfo = Singleton<DataManager>.Instance.GetChart<Chart.CoreTable>("Core").rows.SingleOrDefault(x => x.CoreTable_Id == coreData.id && x.Limit == playerData.Equipments[1].limit);
                core.SetData(coreData);
            }
            else
            {
                core.gameObject.SetActive(false);
            }

            if (playerData.Equipments[2].id > 0)
            {
                spirit.gameObject.SetActive(true);
                // The spirit slot takes only id and level; no chart lookup is made for it.
                PetList.Data data = new PetList.Data();
                data.id = playerData.Equipments[2].id;
                data.level = playerData.Equipments[2].level;
                spirit.SetData(data);
            }
            else
            {
                spirit.gameObject.SetActive(false);
            }
        }

        if (playerData.Skills != null && playerData.Skills.Length > 0)
        {
            // The array length follows Skills, so slots with id 0 or below stay null in the array
            // handed to UpdateList.
            SkillList.Data[] skillDatas = new SkillList.Data[playerData.Skills.Length];
            Chart.SkillTable skillTable = Singleton<DataManager>.Instance.GetChart<Chart.SkillTable>("Skill");
            for (int i = 0; i < playerData.Skills.Length; i++)
            {
                if (playerData.Skills[i].id > 0)
                {
                    skillDatas[i] = new SkillList.Data();
                    skillDatas[i].id = playerData.Skills[i].id;
                    skillDatas[i].level = playerData.Skills[i].level;
                    // The lambda reads i while SingleOrDefault runs within the same iteration, so
                    // each lookup uses that iteration's skill.
                    skillDatas[i].limitInfo = skillTable.rows.SingleOrDefault(x => x.SkillTable_Id == skillDatas[i].id && x.Limit == playerData.Skills[i].limit);
                }
            }
            skillSetList.UpdateList(skillDatas);
        }

        if (playerData.OptionDatas != null && playerData.OptionDatas.Length > 0)
        {
            System.Collections.Generic.List<GrowthOptionList.Data> datas = new System.Collections.Generic.List<GrowthOptionList.Data>();
            for (int i = 0; i < playerData.OptionDatas.Length; i++)
            {
                GrowthOptionList.Data data = new GrowthOptionList.Data();
                // idx records the option's position in OptionDatas; for example, the third option
                // gets idx 2.
                data.idx = i;
                data.stat = playerData.OptionDatas[i].id;
                data.grade = playerData.OptionDatas[i].grade;
                data.value = playerData.OptionDatas[i].value;
                data.isLock = playerData.OptionDatas[i].isLock;
                datas.Add(data);
            }
            optionList.UpdateList(datas);
        }
    }
}

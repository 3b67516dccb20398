/*
 * Fills the detail view for one knight part. It shows the part item, its equip and special stats,
 * the chart's bonus-stat range and, for parts in a set group, one row per set effect. The row
 * passed in has its level set to the chart's max level before anything is shown.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class PopupKnightPartsInfo : Popup
{
    [SerializeField] private KnightPartsListItem item;

    [SerializeField] private Text equipStatTypeText;
    [SerializeField] private Text equipStatValText;

    [SerializeField] private Text bonusStatTypeText;
    [SerializeField] private Text bonusStatValText;

    [SerializeField] private Text specialStatTypeText;
    [SerializeField] private Text specialStatValText;

    [SerializeField] private GameObject setEffectObj;
    [SerializeField] private StatAbilityListItem[] setEffectItems;

    public void SetData(KnightPartsList.Data data)
    {
        // This writes to the Data object the caller passed in, so the caller's row also ends up at
        // max level.
        data.level = data.info.Max_Level;
        item.SetData(data);

        equipStatTypeText.text = TextManager.Get(data.equipStat.type.ToString());
        equipStatValText.text = data.equipStat.value.ToStatString(data.equipStat.type);

        bonusStatTypeText.text = TextManager.Get(data.bonusStat.type.ToString());

        StringBuilder builder = new StringBuilder();

        Chart.PossesionListInfo posseionInfo = Singleton<DataManager>.Instance.GetPossesionInfo(data.bonusStat.type);

        // The range text is the lowest and the highest entry of Bonus_Skill_Value, each formatted
        // by the possession list for the bonus stat. For example, values {2, 5, 10} read as "2~10"
        // in that format.
        builder.Append(data.info.Bonus_Skill_Value.Min().ToStatString(posseionInfo.PossesionList));
        builder.Append("~");
        builder.Append(data.info.Bonus_Skill_Value.Max().ToStatString(posseionInfo.PossesionList));

        bonusStatValText.text = builder.ToString();

        specialStatTypeText.text = TextManager.Get(data.specialStat.type.ToString());

        specialStatValText.text = data.specialStat.value.ToStatString(data.specialStat.type);

        // A Set_Group_Id of 0 or less means the part belongs to no set, so the set panel is
        // hidden.
        if (data.info.Set_Group_Id > 0)
        {
            setEffectObj.SetActive(true);

            User.KnightPartsData regData = Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData");
            regData.SetEffect(data);

            // Row i shows set step i+1 built from Set_Skill[i] and Set_Skill_Value[i]. Both chart
            // arrays need at least as many entries as setEffectItems.
            for (int i = 0; i < setEffectItems.Length; i++)
            {
                StatAbilityList.Data setData = new StatAbilityList.Data();
                setData.setNum = i + 1;
                setData.type = data.info.Set_Skill[i];
                setData.value = data.info.Set_Skill_Value[i];
                setData.isPreview = false;
                setEffectItems[i].SetData(setData);
            }
        }
        else
        {
            setEffectObj.SetActive(false);
        }
    }
}

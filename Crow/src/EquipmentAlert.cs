/*
 * Shows one equipment entry next to an overScore value, formatted as "▲ " plus its currency
 * string, and lets the player equip that entry directly.
 */
using UnityEngine;
using UnityEngine.UI;

public class EquipmentAlert : MonoBehaviour
{
    [SerializeField]
    private EquipmentListItem equipmentItem;
    [SerializeField]
    private Text overScoreText;

    private EquipmentList.Data data;

    public void SetData(EquipmentList.Data equipmentData, double overScore)
    {
        data = equipmentData;
        equipmentItem.SetData(equipmentData);
        overScoreText.text = "▲ " + overScore.ToCurrencyString();
    }

    /// <summary>
    /// Uses the data stored by SetData, so SetData must run first.
    /// </summary>
    public void ClickEquip()
    {
        Singleton<DataManager>.Instance.EquipEquipment(data.type, data.id);
        Singleton<BattleManager>.Instance.GetPlayerCharacter().UpdateSkin();
        Singleton<UIManager>.Instance.UpdateGuideMission();
    }
}

/*
 * Shows one equipment item's details in a panel and sends its buttons on to follow-up popups.
 * SetData stores the item, fills the name and the equip, owned, limit and set stat lists, and
 * turns the level-up, limit-up, compose and compose-all buttons on or off from the item's level,
 * limit and count and DataManager's compose count. Refresh looks the stored item up again in
 * DataManager by type and id and reruns SetData. Each Click handler checks the stored item, then
 * either shows a notice through PopupManager or opens another popup whose SetData receives the
 * same item.
 */
using System;
using System.Collections.Generic;
using static Chart;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class MainPopupEquipmentDetail : MonoBehaviour
{
    [SerializeField] private Text nameText;
    
    [SerializeField] private EquipmentListItem equipmentItem;
    
    [SerializeField] private GameObject equipmentButton;
    [SerializeField] private GameObject equippedObj;
    [SerializeField] private StatAbilityList equipStatList;
    [SerializeField] private StatAbilityList hasStatList;
    [SerializeField] private GameObject limitStatObj;
    [SerializeField] private Text[] limitStatText;
    [SerializeField] private StatAbilityList limitStatList;
    [SerializeField] private GameObject setStatObj;
    [SerializeField] private Text[] setStatText;
    [SerializeField] private StatAbilityList setStatList;
    
    [SerializeField] private ButtonUtil levelupButton;
    [SerializeField] private ButtonUtil limitupButton;
    
    [SerializeField] private ButtonUtil composeButton;
    [SerializeField] private ButtonUtil composeAllButton;
    
    /// <summary>
    /// Item last passed to SetData; null until then, which Refresh and the Click handlers check
    /// for.
    /// </summary>
    private EquipmentList.Data equipmentData;

    [SerializeField] private GameObject levelupAlert;
    [SerializeField] private GameObject limitAlert;
    
    public void Refresh()
    {
        if (equipmentData != null)
        {
            // Fetched again by type and id instead of reusing the stored object, so changes to
            // level, count or limit made elsewhere are shown.
            equipmentData = Singleton<DataManager>.Instance.GetEquipmentData(equipmentData.type, equipmentData.id);
            SetData(equipmentData);
        }
    }
    /// <summary>
    /// data.limitInfo is cast to WeaponInfo, CoreInfo or RingInfo according to data.type, so it
    /// must match the type or the cast throws; any other type leaves nameText as it was.
    /// </summary>
    public void SetData(EquipmentList.Data data)
    {
        equipmentData = data;
        
        equipmentItem.SetData(data);
        
        //장착 이부
        //스탯 리스트
        switch (data.type)
        {
            case EquipmentList.Type.Weapon:
                nameText.text = TextManager.Get(((WeaponInfo) data.limitInfo).Weapon_Desc);
                break;
            case EquipmentList.Type.Core:
                nameText.text = TextManager.Get(((CoreInfo) data.limitInfo).Core_Desc);
                break;
            case EquipmentList.Type.Ring:
                nameText.text = TextManager.Get(((RingInfo) data.limitInfo).Ring_Desc);
                break;
        }
        equipmentButton.SetActive(!data.isEquip);
        equippedObj.SetActive(data.isEquip);
        // The equip stat is a single entry wrapped in a one-item list, while hasStat gets one row
        // per list entry.
        var equipStat = new StatAbilityList.Data(data.equipStat);
        equipStatList.UpdateList(new List<StatAbilityList.Data>{equipStat});
        var hasStatDatas = new List<StatAbilityList.Data>();
        for (int i = 0; i < data.hasStat.Count; i++)
        {
            hasStatDatas.Add(new StatAbilityList.Data(data.hasStat[i]));
        }
        hasStatList.UpdateList(hasStatDatas);

        // The limit section shows only when the first limitStat entry has a nonzero type; an empty
        // list or type 0 hides it.
        if (data.limitStat.Count > 0 && data.limitStat[0].type!=0)
        {
            limitStatObj.SetActive(true);
            
            // Level above 0 formats limitInfo.Limit into every label; level 0 shows the
            // not-applied text instead.
            if (data.level > 0)
            {
                for (int i = 0; i < limitStatText.Length; i++)
                {
                    limitStatText[i].text = string.Format(TextManager.Get("Bag/Btn/Limit_Effect"), data.limitInfo.Limit);
                }
            }
            else
            {
                for (int i = 0; i < limitStatText.Length; i++)
                {
                    limitStatText[i].text = TextManager.Get("Bag/Limit_Effect/Not Apply");
                }
            }
            var limitDatas = new List<StatAbilityList.Data>();
            // Rows pair Limit_Skill and Limit_Skill_Value by index, so the value array must be at
            // least as long as the skill array.
            for (int i = 0; i < data.limitInfo.Limit_Skill.Length; i++)
            {
                var abilityData = new StatAbilityList.Data();
                abilityData.type = data.limitInfo.Limit_Skill[i];
                abilityData.value = data.limitInfo.Limit_Skill_Value[i];
                limitDatas.Add(abilityData);
            }
            limitStatList.UpdateList(limitDatas);
        }
        else
        {
            limitStatObj.SetActive(false);
        }

        // Only Weapon and Core have a set section; Ring hides it.
        if (data.type == EquipmentList.Type.Weapon || data.type == EquipmentList.Type.Core)
        {
            var setStatDatas = new List<StatAbilityList.Data>();
            // Without setInfo the labels read not-applied and the rows preview limitInfo's
            // Set_Skill and Set_Skill_Value pairs; with setInfo the labels show setInfo.Limit and
            // the rows list the item's own setStat.
            if (data.setInfo == null)
            {
                for (int i = 0; i < setStatText.Length; i++)
                {
                    setStatText[i].text = TextManager.Get("Bag/Set_Effect/Not Apply");
                }
                for (int i = 0; i < data.limitInfo.Set_Skill.Length; i++)
                {
                    var abilityData = new StatAbilityList.Data();
                    abilityData.type = data.limitInfo.Set_Skill[i];
                    abilityData.value = data.limitInfo.Set_Skill_Value[i];
                    setStatDatas.Add(abilityData);
                }
            }
            else
            {
                for (int i = 0; i < setStatText.Length; i++)
                {
                    setStatText[i].text = string.Format(TextManager.Get("Bag/Btn/Set_Effect"), data.setInfo.Limit);
                }
                for (int i = 0; i < data.setStat.Count; i++)
                {
                    setStatDatas.Add(new StatAbilityList.Data(data.setStat[i]));
                }
            }
            
            setStatObj.SetActive(true);
            setStatList.UpdateList(setStatDatas);
        }
        else
        {
            setStatObj.SetActive(false);
        }
        
        // Level 0 hides both equip markers and disables the level-up, limit-up and compose
        // buttons; only compose-all below is decided apart from level.
        if (data.level > 0)
        {
            // Level-up stays enabled below Max_Level: with Max_Level 10, level 9 enables it and
            // level 10 disables it.
            if (data.level < data.limitInfo.Max_Level)
            {
                levelupButton.Enable();
            }
            else
            {
                levelupButton.Disable();
            }

            // Limit-up is enabled while the current limitInfo.Limit is below maxLimit.
            if (data.limitInfo.Limit < data.maxLimit)
            {
                limitupButton.Enable();
            }
            else
            {
                limitupButton.Disable();
            }
            
            // Compose needs both a positive result id for this type, grade and tier and enough
            // copies: with a compose count of 3, count 2 disables it and count 3 enables it.
            if (Singleton<DataManager>.Instance.GetComposeEquipmentId(data.type, data.limitInfo.Grade, data.limitInfo.Tier) > 0)
            {
                if (data.count >= Singleton<DataManager>.Instance.equipmentComposeCount)
                    composeButton.Enable();
                else
                    composeButton.Disable();
            }
            else
            {
                composeButton.Disable();
            }
            
            equipmentButton.SetActive(!data.isEquip);
            equippedObj.SetActive(data.isEquip);
        }
        else
        {
            equipmentButton.SetActive(false);
            equippedObj.SetActive(false);
            levelupButton.Disable();
            limitupButton.Disable();
            composeButton.Disable();
        }
        
        
        // Compose-all looks at every obtainable item of the same type, not just this one, and
        // enables when any of them has reached the compose count.
        var bdd = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(equipmentData.type);
        if (bdd.Exists(x => x.count >= Singleton<DataManager>.Instance.equipmentComposeCount))
            composeAllButton.Enable();
        else
            composeAllButton.Disable();
        
        // Same conditions as the limit-up button, plus enough copies for the next limit step
        // (count at least needLimitCount).
        limitAlert.SetActive(equipmentData.level>0 && equipmentData.limitInfo.Limit<equipmentData.maxLimit && equipmentData.count>=equipmentData.needLimitCount);
    }
    
    public void Close()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Equips only when level is above 0, but the equipment list refresh, hiding this panel and the
    /// guide mission update run either way.
    /// </summary>
    public void ClickEquip()
    {
        if(equipmentData != null && equipmentData.level>0)
        {
            Singleton<DataManager>.Instance.EquipEquipment(equipmentData.type, equipmentData.id);
        }
        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        
        gameObject.SetActive(false);
        
        Singleton<UIManager>.Instance.UpdateGuideMission();
    }
    
    public void ClickLevelup()
    {
        // The callback reads equipmentData when it runs, so it passes whatever item is stored at
        // that moment.
        Singleton<PopupManager>.Instance.Open<PopupEquipmentLevelup>(x =>
        {
            if (equipmentData != null)
            {
                x.SetData(equipmentData);
            }
        });
    }
    
    public void ClickLimit()
    {
        if (equipmentData != null)
        {
            // Level 0 returns with no message; maxLimit 0 and maxLimit equal to the current limit
            // each show their own notice and stop.
            if(equipmentData.level==0)
                return;
            
            if(equipmentData.maxLimit==0)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Equipment/Limit/Impossible/Equipment_Select"));
                return;
            } 
            else if(equipmentData.maxLimit == equipmentData.limitInfo.Limit)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Equipment/Limit/Impossible/Max_Level"));
                return;
            }
        }
        
        // Reached when the checks pass or when no item is stored; in the latter case the popup
        // opens but its SetData is skipped.
        Singleton<PopupManager>.Instance.Open<PopupEquipmentLimit>(x =>
        {
            if (equipmentData != null)
            {
                x.SetData(equipmentData);
            }
        });
    }

    public void ClickCompoese()
    {
        if (equipmentData != null)
        {
            // Level 0 returns silently; fewer copies than the compose count shows the empty notice
            // instead of opening the popup.
            if(equipmentData.level == 0)
                return;
            if (equipmentData.count < Singleton<DataManager>.Instance.equipmentComposeCount)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Bag/Equipment/All_Conbine/Equipment_Empty"));
                return;
            }
        }

        // With no stored item the compose popup still opens, only without SetData.
        Singleton<PopupManager>.Instance.Open<PopupEquipmentCompose>(x =>
        {
            if (equipmentData != null)
            {
                x.SetData(equipmentData);
            }
        });
    }

    public void ClickComposeAll()
    {
        if (equipmentData != null)
        {
            var bdd = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(equipmentData.type);
            // Repeats the compose-all button's check; on success it opens the popup for the whole
            // type and hides the list in MainPopupEquipment, and with no stored item nothing
            // happens.
            if (bdd.Exists(x => x.count >= Singleton<DataManager>.Instance.equipmentComposeCount))
            {
                Singleton<PopupManager>.Instance.Open<PopupEquipmentComposeAll>(x => { x.SetData(equipmentData.type); });
                Singleton<UIManager>.Instance.GetPopup<MainPopupEquipment>().ShowList(false);
            }
            else
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Bag/Equipment/All_Conbine/Equipment_Empty"));
            }
        }
    }
}

/*
 * Renders one knight parts slot in one of four looks. Null data gives an empty slot, and a random
 * box shows its name, art and quantity. A part shows its icon, name and level, and SetNoneType
 * gives an empty slot with a part-type silhouette. Parts with id 0 show a count, other parts show
 * lock, equipped and preset markers. Most views are null-checked so a prefab can omit them, but a
 * part entry needs iconImage assigned.
 */
using System;
using System.Linq;
using System.Text;
using static Chart;
using UnityEngine;
using UnityEngine.UI;
using User;

public class KnightPartsListItem : ListItem<KnightPartsList.Data>
{
    [SerializeField] private GameObject noneObj;
    [SerializeField] private Image boxImage;
    
    [SerializeField] private GameObject noneHelmet;
    [SerializeField] private GameObject noneArmor;
    [SerializeField] private GameObject noneGuntlet;
    [SerializeField] private GameObject itemObj;
    [SerializeField] private bool isLargeFrame;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image iconImage;
    [SerializeField] private Text nameText;
    [SerializeField] private Text levelText;
    [SerializeField] private Text countText;
    [SerializeField] private GameObject lockObj;
    [SerializeField] private GameObject equipObj;
    [SerializeField] private GameObject setEquipObj;
    [SerializeField] private Text setEquipText;
    [SerializeField] private GameObject noneCountObj;

    public override void SetData(KnightPartsList.Data data)
    {
        base.SetData(data);

        // Silhouettes are cleared first because a reused item may still show one from an earlier
        // SetNoneType call.
        if (noneHelmet != null)
        {
            noneHelmet.SetActive(false);
        }
        
        if (noneArmor != null)
        {
            noneArmor.SetActive(false);
        }

        if (noneGuntlet != null)
        {
            noneGuntlet.SetActive(false);
        }
        
        if (data == null)
        {
            if (noneObj != null)
            {
                noneObj.SetActive(true);
            }
            
            if (itemObj != null)
            {
                itemObj.SetActive(false);
            }

            if (nameText != null)
            {
                nameText.text = "";
            }

            if (boxImage != null)
            {
                boxImage.gameObject.SetActive(false);
            }
        } else if (data.boxType != KnightPartsType.None)
        {
            // A box keeps the empty-slot background and hides the part view, with the box image
            // drawn over it.
            if (noneObj != null)
            {
                noneObj.SetActive(true);
            }
            
            if (itemObj != null)
            {
                itemObj.SetActive(false);
            }
            
            if (nameText != null)
            {
                // The name key ends with the enum name, e.g. KnightParts/RandomBox/Name/Armor.
                nameText.text = TextManager.Get("KnightParts/RandomBox/Name/" + data.boxType);
            }

            if (boxImage != null)
            {
                boxImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                boxImage.gameObject.SetActive(true);
            }
            
            if (countText != null)
            {
                countText.text = "x" + data.count;
            }
        }
        else
        {
            if (noneObj != null)
            {
                noneObj.SetActive(false);
            }
            
            if (itemObj != null)
            {
                itemObj.SetActive(true);
            }
            Singleton<GameManager>.Instance.GetGradeInfo(data.info.Parts_Grade);
            iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
            if (nameText != null)
            {
                nameText.text = TextManager.Get(data.info.KnightParts_Desc);
            }
            if (levelText != null)
            {
                levelText.text = "Lv." + data.level;
            }

            // Entries with id 0 show count through the Raid/Collection/GetCount format and hide
            // the lock, equip and preset markers; noneCountObj appears only when count is 0.
            if (data.id == 0)
            {
                if (countText != null)
                {
                    countText.text = new StringBuilder().AppendFormat(TextManager.Get("Raid/Collection/GetCount"), data.count).ToString();
                }
                
                if (lockObj != null)
                {
                    lockObj.SetActive(false);
                }
                
                if(setEquipObj != null)
                {
                    setEquipObj.SetActive(false);
                }
                
                if (equipObj != null)
                {
                    equipObj.SetActive(false);
                }
                
                if (noneCountObj != null)
                {
                    noneCountObj.SetActive(data.count == 0);
                }
            }
            else
            {
                if (countText != null)
                {
                    countText.text = string.Empty;
                }
                
                if (lockObj != null)
                {
                    lockObj.SetActive(data.isLock);
                }
                
                if (equipObj != null)
                {
                    // The KnightPartsData table's IsEquip result drives the equipped marker, and
                    // the same check below hides the preset marker for an equipped part.
                    equipObj.SetActive(Singleton<DataManager>.Instance.GetTable<KnightPartsData>("KnightPartsData").IsEquip(data));
                }
                
                if (setEquipObj != null)
                {
                    if(Singleton<DataManager>.Instance.GetTable<KnightPartsData>("KnightPartsData").IsEquip(data))
                    {
                        setEquipObj.SetActive(false);
                    }
                    else if(data.presetEquip.Contains(true))
                    {
                        // Lists the 1-based numbers of the presets that include this part, e.g.
                        // [true, false, true] becomes "1, 3"; the separator is added only once
                        // something has been written.
                        var result = new StringBuilder();
                        for (int i = 0; i < data.presetEquip.Length; i++)
                        {
                            if(data.presetEquip[i])
                            {
                                if(!string.IsNullOrEmpty(result.ToString()))
                                {
                                    result.Append(", ");
                                }
                                result.Append(i + 1);
                            }
                        }
                        setEquipObj.SetActive(true);
                        setEquipText.text = result.ToString();
                    }
                    else
                    {
                        setEquipObj.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows the empty slot with only the silhouette matching type, and None hides all three; the
    /// three silhouette fields are used without null checks, so items that call this need all of
    /// them assigned.
    /// </summary>
    public void SetNoneType(KnightPartsType type)
    {
        if (noneObj != null)
        {
            noneObj.SetActive(true);
        }
        noneHelmet.SetActive(type == KnightPartsType.Helmet);
        noneArmor.SetActive(type == KnightPartsType.Armor);
        noneGuntlet.SetActive(type == KnightPartsType.Guntlet);

        if (itemObj != null)
        {
            itemObj.SetActive(false);
        }

        if (boxImage != null)
        {
            boxImage.gameObject.SetActive(false);
        }
    }
}

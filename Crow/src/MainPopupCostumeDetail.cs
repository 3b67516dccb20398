/*
 * Shows a costume's details next to a live character preview built from three per-part preview
 * slots. SetSkin combines those slots with the equipped weapon and the current avatar. Initailize
 * fills the slots from the equipped costumes. SetData puts the picked costume into its part's slot
 * and redraws the name, charm points, stats, equip button and level or limit buttons. Reset cycles
 * the preview between the shown costumes, an empty preview, and back again. The click handlers
 * equip the costume, open the level-up, limit-up, point or compose popups, and refresh the
 * equipment popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class MainPopupCostumeDetail : MonoBehaviour
{
    [SerializeField]
    private CostItem costItem;

    [SerializeField]
    private Spine.Unity.SkeletonGraphic character;

    [SerializeField]
    private CostumeListItem costumeItem; // 전체 아이템 보여지는 item 

    [SerializeField]
    private Text totalCharmPointText; // 전체 매력 포인트 

    [SerializeField]
    private Text nameText;

    [SerializeField]
    private Text charmPointText;

    // 보유 / 미보유 색상
    [SerializeField]
    private Color pointColorDisable;

    [SerializeField]
    private Color pointColorEnable;

    // 스텟 정보 
    [SerializeField]
    private StatAbilityList statList;

    // 장착 버튼 
    [SerializeField]
    private ButtonUtil equipButton;

    [SerializeField]
    private ButtonUtil levelupButton;

    [SerializeField]
    private ButtonUtil limitButton;
    [SerializeField]
    private ButtonUtil composeButton;
    [SerializeField]
    private GameObject maxButton;

    /// <summary>
    /// The costume whose details are shown; ClickEquip, ClickLevelup and ClickCompose act on it.
    /// </summary>
    private CostumeList.Data data;

    // 프리뷰로 견주어볼 캐릭터 데이터
    private CostumeList.Data tempWeapon;
    private CostumeList.Data tempHead;
    private CostumeList.Data tempBody;

    /// <summary>
    /// Slots saved by Reset when it emptied the preview, so a second Reset can restore them;
    /// hasStashedPreview marks whether a restore is pending.
    /// </summary>
    private CostumeList.Data stashedWeapon;
    private CostumeList.Data stashedHead;
    private CostumeList.Data stashedBody;
    private bool hasStashedPreview;

    public void Initailize()
    {
        // Starts from the equipped set and drops any pending restore, so the first Reset always
        // empties the preview.
        PreviewEquippedCostumes();
        hasStashedPreview = false;
        costItem.Set(CostType.EquipMTL);

        UpdateCharacter();
    }

    public void SetData(CostumeList.Data data, bool isPick = true)
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        this.data = data;

        // Holds the preview empty when this is not a pick, a restore is pending and all slots were
        // cleared by Reset. In that case the selected costume only updates the text and buttons,
        // and the character stays undressed.
        bool keepEmptyPreview = !isPick && hasStashedPreview && tempWeapon == null && tempHead == null && tempBody == null;

        if (isPick)
        {
            // dummy 보여져야 하는 경우 프리뷰 초기화
            hasStashedPreview = false;
        }

        if (!keepEmptyPreview)
        {
            // Only the slot for this costume's part is replaced, so picking a head keeps any
            // previewed weapon and body. Parts outside these three cases leave all slots
            // unchanged.
            switch (data.parts)
            {
                case CostumeParts.Weapon:
                    tempWeapon = data;
                    break;
                case CostumeParts.Head:
                    tempHead = data;
                    break;
                case CostumeParts.Body:
                    tempBody = data;
                    break;
            }
        }

        // UI setting 
        costumeItem.SetData(data);


        // The n0 format adds group separators, so a total of 12345 shows as "12,345P", with the
        // separator set by the current culture.
        totalCharmPointText.text = string.Format("{0:n0}P", Singleton<DataManager>.Instance.GetCostumePoint());

        nameText.text = TextManager.Get(data.info.Costume_Name);
        charmPointText.text = string.Format("+{0:n0}P", data.info.Costume_Point);

        // The charm point color shows ownership: level above 0 uses the enabled color.
        charmPointText.color = data.level > 0 ? pointColorEnable : pointColorDisable;


        statList.UpdateList(data.stat);

        // Owned costumes get an enabled button labelled unequip or equip; unowned ones get a
        // disabled equip button.
        if( data.level > 0)
        {
            if( data.isEquip)
            {
                equipButton.SetText(TextManager.Get("Skill/Active/Btn/UnEquip"));
                equipButton.Enable();
            }
            else
            {
                equipButton.SetText(TextManager.Get("Skill/Active/Btn/Equip"));
                equipButton.Enable();
            }
        }
        else
        {
            equipButton.SetText(TextManager.Get("Skill/Active/Btn/Equip"));
            equipButton.Disable();
        }

        UpdateCharacter();
        

        // There are three button states. At Max_Level with limit at maxLimit, a disabled level-up
        // button plus the max marker appear. At Max_Level below maxLimit, the limit button
        // appears. Below Max_Level, a priced level-up button appears.
        if(data.level >= data.info.Max_Level)
        {
            if(data.limit >= data.maxLimit)
            {
                levelupButton.gameObject.SetActive( true );
                limitButton.gameObject.SetActive( false );
                levelupButton.Disable();
                maxButton.SetActive(true);
            }
            else
            {
                levelupButton.gameObject.SetActive(false);
                limitButton.gameObject.SetActive(true);
                maxButton.SetActive(false);
            }
        }
        else
        {
            levelupButton.gameObject.SetActive(true);
            limitButton.gameObject.SetActive(false);

            CostItem.Data cost = new CostItem.Data();
            cost.type = CostItem.Type.COST;
            cost.costType = CostType.EquipMTL;
            // The level-up price is charged in EquipMTL, the same currency costItem shows after
            // Initailize.
            cost.amount = data.GetLevelupPrice();

            levelupButton.SetCost(cost);

            // Level-up is enabled only for an owned costume when the player holds at least the
            // price.
            if(data.level > 0 && Singleton<DataManager>.Instance.HasCost(cost.costType, cost.amount))
            {
                levelupButton.Enable( );
            }
            else
            {
                levelupButton.Disable();
            }

            maxButton.SetActive(false);
        }
    }

    public void Reset()
    {
        // Reset runs as a cycle. Filled slots are stashed and cleared, leaving an empty preview;
        // the next call restores the stash; the one after that stashes again. The equipped set is
        // reloaded only when the slots are empty and nothing is stashed.
        if (tempWeapon != null || tempHead != null || tempBody != null)
        {
            // dummy 보여진 경우에 뒤로 돌아갈 값 보관
            stashedWeapon = tempWeapon;
            stashedHead = tempHead;
            stashedBody = tempBody;
            hasStashedPreview = true;

            tempWeapon = null;
            tempHead = null;
            tempBody = null;
        }
        else if (hasStashedPreview)
        {
            // 장착한 상태로 돌아가기
            tempWeapon = stashedWeapon;
            tempHead = stashedHead;
            tempBody = stashedBody;
            hasStashedPreview = false;
        }
        else
        {
            // 보관해둔 프리뷰도 없으면 기본 프리뷰 장착 상태로 만들기
            PreviewEquippedCostumes();
        }

        UpdateCharacter();
    }

    private void PreviewEquippedCostumes()
    {
        List<CostumeList.Data> weaponList = Singleton<DataManager>.Instance.GetCostumeListDatas(CostumeParts.Weapon, false);
        // Each part's slot becomes its equipped costume, or null if none is equipped.
        // SingleOrDefault throws InvalidOperationException if more than one entry in a part's list
        // is equipped.
        tempWeapon = weaponList.Exists((CostumeList.Data x) => x.isEquip) ? weaponList.SingleOrDefault((CostumeList.Data x) => x.isEquip) : null;

        List<CostumeList.Data> headList = Singleton<DataManager>.Instance.GetCostumeListDatas(CostumeParts.Head, false);
        tempHead = headList.Exists((CostumeList.Data x) => x.isEquip) ? headList.SingleOrDefault((CostumeList.Data x) => x.isEquip) : null;

        List<CostumeList.Data> bodyList = Singleton<DataManager>.Instance.GetCostumeListDatas(CostumeParts.Body, false);
        tempBody = bodyList.Exists((CostumeList.Data x) => x.isEquip) ? bodyList.SingleOrDefault((CostumeList.Data x) => x.isEquip) : null;
    }

    private void UpdateCharacter()
    {
        nameText.text = TextManager.Get(data?.info.Costume_Name);

        EquipmentList.Data weapon = Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Weapon);
        User.PlayerData player = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
        AvatarList.Data avatar = Singleton<DataManager>.Instance.GetCurrentAvatarData();
        // The skin mixes the real equipped weapon and the current avatar's id and limit with the
        // Set_Id of each preview slot; an empty slot is passed as 0. GetCurrentAvatarData must
        // return an avatar here.
        character.SetSkin(
            weapon != null ? weapon.id : 0, 
            avatar.id, 
            avatar.limit, 
            tempWeapon != null ? tempWeapon.info.Set_Id : 0,
            tempHead != null ? tempHead.info.Set_Id : 0,
            tempBody != null ? tempBody.info.Set_Id : 0
            );
    }


    public void ClickPoint()
    {
        Singleton<PopupManager>.Instance.Open<PopupCostumePoint>();
    }

    public void ClickEquip()
    {

        // Only owned costumes can be equipped. Afterwards, the equipment popup and the main
        // character skin are refreshed. SetData is then called as a pick to redraw the equip label
        // and drop any pending restore.
        if(data.level > 0)
        {
            Singleton<DataManager>.Instance.EquipCostume(data.id, data.parts);

            // 치장탭 정보 갱신 
            Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();

            if (Singleton<UIManager>.HasInstance)
            {
                Singleton<UIManager>.Instance.UpdateCharacterSkin();
            }
            SetData(data, true);
        }
        
    }

    public void ClickLevelup()
    {
        if (data.level == 0)
        {
            return;
        }

        // This max check compares info.Limit with maxLimit, while SetData's button state uses
        // data.limit.
        if (data.level >= data.info.Max_Level && data.info.Limit >= data.maxLimit)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Max_Level_Achieve"));
            return;
        }

        // At Max_Level the limit-up popup opens; below it, the level-up popup opens.
        if (data.level >= data.info.Max_Level)
        {
            Singleton<PopupManager>.Instance.Open<PopupCostumeLimitup>((PopupCostumeLimitup popup) =>
            {
                popup.SetData(data);
            });
        }
        else
        {
            Singleton<PopupManager>.Instance.Open<PopupCostumeLevelup>((PopupCostumeLevelup popup) =>
            {
                popup.SetData(data);
            });
        }
    }

    public void ClickLimitup()
    {
    }

    public void ClickCompose()
    {
        // Opens composition for the selected costume's part, then tells the equipment popup to
        // hide its costume list.
        Singleton<PopupManager>.Instance.Open<PopupCostumeCompose>((PopupCostumeCompose x) =>
        {
            x.SetData(data.parts);
        });

        Singleton<UIManager>.Instance.GetPopup<MainPopupEquipment>().ShowCostumeList(false);
    }

    public void ClickClose()
    {
        // Only hides the detail; the preview slots and stash are kept until Initailize or Reset
        // changes them.
        gameObject.SetActive(false);
    }
}

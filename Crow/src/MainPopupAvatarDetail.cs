/*
 * Shows one avatar's limit-break stages one at a time and offers equip, level-up and limit-up
 * actions for them. SetData stores the AvatarList.Data and picks the first stage to show: the
 * equipped stage if there is one, otherwise the highest owned stage. UpdateCharacter then redraws
 * everything for currentLimitIdx: name, skin, page dots, arrows, unlock text, equip label, level
 * and limit-up buttons, and stats. ClickLeft and ClickRight move the index and redraw. The other
 * click handlers read the stored data, so SetData must have accepted a value before any of them
 * run.
 */
using System;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class MainPopupAvatarDetail : MonoBehaviour
{
    [SerializeField]
    private Text nameText;

    [SerializeField]
    private Image bgImage;

    [SerializeField]
    private Spine.Unity.SkeletonGraphic character;

    [SerializeField]
    private GameObject[] dotObjs;

    [SerializeField]
    private GameObject leftObj;

    [SerializeField]
    private GameObject rightObj;

    [SerializeField]
    private Text currentLevelText;

    [SerializeField]
    private Text nextLevelText;

    [SerializeField]
    private Text unlockConditionText;

    [SerializeField]
    private ButtonUtil equipmentButton;

    [SerializeField]
    private StatAbilityList statList;

    [SerializeField]
    private ButtonUtil levelupButton;

    [SerializeField]
    private ButtonUtil limitupButton;

    /// <summary>
    /// Zero-based index into data.infos of the stage being shown; the one-based stage number (index
    /// + 1) is what SetSkin and EquipAvatar receive.
    /// </summary>
    private int currentLimitIdx;

    [SerializeField]
    private GameObject equipObj;


    [SerializeField]
    private GameObject limitAlert;

    private AvatarList.Data data;

    public void SetData(AvatarList.Data data)
    {
        // The call is dropped while the object is inactive, and also when infos is empty, so the
        // previously stored data stays in place.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        if (data == null || data.infos == null || data.infos.Length == 0)
        {
            return;
        }

        this.data = data;

        Debug.Log("Avatar  SetData  " + data.equipmentLimit);

        // The background always comes from the first info's Sort_Index, so it does not change with
        // the stage being shown.
        bgImage.sprite = Singleton<GameManager>.Instance.GetAvatarBGSprite(data.infos.First().Sort_Index);

        // 장착은 0일 수 없는데, 방어코드로 방지
        if (data.equipmentLimit > 0)
        {
            // Converts the one-based stage to an index; for example, equipmentLimit 3 gives index
            // 2, and 1 gives 0.
            currentLimitIdx = data.equipmentLimit <= 1 ? 0 : data.equipmentLimit - 1;
        }
        else
        {
            // With nothing equipped, it falls back to the owned limit; a limit of 0 or 1 both open
            // on the first stage.
            currentLimitIdx = data.limit <= 1 ? 0 : data.limit - 1;
        }




        if (limitAlert != null)
        {
            limitAlert.SetActive(data.isAvaliableLimit());
        }

        UpdateCharacter();
    }

    private void UpdateCharacter()
    {
        if( data.infos == null )
        {
            return;
        }

        // 맨 첫번째로 돌리기
        if (data.infos.Length <= currentLimitIdx || currentLimitIdx < 0)
        {
            // Moving left from index 0, or right past the last stage, both land back on index 0;
            // the arrows are hidden so these cases do not normally arise.
            currentLimitIdx = 0;
        }

        nameText.text = TextManager.Get(data.infos[currentLimitIdx].Avatar_Title);

        EquipmentList.Data weapon = Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Weapon);
        // A missing weapon is passed as id 0; the stage is passed one-based.
        character.SetSkin(weapon != null ? weapon.id : 0, data.id, currentLimitIdx + 1);

        // Dot
        for (int i = 0; i < dotObjs.Length; i++)
        {
            // Only the dot for the shown stage is lit; dots beyond infos.Length stay off.
            dotObjs[i].SetActive(i == currentLimitIdx);
        }

        leftObj.SetActive((currentLimitIdx > 0));
        rightObj.SetActive((currentLimitIdx < data.infos.Length - 1));

        currentLevelText.text = data.level.ToString();
        // The "next level" shown is the viewed stage's Limit_Upgrade_Level, which is the level
        // needed before that stage can be broken.
        nextLevelText.text = data.infos[currentLimitIdx].Limit_Upgrade_Level.ToString();

        // 현재 보이는 한계돌파 인덱스보다 실제 한계돌파 횟수가 더 높거나 같고 레벨이 1이상일 때 해당 캐릭터를 보유하고 있다는 뜻.
        bool hasAvatar = data.limit - 1 >= currentLimitIdx && data.level > 0;
        // The shown stage is the equipped one only when the one-based equipmentLimit matches index
        // + 1.
        bool isCurrentEquip = data.equipmentLimit > 0 && currentLimitIdx == data.equipmentLimit - 1;
        if (!hasAvatar)
        {
            unlockConditionText.gameObject.SetActive(true);
            // For a stage that is not owned, this shows that stage's unlock mission. Current
            // progress and the required value are filled in as the two format arguments.
            double current = Singleton<DataManager>.Instance.GetMissionCount(data.infos[currentLimitIdx].Avatar_Unlock_Mission, data.infos[currentLimitIdx].Avatar_Unlock_Mission_Id, data.infos[currentLimitIdx].Avatar_Unlock_MIssion_Value);
            unlockConditionText.text = string.Format(TextManager.Get(data.infos[currentLimitIdx].Avatar_Mission_Desc), current.ToCurrencyString(), data.infos[currentLimitIdx].Avatar_Unlock_MIssion_Value.ToCurrencyString());
            equipObj.SetActive(false);
            equipmentButton.Disable();

            equipmentButton.SetText(TextManager.Get("Bag/Avatar/Btn/Equip"));
        }
        else
        {
            unlockConditionText.gameObject.SetActive(false);

            equipmentButton.Enable();
            if (isCurrentEquip)
            {
                equipObj.SetActive(true);
                equipmentButton.SetText(TextManager.Get("Skill/Active/Btn/UnEquip"));
            }
            else
            {
                equipObj.SetActive(false);
                equipmentButton.SetText(TextManager.Get("Bag/Avatar/Btn/Equip"));
            }
            
        }

        if(data.level > 0)
        {
            // Level-up versus limit-up depends on the owned limit, not on the shown stage. For
            // example, with limit 2 and infos[1].Limit_Upgrade_Level 30, level 29 shows level-up,
            // while level 30 shows limit-up, which is gated by the mission of infos[2]. Whenever
            // level is above 0, limit must be at least 1 for infos[limit - 1] to be valid.
            if (data.level < data.infos[data.limit - 1].Limit_Upgrade_Level)
            {
                levelupButton.gameObject.SetActive(true);
                limitupButton.gameObject.SetActive(false);

                levelupButton.Enable();
            }
            else
            {
                levelupButton.gameObject.SetActive(false);
                limitupButton.gameObject.SetActive(true);


                // Limit-up is enabled only when a further stage exists and its unlock mission is
                // cleared; otherwise the button is shown but disabled.
                if (data.infos.Length > data.limit && Singleton<DataManager>.Instance.IsClearMission(data.infos[data.limit].Avatar_Unlock_Mission, data.infos[data.limit].Avatar_Unlock_Mission_Id, data.infos[data.limit].Avatar_Unlock_MIssion_Value))
                {
                    limitupButton.Enable();
                }
                else
                {
                    limitupButton.Disable();
                }
            }
        }
        else
        {
            // An unowned avatar (level 0) shows a disabled level-up button and no limit-up button.
            levelupButton.gameObject.SetActive(true);
            levelupButton.Disable();
            limitupButton.gameObject.SetActive(false);
        }

        // Stats come from the whole avatar data, not from the stage being shown.
        statList.UpdateList(data.GetStatDatas());
    }

    public void ClickLeft()
    {
        currentLimitIdx--;
        UpdateCharacter();
    }

    public void ClickRight()
    {
        currentLimitIdx++;
        UpdateCharacter();
    }

    public void ClickEquip()
    {
        if( data == null || data.infos == null )
        {
            return;
        }

        // If the shown stage is not owned, or the avatar is unowned, this shows an unlock-mission
        // message instead of equipping.
        if (data.limit - 1 < currentLimitIdx || data.level <= 0)
        {
            double current = Singleton<DataManager>.Instance.GetMissionCount(data.infos[data.limit].Avatar_Unlock_Mission, data.infos[data.limit].Avatar_Unlock_Mission_Id, data.infos[data.limit].Avatar_Unlock_MIssion_Value);
            Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get(data.infos[data.limit].Avatar_Mission_Desc), current.ToCurrencyString(), data.infos[data.limit].Avatar_Unlock_MIssion_Value.ToCurrencyString()));
            return;
        }

        // Choosing the currently equipped stage unequips the avatar; any other owned stage is
        // equipped as stage index + 1.
        if (data.equipmentLimit > 0 && currentLimitIdx == data.equipmentLimit - 1)
        {
            Singleton<DataManager>.Instance.UnEquipAvatar();
        }
        else
        {
            Singleton<DataManager>.Instance.EquipAvatar(data.id, currentLimitIdx + 1);
        }

        // SetData recomputes the shown index from the equipment fields before the detail closes.
        // The equipment popup is then refreshed so it reflects the change.
        SetData(data);

        ClickClose();

        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
    }

    public void ClickLevelup()
    {
        // Level 0 means the avatar is not owned, so no level-up popup opens.
        if (data.level == 0)
        {
            return;
        }

        Singleton<PopupManager>.Instance.Open<PopupAvatarLevelup>((PopupAvatarLevelup x) =>
        {
            x.SetData(data);
        });
    }

    public void ClickLimitup()
    {
        // Limit-up needs a next stage to exist. If its mission is cleared, the limit-up popup
        // opens; if not, the player sees mission progress; with no next stage, a max-level notice
        // appears.
        if (data.infos.Length > data.limit)
        {
            if (Singleton<DataManager>.Instance.IsClearMission(data.infos[data.limit].Avatar_Unlock_Mission, data.infos[data.limit].Avatar_Unlock_Mission_Id, data.infos[data.limit].Avatar_Unlock_MIssion_Value))
            {
                Singleton<PopupManager>.Instance.Open<PopupAvatarLimitup>((PopupAvatarLimitup x) =>
                {
                    x.SetData(data);
                });
            }
            else
            {
                double current = Singleton<DataManager>.Instance.GetMissionCount(data.infos[data.limit].Avatar_Unlock_Mission, data.infos[data.limit].Avatar_Unlock_Mission_Id, data.infos[data.limit].Avatar_Unlock_MIssion_Value);
                Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get(data.infos[data.limit].Avatar_Mission_Desc), current.ToCurrencyString(), data.infos[data.limit].Avatar_Unlock_MIssion_Value.ToCurrencyString()));
            }
        }
        else
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Max_Level_Achieve"));
        }
    }

    public void ClickClose()
    {
        // Only hides the object; unlike MainPopup.Close, it does not notify UIManager.
        gameObject.SetActive(false);
    }
}

/*
 * Binds one pet row to its data and handles its buttons. SetData chooses between an owned layout
 * (level above 0, with a level-up button or max marker and an equip button) and an unowned one
 * (buy button and no-have marker). It sets alert badges from FlameMTL affordability and shows
 * unlock requirements from two other pets. ClickLevelup spends the cost, levels the pet and adds
 * to a running total. ClickLevelupComplete then logs that batch to Firebase once and resets the
 * total, so several level-ups between the two calls produce a single log entry.
 */
using System.Text;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class PetListItem : ListItem<PetList.Data>
{
    [SerializeField] private Image petIconImage;
    [SerializeField] private Text levelText;
    [SerializeField] private Text nameText;
    [SerializeField] private Text maxLevelText;
    [SerializeField] private Image statTypeImage;
    [SerializeField] private Text statTypeText;
    [SerializeField] private Text statValueText;
    [SerializeField] private ButtonUtil levelupButton;
    [SerializeField] private GameObject levelupMaxButton;
    [SerializeField] private ButtonUtil buyButton;
    [SerializeField] private CostItem levelupCostItem;
    [SerializeField] private CostItem buyCostItem;
    [SerializeField] private ButtonUtil equipButton;
    [SerializeField] private GameObject equippedObj;
    [SerializeField] private GameObject equiped;
    [SerializeField] private GameObject noHave;
    [SerializeField] private GameObject lockObj;
    [SerializeField] private GameObject unlockCheckObj1;
    [SerializeField] private Text unlockDescText1;
    [SerializeField] private GameObject unlockCheckObj2;
    [SerializeField] private Text unlockDescText2;

    [SerializeField]
    private GameObject alertLevelup;
    [SerializeField]
    private GameObject alertBuy;

    /// <summary>
    /// Currency held before the first level-up of the current batch; it is captured only while
    /// needCost is 0.
    /// </summary>
    private double beforeOwnCost = 0;
    /// <summary>
    /// Sum of FlameMTL spent by ClickLevelup since the last ClickLevelupComplete; 0 means no batch
    /// is open.
    /// </summary>
    private double needCost = 0;
    

    public override void SetData(PetList.Data data)
    {
        base.SetData(data);
        // Null data stops here, leaving every widget as it was last set.
        if (data == null) return;

        Debug.Log("data.info.Passive_Skill : " + data.info.Passive_Skill);

        petIconImage.sprite = BundleManager.Load<Sprite>("Graphic/Pet/" + data.info.SpiritStat_Name);

        if (levelText != null)
            levelText.text = data.level.ToLevelString();

        if (nameText != null)
            nameText.text = TextManager.Get(data.info.SpiritStat_Name);

        if (maxLevelText != null)
            maxLevelText.text = data.info.Max_Level.ToLevelString();

        if (statTypeText != null)
            statTypeText.text = TextManager.Get(data.info.Passive_Skill.ToString());

        if (statValueText != null)
            statValueText.text = data.GetSkillValue().ToStatString(data.info.Passive_Skill);

        // Level-up and buy show the same cost because GetNeedCost already returns the unlock price
        // at level 0.
        if (levelupCostItem != null)
            levelupCostItem.Set(CostType.FlameMTL, data.GetNeedCost());

        if (buyCostItem != null)
            buyCostItem.Set(CostType.FlameMTL, data.GetNeedCost());


        if (statTypeImage != null)
        {
            statTypeImage.sprite = BundleManager.Load<Sprite>("Graphic/Stat/" + data.info.Passive_Skill);
            statTypeImage.SetNativeSize();
        }

        if (equiped != null)
            equiped.SetActive(data.isEquip);

        // A level above 0 means the pet is owned; level 0 takes the buy layout in the else branch.
        if (data.level > 0)
        {
            if (levelupButton != null)
            {
                levelupButton.gameObject.SetActive(true);
                // Below max the button stays visible and is enabled only when FlameMTL covers the
                // cost; at max it is hidden and the max marker is shown.
                if (data.level < data.info.Max_Level)
                {
                    if (Singleton<DataManager>.Instance.HasCost(CostType.FlameMTL, data.GetNeedCost()))
                        levelupButton.Enable();
                    else
                        levelupButton.Disable();

                    if (levelupMaxButton != null)
                        levelupMaxButton.SetActive(false);
                }
                else
                {
                    levelupButton.gameObject.SetActive(false);

                    if (levelupMaxButton != null)
                        levelupMaxButton.SetActive(true);
                }
            }

            if (buyButton != null)
                buyButton.gameObject.SetActive(false);

            if (noHave != null)
                noHave.SetActive(false);

            if (equipButton != null)
            {
                // An equipped pet hides the equip button and shows the equipped marker instead.
                if (data.isEquip)
                {
                    equipButton.gameObject.SetActive(false);
                    equipButton.Disable();
                    if (equippedObj != null)
                        equippedObj.SetActive(true);
                }
                else
                {
                    equipButton.gameObject.SetActive(true);
                    equipButton.Enable();
                    if (equippedObj != null)
                        equippedObj.SetActive(false);
                }
            }
        }
        else
        {
            if (levelupButton != null)
                levelupButton.gameObject.SetActive(false);

            if (buyButton != null)
                buyButton.gameObject.SetActive(true);

            if (noHave != null)
                noHave.SetActive(true);
            
            if (equipButton != null)
            {
                equipButton.gameObject.SetActive(true);

                if (data.isEquip)
                    equipButton.Disable();
                else
                    equipButton.Disable();

            }
            if (levelupMaxButton != null)
                levelupMaxButton.SetActive(false);
       }

        
        if (alertLevelup != null)
        {
            // Matches the level-up button's enabled state: owned, below max and affordable.
            alertLevelup.SetActive((data.level > 0 && data.level < data.info.Max_Level && Singleton<DataManager>.Instance.HasCost(CostType.FlameMTL, data.GetNeedCost())));
        }

        if (alertBuy != null)
        {
            // The buy alert appears only for unowned pets whose unlock price is affordable.
            alertBuy.SetActive((data.level == 0 && Singleton<DataManager>.Instance.HasCost(CostType.FlameMTL, data.GetNeedCost())));
        }

        if (lockObj != null)
        {
            // Unlock rules need at least two entries in the id array; with fewer, the lock is
            // hidden.
            if (data.info.Unlock_Spirit_Id.Length > 1)
            {
                var desc = new StringBuilder();
                var unlockData1 = Singleton<DataManager>.Instance.GetPetData(data.info.Unlock_Spirit_Id[0]);
                var unlockData2 = Singleton<DataManager>.Instance.GetPetData(data.info.Unlock_Spirit_Id[1]);
                // 0이면 없음
                if (data.info.Unlock_Spirit_Id[0] > 0)
                {
                    unlockCheckObj1.SetActive(unlockData1.level >= data.info.Unlock_Spirit_Level[0]);
                    // The format text receives the pet name, the required level and the current
                    // level as arguments 0, 1 and 2.
                    desc.AppendFormat(
                        TextManager.Get("Bag/SpiritStat/Desc/Unlock_Target"),
                        TextManager.Get(unlockData1.info.SpiritStat_Name),
                        data.info.Unlock_Spirit_Level[0],
                        unlockData1.level);
                    unlockDescText1.text = desc.ToString();
                }

                if (data.info.Unlock_Spirit_Id[1] > 0)
                {
                    // Clearing lets the builder be reused, so the second text doesn't carry the
                    // first requirement.
                    desc.Clear();
                    unlockCheckObj2.SetActive(unlockData2.level >= data.info.Unlock_Spirit_Level[1]);
                    desc.AppendFormat(
                        TextManager.Get("Bag/SpiritStat/Desc/Unlock_Target"),
                        TextManager.Get(unlockData2.info.SpiritStat_Name),
                        data.info.Unlock_Spirit_Level[1],
                        unlockData2.level);
                    unlockDescText2.text = desc.ToString();
                }

                // Locked while either linked pet is below its required level. For example, with
                // required levels 5 and 3 and current levels 5 and 2, the row stays locked.
                lockObj.SetActive(unlockData1.level < data.info.Unlock_Spirit_Level[0] ||
                                  unlockData2.level < data.info.Unlock_Spirit_Level[1]);
            }
            else
                lockObj.SetActive(false);
        }
    }

    public void ClickLevelup()
    {
        double cost = data.GetNeedCost();
        // The balance is captured only at the start of a batch, so former_quan is the amount held
        // before every level-up in it.
        if (needCost == 0)
        {
            beforeOwnCost = Singleton<DataManager>.Instance.GetCurrentCost(CostType.FlameMTL);
        }

        // The level-up and the refresh happen only if UseCost succeeds; otherwise the batch total
        // is left unchanged.
        if (Singleton<DataManager>.Instance.UseCost(CostType.FlameMTL, cost))
        {
            // Example: costs of 100 and then 120 leave needCost at 220 for the log.
            needCost += cost;

            Singleton<DataManager>.Instance.LevelupSpirit(data.id);
            Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        }

    }

    public void ClickLevelupComplete()
    {
        // Nothing is logged when no level-up has succeeded since the last completion.
        if (needCost > 0)
        {
            Debug.Log("ClickLevelupComplete  " + data.id + " | " + beforeOwnCost + " | " + data.level + " | " + needCost);
            Singleton<FirebaseManager>.Instance.Log("log_spirit_lvup",
                new FirebaseManager.LogParam("idx", data.id.ToString()),
                new FirebaseManager.LogParam("after_lv", data.level.ToString()),
                new FirebaseManager.LogParam("used_type",
                    Singleton<DataManager>.Instance.GetCostIdx(CostType.FlameMTL).ToString()),
                new FirebaseManager.LogParam("former_quan", beforeOwnCost.ToString()),
                new FirebaseManager.LogParam("used_quan", needCost.ToString()),
                new FirebaseManager.LogParam("keep_quan",
                    Singleton<DataManager>.Instance.GetCurrentCost(CostType.FlameMTL).ToString())
            );

            // Resetting closes the batch, so the next ClickLevelup captures a fresh starting
            // balance.
            beforeOwnCost = 0;
            needCost = 0;
            Singleton<UIManager>.Instance.UpdateAlertEquip();
            Singleton<DataManager>.Instance.CompleteLevelup();
        }
    }

    public void ClickEquip()
    {
        Singleton<DataManager>.Instance.EquipSpirit(data.id);
        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        // After equipping, the popup, the battle spirit and the guide mission are refreshed in
        // that order.
        Singleton<BattleManager>.Instance.UpdateSpirit();
        Singleton<UIManager>.Instance.UpdateGuideMission();
    }

    public void ClickEquipped()
    {
    }
}

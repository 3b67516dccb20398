/*
 * Rerolls a knight part's potential options, and lets the player lock options to keep them through
 * a reroll. SetData draws the options and prices the reroll by the number of locked options. The
 * set button is enabled only when the player can pay and at least one option is unlocked. A reroll
 * asks for confirmation when it would replace a high-grade option, then rolls, charges, applies
 * and redraws. Toggling a lock stores it in the user table and redraws; CompletePoten saves that
 * table.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class PopupKnightPartsPoten : Popup
{
    [SerializeField] private Text titleText;
    [SerializeField] private KnightPartsPotenList potenList;

    /// <summary>
    /// The part on display; rerolls, lock toggles and the rate popup all act on it.
    /// </summary>
    private KnightPartsList.Data data;

    [SerializeField] private CostItem costItem;

    [SerializeField] private ButtonUtil setButton;

    /// <summary>
    /// Set by SetData and charged by RollPotential, so it always matches the lock count last drawn.
    /// </summary>
    private CostItem.Data price;

    protected override void Init()
    {
        base.Init();

        potenList.SetEvent(ClickListItem);
    }

    public void SetData(KnightPartsList.Data data)
    {
        titleText.text = new StringBuilder().AppendFormat(TextManager.Get("KnightEquip/Effect/Poten/Set/Title"), TextManager.Get(data.info.KnightParts_Desc)).ToString();

        costItem.Set(Chart.CostType.KnightPartsPotenMTL);

        this.data = data;

        potenList.UpdateList(data.potenDatas);

        int lockedCount = data.potenDatas.Where((x) => x.isLock).Count();

        price = new CostItem.Data();
        price.type = CostItem.Type.COST;
        price.costType = Chart.CostType.KnightPartsPotenMTL;
        // The constant key ends in the locked count, so each lock count has its own price. For
        // example, two locked options read KnightParts_Possesion_Gacha_Price_Value_2.
        price.amount = Singleton<DataManager>.Instance.GetConstValue(new StringBuilder().Append("KnightParts_Possesion_Gacha_Price_Value_").Append(lockedCount).ToString());

        setButton.SetCost(price);

        if (Singleton<DataManager>.Instance.HasCost(price.costType, price.amount))
        {
            // With every option locked a reroll would change nothing, so the button stays disabled
            // even when the player can pay.
            if (data.potenDatas.Any((x) => !x.isLock))
            {
                setButton.Enable();
            }
            else
            {
                setButton.Disable();
            }
        }
        else
        {
            setButton.Disable();
        }
    }

    public void ClickSetPoten()
    {
        // An unlocked option of grade 5 or higher would be replaced by the roll, so the player is
        // asked first; declining does nothing.
        if (data.potenDatas.Any((x) => !x.isLock && x.grade >= 5))
        {
            Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/Job_Possesion/OptionChange/Desc/Grade_Check"), true, (isConfirm) =>
            {
                if (isConfirm)
                {
                    RollPotential();
                }
            });
        }
        else
        {
            RollPotential();
        }
    }

    private void RollPotential()
    {
        User.KnightPartsData knightPartsData = Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData");

        // The roll is made before payment, so a failed roll charges nothing. If UseCost then
        // fails, the rolled options are dropped without being applied.
        if (!knightPartsData.TryRollPotential(data, out KnightPartsPotenList.Data[] newPotenDatas))
        {
            UnityEngine.Debug.LogError("[PopupKnightPartsPoten] Potential roll failed; cost not charged.");
            return;
        }

        if (!Singleton<DataManager>.Instance.UseCost(price))
        {
            return;
        }

        knightPartsData.ApplyPotential(data, newPotenDatas);

        // Redrawing recomputes the price and the button state from the new options.
        SetData(data);
    }

    public void CompletePoten()
    {
        User.KnightPartsData data = Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData");
        data.SaveData(false, true);
    }

    public void ClickRate()
    {
        Singleton<PopupManager>.Instance.Open<PopupKnightPartsPotenRate>((x) =>
        {
            x.SetType(this.data.info.Parts_Type);
        });
    }

    private void ClickListItem(KnightPartsPotenList.Data potenData)
    {
        // This flips the lock on the clicked option and hands the whole part to the user table.
        // The redraw then updates the price for the new locked count.
        potenData.isLock = !potenData.isLock;

        Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").UpdatePotential(data);

        SetData(data);
    }

    public override void Close()
    {
        base.Close();
    }
}

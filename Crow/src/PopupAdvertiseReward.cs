/*
 * Offers a reward with an optional ad that doubles it. Both SetData overloads show the icon and
 * "amount -> doubled amount". The two-argument overload stores a callback that takes over the
 * outcome. Without a callback, the popup charges the reward itself, doubled after a watched ad,
 * and opens PopupReward.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupAdvertiseReward : Popup
{
    [SerializeField]
    private Image rewardIcon;

    [SerializeField]
    private Text amountText;

    private CostItem.Data reward;

    /// <summary>
    /// Example: amount 50 shows "50 -&gt; 100", with the second number enlarged by the size tag.
    /// </summary>
    private const string amountFormat = "{0} -> <size=75>{1}</size>";

    private UnityAction<bool> advertiseCallback;

    public void SetData(CostItem.Data reward)
    {
        this.reward = reward;
        // Clears a callback left by an earlier two-argument SetData so this popup grants the
        // reward itself.
        this.advertiseCallback = null;

        rewardIcon.sprite = BundleManager.Load<Sprite>(reward.GetIconPath());
        amountText.text = new StringBuilder().AppendFormat(amountFormat, reward.amount, reward.amount * 2d).ToString();
    }

    public void SetData(CostItem.Data reward, UnityAction<bool> advertiseCallback)
    {
        this.advertiseCallback = advertiseCallback;
        this.reward = reward;

        rewardIcon.sprite = BundleManager.Load<Sprite>(reward.GetIconPath());
        amountText.text = new StringBuilder().AppendFormat(amountFormat, reward.amount, reward.amount * 2d).ToString();
    }

    public void ClickCancel()
    {
        Close();

        // With a callback, cancelling reports false and grants nothing here; without one, the base
        // amount is charged.
        if(this.advertiseCallback != null)
        {
            this.advertiseCallback.Invoke(false);
        }
        else
        {
            Singleton<DataManager>.Instance.ChargeCost(reward);

            PopupManager.Instance.Open<PopupReward>((popup) =>
            {
                popup.SetData(reward);
            });
        }
    }

    public void ClickReward()
    {
        ADManager.Instance.ShowReward((result) =>
        {
            if (this.advertiseCallback != null)
            {
                this.advertiseCallback.Invoke(result);
            }
            else
            {
                // 보상형광고 시청 성공 시
                if (result)
                {
                    // Changes the stored reward in place, so both the charge and PopupReward use
                    // the doubled amount, for example 50 becomes 100.
                    reward.amount *= 2;

                    // 보상 충전
                    Singleton<DataManager>.Instance.ChargeCost(reward);
                }
                else
                {
                    // 보상 충전
                    Singleton<DataManager>.Instance.ChargeCost(reward);
                }

                PopupManager.Instance.Open<PopupReward>((popup) =>
                {
                    popup.SetData(reward);
                });
            }
        });

        // Close runs right after the ad is requested; the result handler still uses the stored
        // reward and callback.
        Close();
    }
}

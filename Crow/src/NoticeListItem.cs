/*
 * Binds one notice row: a localized title, a summary of the content and the reward controls.
 * Firebase notices get plain text and never offer a reward. Other notices show their reward and a
 * claim or claimed button, based on DataManager's record for the notice's inDate.
 */
using UnityEngine;
using UnityEngine.UI;

public class NoticeListItem : ListItem<BackendCustom.NoticeData>
{
    [SerializeField]
    private Text titleText;
    [SerializeField]
    private Text contentText;
    [SerializeField]
    private CostItem rewardItem;
    [SerializeField]
    private GameObject rewardCheckObj;
    [SerializeField]
    private ButtonUtil rewardButton;
    [SerializeField]
    private ButtonUtil rewardedButton;

    public override void SetData(BackendCustom.NoticeData data)
    {
        base.SetData(data);

        // Rich text is disabled for Firebase notices, so markup in their text shows as typed.
        titleText.supportRichText = !data.isFirebaseNotice;
        contentText.supportRichText = !data.isFirebaseNotice;
        titleText.text = TextManager.Get(data.title.S);
        contentText.text = data.isFirebaseNotice
            ? NoticePresentation.LocalizedSummary(data.summary, data.GetContent1(), 100)
            : NoticePresentation.Summary(data.summary, data.GetContent1(), 100);
        // Long summaries wrap and are cut at the bottom of the box instead of growing it.
        contentText.horizontalOverflow = HorizontalWrapMode.Wrap;
        contentText.verticalOverflow = VerticalWrapMode.Truncate;

        if (data.isFirebaseNotice)
        {
            rewardItem.gameObject.SetActive(false);
            rewardCheckObj.SetActive(false);
            rewardButton.gameObject.SetActive(false);
            rewardedButton.gameObject.SetActive(true);
            return;
        }

        if(data.GetRewardData() != null)
        {
            rewardItem.gameObject.SetActive(true);

            rewardItem.SetData(data.GetRewardData());

            // Claimed status is keyed by the notice's inDate string.
            bool bReward = Singleton<DataManager>.Instance.IsRewardedNotice(data.inDate.S);
            rewardCheckObj.SetActive(bReward);
            rewardButton.gameObject.SetActive(bReward == false);
            rewardedButton.gameObject.SetActive(bReward == true);
        }
        else
        {
            // With no reward, the claimed button takes the place of the claim button.
            rewardItem.gameObject.SetActive(false);
            rewardCheckObj.SetActive(false);
            rewardButton.gameObject.SetActive(false);
            rewardedButton.gameObject.SetActive(true);
        }
    }
}

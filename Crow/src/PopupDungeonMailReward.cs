/*
 * Shows the claimable ranking reward mails: a preview of the ranking reward with the previous
 * rank, a preview of one other mail's reward, the time until the earliest expiry and the previous
 * score. SetRewardMail filters the mails and fills the view, or shows the empty state and disables
 * the receive button. ClickReceiveAll filters again, then sends the mail titles to BackendManager
 * as one comma-joined id string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;

public class PopupDungeonMailReward : Popup
{
    [SerializeField]
    private GameObject rankRewardObj;
    [SerializeField]
    private GameObject rewardObj;
    [SerializeField]
    private CostItem rankReward;
    [SerializeField]
    private GameObject noRankObj;
    [SerializeField]
    private CostItem allReward;
    [SerializeField]
    private Text remainTimeText;
    [SerializeField]
    private Text preDamageText;
    [SerializeField]
    private Text preRankingText;
    [SerializeField]
    private GameObject noneRewardObj;
    [SerializeField]
    private ButtonUtil receiveAllButton;

    /// <summary>
    /// The latest filtered list, which ClickReceiveAll reads and refreshes.
    /// </summary>
    private List<MailList.Data> mailDatas = new List<MailList.Data>();

    public void SetRewardMail(List<FirebaseMailManager.MailItem> firebaseList)
    {
        SetRewardMail(ConvertFirebaseMail(firebaseList));
    }

    private List<MailList.Data> ConvertFirebaseMail(List<FirebaseMailManager.MailItem> list)
    {
        return RankRewardMailPresentation.Convert(list);
    }

    public void SetRewardMail(List<MailList.Data> postData)
    {
        var nowUnixDt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        mailDatas = RankRewardMailPresentation.Claimable(postData, nowUnixDt);

        if (mailDatas != null && mailDatas.Count > 0)
        {
            rewardObj.SetActive(true);
            noneRewardObj.SetActive(false);

            // Only the first ranking-reward mail and the first other mail are previewed; any
            // further mails are not shown on their own.
            var rankMail = mailDatas.FirstOrDefault(RankRewardMailPresentation.IsRankingReward);
            var allMail = mailDatas.FirstOrDefault(x => !RankRewardMailPresentation.IsRankingReward(x));

            if (rankMail != null)
            {
                rankReward.gameObject.SetActive(true);
                noRankObj.SetActive(false);
                //보상
                var data = RankRewardMailPresentation.GetPreviewReward(rankMail);
                // The preview may be null, in which case the item is hidden even though a ranking
                // mail exists.
                rankReward.gameObject.SetActive(data != null);
                if (data != null) rankReward.SetData(data);
                preRankingText.text = RankRewardMailPresentation.GetRankText(rankMail);
            }
            else
            {
                rankReward.gameObject.SetActive(false);
                noRankObj.SetActive(true);
                // Without a ranking mail, the out-of-rank text replaces the rank.
                preRankingText.text = TextManager.Get("Dungeon/IdleRankStage/Ranking/Reward/Out_Rank");
            }

            var allData = RankRewardMailPresentation.GetPreviewReward(allMail);
            allReward.gameObject.SetActive(allData != null);
            if (allData != null) allReward.SetData(allData);

            var earliest = RankRewardMailPresentation.EarliestExpiration(mailDatas);
            // Milliseconds to the earliest expiry become seconds, limited to between 0 and
            // int.MaxValue; 90,000 ms ahead gives 90 s, and an expiry of zero or less leaves the
            // text empty.
            remainTimeText.text = earliest > 0 ? Util.GetTimeDayString((int)Math.Min(int.MaxValue, Math.Max(0L, (earliest - nowUnixDt) / 1000L))) : "";
            preDamageText.text = Singleton<DataManager>.Instance.GetTable<User.RankData>("RankData").GetPreIdleRankScore().ToCurrencyString(0) + "";

            receiveAllButton.Enable();
        }
        else
        {
            rewardObj.SetActive(false);
            noneRewardObj.SetActive(true);

            receiveAllButton.Disable();
        }
    }
    public void ClickReceiveAll()
    {
        // Filters again with the current time so mails that expired since the popup opened are
        // dropped; if none remain, nothing is sent.
        SetRewardMail(mailDatas);
        if (mailDatas.Count == 0) return;
        var list = mailDatas.Select(x => x.title).ToArray();
        string id = "";
        // Joins the titles with commas, so "a", "b" and "c" become "a,b,c".
        for (int i = 0; i < list.Length; i++)
        {
            id += i == 0 ? list[i] : "," + list[i];
        }
        Singleton<BackendManager>.Instance.ReceiveRankRewardAll(id);
    }
}

/*
 * Renders one mail row: title and content, the first reward, the receive buttons and the remaining
 * time. Idle-rank mails get their texts from fixed keys, and any other mail uses its title and
 * content as text keys. The remaining time is taken from the server's epoch expiry when present,
 * otherwise from the expiration date string, otherwise it is hidden.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MailListItem : ListItem<MailList.Data>
{
	[SerializeField] private Text titleText;
	[SerializeField] private Text contentText;
	[SerializeField] private CostItem rewardItem;
	[SerializeField] private GameObject remainTimeObj;
	[SerializeField] private Text remainTimeText;
    [SerializeField] private GameObject buttonReward;
    [SerializeField] private GameObject buttonRewarded;

	public override void SetData(MailList.Data data)
    {
        base.SetData(data);

        if(data.title.Contains("IdleRank"))
        {
            // The digits after the first dash become the rank, so a title of "IdleRank-Rank7"
            // yields "7". A title with no dash gets the overall-ranking texts.
            var strs = data.title.Split('-');
			if (strs.Length > 1)
			{
				string result = new string(strs[1].Where(char.IsDigit).ToArray());

				titleText.text = TextManager.Get("Mail/IdleRankStage/RankingReward/Name/User_Ranking");
				contentText.text = string.Format(TextManager.Get("Mail/IdleRankStage/RankingReward/Desc/User_Ranking"), result);
			}
            else
            {
                titleText.text = TextManager.Get("Mail/IdleRankStage/RankingReward/Name/Total_Ranking");
                contentText.text = TextManager.Get("Mail/IdleRankStage/RankingReward/Desc/Total_Ranking");
			}
		}
        else
        {
			titleText.text = TextManager.Get(data.title);
			contentText.text = TextManager.Get(data.content);
		}


        var rewardData = data.GetRewardData();
		if(rewardData != null)
        {
            rewardItem.gameObject.SetActive(true);           
            rewardItem.SetData(rewardData);
		}
        else
             rewardItem.gameObject.SetActive(false);



		// Both button objects are optional, so each is toggled only when assigned.
		if (buttonReward != null)
            buttonReward.SetActive(!data.isReceive);

        if (buttonRewarded != null)
            buttonRewarded.SetActive(data.isReceive);


        // 서버가 내려준 절대 만료 시각(epoch ms)이 있으면 그걸 우선 사용해 항상 "지금" 기준으로 계산
        if (data.expiresAt > 0)
        {
            // Integer division turns milliseconds into whole seconds, floored at zero for past
            // expiries. For example, 90500 ms left gives 90.
            long remainingSec = System.Math.Max(0, (data.expiresAt - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
            remainTimeObj.SetActive(true);
            // Clamped to int.MaxValue before the cast, so an expiry far in the future does not
            // overflow.
            remainTimeText.text = Util.GetTimeDayString((int)System.Math.Min(int.MaxValue, remainingSec));
        }
        else if (!string.IsNullOrEmpty(data.expirationDate))
        {
            var endTime = data.expirationDate.ToDateTime();
            // The fallback date is measured against ACManager's dateTime rather than the device
            // clock.
            var nowTime = Singleton<ACManager>.Instance.dateTime;
            var remainTime = endTime - nowTime;

            remainTimeObj.SetActive(true);
            remainTimeText.text = Util.GetTimeDayString((int)remainTime.TotalSeconds);
        }
        else
        {
			// The row has no expiry, so the timer is hidden; the text is set anyway.
			remainTimeObj.SetActive(false);
			remainTimeText.text = "No Limit";
		}
	}
}

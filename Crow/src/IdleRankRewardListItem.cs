/*
 * Shows one ranking reward tier. Ranks 1 to 3 get their own frame sprite and a large rank number.
 * A start rank of 0 shows the overall-reward text. Any other single rank or a rank range is
 * written out as text. The reward is always shown as a currency item.
 */
using UnityEngine;
using UnityEngine.UI;

public class IdleRankRewardListItem : ListItem<BackendCustom.RankRewardData>
{
    [SerializeField] private Image frame;
    [SerializeField] private Text topRankText;
    [SerializeField] private Text otherRankText;
    [SerializeField] private CostItem rewardItem;
    [SerializeField] private Sprite frame1;
    [SerializeField] private Sprite frame2;
    [SerializeField] private Sprite frame3;

    public override void SetData(BackendCustom.RankRewardData data)
    {
        base.SetData(data);

        // Only tiers covering exactly one rank get the special layouts; ranges always use the text
        // layout.
        if (data.startRank == data.endRank)
        {
            switch(data.startRank)
            {
                case 1:
                    frame.sprite = frame1;
                    frame.SetNativeSize();
                    frame.gameObject.SetActive(true);
                    topRankText.text = data.startRank.ToString();
                    topRankText.gameObject.SetActive(true);
					otherRankText.gameObject.SetActive(false);
					break;

                case 2:
					frame.sprite = frame2;
					frame.SetNativeSize();
					frame.gameObject.SetActive(true);
					topRankText.text = data.startRank.ToString();
					topRankText.gameObject.SetActive(true);
					otherRankText.gameObject.SetActive(false);
					break;

                case 3:
					frame.sprite = frame3;
					frame.SetNativeSize();
					frame.gameObject.SetActive(true);
					topRankText.text = data.startRank.ToString();
					topRankText.gameObject.SetActive(true);
					otherRankText.gameObject.SetActive(false);
					break;

                // A single-rank tier of 0 is shown with the overall-reward text rather than a rank
                // number.
                case 0:
					frame.gameObject.SetActive(false);
					otherRankText.text = TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/Total_Reward");
					topRankText.gameObject.SetActive(false);
					otherRankText.gameObject.SetActive(true);
					break;

                default:
					frame.gameObject.SetActive(false);
					topRankText.gameObject.SetActive(false);
					otherRankText.gameObject.SetActive(true);
					// Start and end are equal here, so the format receives the same rank twice.
					otherRankText.text = string.Format(TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/User_Rank"), data.startRank, data.endRank);
					break;
			}
        }
        else
        {
			frame.gameObject.SetActive(false);
			topRankText.gameObject.SetActive(false);
			otherRankText.gameObject.SetActive(true);
			// A range is written as two localized pieces joined together: the start rank through
			// the User_Rank format, followed by the end rank through the User_Rank_Range format.
			otherRankText.text = string.Format(TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/User_Rank"), data.startRank) +
                string.Format(TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/User_Rank_Range"), data.endRank);
		}


		var rewardData = new CostItem.Data();
        // The reward is always typed as a currency, using the tier's cost type and count.
        rewardData.type = CostItem.Type.COST;
        rewardData.costType = data.costType;
        rewardData.amount = data.rewardItemCount;
		rewardItem.SetData(rewardData);
	}
}

/*
 * Shows one friend-message row. SetData clears the row, loads the sender's profile, and fills
 * skin, rank, nickname and sent time in the callback. Clicking the row deletes that message on the
 * backend.
 */
using GameData;
using Spine.Unity;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class FriendMessageListItem : ListItem<FriendMessageList.Data>
{
    [SerializeField]
    private SkeletonGraphic character = null;
    [SerializeField]
    private Text rankText = null;
    [SerializeField]
    private Text nicknameText = null;
    [SerializeField]
    private Text sentTimeText = null;

    private const string rankFormat = "<color={0}>{1}</color>";

    public override void SetData(FriendMessageList.Data data)
    {
        base.SetData(data);
        character.gameObject.SetActive(false);
        rankText.text = "";
        nicknameText.text = "";
        sentTimeText.text = "";

        Singleton<BackendManager>.Instance.GetUserData(data.sender.S, delegate (User.PlayerData playerData)
        {
            // Skips responses that arrive after the item was given different data.
            if (this.data != data)
            {
                return;
            }
            character.gameObject.SetActive(true);
            character.SetSkin(playerData);
            int rank = playerData.BattleScoreRank;
            string colorCode = new StringBuilder().AppendFormat(rankFormat, Singleton<BackendChatManagerV2>.Instance.GetRankColor(rank), new StringBuilder().AppendFormat("{0:n0}", rank)).ToString();
            rankText.text = new StringBuilder().AppendFormat(TextManager.Get("Ranking/Desc/User_Rank"), colorCode).ToString();
            nicknameText.text = playerData.nickname;
            // The message's own inDate is formatted as a time using the Received category.
            sentTimeText.text = data.inDate.S.RecentAccessTime(FriendList.Category.Received);
        }, false);
    }

    public override void ClickItem()
    {
        base.ClickItem();
        // Deletion is keyed by the message's inDate and runs after the base click handling.
        Singleton<BackendManager>.Instance.DeleteFriendMessage(data.inDate.S);
    }
}

/*
 * Displays one friend-related user row and forwards its buttons to the backend managers. SetData
 * clears the row and requests the user's profile. The callback fills the skin, rank, nickname,
 * last-access text and category panel, and it drops responses meant for earlier data. Update runs
 * only for accepted friends and polls the connection flag to swap between ONLINE and the
 * last-access time. Several click handlers act only after the profile has arrived, because they
 * test the stored playerData.
 */
using GameData;
using Spine.Unity;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class FriendListItem : ListItem<FriendList.Data>
{
    [SerializeField]
    private SkeletonGraphic character = null;
    [SerializeField]
    private Text rankText = null;
    [SerializeField]
    private Text nicknameText = null;
    [SerializeField]
    private Text recentAccess = null;
    [SerializeField]
    private GameObject friendObj = null;
    [SerializeField]
    private ButtonUtil pointSendButton = null;
    [SerializeField]
    private GameObject receivedObj = null;
    [SerializeField]
    private GameObject sendObj = null;
    [SerializeField]
    private GameObject recommendObj = null;
    [SerializeField]
    private GameObject inviteObj = null;

    private const string rankFormat = "<color={0}>{1}</color>";
    private const string OnlineText = "<color=#00ff00>ONLINE</color>";
    /// <summary>
    /// Seconds between connection checks; at 60 frames per second, about 15 frames pass between
    /// checks.
    /// </summary>
    private const float ConnectionPollInterval = 0.25f;

    private User.PlayerData playerData;
    /// <summary>
    /// Connection state last shown, so Update rewrites the text only when data.isConnect changes.
    /// </summary>
    private bool preConnectVal;
    private float connectionPollElapsed;

    public override void SetData(FriendList.Data data)
    {
        base.SetData(data);
        preConnectVal = data != null && data.isConnect;
        connectionPollElapsed = 0f;
        // Disabling the component stops Unity from calling Update, so polling happens only for the
        // FriendList category.
        enabled = data != null && data.category == FriendList.Category.FriendList;

        character.gameObject.SetActive(false);
        rankText.text = "";
        nicknameText.text = "";
        recentAccess.text = "";
        // Cleared so that the click handlers which test playerData do nothing until this data's
        // profile has arrived.
        playerData = null;

        Singleton<BackendManager>.Instance.GetUserData(data.inDate.S, delegate (User.PlayerData playerData)
        {
            // The item may be given other data before this callback runs. A response for older
            // data is dropped so it cannot overwrite the current row.
            if (this.data != data)
            {
                return;
            }
            this.playerData = playerData;
            character.gameObject.SetActive(true);
            character.SetSkin(playerData);
            int rank = playerData.BattleScoreRank;
            // Rank 12345 becomes "12,345" through the {0:n0} format, with the separator depending
            // on culture. It is wrapped in the color picked for that rank and then placed into the
            // localized rank sentence.
            string colorCode = new StringBuilder().AppendFormat(rankFormat, Singleton<BackendChatManagerV2>.Instance.GetRankColor(rank), new StringBuilder().AppendFormat("{0:n0}", rank)).ToString();
            rankText.text = new StringBuilder().AppendFormat(TextManager.Get("Ranking/Desc/User_Rank"), colorCode).ToString();
            nicknameText.text = playerData.nickname;

            // When an invite panel is assigned, all category panels are hidden, and the access
            // text and send-point button are left untouched.
            if (inviteObj != null)
            {
                friendObj.SetActive(false);
                receivedObj.SetActive(false);
                sendObj.SetActive(false);
                recommendObj.SetActive(false);
                return;
            }

            switch (data.category)
            {
                case FriendList.Category.FriendList:
                    recentAccess.text = !data.isConnect
                        ? Singleton<BackendManager>.Instance.GetFriendRequestTime(data.inDate.S)?.RecentAccessTime(data.category)
                        : OnlineText;
                    // The send-point button is disabled for friends already marked as sent in the
                    // local FriendsData table.
                    if (Singleton<DataManager>.Instance.GetTable<User.FriendsData>("FriendsData").IsSent(data.inDate.S))
                    {
                        pointSendButton.Disable();
                    }
                    else
                    {
                        pointSendButton.Enable();
                    }
                    break;
                case FriendList.Category.Received:
                case FriendList.Category.Sent:
                    recentAccess.text = Singleton<BackendManager>.Instance.GetFriendRequestTime(data.inDate.S)?.RecentAccessTime(data.category);
                    break;
                case FriendList.Category.Recommend:
                case FriendList.Category.Search:
                    // Search results use the same access lookup and Recommend formatting as
                    // recommended users.
                    recentAccess.text = Singleton<BackendManager>.Instance.GetFriendRecentAccess(data.inDate.S)?.RecentAccessTime(FriendList.Category.Recommend);
                    break;
            }

            friendObj.SetActive(data.category == FriendList.Category.FriendList);
            receivedObj.SetActive(data.category == FriendList.Category.Received);
            sendObj.SetActive(data.category == FriendList.Category.Sent);
            recommendObj.SetActive(data.category == FriendList.Category.Recommend || data.category == FriendList.Category.Search);
        }, false);
    }

    private void Update()
    {
        // Unscaled time keeps polling running while the time scale is changed or set to zero.
        connectionPollElapsed += UnityEngine.Time.unscaledDeltaTime;
        if (connectionPollElapsed < ConnectionPollInterval)
        {
            return;
        }
        connectionPollElapsed = 0f;

        if (data != null && data.category == FriendList.Category.FriendList && preConnectVal != data.isConnect)
        {
            recentAccess.text = !data.isConnect
                ? Singleton<BackendManager>.Instance.GetFriendRequestTime(data.inDate.S)?.RecentAccessTime(data.category)
                : OnlineText;
            preConnectVal = data.isConnect;
        }
    }

    public void ClickRequestFriend()
    {
        // Search passes "2" as the second argument, and every other category passes "3".
        Singleton<BackendManager>.Instance.RequestFriend(data.inDate.S, data.category == FriendList.Category.Search ? "2" : "3");
    }

    public void ClickSendPoint()
    {
        Singleton<BackendManager>.Instance.SendPointFriend(data.inDate.S);
    }

    public void ClickDeleteFriend()
    {
        // Deleting, accepting and rejecting are ignored until the profile callback has stored
        // playerData.
        if (playerData != null)
        {
            Singleton<BackendManager>.Instance.BreakFriend(data.inDate.S);
        }
    }

    public void ClickAcceptFriend()
    {
        if (playerData != null)
        {
            Singleton<BackendManager>.Instance.AcceptFriend(data.inDate.S);
        }
    }

    public void ClickRejectFriend()
    {
        if (playerData != null)
        {
            Singleton<BackendManager>.Instance.RejectFriend(data.inDate.S);
        }
    }

    public void ClickCancelRequestFriend()
    {
        Singleton<BackendManager>.Instance.RevokeSendRequest(data.inDate.S);
    }

    public void ClickProfile()
    {
        if (playerData != null)
        {
            Singleton<PopupManager>.Instance.Open<PopupChatProfile>(delegate (PopupChatProfile x)
            {
                x.SetData(playerData);
            });
        }
    }

    public void ClickInvite()
    {
        // If the raid popup is the current popup, it records the invite before the match manager
        // invites by nickname.
        Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRaid>()?.InviteFriend(data);
        Singleton<BackendMatchManager>.Instance.InviteUser(data.nickname.S);
    }
}

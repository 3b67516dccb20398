/*
 * Drives the friend popup's five tabs: friends, received requests, sent requests, recommended
 * users and messages. The tab click handler stores the index, shows only the matching panel, and
 * calls UpdatePopup. UpdatePopup requests that tab's data from BackendManager and fills the list,
 * empty-state object, count text and bulk button in the callback. Open also refreshes the current
 * tab, and each UpdatePopup ends by refreshing the three alert markers. The bulk handlers collect
 * ids from the list already shown and send them in one backend call.
 */
using Spine.Unity;
using GameData;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class PopupFriend : Popup
{
    [SerializeField]
    private CostItem costItem = null;

    [SerializeField]
    private TabButtonParent tab = null;
    [SerializeField]
    private GameObject[] tabObjs = null;

    [Header("friend")]
    [SerializeField]
    private Text friendCountText = null;
    [SerializeField]
    private FriendList friendList = null;
    [SerializeField]
    private GameObject noFriend = null;
    [SerializeField]
    private ButtonUtil sendPointAllButton = null;

    [Header("Received")]
    [SerializeField]
    private Text friendReceivedCountText = null;
    [SerializeField]
    private FriendList friendListReceived = null;
    [SerializeField]
    private GameObject noFriendReceived = null;

    [Header("Send")]
    [SerializeField]
    private Text friendSendCountText = null;
    [SerializeField]
    private FriendList friendListSend = null;
    [SerializeField]
    private GameObject noFriendSend = null;

    [Header("Recommend")]
    [SerializeField]
    private InputField searchNicknameInput = null;
    [SerializeField]
    private FriendList friendListRecommend = null;

    [Header("Message")]
    [SerializeField]
    private Text messageCountText = null;
    [SerializeField]
    private FriendMessageList messageList = null;
    [SerializeField]
    private GameObject noMessage = null;
    [SerializeField]
    private ButtonUtil receiveAllButton = null;

    [SerializeField]
    private GameObject friendAlert = null;
    [SerializeField]
    private GameObject receivedAlert = null;
    [SerializeField]
    private GameObject messageAlert = null;

    /// <summary>
    /// Index of the active tab, matching both tabObjs and the cases in UpdatePopup; it is 0 until a
    /// tab is clicked.
    /// </summary>
    private int currentTab = 0;

    /// <summary>
    /// Produces count text such as "12/30" for twelve entries; the denominator is the fixed 30
    /// passed in each tab.
    /// </summary>
    private const string countFormat = "{0}/{1}";

    protected override void Init()
    {
        base.Init();
        costItem.Set(Chart.CostType.FriendPoint);
        Singleton<BackendManager>.Instance.SetRandomUserData();
        tab.SetClickEvent(delegate (int x)
        {
            currentTab = x;
            // Only the panel at the clicked index stays active; with five panels and x = 2, panels
            // 0, 1, 3 and 4 are hidden.
            for (int i = 0; i < tabObjs.Length; i++)
            {
                tabObjs[i].SetActive(i == x);
            }
            UpdatePopup();
        });
        tab.Click(0);
    }

    public override void Open()
    {
        base.Open();
        UpdatePopup();
    }

    public void UpdateAlert()
    {
        friendAlert.SetActive(Singleton<AlertManager>.Instance.IsFriendListAlert());
        receivedAlert.SetActive(Singleton<AlertManager>.Instance.IsFriendReceivedRequestAlert());
        messageAlert.SetActive(Singleton<AlertManager>.Instance.IsFriendReceivedMessageAlert());
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        switch (currentTab)
        {
            case 0:
                // Disabled before the request so it stays off until the friend list arrives and
                // shows someone still eligible.
                sendPointAllButton.Disable();
                Singleton<BackendManager>.Instance.GetFriendList(delegate (FriendList.Data[] datas)
                {
                    // A null result counts as empty: the empty-state object shows and the count
                    // reads 0/30.
                    noFriend.SetActive(datas == null || datas.Length == 0);
                    friendList.UpdateList(datas);
                    friendCountText.text = new StringBuilder().AppendFormat(countFormat, datas == null ? 0 : datas.Length, 30).ToString();
                    // Enabled when at least one friend is not yet marked as sent in FriendsData;
                    // for example, 3 friends with 2 already sent leaves it enabled.
                    if (datas != null && datas.Any(x => !Singleton<DataManager>.Instance.GetTable<User.FriendsData>("FriendsData").IsSent(x.inDate.S)))
                    {
                        sendPointAllButton.Enable();
                    }
                    else
                    {
                        sendPointAllButton.Disable();
                    }
                });
                break;
            case 1:
                Singleton<BackendManager>.Instance.GetFriendReceiveRequestList(delegate (FriendList.Data[] datas)
                {
                    noFriendReceived.SetActive(datas == null || datas.Length == 0);
                    friendListReceived.UpdateList(datas);
                    friendReceivedCountText.text = new StringBuilder().AppendFormat(countFormat, datas == null ? 0 : datas.Length, 30).ToString();
                });
                break;
            case 2:
                Singleton<BackendManager>.Instance.GetFriendSendRequestList(delegate (FriendList.Data[] datas)
                {
                    noFriendSend.SetActive(datas == null || datas.Length == 0);
                    friendListSend.UpdateList(datas);
                    friendSendCountText.text = new StringBuilder().AppendFormat(countFormat, datas == null ? 0 : datas.Length, 30).ToString();
                });
                break;
            case 3:
                // The recommend tab shows the random user list without a count or empty-state
                // object.
                Singleton<BackendManager>.Instance.GetRandomFriendList(delegate (System.Collections.Generic.List<FriendList.Data> table)
                {
                    friendListRecommend.UpdateList(table);
                });
                break;
            case 4:
                receiveAllButton.Disable();
                Singleton<BackendManager>.Instance.GetFriendMessageList(delegate (System.Collections.Generic.List<FriendMessageList.Data> table)
                {
                    messageCountText.text = new StringBuilder().AppendFormat(countFormat, table == null ? 0 : table.Count, 30).ToString();
                    // A null or empty message list shows the empty state and keeps the receive-all
                    // button disabled; otherwise the button is enabled before the list is filled.
                    if (table == null || table.Count == 0)
                    {
                        noMessage.SetActive(true);
                        receiveAllButton.Disable();
                    }
                    else
                    {
                        noMessage.SetActive(false);
                        receiveAllButton.Enable();
                    }
                    messageList.UpdateList(table);
                });
                break;
        }
        // Runs right after the request is issued, not inside the callback, so the alert markers
        // use whatever AlertManager holds at that moment.
        UpdateAlert();
    }

    public void ClickSendPointAll()
    {
        // Collects the inDate of every shown friend not yet marked as sent, using the same test
        // UpdatePopup uses for the button.
        string[] requestList = friendList.GetDatas().Where(x => !Singleton<DataManager>.Instance.GetTable<User.FriendsData>("FriendsData").IsSent(x.inDate.S)).Select(x => x.inDate.S).ToArray();
        // Nothing is sent when every shown friend was already sent to.
        if (requestList != null && requestList.Length != 0)
        {
            Singleton<BackendManager>.Instance.SendPointAllFriends(requestList);
        }
    }

    public void ClickRecommendRefresh()
    {
        // When refresh is not available, a notice is shown and no request is made.
        if (!Singleton<BackendManager>.Instance.IsRandomRefreshAvailable())
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Decs/Friend_Recommended/Not_Refresh"));
            return;
        }
        // UpdatePopup refetches for the current tab; on tab 3, that is a new random-list request.
        UpdatePopup();
    }

    public void ClickSearchNickname()
    {
        if (string.IsNullOrEmpty(searchNicknameInput.text))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Friend/Recommended/Desc/Nickname_Enter"));
        }
        else
        {
            // A search result replaces the recommend list with a one-element list holding the
            // found user.
            Singleton<BackendManager>.Instance.GetUserInfoByNickname(searchNicknameInput.text, (data) => friendListRecommend.UpdateList(new System.Collections.Generic.List<FriendList.Data>() { data }));
        }
    }

    public void ClickDeleteMessageAll()
    {
        // Every message shown is included, keyed by its inDate, and all are sent in one backend
        // call.
        string[] requestList = messageList.GetDatas().Select(x => x.inDate.S).ToArray();
        if (requestList != null && requestList.Length != 0)
        {
            Singleton<BackendManager>.Instance.DeleteAllFriendMessageList(requestList);
        }
    }
}

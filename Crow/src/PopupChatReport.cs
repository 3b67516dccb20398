/*
 * Lets the user report one chat message from a given player, with a chosen reason. SetData lists
 * that player's messages from BackendChatManagerV2 and shows the reason list collapsed to its
 * current choice. ClickReason opens and closes that list, ClickLog keeps at most one message
 * selected and enables the report button only while one is selected, and ClickReport sends the
 * selected message's idx together with a reason code. Start connects the two lists' click handlers
 * to this popup.
 */
using static Chart;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PopupChatReport : Popup
{
    /// <summary>
    /// Server reason codes, indexed by reason id; GetReasonCode falls back to "OTHER" for any index
    /// outside these three.
    /// </summary>
    private static readonly string[] ReasonCodes = { "INAPPROPRIATE_LANGUAGE", "OFFENSIVE_NICKNAME", "SUSPECTED_ABUSE" };

    [SerializeField] Text nicknameText;
    [SerializeField] ChatReportReasonList reasonList;
    [SerializeField] GameObject reasonCloseObj;
    [SerializeField] ChatReportList logList;
    [SerializeField] ButtonUtil reportButton;
    /// <summary>
    /// Display texts indexed by reason id; ClickReason, CloseReason and SetData index this array,
    /// so its length bounds the ids that can be selected.
    /// </summary>
    [SerializeField] string[] reasonStrs;

    int currentSelectReasonId = 0;
    string nickname;
    string userUid;

    List<ChatReportList.Data> logDatas = new List<ChatReportList.Data>();

    void Start()
    {
        reasonList.SetEvent(ClickReason);
        logList.SetEvent(ClickLog);
    }

    public void SetData(string nickname)
    {
        SetData(string.Empty, nickname);
    }

    /// <summary>
    /// A null uid becomes empty, and the one-argument overload also passes an empty uid, so
    /// messages are then fetched with an empty uid and the nickname.
    /// </summary>
    public void SetData(string uid, string nickname)
    {
        userUid = uid ?? string.Empty;
        this.nickname = nickname;
        string reporterFormat = TextManager.Get("Chat/User_Info/Report/Reporter");
        Crow.Guild.GuildNickname.Bind(
            nicknameText,
            userUid,
            nickname,
            name => string.Format(reporterFormat, name));
        currentSelectReasonId = 0;
        // Falls back to a single entry so that reasonStrs[0] below always exists.
        if (reasonStrs == null || reasonStrs.Length == 0)
            reasonStrs = new[] { "INAPPROPRIATE_LANGUAGE" };
        List<ChatReportReasonList.Data> reasonDatas = new List<ChatReportReasonList.Data>();
        ChatReportReasonList.Data reasonData = new ChatReportReasonList.Data();
        reasonData.id = currentSelectReasonId;
        reasonData.message = reasonStrs[currentSelectReasonId];
        reasonDatas.Add(reasonData);
        reasonList.UpdateList(reasonDatas);

        var chatDatas = BackendChatManagerV2.Instance.GetChatDatas(userUid, nickname);
        logDatas.Clear();
        for (int i = 0; i < chatDatas.Length; i++)
        {
            ChatReportList.Data newData = new ChatReportList.Data();
            newData.idx = chatDatas[i].idx;
            newData.tag = chatDatas[i].tag;
            // id is the entry's position in logDatas and is what ClickLog matches on; idx is the
            // chat message's own index, which ClickReport sends to the server.
            newData.id = i;
            newData.isSelect = false;
            newData.message = chatDatas[i].msg;
            logDatas.Add(newData);
        }
        logList.UpdateList(logDatas);
        // Stays disabled until ClickLog selects a message.
        reportButton.Disable();
    }

    public void ClickReport()
    {
        // ClickLog keeps at most one entry selected, so this is the single chosen message or null.
        var reportLog = logDatas.FirstOrDefault(x => x.isSelect);
        if (reportLog != null)
        {
            BackendChatManagerV2.Instance.Report(reportLog.idx, GetReasonCode(currentSelectReasonId));
            Close();
        }
        else
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/User_Info/Report/None_Select"));
        }
    }

    /// <summary>
    /// Ids outside reasonStrs are ignored. While the list is open, a click commits that reason and
    /// collapses the list to one row; while it is closed, a click opens it with every reason
    /// listed.
    /// </summary>
    public void ClickReason(ChatReportReasonList.Data data)
    {
        if (data == null || data.id < 0 || data.id >= reasonStrs.Length)
            return;
        if (reasonCloseObj.activeSelf)
        {
            reasonCloseObj.SetActive(false);
            currentSelectReasonId = data.id;
            var reasonDatas = new List<ChatReportReasonList.Data>();
            var reasonData = new ChatReportReasonList.Data();
            reasonData.id = currentSelectReasonId;
            reasonData.message = reasonStrs[currentSelectReasonId];
            reasonDatas.Add(reasonData);
            reasonList.UpdateList(reasonDatas);
        }
        else
        {
            reasonCloseObj.SetActive(true);
            var reasonDatas = new List<ChatReportReasonList.Data>();
            for (int i = 0; i < reasonStrs.Length; i++)
            {
                ChatReportReasonList.Data reasonData = new ChatReportReasonList.Data();
                reasonData.id = i;
                reasonData.message = reasonStrs[i];
                if (i == currentSelectReasonId)
                    reasonDatas.Add(reasonData);
                else
                    reasonDatas.Add(reasonData);
            }
            reasonList.UpdateList(reasonDatas);
        }
    }

    /// <summary>
    /// Collapses the list back to the current reason without changing the selection.
    /// </summary>
    public void CloseReason()
    {
        reasonCloseObj.SetActive(false);
        var reasonDatas = new List<ChatReportReasonList.Data>();
        var reasonData = new ChatReportReasonList.Data();
        reasonData.id = currentSelectReasonId;
        reasonData.message = reasonStrs[currentSelectReasonId];
        reasonDatas.Add(reasonData);
        reasonList.UpdateList(reasonDatas);
    }

    public void ClickLog(ChatReportList.Data data)
    {
        // Clicking the selected message deselects it, and clicking another clears every selection
        // and selects only that one. For example, clicking row 2 while row 0 is selected leaves
        // only row 2 selected.
        var clickData = logDatas.SingleOrDefault(x => x.id == data.id);
        if (clickData == null)
            return;
        bool isSelect = !clickData.isSelect;
        foreach (var d in logDatas)
        {
            d.isSelect = false;
        }
        clickData.isSelect = isSelect;
        logList.UpdateList(logDatas);
        if (logDatas.Exists(x => x.isSelect) == true)
        {
            reportButton.Enable();
        }
        else
        {
            reportButton.Disable();
        }
    }

    static string GetReasonCode(int reasonIndex)
    {
        return reasonIndex >= 0 && reasonIndex < ReasonCodes.Length ? ReasonCodes[reasonIndex] : "OTHER";
    }
}

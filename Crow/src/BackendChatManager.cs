/*
 * Forwards chat calls to the BackendChatManagerV2 singleton, checking HasInstance before each one
 * so callers keep working when that object is absent. The fallbacks differ by member: connection
 * and block checks give false, the chat list is an empty shared list, block callbacks receive
 * false, GetBlockList and GetSessionData give null, GetChatDatas gives an empty array, and other
 * calls do nothing. GM and rank-colour lookups read this object's own serialized fields, not V2's.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

public class BackendChatManager : Singleton<BackendChatManager>
{
    [System.Serializable]
    class RankColor
    {
        public int minRank;
        public int maxRank;
        public string colorCode;
    }

    [SerializeField] private string[] gmNicknames;
    [SerializeField] private RankColor[] rankColors;

    public bool IsGM(string nickname)
    {
        return gmNicknames != null && gmNicknames.Contains(nickname);
    }

    /// <summary>
    /// Returns the colour of the one row whose inclusive range holds rank, or "#ffffff" when no row
    /// matches or rankColors is null. Ranges must not overlap, since SingleOrDefault throws when
    /// two rows match, as rank 5 would against rows 1–5 and 5–10.
    /// </summary>
    public string GetRankColor(int rank)
    {
        var rc = rankColors?.SingleOrDefault(x => x.minRank <= rank && x.maxRank >= rank);
        return rc?.colorCode ?? "#ffffff";
    }

    /// <summary>
    /// True only when a V2 instance exists and is not initialized; with no instance it reports
    /// false.
    /// </summary>
    public bool failConnect =>
        Singleton<BackendChatManagerV2>.HasInstance && !Singleton<BackendChatManagerV2>.Instance.IsConnect;

    /// <summary>
    /// The same instance is returned each time V2 is absent, so anything added to it is shared by
    /// every caller.
    /// </summary>
    private readonly List<ChatList.Data> _emptyList = new ();
    public List<ChatList.Data> currentChatDatas =>
        !Singleton<BackendChatManagerV2>.HasInstance
            ? _emptyList
            : Singleton<BackendChatManagerV2>.Instance.currentChatDatas;

    private string currentChannelIndate;

    /// <summary>
    /// The coroutine runs on this object, so it follows this component's lifetime, not V2's; Init
    /// returns at once if V2 is initialized, mid-initialization or the user is logged out.
    /// </summary>
    public void InitChat()
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            StartCoroutine(Singleton<BackendChatManagerV2>.Instance.Init());
        }
    }

    public void UpdateChat()
    {
    }

    /// <summary>
    /// Same call as InitChat; the channel join itself happens at the end of Init.
    /// </summary>
    public void Join()
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            StartCoroutine(Singleton<BackendChatManagerV2>.Instance.Init());
        }
    }

    public void ResetConnect()
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.ReInitialize(null);
        }
    }

    public void UpdateStateText()
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.UpdateStateText();
        }
    }

    public void SendChat(string message)
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.SendChat(message, null);
        }
    }

    public bool isBlock(string nickname)
    {
        return Singleton<BackendChatManagerV2>.HasInstance && Singleton<BackendChatManagerV2>.Instance.isBlock(nickname);
    }

    public string[] GetBlockList()
    {
        if (!Singleton<BackendChatManagerV2>.HasInstance)
        {
            return null;
        }

        return Singleton<BackendChatManagerV2>.Instance.GetBlockList();
    }

    /// <summary>
    /// Goes to V2's nickname overload, which takes the uid from the visible chat list.
    /// </summary>
    public void Block(string nickname, UnityAction<bool> callback)
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.Block(nickname, callback);
        }
        else
        {
            callback?.Invoke(false);
        }
    }

    public void UnBlock(string nickname, UnityAction<bool> callback)
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.UnBlock(nickname, callback);
        }
        else
        {
            callback?.Invoke(false);
        }
    }

    public ChatList.Data[] GetChatDatas(string nickname)
    {
        if (!Singleton<BackendChatManagerV2>.HasInstance)
        {
            return new ChatList.Data[] { };
        }

        return Singleton<BackendChatManagerV2>.Instance.GetChatDatas(nickname);
    }

    /// <summary>
    /// Reaches V2's four-argument overload, which maps keyword to a reason code and ignores tag and
    /// reason.
    /// </summary>
    public void Report(ulong idx, string tag, string keyword, string reason)
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.Report(idx, tag, keyword, reason);
        }
    }

    public void ReportSelf(string reason, string log)
    {

    }

    /// <summary>
    /// The inDate value is used by V2 as a uid; V2 returns null while an uncached player loads.
    /// </summary>
    public User.PlayerData GetSessionData(string inDate)
    {
        if (!Singleton<BackendChatManagerV2>.HasInstance)
        {
            return null;
        }

        return Singleton<BackendChatManagerV2>.Instance.GetSessionData(inDate);
    }
}

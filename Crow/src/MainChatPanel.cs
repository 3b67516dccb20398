/*
 * Shows the most recent chat messages from BackendChatManagerV2 in a short list and sends typed
 * messages through it. While enabled, the panel subscribes to the manager's events. It rebuilds
 * the list on enable, on channel join and on block-list changes, and adds incoming messages one at
 * a time. Rows are recycled: ClearItems hides them and pushes them onto a stack, and AppendItem
 * pops from that stack before it instantiates a new row. The send button is enabled only while the
 * input has text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MainChatPanel : MonoBehaviour
{
    [Header("메시지 목록")]
    [SerializeField] private Transform messageParent;
    [SerializeField] private MainChatMessage messagePrefab;
    [SerializeField] private ScrollRect scrollRect;

    [Header("입력")]
    [SerializeField] private InputField inputField;
    [SerializeField] private ButtonUtil sendButton;

    [Header("전체보기 버튼 (선택)")]
    [SerializeField] private ButtonUtil openFullButton;

    /// <summary>
    /// RefreshMessages and OnMessageReceived both cap the shown rows at this number.
    /// </summary>
    [SerializeField] private int maxVisibleMessages = 5;

    /// <summary>
    /// Rows in display order, oldest first; _pooledItems holds hidden rows waiting for reuse.
    /// </summary>
    private readonly List<MainChatMessage> _items = new List<MainChatMessage>();
    private readonly Stack<MainChatMessage> _pooledItems = new Stack<MainChatMessage>();

    private void Start()
    {
        inputField.onValueChanged.AddListener(OnInputChanged);
        sendButton?.Disable();
    }

    /// <summary>
    /// Subscribing happens only when the manager exists, but the refresh runs either way. OnDisable
    /// removes the same three handlers, so they are never added twice.
    /// </summary>
    private void OnEnable()
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.MessageReceived += OnMessageReceived;
            Singleton<BackendChatManagerV2>.Instance.ChannelJoined += RefreshMessages;
            Singleton<BackendChatManagerV2>.Instance.BlockListChanged += RefreshMessages;
        }

        RefreshMessages();
    }

    private void OnDisable()
    {
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.MessageReceived -= OnMessageReceived;
            Singleton<BackendChatManagerV2>.Instance.ChannelJoined -= RefreshMessages;
            Singleton<BackendChatManagerV2>.Instance.BlockListChanged -= RefreshMessages;
        }
    }

    /// <summary>
    /// The loop starts at Count minus the cap, clamped to 0: 12 entries with a cap of 5 read
    /// indices 7 to 11. Log entries in that range are skipped, so fewer rows can appear than the
    /// cap.
    /// </summary>
    public void RefreshMessages()
    {
        ClearItems();
        if (!Singleton<BackendChatManagerV2>.HasInstance)
        {
            return;
        }

        List<ChatList.Data> chatData = Singleton<BackendChatManagerV2>.Instance.currentChatDatas;
        for (int i = Mathf.Max(0, chatData.Count - maxVisibleMessages); i < chatData.Count; i++)
        {
            if (!chatData[i].isLog)
            {
                AppendItem(chatData[i].inDate, chatData[i].nickName, chatData[i].msg);
            }
        }

        ScrollToBottom();
    }

    private void OnMessageReceived(MessageInfo msg)
    {
        // Messages from blocked senders are dropped before any row is touched.
        if (Singleton<BackendChatManagerV2>.HasInstance && Singleton<BackendChatManagerV2>.Instance.IsBlocked(msg.Uid, msg.GamerName))
        {
            return;
        }

        // At the cap, the oldest row is moved to the end and rewritten instead of adding one. With
        // 5 rows, row 0 becomes the newest and the count stays at 5.
        if (_items.Count >= maxVisibleMessages)
        {
            MainChatMessage item = _items[0];
            _items.RemoveAt(0);
            item.transform.SetAsLastSibling();
            item.SetAuthor(msg.Uid, msg.GamerName, msg.Message);
            _items.Add(item);
            ScrollToBottom();
            return;
        }

        AppendItem(msg.Uid, msg.GamerName, msg.Message);
        ScrollToBottom();
    }

    private void AppendItem(string uid, string nickname, string message)
    {
        MainChatMessage item;
        // A popped row is moved to last sibling so it draws below the rows already shown.
        if (_pooledItems.Count > 0)
        {
            item = _pooledItems.Pop();
            item.transform.SetAsLastSibling();
            item.gameObject.SetActive(true);
        }
        else
        {
            item = Instantiate(messagePrefab, messageParent);
        }

        item.SetAuthor(uid, nickname, message);
        _items.Add(item);
    }

    private void ClearItems()
    {
        foreach (MainChatMessage item in _items)
        {
            item.gameObject.SetActive(false);
            _pooledItems.Push(item);
        }

        _items.Clear();
    }

    private void ScrollToBottom()
    {
        if (scrollRect == null)
        {
            return;
        }

        // Forcing a canvas update lets the layout include the new rows before the scroll is set; 0
        // is the bottom.
        Canvas.ForceUpdateCanvases();
        scrollRect.verticalNormalizedPosition = 0f;
    }

    private void OnInputChanged(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            sendButton?.Disable();
            return;
        }

        sendButton?.Enable();
    }

    public void ClickSend()
    {
        // Trimmed, so whitespace-only input is never sent.
        string msg = inputField.text.Trim();
        if (string.IsNullOrEmpty(msg))
        {
            return;
        }

        // When the manager is not connected, it reinitializes first and sends only if the callback
        // finds it connected; otherwise the message is not sent and the input is kept.
        if (!Singleton<BackendChatManagerV2>.HasInstance || !Singleton<BackendChatManagerV2>.Instance.IsConnect)
        {
            Singleton<BackendChatManagerV2>.Instance.ReInitialize(() =>
            {
                if (Singleton<BackendChatManagerV2>.Instance.IsConnect)
                {
                    Singleton<BackendChatManagerV2>.Instance.SendChat(msg, () => ClearInput(msg));
                }
            });
            return;
        }

        Singleton<BackendChatManagerV2>.Instance.SendChat(msg, () => ClearInput(msg));
    }

    /// <summary>
    /// Only clears the input when it still holds the text that was sent, so anything typed while
    /// the send was in flight is kept.
    /// </summary>
    private void ClearInput(string sentMessage)
    {
        if (!string.Equals(inputField.text.Trim(), sentMessage))
        {
            return;
        }

        inputField.text = "";
        sendButton?.Disable();
    }

    public void ClickOpenFullChat()
    {
        Singleton<UIManager>.Instance.ClickChat();
    }
}

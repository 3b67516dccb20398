/*
 * Renders one chat row in one of two modes, chosen by the serialized externalPresentation flag. In
 * list mode, SetData picks the log text or one of four UIData layouts (own, other, GM own, GM
 * other), then binds the nickname, avatar skin and message, and ClickItem opens a user popup for
 * other players' messages. In external mode the list-mode entry points return early. BindExternal,
 * BindExternalNickname and SetExternalProfile then fill the own or other layout from plain
 * strings, and RefreshExternalLayout resizes the text whenever the row width changes.
 * ClickTranslate switches a message between its original and a fetched translation, keeping the
 * other text in backupMessage.
 */
using Crow.Guild;
using LitJson;
using Spine.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class ChatListItem : ListItem<ChatList.Data>
{
    [SerializeField] VerticalLayoutGroup layoutGroup;

    [SerializeField] Text logText;

    /// <summary>
    /// Each UIData groups the objects, padding, alignment, avatar and texts of one bubble style;
    /// only one of the four is shown at a time.
    /// </summary>
    [SerializeField] UIData myUIData;
    [SerializeField] UIData otherUIData;
    [SerializeField] UIData gmMyUIData;
    [SerializeField] UIData gmOtherUIData;

    /// <summary>
    /// When true, the row is driven only through the External methods and ignores list data.
    /// </summary>
    [SerializeField] bool externalPresentation;
    /// <summary>
    /// Tap callback for external rows; it stays null for own messages and log lines, so tapping
    /// those does nothing.
    /// </summary>
    Action externalSelect;
    GuildChatProfile externalProfile;
    string externalHeader, externalBody;
    bool externalMine, externalBound, externalLog;
    UIData externalUi;
    /// <summary>
    /// Width used by the last layout pass; -1 means nothing has been measured yet, so the first
    /// refresh always runs.
    /// </summary>
    float externalWidth = -1f;
    /// <summary>
    /// Re-entry guard for RefreshExternalLayout.
    /// </summary>
    bool externalLayoutUpdating;

    public bool ExternalPresentation => externalPresentation;

    public override void SetData(ChatList.Data data)
    {
        if (externalPresentation)
            return;

        // Releases nickname bindings on all four name texts before rebinding, since a recycled row
        // may have shown a different layout before.
        ClearNicknameBindings();
        base.SetData(data);

        if (data.isLog)
        {
            logText.gameObject.SetActive(true);
            logText.text = data.msg;
            layoutGroup.padding.left = 0;
            layoutGroup.padding.right = 0;

            myUIData.Show(false);
            otherUIData.Show(false);
            gmMyUIData.Show(false);
            gmOtherUIData.Show(false);

            // Log lines have no bubble, so they take the other-player alignment with zero side
            // padding.
            layoutGroup.childAlignment = otherUIData.anchor;
        }
        else
        {
            logText.gameObject.SetActive(false);

            // GM messages use their own layouts and skip the avatar and rank formatting done in
            // SetChat.
            if (Singleton<BackendChatManagerV2>.Instance.IsGM(data.nickName))
            {
                myUIData.Show(false);
                otherUIData.Show(false);
                gmMyUIData.Show(data.mine);
                gmOtherUIData.Show(!data.mine);
                SetGMChat(data, data.mine ? gmMyUIData : gmOtherUIData);
            }
            else
            {
                myUIData.Show(data.mine);
                otherUIData.Show(!data.mine);
                gmMyUIData.Show(false);
                gmOtherUIData.Show(false);
                SetChat(data, data.mine ? myUIData : otherUIData);
            }
        }
    }

    public void SetChat(ChatList.Data data, UIData uiData)
    {
        if (externalPresentation)
            return;

        layoutGroup.padding.left = uiData.paddingLeft;
        layoutGroup.padding.right = uiData.paddingRight;
        layoutGroup.childAlignment = uiData.anchor;

        if (data.playerData != null)
        {
            // Without a second argument, FromPlayer builds the avatar profile from the player data
            // alone.
            ApplyProfile(uiData.skeleton, GuildChatProfile.FromPlayer(data.playerData, null));
            int rank = data.playerData.BattleScoreRank;
            // Unranked players (rank 0) use a format taking name and colour; ranked ones use a
            // format taking rank, name and colour, matching the two string.Format calls below.
            string nameFormat = TextManager.Get(rank == 0
                ? "Chat/Chatting_Output/Info/User_UnRank_Name"
                : "Chat/Chatting_Output/Info/User_Rank_Name");
            string rankColor = Singleton<BackendChatManagerV2>.Instance.GetRankColor(rank);
            GuildNickname.Bind(uiData.rankText, data.inDate, data.nickName,
                name => rank == 0
                    ? string.Format(nameFormat, name, rankColor)
                    : string.Format(nameFormat, rank, name, rankColor));
        }
        else
        {
            // With no player data, the avatar falls back to the all-zero skin ids.
            uiData.skeleton.SetSkin(0, 0, 0, 0, 0, 0);
            GuildNickname.Bind(uiData.rankText, data.inDate, data.nickName);
        }

        string messageLine = "";
        // Hard-wraps the text every messageLengthOneLine (20) characters. For example, a
        // 45-character message becomes 20 characters, a newline, the next 20, a newline, and the
        // last 5.
        if (data.msg.Length > messageLengthOneLine)
        {
            string message = data.msg;
            while (message.Length > messageLengthOneLine)
            {
                messageLine += message.Remove(messageLengthOneLine, message.Length - messageLengthOneLine) + "\n";
                message = message.Remove(0, messageLengthOneLine);
            }
            messageLine += message;
        }
        else
        {
            messageLine = data.msg;
        }

        // Every text in messageTexts gets the same string.
        for (int i = 0; i < uiData.messageTexts.Length; ++i)
            uiData.messageTexts[i].text = messageLine;
    }

    public void SetGMChat(ChatList.Data data, UIData uiData)
    {
        if (externalPresentation)
            return;

        layoutGroup.padding.left = uiData.paddingLeft;
        layoutGroup.padding.right = uiData.paddingRight;
        layoutGroup.childAlignment = uiData.anchor;

        // GM names are bound without a rank formatter.
        GuildNickname.Bind(uiData.rankText, data.inDate, data.nickName);

        string messageLine = "";
        if (data.msg.Length > messageLengthOneLine)
        {
            string message = data.msg;
            while (message.Length > messageLengthOneLine)
            {
                messageLine += message.Remove(messageLengthOneLine, message.Length - messageLengthOneLine) + "\n";
                message = message.Remove(0, messageLengthOneLine);
            }
            messageLine += message;
        }
        else
        {
            messageLine = data.msg;
        }

        for (int i = 0; i < uiData.messageTexts.Length; ++i)
            uiData.messageTexts[i].text = messageLine;
    }

    public override void ClickItem()
    {
        if (externalPresentation)
        {
            // External rows only forward the tap; none of the list-mode popup logic below runs.
            externalSelect?.Invoke();
            return;
        }

        if (data == null)
            return;

        base.ClickItem();

        // Taps on GM messages and on your own messages open nothing.
        if (Singleton<BackendChatManagerV2>.Instance.IsGM(data.nickName))
            return;

        if (!data.mine)
        {
            Singleton<PopupManager>.Instance.Open<PopupChatUser>(x =>
            {
                x.SetData(data.inDate, data.nickName, data.playerData);
            }, false, null);
        }
    }

    public override void ClickCountItem(int count)
    {
        if (externalPresentation)
            return;

        base.ClickCountItem(count);
    }

    public void BindExternal(string header, string body, bool mine, bool isLog, Action select)
    {
        if (!externalPresentation)
            return;
        // When the same content is rebound, only the tap callback and layout are refreshed, so the
        // texts, avatar and existing bindings are not reset.
        if (externalBound && externalMine == mine && externalLog == isLog && externalHeader == header && externalBody == body)
        {
            externalSelect = !mine && !isLog ? select : null;
            RefreshExternalLayout();
            return;
        }

        ClearExternal();
        externalHeader = header;
        externalBody = body;
        externalMine = mine;
        externalBound = true;
        externalLog = isLog;
        externalSelect = !mine && !isLog ? select : null;
        // External rows only ever use the own or other layout; the GM layouts stay hidden.
        externalUi = mine ? myUIData : otherUIData;
        if (isLog)
        {
            if (logText != null)
            {
                logText.gameObject.SetActive(true);
                SetExternalText(logText, body);
            }
            if (layoutGroup != null)
            {
                layoutGroup.padding.left = 0;
                layoutGroup.padding.right = 0;
                // If otherUIData is not assigned, alignment falls back to UpperLeft.
                layoutGroup.childAlignment = otherUIData != null ? otherUIData.anchor : TextAnchor.UpperLeft;
            }
            RefreshExternalLayout();
            return;
        }

        if (externalUi == null)
        {
            RefreshExternalLayout();
            return;
        }

        ShowExternal(externalUi, true);
        SetExternalText(externalUi.rankText, header);
        if (externalUi.messageTexts != null)
            foreach (var text in externalUi.messageTexts)
                SetExternalText(text, body);
        if (layoutGroup != null)
        {
            layoutGroup.padding.left = externalUi.paddingLeft;
            layoutGroup.padding.right = externalUi.paddingRight;
            layoutGroup.childAlignment = externalUi.anchor;
        }
        if (externalUi.skeleton != null)
        {
            // Initialize(false) prepares the skeleton without forcing a rebuild. The skin is set
            // only once Skeleton exists, using the zero ids shown until SetExternalProfile
            // supplies a real profile.
            externalUi.skeleton.Initialize(false);
            if (externalUi.skeleton.Skeleton != null)
                externalUi.skeleton.SetSkin(0, 0, 0, 0, 0, 0);
        }
        PositionExternalProfile(externalUi, mine);
        RefreshExternalLayout();
    }

    public void BindExternalNickname(string uid, string rawNickname, Func<string, string> format = null)
    {
        // Applies only to bound, non-log external rows that have a name text.
        if (!externalPresentation || !externalBound || externalLog || externalUi?.rankText == null)
            return;
        GuildNickname.Bind(externalUi.rankText, uid, rawNickname, format);
    }

    void ClearNicknameBindings()
    {
        GuildNickname.Clear(myUIData?.rankText);
        GuildNickname.Clear(otherUIData?.rankText);
        GuildNickname.Clear(gmMyUIData?.rankText);
        GuildNickname.Clear(gmOtherUIData?.rankText);
    }

    public void SetExternalProfile(GuildChatProfile profile)
    {
        // Skips the work when the profile equals the one already applied. externalProfile is
        // stored only after a successful apply, so if the skeleton is invalid, a later call tries
        // again.
        if (!externalPresentation || !externalBound || externalLog || externalUi?.skeleton == null || object.Equals(externalProfile, profile))
            return;
        var skeleton = externalUi.skeleton;
        skeleton.Initialize(false);
        if (!skeleton.IsValid)
            return;
        ApplyProfile(skeleton, profile);
        externalProfile = profile;
    }

    /// <summary>
    /// Applies a profile's weapon, avatar and costume ids as the skin, or the zero ids when profile
    /// is null. Nothing happens if the skeleton is missing or still invalid after initialization.
    /// </summary>
    static void ApplyProfile(SkeletonGraphic skeleton, GuildChatProfile profile)
    {
        if (skeleton == null)
            return;
        skeleton.Initialize(false);
        if (!skeleton.IsValid)
            return;
        if (profile == null)
            skeleton.SetSkin(0, 0, 0, 0, 0, 0);
        else
            skeleton.SetSkin(profile.WeaponId, profile.AvatarId, profile.AvatarLimit,
                profile.WeaponCostume, profile.HeadCostume, profile.BodyCostume);
    }

    public void ClearExternal()
    {
        if (!externalPresentation)
            return;
        // Stopping coroutines ends any pending translation, and resetting translating lets
        // ClickTranslate start a new one. The inherited list state (data, click events, scroll) is
        // cleared too, so the row holds nothing from a previous binding.
        StopAllCoroutines();
        translating = false;
        data = null;
        clickEvent = null;
        clickCountEvent = null;
        scroll = null;
        backupMessage = "";
        externalSelect = null;
        externalProfile = null;
        externalHeader = externalBody = null;
        externalBound = false;
        externalUi = null;
        externalWidth = -1f;
        ResetExternal(myUIData);
        ResetExternal(otherUIData);
        ResetExternal(gmMyUIData);
        ResetExternal(gmOtherUIData);
        if (logText != null)
        {
            logText.text = "";
            logText.gameObject.SetActive(false);
        }
        if (translateButton != null)
            translateButton.SetActive(false);
    }

    void OnDisable()
    {
        // A disabled external row is fully cleared, so it comes back unbound and the next
        // BindExternal starts fresh.
        translating = false;
        if (externalPresentation)
            ClearExternal();
    }

    static void ShowExternal(UIData ui, bool show)
    {
        // Unlike UIData.Show, this tolerates a null array and null entries.
        if (ui?.objs == null)
            return;
        foreach (var obj in ui.objs)
            if (obj != null)
                obj.SetActive(show);
    }

    static void ResetExternal(UIData ui)
    {
        if (ui == null)
            return;
        GuildNickname.Clear(ui.rankText);
        ShowExternal(ui, false);
        SetExternalText(ui.rankText, "");
        if (ui.messageTexts != null)
            foreach (var text in ui.messageTexts)
                SetExternalText(text, "");
        if (ui.skeleton != null && ui.skeleton.IsValid)
            ui.skeleton.SetSkin(0, 0, 0, 0, 0, 0);
    }

    static void SetExternalText(Text text, string value)
    {
        if (text == null)
            return;
        // External text is shown literally, with rich-text tags off, wrapped horizontally and
        // allowed to grow vertically.
        text.supportRichText = false;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.text = value ?? "";
    }

    /// <summary>
    /// Walks up from child to the ancestor that is a direct child of this row. Returns child itself
    /// when it already is one, and null when it is not under this row or is not a RectTransform.
    /// </summary>
    RectTransform ExternalRoot(Transform child)
    {
        if (child == null)
            return null;
        while (child.parent != null && child.parent != transform)
            child = child.parent;
        return child.parent == transform ? child as RectTransform : null;
    }

    void PositionExternalProfile(UIData ui, bool mine)
    {
        // The avatar is pinned to the top corner on the sender's side.
        RectTransform skeleton = ExternalRoot(ui.skeleton != null ? ui.skeleton.transform : null);
        if (skeleton != null)
        {
            skeleton.anchorMin = skeleton.anchorMax = new Vector2(mine ? 1f : 0f, 1f);
            skeleton.pivot = new Vector2(.5f, .5f);
            skeleton.sizeDelta = new Vector2(112f, 116);
            // With a 112x116 box and a centre pivot, offsets of 56 and -58 put its top and outer
            // edges flush with the row's top corner.
            skeleton.anchoredPosition = new Vector2(mine ? -56f : 56f, -58f);
        }
        if (ui.rankText != null)
        {
            var tr = ui.rankText.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(mine ? 1f : 0f, 1f);
            // The name strip runs from 56 to 14 units below the top edge. It is inset 134 units
            // from the avatar side, which leaves room for the 112-wide avatar, and is aligned
            // toward that side.
            tr.offsetMin = new Vector2(mine ? 0 : 134f, -56f);
            tr.offsetMax = new Vector2(mine ? -134f : 0, -14f);
            ui.rankText.alignment = mine ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
        }
    }

    /// <summary>
    /// Unity calls this when the row's size changes; external rows re-measure on each change.
    /// </summary>
    void OnRectTransformDimensionsChange()
    {
        if (externalPresentation && externalBound)
            RefreshExternalLayout();
    }

    void RefreshExternalLayout()
    {
        RectTransform rect = transform as RectTransform;
        if (externalLayoutUpdating || rect == null || layoutGroup == null || !externalBound)
            return;
        float width = rect.rect.width;
        // Runs only for a positive width that differs from the last measured one, so repeated
        // callbacks at the same size do nothing.
        if (width <= 0f || Mathf.Approximately(width, externalWidth))
            return;
        externalLayoutUpdating = true;
        try
        {
            externalWidth = width;
            // Example: a width of 600 with 40 of horizontal padding gives a content width of 560,
            // never less than 1.
            float contentWidth = Mathf.Max(1f, width - layoutGroup.padding.horizontal);
            if (externalLog)
            {
                if (logText != null)
                    SizeExternalText(logText, contentWidth);
            }
            else if (externalUi?.messageTexts != null)
            {
                foreach (var text in externalUi.messageTexts)
                {
                    if (text == null)
                        continue;
                    RectTransform messageRow = ExternalRoot(text.transform);
                    if (messageRow == null)
                        continue;
                    var layout = messageRow.GetComponent<HorizontalLayoutGroup>();
                    // The right padding of each message row's horizontal layout is set to 12
                    // before measuring.
                    if (layout != null)
                        layout.padding.right = 12;
                    float padding = layout != null ? layout.padding.horizontal : 0f;
                    // The bubble hugs its text, capped at the content width. For example, with 24
                    // of row padding, text that prefers 300 gets a row of 324, while text that
                    // prefers 700 is capped at 560 and then wraps within 536.
                    float preferredWidth = Mathf.Clamp(text.preferredWidth + padding, 1f, contentWidth);
                    var rowElement = messageRow.GetComponent<LayoutElement>();
                    if (rowElement == null)
                        rowElement = messageRow.gameObject.AddComponent<LayoutElement>();
                    rowElement.minWidth = 0f;
                    rowElement.preferredWidth = preferredWidth;
                    rowElement.flexibleWidth = 0f;
                    SizeExternalText(text, Mathf.Max(1f, preferredWidth - padding));
                }
            }
            // Queues a layout rebuild so the new preferred sizes take effect.
            LayoutRebuilder.MarkLayoutForRebuild(rect);
        }
        finally
        {
            // The guard is cleared in finally, so an exception cannot leave later refreshes
            // blocked.
            externalLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Fixes a text's preferred width and measures the height of its wrapped text at that width.
    /// Dividing by pixelsPerUnit converts the generator's pixel height into layout units.
    /// </summary>
    static void SizeExternalText(Text text, float width)
    {
        var element = text.GetComponent<LayoutElement>();
        if (element == null)
            element = text.gameObject.AddComponent<LayoutElement>();
        element.minWidth = 0f;
        element.preferredWidth = width;
        element.flexibleWidth = 0f;
        var settings = text.GetGenerationSettings(new Vector2(width, 0f));
        element.preferredHeight = text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, settings) / text.pixelsPerUnit;
        element.flexibleHeight = 0f;
    }

    [System.Serializable]
    public class UIData
    {
        public int paddingLeft;
        public int paddingRight;
        public TextAnchor anchor;

        public GameObject[] objs;

        public SkeletonGraphic skeleton;
        public Text rankText;
        public Text[] messageTexts;

        /// <summary>
        /// Shows or hides every object in the group.
        /// </summary>
        public void Show(bool isShow)
        {
            for (int i = 0; i < objs.Length; ++i)
            {
                objs[i].SetActive(isShow);
            }
        }
    }

    public void ClickTranslate()
    {
        if (externalPresentation || data == null)
            return;
        // With no backup, a tap starts a translation unless one is already running. Otherwise the
        // message and backup swap: if the original is A and the translation B, taps alternate
        // between showing B and A.
        if (string.IsNullOrEmpty(backupMessage))
        {
            if (!translating)
                StartCoroutine(TranslateTextRoutine());
        }
        else
        {
            string backupStr = backupMessage;
            backupMessage = data.msg;
            data.msg = backupStr;
            SetData(data);
        }
    }

    /// <summary>
    /// Number of characters per line in SetChat and SetGMChat wrapping.
    /// </summary>
    const int messageLengthOneLine = 20;

    [SerializeField] GameObject translateButton;

    /// <summary>
    /// Holds whichever text (original or translation) is not currently shown; empty means nothing
    /// has been translated yet.
    /// </summary>
    string backupMessage = "";

    bool translating;

    IEnumerator TranslateTextRoutine()
    {
        if (externalPresentation || data == null)
            yield break;
        translating = true;
        // Auto-detects the source language and translates into TextManager's target language, with
        // the message URL-escaped.
        string url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl=" + Singleton<TextManager>.Instance.TranslateTarget + "&dt=t&q=" + UnityWebRequest.EscapeURL(data.msg);
        UnityWebRequest webRequest = UnityWebRequest.Get(url);
        yield return webRequest.SendWebRequest();
        translating = false;
        // The row may have switched to external mode or been cleared while the request was
        // pending, so the result is dropped in that case.
        if (externalPresentation || data == null)
            yield break;
        if (webRequest.result == UnityWebRequest.Result.Success)
        {
            JsonData jsonData = JsonMapper.ToObject(webRequest.downloadHandler.text);
            backupMessage = data.msg;
            // Reads element [0][0][0] of the parsed response as the translated text, keeping the
            // original in backupMessage.
            data.msg = jsonData[0][0][0].ToString();
            SetData(data);
        }
        else
        {
            Debug.LogError(webRequest.error);
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using static Chart;
using StringInfo = System.Globalization.StringInfo;

/// <summary>
/// 금칙어 필터 Manager.<br />
/// 클라는 <br />
/// 1) <see cref="Initialize"/> 로 대상 ForbiddenWordTable 을 받아 SlangFilter 채운다 → <c>_isInitialized = true</c><br />
/// 2) UI 진입점에서 <see cref="Filter"/> 호출<br />
/// 3) <see cref="_isInitialized"/> 가 false 면 원본 텍스트 그대로 전송 (서버 fail-safe).
/// </summary>
public class ChatFilterManager : Singleton<ChatFilterManager>
{
    private ChatFilter.SlangFilter slangFilter;
    private ChatFilter.SlangFilter userTextSlangFilter;
    private ChatFilter.ChatForbiddenMatcher chatMatcher;
    private bool _isInitialized = false;

    /// <summary>
    /// 차트에서 받아온 대상 ForbiddenWordTable 을 부어 SlangFilter 를 채운다.
    /// 첫 호출에서만 실제 초기화, 재호출 시 중복 빌드 방지.
    /// <c>Forbidden_Word</c> 컬럼을 읽어 등록한다.
    /// </summary>
    public void Initialize(ForbiddenWordTable table)
    {
        // Later calls keep the first filters. AddSlang is the way to extend them.
        if (_isInitialized)
            return;

        ApplyFilters(BuildFilters(table));
        _isInitialized = true;
    }

    /// <summary>
    /// 필터 빌드를 백그라운드 작업으로 수행하고 완료될 때까지 프레임을 양보한다.
    /// 빌드에 실패하면 동기 초기화로 다시 시도한다.
    /// </summary>
    public IEnumerator InitializeAsync(ForbiddenWordTable table)
    {
        if (_isInitialized)
            yield break;

        // The worker builds only new objects. The fields are assigned afterwards in the coroutine
        // on the main thread, so Filter never sees a half-built set.
        Task<FilterSet> buildTask = Task.Run(() => BuildFilters(table));
        yield return new WaitUntil(() => buildTask.IsCompleted);

        if (buildTask.IsFaulted)
        {
            Debug.LogError($"[ChatFilterManager] Failed to prepare forbidden-word filter: {buildTask.Exception?.GetBaseException()?.Message}");
            // If this synchronous retry also throws, _isInitialized stays false and every check
            // passes text through.
            Initialize(table);
            yield break;
        }

        ApplyFilters(buildTask.Result);
        _isInitialized = true;
    }

    private static FilterSet BuildFilters(ForbiddenWordTable table)
    {
        ChatFilter.SlangFilter generalFilter = new ChatFilter.SlangFilter();
        ChatFilter.SlangFilter userTextFilter = new ChatFilter.SlangFilter();
        List<string> chatTerms = new List<string>();
        if (table?.rows != null)
        {
            foreach (var row in table.rows)
            {
                AddForbiddenWord(generalFilter, userTextFilter, row.Forbidden_Word);
                // Every non-empty word goes into the general filter. Only words passing
                // ShouldIncludeInUserTextFilter also reach the nickname filter and the chat
                // matcher.
                if (!string.IsNullOrEmpty(row.Forbidden_Word) && ShouldIncludeInUserTextFilter(row.Forbidden_Word))
                    chatTerms.Add(row.Forbidden_Word);
            }
        }
        return new FilterSet(generalFilter, userTextFilter, new ChatFilter.ChatForbiddenMatcher(chatTerms));
    }

    private void ApplyFilters(FilterSet filters)
    {
        slangFilter = filters.General;
        userTextSlangFilter = filters.UserText;
        chatMatcher = filters.Chat;
    }
    
    private static void AddForbiddenWord(ChatFilter.SlangFilter generalFilter, ChatFilter.SlangFilter userTextFilter, string forbiddenWord)
    {
        if (string.IsNullOrEmpty(forbiddenWord))
            return;
        generalFilter.AddSlang(forbiddenWord);
        if (ShouldIncludeInUserTextFilter(forbiddenWord))
            userTextFilter.AddSlang(forbiddenWord);
    }

    // 닉네임/채팅 필터는 한 글자 단어, 문자·숫자가 없는 단어와
    // 정상 사용자가 쓰는 일반 단어는 등록하지 않는다.
    private static readonly string[] AllowedUserTextWords = { "다음", "관리", "결제", "테스트", "pm" };

    private static bool ShouldIncludeInUserTextFilter(string forbiddenWord)
    {
        string word = forbiddenWord.Trim();
        // Length counts text elements, not chars, so one letter followed by combining marks still
        // counts as one and is skipped.
        if (StringInfo.ParseCombiningCharacters(word).Length < 2)
            return false;

        // The checks repeat after FormKC and lower-casing. For example, full-width "ＰＭ" becomes
        // "pm" and then hits the allow list.
        string normalized = word.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        if (StringInfo.ParseCombiningCharacters(normalized).Length < 2)
            return false;
        if (!ContainsLetterOrDigit(normalized))
            return false;

        // The comparison is exact, so a longer word that contains an allowed word is still
        // registered.
        for (int i = 0; i < AllowedUserTextWords.Length; i++)
        {
            if (normalized == AllowedUserTextWords[i])
                return false;
        }
        return true;
    }

    private static bool ContainsLetterOrDigit(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsLetterOrDigit(text, i))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Online Data Slang 추가
    /// </summary>
    /// <param name="text">Online Data</param>
    public void AddSlang(SlangModelData text)
    {
        // Words added here reach only the general and nickname filters, never the chat matcher. A
        // later Initialize replaces all three filters.
        if (slangFilter == null)
            slangFilter = new ChatFilter.SlangFilter();
        if (userTextSlangFilter == null)
            userTextSlangFilter = new ChatFilter.SlangFilter();
        for (int i = 0; i < text.slang.Length; i++)
            AddForbiddenWord(slangFilter, userTextSlangFilter, text.slang[i].kr);
    }

    /// <summary>
    /// Online Data Slang 추가
    /// </summary>
    /// <param name="table">Online Data</param>
    public void AddSlang(ForbiddenWordTable table)
    {
        if (slangFilter == null)
            slangFilter = new ChatFilter.SlangFilter();
        if (userTextSlangFilter == null)
            userTextSlangFilter = new ChatFilter.SlangFilter();
        for (int i = 0; i < table.rows.Length; i++)
            AddForbiddenWord(slangFilter, userTextSlangFilter, table.rows[i].Forbidden_Word);
    }

    /// <summary>
    /// 비속어 필터
    /// </summary>
    /// <param name="raw">검사할 비속어</param>
    /// <returns>초기화 성공시 필터링 된 비속어 리턴, 실패시 원본 리턴</returns>
    public string Filter(string raw)
    {
        if (!_isInitialized || slangFilter == null)
            return raw;
        return slangFilter.Filter(raw);
    }

    /// <summary>
    /// 비속어 포함 여부 (UI 선검사 전용).
    /// <see cref="Initialize"/> 호출 전이거나 SlangFilter 가 채워지지 않은 상태에서는
    /// 안전하게 false 반환 — fail-safe 로 서버가 검증하므로 클라가 막지 않아도 통신은 실패하지 않는다.
    /// </summary>
    public bool ContainsForbiddenWord(string text)
    {
        if (!_isInitialized || slangFilter == null)
            return false;
        return slangFilter.Contains(text);
    }

    /// <summary>
    /// 닉네임/이름 변경 UI 선검사. 확장 금칙어는 제외해 일반 도구어 오탐을 방지한다.
    /// </summary>
    public bool ContainsForbiddenWordForNickname(string text)
    {
        if (!_isInitialized || userTextSlangFilter == null)
            return false;
        return userTextSlangFilter.Contains(text);
    }

    public bool ContainsForbiddenWordForChat(string text)
    {
        if (!_isInitialized || chatMatcher == null)
            return false;
        return chatMatcher.Contains(text);
    }

    private sealed class FilterSet
    {
        public ChatFilter.SlangFilter General { get; }
        public ChatFilter.SlangFilter UserText { get; }
        public ChatFilter.ChatForbiddenMatcher Chat { get; }

        public FilterSet(ChatFilter.SlangFilter general, ChatFilter.SlangFilter userText, ChatFilter.ChatForbiddenMatcher chat)
        {
            General = general;
            UserText = userText;
            Chat = chat;
        }
    }
}

/*
 * Builds the key-to-string table that the static Get reads by merging a bundled JSON text resource
 * with an optional remote string table for the current locale. Awake picks the locale from a saved
 * preference or the device language, then loads the local resource. Remote tables arrive through
 * SetText, SetTextAsync, or the two-step PrepareRemoteTextAsync followed by
 * TryCommitPreparedRemoteText. Every path replaces the shared static dictionary as a whole, and
 * several then push the new strings to TextSetter objects and two UI managers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ChatFilter;
using static Chart;
using UnityEngine;

public class TextManager : Singleton<TextManager>
{
    private const string LocalTextResourcePath = "text";

    [SerializeField]
    SupportLocale[] supportLocales;
    public bool IsInit { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        IsInit = false;

        // A saved preference wins over the device language. When supportLocales is unassigned or
        // no entry lists Application.systemLanguage, locale falls to the enum's zero value.
        if (PlayerPrefs.HasKey("LOCALE"))
        {
            var iLocale = PlayerPrefs.GetInt("LOCALE");
            locale = (Locale)iLocale;
        }
        else
        {
            var _localeData =
                supportLocales?.FirstOrDefault(x => x.systemLanguage.Any(l => l == Application.systemLanguage));
            locale = _localeData?.locale ?? 0;
        }
        TextAsset localText = Resources.Load<TextAsset>(LocalTextResourcePath);
        // Returning here leaves textData empty and IsInit false, so Get hands back every key
        // unchanged.
        if (localText == null)
        {
            Debug.LogError("[TextManager] Local text data is missing: Resources/text.json");
            return;
        }
        LoadText(Newtonsoft.Json.JsonConvert.DeserializeObject<TextModelData>(localText.text));
    }


    /// <summary>
    /// Both sources are kept so that RebuildTextData can redo the merge when only the locale
    /// changes.
    /// </summary>
    private TextModelData localTextModel;
    private Chart.StringTable remoteStringTable;

    /// <summary>
    /// Each build assigns a newly filled dictionary instead of editing this one, so a reader never
    /// sees a half-built table.
    /// </summary>
    private static Dictionary<string, string> textData = new Dictionary<string, string>();

    public string TranslateTarget
    {
        get
        {
            switch (locale)
            {
                case Locale.KOR:
                    return "ko";
                case Locale.JP:
                    return "ja";
                case Locale.TW:
                    return "zh-TW";
                case Locale.PT:
                    return "pt";
                default:
                    return "en";
            }
        }
    }

    /// <summary>
    /// There is no PT case here, so Portuguese falls to "en-us" while TranslateTarget gives "pt".
    /// </summary>
    public string ChatChannelName
    {
        get
        {
            switch (locale)
            {
                case Locale.KOR:
                    return "ko-kr";
                case Locale.JP:
                    return "ja-jp";
                case Locale.TW:
                    return "zh-tw";
                default:
                    return "en-us";
            }
        }
    }

    public void LoadText(TextModelData textmodel)
    {
        localTextModel = textmodel;
        RebuildTextData();
    }

    /// <summary>
    /// A null table or null rows keeps the current text. Otherwise the merge runs synchronously on
    /// the caller's thread, and visible text is refreshed.
    /// </summary>
    public void SetText(Chart.StringTable stringTable)
    {
        if (stringTable?.rows == null)
        {
            Debug.LogWarning("[TextManager] Remote String table is empty. Keeping local text data.");
            return;
        }

        remoteStringTable = stringTable;
        RebuildTextData();
        RefreshVisibleText();
    }

    public IEnumerator SetTextAsync(Chart.StringTable stringTable, System.Action<bool> onComplete)
    {
        if (stringTable?.rows == null)
        {
            Debug.LogWarning("[TextManager] Remote String table is empty. Keeping local text data.");
            onComplete?.Invoke(false);
            yield break;
        }

        // The build runs on a worker thread, so the closure reads these copies and the passed
        // table rather than fields that may change while the coroutine waits.
        var localSnapshot = localTextModel;
        var localeSnapshot = locale;
        var buildTask = System.Threading.Tasks.Task.Run(() =>
            BuildTextData(localSnapshot, stringTable, localeSnapshot));

        // WaitUntil is polled each frame by the coroutine, so everything after it runs back on the
        // main thread where Unity objects can be touched.
        yield return new WaitUntil(() => buildTask.IsCompleted);
        if (buildTask.IsFaulted)
        {
            Debug.LogError("[TextManager] Failed to prepare remote text data: " +
                           buildTask.Exception?.GetBaseException()?.Message);
            onComplete?.Invoke(false);
            yield break;
        }

        remoteStringTable = stringTable;
        // If the locale or local model changed during the build, the worker's result no longer
        // matches them, so the merge is redone synchronously from the current fields and the new
        // table.
        if (locale != localeSnapshot || localTextModel != localSnapshot)
        {
            RebuildTextData();
        }
        else
        {
            textData = buildTask.Result;
        }
        // IsInit depends only on the local model having at least one row; remote data never sets
        // it.
        IsInit = localTextModel?.text != null && localTextModel.text.Length > 0;
        RefreshVisibleText();
        onComplete?.Invoke(true);
    }

    /// <summary>
    /// Builds the merged table without installing it. The result records the table and locale it
    /// was built for, so a caller can commit it later or drop it.
    /// </summary>
    public IEnumerator PrepareRemoteTextAsync(Chart.StringTable stringTable,
        System.Action<PreparedRemoteText> onComplete)
    {
        if (stringTable?.rows == null)
        {
            Debug.LogWarning("[TextManager] Remote String table is empty. Keeping local text data.");
            onComplete?.Invoke(null);
            yield break;
        }

        var localSnapshot = localTextModel;
        var localeSnapshot = locale;
        var buildTask = System.Threading.Tasks.Task.Run(() =>
            BuildTextData(localSnapshot, stringTable, localeSnapshot));

        yield return new WaitUntil(() => buildTask.IsCompleted);
        if (buildTask.IsCanceled || buildTask.IsFaulted)
        {
            Debug.LogError("[TextManager] Failed to prepare remote text data: " +
                           buildTask.Exception?.GetBaseException()?.Message);
            onComplete?.Invoke(null);
            yield break;
        }

        onComplete?.Invoke(new PreparedRemoteText(
            stringTable,
            buildTask.Result,
            localeSnapshot,
            localSnapshot?.text != null && localSnapshot.text.Length > 0));
    }

    public bool TryCommitPreparedRemoteText(PreparedRemoteText prepared, out string error)
    {
        if (!CanCommitPreparedRemoteText(prepared, out error))
        {
            return false;
        }

        CommitPreparedRemoteText(prepared);
        error = null;
        return true;
    }

    /// <summary>
    /// Only the locale is compared, and a null prepared value is rejected. The prepared values are
    /// otherwise installed exactly as built.
    /// </summary>
    public bool CanCommitPreparedRemoteText(PreparedRemoteText prepared, out string error)
    {
        if (prepared == null)
        {
            error = "prepared text is null";
            return false;
        }
        if (locale != prepared.Locale)
        {
            error = "locale changed while text was being prepared";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Commit does not redraw anything. RefreshAfterChartCommit does that separately and logs any
    /// exception rather than letting it escape.
    /// </summary>
    public void CommitPreparedRemoteText(PreparedRemoteText prepared)
    {
        remoteStringTable = prepared.StringTable;
        textData = prepared.Values;
        IsInit = prepared.IsInit;
    }

    public void RefreshAfterChartCommit()
    {
        try
        {
            RefreshVisibleText();
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[TextManager] Post-commit text refresh failed: " + ex.Message);
        }
    }

    private void RebuildTextData()
    {
        textData = BuildTextData(localTextModel, remoteStringTable, locale);
        IsInit = localTextModel?.text != null && localTextModel.text.Length > 0;
    }

    /// <summary>
    /// Local rows go in first, then remote rows overlay them. For example, with key "A", local en
    /// "Hi" and kr empty, KOR gives "Hi" through the English fallback. A remote row with KR and EN
    /// empty keeps "Hi", while a remote EN "Hello" replaces it.
    /// </summary>
    private static Dictionary<string, string> BuildTextData(TextModelData localModel,
        Chart.StringTable remoteTable, Locale targetLocale)
    {
        var newData = new Dictionary<string, string>();

        if (localModel?.text != null)
        {
            for (var i = 0; i < localModel.text.Length; i++)
            {
                var row = localModel.text[i];
                // The first local row for a key wins; later duplicates, null rows and blank keys
                // are skipped.
                if (row == null || string.IsNullOrEmpty(row.key) || newData.ContainsKey(row.key))
                {
                    continue;
                }
                newData.Add(row.key, GetLocalizedValue(row, targetLocale));
            }
        }

        if (remoteTable?.rows != null)
        {
            // This set is separate from newData because remote keys often already exist from the
            // local pass. It makes the first remote row per key the only one applied.
            var seenRemoteKeys = new HashSet<string>();
            for (var i = 0; i < remoteTable.rows.Length; i++)
            {
                var row = remoteTable.rows[i];
                if (row == null || string.IsNullOrEmpty(row.String_Key) || !seenRemoteKeys.Add(row.String_Key))
                {
                    continue;
                }

                var remoteValue = GetLocalizedValue(row, targetLocale);
                // A remote value overrides unless it is empty and the local pass already holds a
                // non-empty value for the key.
                if (!string.IsNullOrEmpty(remoteValue) ||
                    !newData.TryGetValue(row.String_Key, out var localFallback) ||
                    string.IsNullOrEmpty(localFallback))
                {
                    newData[row.String_Key] = remoteValue;
                }
            }
        }

        return newData;
    }

    private static string GetLocalizedValue(TextData row, Locale targetLocale)
    {
        string localized;
        switch (targetLocale)
        {
            case Locale.KOR:
                localized = row.kr;
                break;
            case Locale.JP:
                localized = row.jp;
                break;
            case Locale.TW:
                localized = row.tw;
                break;
            case Locale.PT:
                localized = row.pt;
                break;
            default:
                localized = row.en;
                break;
        }
        // A null or empty translation falls back to English, which may itself be null.
        return string.IsNullOrEmpty(localized) ? row.en : localized;
    }

    private static string GetLocalizedValue(Chart.StringInfo row, Locale targetLocale)
    {
        string localized;
        switch (targetLocale)
        {
            case Locale.KOR:
                localized = row.KR;
                break;
            case Locale.JP:
                localized = row.JP;
                break;
            case Locale.TW:
                localized = row.TW;
                break;
            case Locale.PT:
                localized = row.PT;
                break;
            default:
                localized = row.EN;
                break;
        }
        return string.IsNullOrEmpty(localized) ? row.EN : localized;
    }

    private void RefreshVisibleText()
    {
        // This overload skips inactive objects, so a TextSetter that is inactive now is not
        // updated here.
        var textSetters = FindObjectsByType<TextSetter>(FindObjectsSortMode.None);
        foreach (var setter in textSetters)
        {
            setter.UpdateText();
        }

        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.UpdateText();
        }
        if (Singleton<BackendChatManagerV2>.HasInstance)
        {
            Singleton<BackendChatManagerV2>.Instance.UpdateStateText();
        }
    }

    [SerializeField]
    bool isTest = false;

    [SerializeField]
    SystemLanguage testLanguage = SystemLanguage.Korean;

    public Locale locale;

    /// <summary>
    /// Setting the same locale again does nothing. Otherwise the choice is saved, and text is
    /// rebuilt in a coroutine.
    /// </summary>
    public void ChangeLocale(Locale locale)
    {
        if (this.locale == locale) return;
        this.locale = locale;
        ContentLockManager.NotifyUserDataChanged(null);
        StartCoroutine(StartChangeLocale());
    }

    IEnumerator StartChangeLocale()
    {
        PlayerPrefs.SetInt("LOCALE", (int)locale);
        PlayerPrefs.Save();

        Singleton<PopupManager>.Instance.Loading("");

        // Yielding to the end of the frame lets the loading popup draw before the synchronous
        // rebuild. The second yield lets the refreshed text draw before the popup closes.
        yield return Yielders.EndOfFrame;

        RebuildTextData();

        RefreshVisibleText();

        yield return Yielders.EndOfFrame;

        Singleton<PopupManager>.Instance.CloseLoading();
    }

    [System.Serializable]
    class SupportLocale
    {
        public SystemLanguage[] systemLanguage;
        public Locale locale;
    }

    Font fontEnObj;
    /// <summary>
    /// Both font properties load the same resource path but cache separately. Each loads on first
    /// access and retries while the result is null.
    /// </summary>
    public Font fontEn
    {
        get
        {
            if (fontEnObj == null)
            {
                fontEnObj = BundleManager.Load(resourcePath: "Fonts/NotoSansCJKkr-Bold") as Font ;
            }

            return fontEnObj;
        }
    }

    Font fontUniObj;
    public Font fontUni
    {
        get
        {
            if (fontUniObj == null)
            {
                fontUniObj = BundleManager.Load(resourcePath: "Fonts/NotoSansCJKkr-Bold") as Font ;
            }
            return fontUniObj;
        }
    }

    /// <summary>
    /// JP and TW use fontUni; every other locale uses fontEn.
    /// </summary>
    public Font GetFont()
    {
        switch (locale)
        {
            case Locale.JP:
            case Locale.TW:
                return fontUni;
            default:
                return fontEn;
        }
    }

    /// <summary>
    /// A null or empty key gives an empty string. A missing key or an empty value gives the key
    /// itself, so Get("X") with no entry returns "X".
    /// </summary>
    public static string Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        if (textData.ContainsKey(key) && !string.IsNullOrEmpty(textData[key])) return textData[key];
        else return key;
    }

    /// <summary>
    /// Each call discards any earlier filter and builds a new one. FilterSlangText depends on this
    /// having run first, since slangFilter is null until then.
    /// </summary>
    public void RegisterSlang(List<string> bads)
    {
        slangFilter = new ChatFilter.SlangFilter();
        for (int i = 0; i < bads.Count; i++)
        {
            slangFilter.AddSlang(bads[i].ToString());
        }
    }

    SlangFilter slangFilter;

    public string FilterSlangText(string text)
    {
        return slangFilter.Filter(text);
    }

    /// <summary>
    /// An immutable result of PrepareRemoteTextAsync. Its internal constructor and properties keep
    /// creation and reading inside this assembly.
    /// </summary>
    public sealed class PreparedRemoteText
    {
        internal PreparedRemoteText(Chart.StringTable stringTable,
            Dictionary<string, string> values, Locale locale, bool isInit)
        {
            StringTable = stringTable;
            Values = values;
            Locale = locale;
            IsInit = isInit;
        }

        internal Chart.StringTable StringTable { get; }
        internal Dictionary<string, string> Values { get; }
        internal Locale Locale { get; }
        internal bool IsInit { get; }
    }

}

public class TextModelData
{
    public TextData[] text;
}


public class SlangModelData
{
    public TextData[] slang;
}

/// <summary>
/// One text row per key, with one field per supported language. Empty fields fall back to en when
/// read.
/// </summary>
public class TextData
{
    public string key;
    public string en;
    public string kr;
    public string jp;
    public string tw;
    public string pt;
}

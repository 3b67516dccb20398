/*
 * Shows the guild lobby: a paged, prefix-filtered list of guilds to join or apply to, plus rows
 * for the player's own pending applications. Open subscribes to GuildManager.StateChanged and
 * starts an unfiltered search, and Close unsubscribes. A state change that shows guild membership,
 * or a disabled service for a guildless player, closes the popup. Search, RenderPage, AddItem and
 * ClearItems share the items list, nextCursor and currentPrefix, and requestToken lets only the
 * newest search callback touch the UI. A successful application or cancel reruns the current query
 * so the applied markers are recomputed.
 */
using System.Collections.Generic;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

public class PopupGuildLobby : Popup
{
    [SerializeField] private InputField searchInput;
    [SerializeField] private Button searchButton;
    [SerializeField] private Button createButton;
    [SerializeField] private Button moreButton;
    [SerializeField] private Button guildBossButton;
    [SerializeField] private Transform listRoot;
    [SerializeField] private GuildLobbyItem itemTemplate;
    [SerializeField] private Text emptyText;
    [SerializeField] private Text myApplicationsHeader;
    [SerializeField] private GuildMyApplicationItem myApplicationTemplate;

    /// <summary>
    /// Lobby rows under listRoot; its count decides whether emptyText shows and whether a failed
    /// first-page search keeps the rows already drawn.
    /// </summary>
    private readonly List<GuildLobbyItem> items = new();
    /// <summary>
    /// Kept apart from items, so ClearItems during a search leaves the application rows alone and
    /// only RenderMyApplications rebuilds them.
    /// </summary>
    private readonly List<GameObject> myApplicationRows = new();
    /// <summary>
    /// Cursor of the page after the last one rendered; null or empty hides moreButton, and
    /// ClearItems resets it.
    /// </summary>
    private string nextCursor;
    private string currentPrefix = string.Empty;
    /// <summary>
    /// Each Search increments this and its callback compares the captured value, so a slow reply
    /// for prefix "ab" is dropped once a search for "abc" has started.
    /// </summary>
    private int requestToken;

    protected override void Init()
    {
        base.Init();
        if (guildBossButton != null)
        {
            // The boss button is optional, so its listener is added only when one is assigned.
            guildBossButton.onClick.AddListener(() => Singleton<PopupManager>.Instance.OpenUnique<PopupGuildBoss>());
        }
        searchButton.onClick.AddListener(() => Search(searchInput.text));
        createButton.onClick.AddListener(() => Singleton<PopupManager>.Instance.OpenUnique<PopupGuildCreate>());
        // More reuses the stored prefix with the stored cursor, so it appends the next page of the
        // same query instead of rereading the input field.
        moreButton.onClick.AddListener(() => Search(currentPrefix, nextCursor));
        // Templates stay inactive and each clone is activated on its own, so a template never
        // shows as a row.
        itemTemplate.gameObject.SetActive(false);
        myApplicationTemplate.gameObject.SetActive(false);
    }

    public override void Open()
    {
        Open(null);
    }

    public override void Open(UnityEngine.Events.UnityAction closeCallback)
    {
        base.Open(closeCallback);
        GuildLocalization.LocalizeLabels(gameObject);
        Singleton<GuildManager>.Instance.StateChanged += OnStateChanged;
        RenderMyApplications(Singleton<GuildManager>.Instance.State);
        // An empty prefix with no cursor is the first unfiltered page, which Search can draw at
        // once from GuildManager's cache.
        Search(string.Empty);
    }

    public override void Close()
    {
        Singleton<GuildManager>.Instance.StateChanged -= OnStateChanged;
        base.Close();
    }

    private void OnStateChanged(GuildMyState state)
    {
        RenderMyApplications(state);
        if (state != null && !state.Enabled && !state.InGuild)
        {
            Close();
            Singleton<PopupManager>.Instance.SimpleMessage(GuildText.Error("SERVICE_DISABLED"));
        }
        else if (state != null && state.InGuild)
        {
            Close();
            Singleton<PopupManager>.Instance.OpenUnique<PopupGuild>();
        }
    }

    private void Search(string prefix, string cursor = null)
    {
        int token = ++requestToken;
        // A null prefix becomes empty and whitespace is trimmed, so "  " counts as unfiltered.
        currentPrefix = prefix?.Trim() ?? string.Empty;
        // Only the unfiltered first page uses the cache: Search("") does, while Search("ab") or a
        // More request with a cursor does not.
        bool firstUnfilteredPage = cursor == null && currentPrefix.Length == 0;
        // No cursor means a new query, so old rows are cleared; with a cursor, rows are appended
        // to the existing ones.
        if (cursor == null)
        {
            ClearItems();
            GuildSearchPage cached = firstUnfilteredPage
                ? Singleton<GuildManager>.Instance.CachedLobbyPage
                : null;
            if (cached != null)
            {
                // The cached page fills the list before the request returns; a successful reply
                // clears and redraws it.
                RenderPage(cached);
            }
            else
            {
                emptyText.gameObject.SetActive(true);
                emptyText.text = GuildText.Get("Lobby/Searching");
            }
        }
        // More stays hidden while the request is in flight, so it cannot be clicked to ask for the
        // same cursor again.
        moreButton.gameObject.SetActive(false);
        Singleton<GuildManager>.Instance.Search(currentPrefix, cursor, (page, error) =>
        {
            if (token != requestToken || !gameObject.activeInHierarchy)
            {
                return;
            }
            // When a first-page request fails but cached rows are already shown, those rows stay
            // and no error is reported.
            if (page == null && cursor == null && items.Count > 0)
            {
                return;
            }
            if (page == null)
            {
                emptyText.gameObject.SetActive(items.Count == 0);
                emptyText.text = GuildText.Get("Lobby/NoResult");
                Singleton<PopupManager>.Instance.SimpleMessage(error);
                return;
            }
            if (cursor == null)
            {
                // This clear drops the cached rows drawn before the request, so the fresh page
                // replaces them rather than duplicating them.
                ClearItems();
                if (firstUnfilteredPage)
                {
                    Singleton<GuildManager>.Instance.StoreLobbyPage(page);
                }
            }
            RenderPage(page);
        });
    }

    private void RenderPage(GuildSearchPage page)
    {
        foreach (GuildSearchItem guild in page.Items)
        {
            AddItem(guild);
        }

        nextCursor = page.NextCursor;
        moreButton.gameObject.SetActive(!string.IsNullOrEmpty(nextCursor));
        emptyText.gameObject.SetActive(items.Count == 0);
        emptyText.text = GuildText.Get("Lobby/NoResult");
    }

    private void RenderMyApplications(GuildMyState state)
    {
        foreach (GameObject row in myApplicationRows)
        {
            if (row != null)
            {
                Destroy(row);
            }
        }
        myApplicationRows.Clear();

        List<GuildApplication> applications = state?.MyApplications;
        bool visible = applications != null && applications.Count > 0;
        myApplicationsHeader.gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        myApplicationsHeader.text = GuildText.Get("Lobby/MyApplications", applications.Count);
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Rows go right after the header, one sibling index each: with the header at index 2,
        // three applications land at indexes 3, 4 and 5 in list order.
        int insertAt = myApplicationsHeader.transform.GetSiblingIndex() + 1;
        foreach (GuildApplication application in applications)
        {
            GuildMyApplicationItem row = Instantiate(myApplicationTemplate, listRoot);
            row.gameObject.SetActive(true);
            row.transform.SetSiblingIndex(insertAt++);
            GuildApplication captured = application;
            row.SetData(captured, now, () => CancelApplication(captured));
            myApplicationRows.Add(row.gameObject);
        }
    }

    private void CancelApplication(GuildApplication application)
    {
        Singleton<GuildManager>.Instance.CancelApplication(application, (ok, error) =>
        {
            if (!ok)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(error);
            }
            else if (gameObject.activeInHierarchy)
            {
                // Search without a cursor restarts the current query from the first page.
                Search(currentPrefix);
            }
        });
    }

    private void AddItem(GuildSearchItem guild)
    {
        GuildLobbyItem item = Instantiate(itemTemplate, listRoot);
        item.gameObject.SetActive(true);
        GuildMyState state = Singleton<GuildManager>.Instance.State;
        // A guild counts as applied when any of the player's applications has the same GuildId.
        bool applied = state != null && state.MyApplications.Exists(application => application.GuildId == guild.GuildId);
        item.SetData(guild, applied, () => Join(guild));
        items.Add(item);
    }

    private void ClearItems()
    {
        foreach (GuildLobbyItem item in items)
        {
            if (item != null)
            {
                Destroy(item.gameObject);
            }
        }
        items.Clear();
        nextCursor = null;
    }

    private void Join(GuildSearchItem guild)
    {
        string message = guild.RequiresApproval
            ? GuildLocalization.T("{0} 길드에 가입 신청하시겠습니까?", guild.Name)
            : GuildLocalization.T("{0} 길드에 가입하시겠습니까?", guild.Name);
        Singleton<PopupManager>.Instance.Message(message, true, confirmed =>
        {
            if (confirmed)
            {
                SendJoin(guild);
            }
        });
    }

    private void SendJoin(GuildSearchItem guild)
    {
        // Guilds that need approval get an application; the others are joined directly.
        if (guild.RequiresApproval)
        {
            Singleton<GuildManager>.Instance.Apply(guild.GuildId, (ok, error) =>
            {
                Singleton<PopupManager>.Instance.SimpleMessage(ok
                    ? GuildLocalization.T("가입 신청 중입니다.")
                    : error);
                if (ok && gameObject.activeInHierarchy)
                {
                    Search(currentPrefix);
                }
            });
            return;
        }
        // A successful direct join shows nothing here; OnStateChanged opens PopupGuild once the
        // state reports InGuild.
        Singleton<GuildManager>.Instance.Join(guild.GuildId, (ok, error) =>
        {
            if (!ok)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(error);
            }
        });
    }
}

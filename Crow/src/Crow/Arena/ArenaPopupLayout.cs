/*
 * A MonoBehaviour that holds authored page roots, id-to-component bindings and standalone popup
 * prefabs, and merges them lazily into one navigation map and one binding lookup.
 * PreparePresentation does this work until one call succeeds. It validates every page and binding
 * in the host and in each popup prefab against shared id sets, instantiates each popup inactive
 * under the host, and then publishes the combined pages and lookup; if anything fails, it destroys
 * the instances it created. Get, TryGet, Show and RuntimePages all call it first. Show activates
 * one page, toggles the primary root and then lets ArenaPopupLocalization rewrite the text of
 * known widgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena
{
    /// <summary>Editable prefab roots with semantic widget bindings for live localization.</summary>
    public sealed class ArenaPopupLayout : MonoBehaviour
    {
        [Serializable] public sealed class Page { public string id; public GameObject root; }
        [Serializable] public sealed class Binding { public string id; public Component target; }
        /// <summary>
        /// The popup id must equal its prefab's single page id; this becomes the runtime page id of
        /// the instance.
        /// </summary>
        [Serializable] public sealed class Popup { public string id; public ArenaPopupLayout prefab; }
        [SerializeField] private Page[] pages = Array.Empty<Page>();
        [SerializeField] private Binding[] bindings = Array.Empty<Binding>();
        [SerializeField] private Popup[] popups = Array.Empty<Popup>();
        /// <summary>Prefab pages; standalone popups may own an independent root per page id.</summary>
        public Page[] Pages { get { return pages; } }
        public Binding[] Bindings { get { return bindings; } }
        public Popup[] Popups { get { return popups; } }
        /// <summary>Shared artwork root toggled independently from popup panel roots.</summary>
        [SerializeField] private GameObject primaryRoot;
        public GameObject PrimaryRoot { get { return primaryRoot; } }
        /// <summary>
        /// Null until PreparePresentation succeeds, and doubles as the prepared flag.
        /// </summary>
        private Dictionary<string, Component> lookup;
        private Page[] runtimePages;
        /// <summary>
        /// Instances created during preparation, kept so that a failed run can destroy them.
        /// </summary>
        private readonly List<GameObject> popupInstances = new List<GameObject>();
        /// <summary>Complete validated navigation map, including standalone popup instances.</summary>
        public Page[] RuntimePages { get { PreparePresentation(); return runtimePages; } }

        public void PreparePresentation()
        {
            // Once lookup is published, later calls return at once. A failed run leaves it null,
            // so the next call repeats validation and instantiation.
            if (lookup != null) return;
            var rootKeys = new HashSet<string>(StringComparer.Ordinal);
            var allPageIds = new HashSet<string>(StringComparer.Ordinal);
            // One set holds every page id and another every binding id across the host and all
            // popup prefabs, so a duplicate anywhere throws before any object is created.
            Validate(this, rootKeys, allPageIds);
            // When popups exist, the primary root must be a strict descendant of the host and not
            // the host object itself.
            if (popups.Length > 0 && (primaryRoot == null || primaryRoot == gameObject || !primaryRoot.transform.IsChildOf(transform)))
                throw new InvalidOperationException("Arena primary visual root must be a child of the persistent host.");
            foreach (var popup in popups)
            {
                // Each popup prefab must be a leaf: it cannot be the host, must have no nested
                // popups and must have exactly one page, whose id equals the popup id.
                if (popup == null || popup.prefab == null || popup.prefab == this ||
                    popup.prefab.popups.Length != 0 || popup.prefab.pages.Length != 1 ||
                    popup.prefab.pages[0].id != popup.id)
                    throw new InvalidOperationException("Invalid standalone Arena popup reference.");
                Validate(popup.prefab, rootKeys, allPageIds);
            }
            // Duplicate-key validation must not create Unity objects. Publishing then
            // either exposes every resolved popup or leaves the host unusable.
            var preparedLookup = new Dictionary<string, Component>(StringComparer.Ordinal);
            var preparedPages = new List<Page>(pages);
            // Validate has already put every host binding id into one set, so these adds cannot
            // meet a duplicate.
            foreach (var binding in bindings) preparedLookup.Add(binding.id, binding.target);
            try
            {
                foreach (var popup in popups)
                {
                    // Each popup is parented to the host without keeping its world position and
                    // deactivated at once, so none shows until Show selects it.
                    var instance = Instantiate(popup.prefab, transform, false);
                    popupInstances.Add(instance.gameObject);
                    instance.gameObject.SetActive(false);
                    // Bindings are read from the instance, not the prefab, so lookups return the
                    // cloned components in the live hierarchy.
                    foreach (var binding in instance.bindings) preparedLookup.Add(binding.id, binding.target);
                    preparedPages.Add(new Page { id = popup.id, root = instance.gameObject });
                }
                // Both fields are assigned only after every popup has succeeded, so readers never
                // see a partial map.
                runtimePages = preparedPages.ToArray();
                lookup = preparedLookup;
            }
            catch
            {
                // Destroy is used in play mode and DestroyImmediate outside it, as Unity requires;
                // the exception is then rethrown.
                foreach (var instance in popupInstances)
                    if (Application.isPlaying) Destroy(instance);
                    else DestroyImmediate(instance);
                popupInstances.Clear();
                throw;
            }
        }

        private static void Validate(ArenaPopupLayout layout, HashSet<string> keys, HashSet<string> pageIds)
        {
            foreach (var page in layout.pages)
            {
                if (page == null || string.IsNullOrEmpty(page.id) || page.root == null ||
                    !page.root.transform.IsChildOf(layout.transform) || !pageIds.Add(page.id))
                    throw new InvalidOperationException("Invalid Arena prefab page.");
            }
            foreach (var binding in layout.bindings)
            {
                if (binding == null || string.IsNullOrEmpty(binding.id) || binding.target == null ||
                    !binding.target.transform.IsChildOf(layout.transform) || !keys.Add(binding.id))
                    throw new InvalidOperationException("Invalid Arena prefab binding.");
            }
        }

        public T Get<T>(string id) where T : Component
        {
            PreparePresentation();
            Component value;
            // The null test uses Unity's overloaded equality, so a binding whose target was
            // destroyed throws here as missing.
            if (lookup.TryGetValue(id, out value) && value is T && value != null) return (T)value;
            throw new InvalidOperationException("Missing Arena prefab binding: " + id);
        }

        public bool TryGet<T>(string id, out T value) where T : Component
        {
            PreparePresentation();
            Component component;
            // A wrong component type yields null through the as cast, and Unity's null check makes
            // a destroyed target return false.
            value = lookup.TryGetValue(id, out component) ? component as T : null;
            return value != null;
        }

        public void Show(string id, bool purchaseConfirmation = false)
        {
            PreparePresentation();
            var pages = runtimePages;
            bool found = false;
            // The id is checked first, so an unknown id throws before any page is hidden.
            foreach (var page in pages) if (page.id == id) found = true;
            if (!found) throw new InvalidOperationException("Missing Arena prefab page: " + id);
            foreach (var page in pages)
                page.root.SetActive(page.id == id || (page.id == "PurchaseConfirm" && purchaseConfirmation));
            if (primaryRoot != null)
                primaryRoot.SetActive(Array.Exists(this.pages, page => page.id == id));
            // Text is rewritten on every call, after the page state has been set.
            ArenaPopupLocalization.Apply(this, id);
        }
    }

    /// <summary>Name-exact live override allow-list; unmanaged artwork keeps authored text.</summary>
    public static class ArenaPopupLocalization
    {
        /// <summary>
        /// Sets button and label text for a fixed list of binding ids, skipping any that are
        /// absent. Then, only for the shown page and PurchaseConfirm, it rewrites the header title
        /// and fixed child paths. Missing bindings, paths or Text components are skipped without
        /// error.
        /// </summary>
        public static void Apply(ArenaPopupLayout layout, string pageId)
        {
            Button(layout, "Error.Close", "Close"); Button(layout, "Ranking.Rewards", "Rewards/Title");
            Button(layout, "Ranking.Shop", "Shop/Title"); Button(layout, "Ranking.History", "History/Title");
            Button(layout, "History.Back", "Confirm"); Button(layout, "History.Refresh", "History/Refresh");
            Bound(layout, "History.Scope", "History/Scope");
            Button(layout, "HitLog.Back", "HitLog/Back"); Button(layout, "HitLog.Previous", "HitLog/Previous");
            Button(layout, "HitLog.Next", "HitLog/Next"); Button(layout, "HitLog.Retry", "HitLog/Retry");
            Bound(layout, "HitLog.Hint", "HitLog/Hint");
            Button(layout, "Rewards.Back", "Confirm"); Button(layout, "Shop.Ranking", "Ranking");
            Button(layout, "Shop.Self", "Shop/Title"); Button(layout, "Shop.NextDay", "Shop/NextDay");
            Button(layout, "PurchaseConfirm.Cancel", "Cancel"); Button(layout, "PurchaseConfirm.Buy", "Shop/Buy");
            Button(layout, "Candidates.Back", "Ranking"); Button(layout, "Battle.Speed1", "DevView/Speed", 1);
            Button(layout, "Battle.Speed2", "DevView/Speed", 2); Button(layout, "Battle.Skip", "DevView/Skip");
            Bound(layout, "Shop.ResetText", "DailyReset");
            foreach (var page in layout.RuntimePages)
            {
                if (page.id != pageId && page.id != "PurchaseConfirm") continue;
                var root = page.root.transform;
                // Falls back to the page root itself when the Popup Frame/Screens path for this
                // page id is absent.
                var content = root.Find("Popup Frame/Screens/" + page.id) ?? root;
                // Compact side/history/hit-log roots own their header either
                // beside their attached content or by screen name under Screens.
                var header = root.Find("Popup Frame/Header") ?? content.parent?.parent?.Find("Header");
                // Picks the title key by page id: any id starting with Result shares Result/Title,
                // and unlisted pages use StarlightTitle.
                string title = page.id == "Candidates" ? "Candidates/Title" : page.id == "Rewards" ? "Rewards/Title"
                    : page.id == "Shop" ? "Shop/Title" : page.id == "History" ? "History/Title"
                    : page.id == "HitLog" ? "HitLog/Title" : page.id.StartsWith("Result") ? "Result/Title" : "StarlightTitle";
                At(header, "Title", title);
                if (page.id.StartsWith("Result"))
                {
                    Button(layout, page.id + ".Ranking", "Ranking");
                    Button(layout, page.id + ".Next", "NextOpponent");
                    RectTransform done;
                    // The daily-done marker is bound as a RectTransform, and its first Text child,
                    // inactive ones included, receives the key.
                    if (layout.TryGet(page.id + ".DailyDone", out done)) Set(done.GetComponentInChildren<Text>(true), "DailyDoneReset");
                    At(content, "Rating Summary/Heading", "Result/RatingHeading"); At(content, "Coin Summary/Heading", "Result/CoinHeading");
                    At(content, "Idempotency Notice", "DevView/NoReapply");
                    // ResultWin and ResultLoss get their own headings; any other Result page id
                    // gets Result/Draw.
                    At(content, "Banner Background - Replace Sprite/Outcome Title", page.id == "ResultWin" ? "Result/Victory" : page.id == "ResultLoss" ? "Result/Defeat" : "Result/Draw");
                }
                if (page.id == "Rewards")
                {
                    At(content, "Season Rank Dark Panel/Season Rank Heading Frame/Label", "Rewards/SeasonRank"); At(content, "Heading", "Rewards/Title");
                    Text participation;
                    // The participation notice at its fixed path is written only when no
                    // Rewards.Participation binding exists.
                    if (!layout.TryGet("Rewards.Participation", out participation)) At(content, "Participation Rules", "DevView/RewardsNotice");
                }
                if (page.id == "Battle") At(content, "Playback Notice", "DevView/ReplayNotice");
                if (page.id == "Candidates")
                { At(content, "Candidate Rules", "DevView/FixtureCandidates"); At(content, "Reward Rules", "DevView/FixtureRewardNotice"); }
                if (page.id == "Shop")
                {
                    At(content, "Shop Rules", "DevView/ShopNotice");
                    // For shop slots 1 to 6, a bound Name text is used directly; otherwise the
                    // Title text beside the slot's Stock binding receives the product name.
                    for (int i = 1; i <= 6; i++)
                    {
                        Text name;
                        if (layout.TryGet("Shop." + i + ".Name", out name))
                            name.text = ArenaText.ProductName(i);
                        else
                        {
                            Text stock;
                            if (layout.TryGet("Shop." + i + ".Stock", out stock))
                            {
                                var label = stock.transform.parent.Find("Title")?.GetComponent<Text>();
                                if (label != null) label.text = ArenaText.ProductName(i);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes to the first Text under the button, inactive children included; args go to
        /// ArenaText.Get for keys that take values, such as the speed buttons' 1 and 2.
        /// </summary>
        private static void Button(ArenaPopupLayout layout, string id, string key, params object[] args)
        { Button probe; if (layout.TryGet(id, out probe)) { var text = probe.GetComponentInChildren<Text>(true); if (text != null) text.text = ArenaText.Get(key, args); } }
        private static void Bound(ArenaPopupLayout layout, string id, string key)
        { Text probe; if (layout.TryGet(id, out probe)) Set(probe, key); }
        /// <summary>
        /// A null root or a missing path leaves nothing to set.
        /// </summary>
        private static void At(Transform root, string path, string key)
        { Set(root == null ? null : root.Find(path)?.GetComponent<Text>(), key); }
        private static void Set(Text text, string key)
        { if (text != null) text.text = ArenaText.Get(key); }
    }
}

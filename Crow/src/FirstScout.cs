/*
 * Runs a timed scout dispatch feature. Update polls every 0.4 s of unscaled time to track which
 * user record is current, show or hide the top-menu launcher, and re-render the open PopupScout
 * when the locale, clock or dispatch state changes. Render picks a Choose, Away or Report page
 * from the record's state and fills the matching panel under the popup frame. Async work (opening
 * the popup, the legacy import, claiming a return) captures the record, user id and account
 * generation first, and drops its result if any of them changed. Initialize must run first,
 * because Update returns while launcher is null.
 */
using System;
using static Chart;
using TimeZoneInfo = System.TimeZoneInfo;
using DG.Tweening;
using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Functions;
using Firebase.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spine.Unity;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public sealed class FirstScout : MonoBehaviour
{
    PopupScout map; RectTransform sheet, experienceTrack, experienceFill; Button launcher; Transform launcherAlert; Text launcherText; ChartContentsLock launcherSlot;
    /// <summary>
    /// progress is the record this component tracks. owner and generation hold the user id and
    /// account generation it was read under, and each poll compares them to detect an account
    /// switch.
    /// </summary>
    Transform panel; SkeletonGraphic playerTemplate; User.FirstScoutData progress; string owner, selected = "moon"; int generation;
    /// <summary>
    /// Allowed dispatch lengths in hours. SelectHours rejects any other value, and Render sets up
    /// one "Hours"+n button for each entry.
    /// </summary>
    static readonly int[] Durations = { 1, 3, 8 };
    /// <summary>
    /// exposed and reportViewed make their analytics events fire once per record or dispatch.
    /// canActOnScreen caches what Render computed, so Update can spot a change. claimFailed
    /// switches the report dialogue to the failure text.
    /// </summary>
    int selectedHours = 1, offerStage; bool legacyAttempted, exposed, reportViewed, paused, stageShown, canActOnScreen, claimFailed;
    /// <summary>
    /// settling is the record whose claim is being saved. While it is non-null the Report page is
    /// forced and the action stays disabled. nextCheck is the unscaled time of the next poll.
    /// </summary>
    User.FirstScoutData settling; float nextCheck; Page page; Locale renderedLocale;
    /// <summary>
    /// awayArrival caches the formatted return time, and shownAwaySeconds is the last countdown
    /// value drawn, so unchanged seconds skip the text update.
    /// </summary>
    Text awayMessage; string awayArrival; int shownAwaySeconds;
    bool Opened => map != null && map.gameObject.activeInHierarchy;
    /// <summary>
    /// Requires the scout popup to be topmost, so handlers ignore clicks while another popup covers
    /// it.
    /// </summary>
    bool CanInteract => Opened && Eligible && Singleton<PopupManager>.Instance.GetCurrentPopup() == map;
    /// <summary>
    /// On the Choose page the pending selection decides the route; on other pages the dispatched
    /// record's route decides.
    /// </summary>
    bool Moon => (page == Page.Choose ? selected : progress.Route) == "moon";
    static string Uid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
    static int Generation => Singleton<FirebaseUserDataManager>.HasInstance
        ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration
        : -1;
    /// <summary>
    /// Null while user data is incomplete or an account transition is running; otherwise the
    /// FirstScoutData table, which is compared by reference with the cached progress.
    /// </summary>
    internal static User.FirstScoutData CurrentProgress
    {
        get
        {
            return !Singleton<DataManager>.HasInstance
                || !Singleton<FirebaseUserDataManager>.HasInstance
                || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
                || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress
                    ? null
                    : Singleton<DataManager>.Instance.GetTable<User.FirstScoutData>("FirstScoutData");
        }
    }
    /// <summary>
    /// Server-synced UTC in Unix milliseconds when online time is available, else 0. Render,
    /// ClaimReturn and the countdown treat 0 as "clock unavailable" and show ClockWait or block the
    /// action.
    /// </summary>
    static long Now => Singleton<ACManager>.HasInstance && Singleton<ACManager>.Instance.isOnlineTime
        ? new DateTimeOffset(DateTime.SpecifyKind(Singleton<ACManager>.Instance.dateTimeUtc, DateTimeKind.Utc))
            .ToUnixTimeMilliseconds()
        : 0L;
    bool Due => progress != null && progress.IsDue(Now);

    /// <summary>
    /// Caches the launcher's alert dot, its ChartContentsLock slot and its label, and hides the
    /// slot until Update decides to show it.
    /// </summary>
    public void Initialize(SkeletonGraphic player, Button topMenuButton)
    {
        playerTemplate = player;
        launcher = topMenuButton;
        launcherAlert = launcher.transform.Find("alert_dot");
        launcherSlot = launcher.GetComponentInParent<ChartContentsLock>(true);
        launcherText = launcher.GetComponentInChildren<Text>(true);
        launcher.onClick.AddListener(Open);
        launcherSlot.gameObject.SetActive(false);
    }

    bool Eligible => Unlocked && Singleton<BattleManager>.Instance.IsInitialSceneReady;

    /// <summary>
    /// True only while the cached record is still current for the same user id and generation, the
    /// battle is Normal, and scout content is unlocked.
    /// </summary>
    bool Unlocked => progress != null && progress == CurrentProgress
        && owner == Uid && generation == Generation
        && Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal
        && Singleton<DataManager>.HasInstance && Singleton<PopupManager>.HasInstance
        && Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Scout, ContentsSubCategory.Main);

    /// <summary>
    /// The HUD is free when no popup is open, opening or fading.
    /// </summary>
    bool HudFree => Singleton<UIManager>.Instance.ScoutHudAvailable && Singleton<PopupManager>.HasInstance
        && !Singleton<PopupManager>.Instance.isOpen && !Singleton<PopupManager>.Instance.HasPopup()
        && !Singleton<PopupManager>.Instance.isFade;
    void Update()
    {
        if (launcher == null || paused) return;
        if (Time.unscaledTime >= nextCheck)
        {
            nextCheck = Time.unscaledTime + 0.4f;
            var current = CurrentProgress;
            // When the user, generation or record changes, this closes the map, drops any pending
            // claim, and resets per-record selection and analytics flags.
            if (owner != Uid || generation != Generation || progress != current)
            {
                CloseMap();
                settling = null;
                owner = Uid; generation = Generation; progress = current;
                if (current != null) LocalNotificationManager.RefreshScoutNotification();
                selected = "moon"; selectedHours = 1;
                legacyAttempted = exposed = reportViewed = stageShown = false;
            }
            var canShow = Eligible;
            if (Opened && !canShow) CloseMap();
            // stageShown keeps the launcher available while the feature is unlocked but the scene
            // is not yet ready. It is cleared only when the feature is no longer unlocked.
            if (canShow) stageShown = true; else if (!Unlocked) stageShown = false;
            var launcherAvailable = (canShow || stageShown) && HudFree && !Opened;
            // While an unlock popup is revealing this slot, the slot stays active even though a
            // popup is open, so the reveal can show it.
            var belongsToUnlockCelebration = canShow && Singleton<PopupManager>.Instance.GetCurrentPopup()
                is PopupContentsUnlock unlock && unlock.IsRevealing(launcherSlot);
            launcherSlot.gameObject.SetActive(launcherAvailable || belongsToUnlockCelebration);
            // The legacy import runs once per tracked record (legacyAttempted resets on record
            // change). LegacyChecked on the record stops it for good after a success.
            if (canShow && !progress.LegacyChecked && !legacyAttempted) ImportLegacy();
            var due = Due;
            launcherText.text = due ? FirstScoutCopy.Report : FirstScoutCopy.Map;
            if (launcherAlert != null)
                launcherAlert.gameObject.SetActive(launcherAvailable && (progress.IsIdle || due));
            if (launcherAvailable && !exposed) { exposed = true; Log("scout_map_view"); }
            if (Singleton<PopupManager>.HasInstance && Singleton<PopupManager>.Instance.GetCurrentPopup() is PopupOfflineReward reward)
                BindRewardLink(reward);
            // Re-renders when the locale changed, the Away page became due, dispatchability
            // changed, or the Report page's clock availability changed; otherwise it only ticks
            // the countdown.
            if (Opened && (renderedLocale != Singleton<TextManager>.Instance.locale
                || (page == Page.Away && due)
                || (page == Page.Choose && canActOnScreen != progress.CanDispatch(Now))
                || (page == Page.Report && settling == null && canActOnScreen != Now > 0L)))
                Render();
            else if (Opened && page == Page.Away) UpdateAwayCountdown();
        }
    }
    void OnApplicationPause(bool isPaused)
    {
        // On resume, the cached time zone data and arrival text are cleared so the return time is
        // reformatted in the current local zone. nextCheck 0 forces an immediate poll.
        if (paused && !isPaused) { TimeZoneInfo.ClearCachedData(); awayArrival = null; }
        paused = isPaused;
        if (!isPaused) nextCheck = 0f;
    }
    public void BindRewardLink(PopupOfflineReward popup) =>
        popup.SetScoutReport(Eligible && Due);
    /// <summary>
    /// Acts only when the offline reward popup is topmost: it closes that popup, then opens the
    /// map.
    /// </summary>
    internal void OpenReport(PopupOfflineReward popup)
    {
        if (!Eligible || !Due || Singleton<PopupManager>.Instance.GetCurrentPopup() != popup) return;
        popup.Close(); Open();
    }
    void CloseMap() { if (map != null) map.Close(); }
    /// <summary>
    /// Ignores a popup that is not the current map, so a stale release cannot clear the live view.
    /// </summary>
    internal void ReleaseView(PopupScout popup)
    {
        if (map != popup) return;
        (map, sheet, panel, awayMessage) = (null, null, null, null);
        claimFailed = false;
        nextCheck = 0f;
    }
    void Open()
    {
        if (!Eligible || !HudFree) return;
        var requested = progress; var uid = owner; var session = generation;
        Singleton<PopupManager>.Instance.OpenUnique<PopupScout>(popup =>
        {
            // this == null uses Unity's overloaded equality to catch a destroyed component. Any
            // change of record, user or generation closes the new popup unused.
            if (this == null || !Eligible || requested != CurrentProgress || uid != Uid || session != Generation) { popup.Close(); return; }
            map = popup; sheet = popup.Frame;
            experienceTrack = sheet.Find("ScoutExperienceGauge") as RectTransform;
            experienceFill = experienceTrack.Find("Inset/Fill") as RectTransform;
            launcherSlot.gameObject.SetActive(false);
            popup.SetData(this);
        });
    }
    internal void RefreshView(PopupScout popup) { if (map == popup && Eligible) Render(); }
    internal void SelectHours(int hours)
    { if (!CanInteract || page != Page.Choose || Array.IndexOf(Durations, hours) < 0) return; selectedHours = hours; Render(); }
    void SetChoice(string name, string caption, bool chosen)
    {
        var button = panel.Find(name).GetComponent<Button>();
        button.image.sprite = map.TabSprite(chosen);
        var label = button.GetComponentInChildren<Text>();
        label.color = chosen ? Color.white : new Color32(236, 234, 225, 255);
        OutlineLabel(label).enabled = chosen;
        label.text = caption;
    }
    /// <summary>
    /// Switching route is ignored while dispatch is not currently possible.
    /// </summary>
    internal void Select(string choice)
    {
        if (!CanInteract || page != Page.Choose || !progress.CanDispatch(Now)) return;
        selected = choice; Render();
    }
    internal void Act()
    {
        if (!CanInteract) return;
        switch (page)
        {
            case Page.Choose:
                // A pending claim blocks a new dispatch. On success, reportViewed resets so the
                // next report logs its open event again.
                if (settling == null && progress.Dispatch(selected, Now, selectedHours, offerStage))
                {
                    claimFailed = reportViewed = false;
                    progress.SaveData(true, true); LocalNotificationManager.RefreshScoutNotification(); Log("scout_dispatch");
                }
                Render(); break;
            case Page.Report: ClaimReturn(); break;
            default: CloseMap(); break;
        }
    }
    /// <summary>
    /// Reads users/{uid}/firstScout once per tracked record. After the await, results are dropped
    /// if the user, generation or record changed. On an exception LegacyChecked stays false, so a
    /// later record change retries.
    /// </summary>
    async void ImportLegacy()
    {
        legacyAttempted = true;
        var target = progress; var uid = owner; var session = generation;
        try
        {
            var snapshot = await FirebaseDatabase.DefaultInstance.GetReference("users").Child(uid)
                .Child("firstScout").GetValueAsync();
            if (this == null || uid != Uid || session != Generation || target != CurrentProgress) return;
            var changed = false;
            if (snapshot.Exists)
            {
                var raw = JObject.Parse(snapshot.GetRawJsonValue());
                var dispatch = raw["dispatch"] as JObject;
                // Missing fields fall back to a null route and 0 timestamps.
                changed = target.ImportLegacy((string)dispatch?["route"], (long?)dispatch?["readyAt"] ?? 0,
                    (long?)raw["battleAt"] ?? 0, (long?)raw["wonAt"] ?? 0);
            }
            // Marked checked even when nothing was imported, so the remote record is not read
            // again.
            target.LegacyChecked = true;
            target.SaveData(changed, true);
            if (changed && progress == target) { LocalNotificationManager.RefreshScoutNotification(); Render(); }
        }
        catch (Exception e) { Debug.LogWarning("[FirstScout] Legacy record import deferred (" + e.GetBaseException().GetType().Name + ")."); }
    }
    void Render()
    {
        if (!Opened || progress == null) return;
        renderedLocale = Singleton<TextManager>.Instance.locale;
        // A pending claim or a due return shows Report, an idle record shows Choose, otherwise
        // Away. The panel name joins the route and the enum name, e.g. "moonChoose".
        page = settling != null || Due ? Page.Report : progress.IsIdle ? Page.Choose : Page.Away;
        canActOnScreen = page == Page.Report ? Now > 0 : progress.CanDispatch(Now);
        panel = sheet.Find((Moon ? "moon" : "moss") + page);
        foreach (Transform child in sheet)
            child.gameObject.SetActive(child == panel || child.name == "Close" || child == experienceTrack);
        Label("Header", FirstScoutCopy.Title);
        Label("Location", FirstScoutCopy.Place(Moon));
        var scoutLevel = progress.ScoutLevel();
        ShowScoutLevel(scoutLevel);
        CostType currency; int amount;
        if (page == Page.Choose)
        {
            // Stored here so the stage used by Dispatch matches the payout previewed on screen.
            offerStage = Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal);
            currency = User.FirstScoutData.RouteReward(selected);
            amount = progress.PreviewPayout(offerStage, selectedHours, selected);
            Label("Duration", FirstScoutCopy.Duration);
            SetChoice("MoonRoute", FirstScoutCopy.Place(true), Moon);
            SetChoice("MossRoute", FirstScoutCopy.Place(false), !Moon);
            foreach (var hours in Durations)
                SetChoice("Hours" + hours, FirstScoutCopy.TimeOption(hours), hours == selectedHours);
        }
        else if (!progress.GetPayout(out currency, out amount))
            amount = 0;
        // Panels name their reward widgets either RewardIcon/RewardName or Badge/BadgeName.
        var reward = (panel.Find("RewardIcon") ?? panel.Find("Badge")).GetComponent<Image>();
        reward.sprite = amount > 0 ? BundleManager.Load<Sprite>("Graphic/Cost/" + currency) : null;
        reward.enabled = reward.sprite != null;
        var rewardText = amount > 0
            ? Singleton<DataManager>.Instance.GetCostName(currency) + "  × " + amount.ToString("N0")
            : "";
        // Experience is previewed from the selected hours on Choose, and from the dispatched hours
        // otherwise.
        var experience = progress.ExperienceGain(page == Page.Choose ? selectedHours : progress.Hours);
        if (experience > 0)
            rewardText += "   ·   " + FirstScoutCopy.ScoutExperienceName + " +" + experience;
        (panel.Find("RewardName") ?? panel.Find("BadgeName"))
            .GetComponent<Text>().text = rewardText;
        var action = panel.Find("Action").GetComponent<Button>();
        action.interactable = true;
        if (page == Page.Choose)
        {
            Label("Dialogue", FirstScoutCopy.Clue(Moon));
            // Dispatch needs a usable clock, a positive payout and no claim in progress.
            action.interactable = canActOnScreen && amount > 0 && settling == null;
            Label("Action/Label", !canActOnScreen ? FirstScoutCopy.ClockWait
                : FirstScoutCopy.L("이곳으로 파견", "Send scout", "ここに派遣", "派往這裡", "Enviar patrulha"));
        }
        else if (page == Page.Away)
        {
            ShowPatrolInProgress();
            Label("Action/Label", FirstScoutCopy.Close);
        }
        else
        {
            if (!reportViewed) { reportViewed = true; Log("scout_report_open"); }
            Label("Dialogue", claimFailed ? FirstScoutCopy.ClaimFailed : FirstScoutCopy.Finding(Moon));
            action.interactable = settling == null && canActOnScreen && amount > 0;
            Label("Action/Label", settling != null ? FirstScoutCopy.Saving
                : !canActOnScreen ? FirstScoutCopy.ClockWait : FirstScoutCopy.ClaimReward);
        }
    }
    /// <summary>
    /// Below level 30 the bar fills with experience past the level floor over the span to the next
    /// level, clamped. For example, floor 100, next threshold 250 and experience 175 give 75/150, a
    /// 0.5 fill. At 30 or above the bar is full and shows "MAX".
    /// </summary>
    void ShowScoutLevel(int level)
    {
        var unitProgress = 1f;
        string shownProgress = "MAX";
        if (level < 30)
        {
            var floor = User.FirstScoutData.ExperienceAtLevel(level);
            var next = User.FirstScoutData.ExperienceAtLevel(level + 1) - floor;
            var shown = Mathf.Clamp(progress.ScoutExperience - floor, 0, next);
            unitProgress = (float)shown / next;
            shownProgress = FirstScoutCopy.ScoutExperienceName + " " + shown + "/" + next;
        }
        Label("ScoutLevel", FirstScoutCopy.ScoutStatus(level, shownProgress));
        experienceFill.anchorMax = new Vector2(unitProgress, 1f);
    }
    /// <summary>
    /// Builds the backdrop and runner once per illustration, found by name later, then repositions
    /// the dialogue. Resetting awayArrival and shownAwaySeconds forces the countdown to redraw.
    /// </summary>
    void ShowPatrolInProgress()
    {
        var art = (Image)panel.Find("LocationIllustration").GetComponent<Image>();
        var runner = art.transform.Find("PatrolRunner") as RectTransform;
        if (runner == null)
        {
            AddRouteBackdrop(art);
            runner = Rect(art.transform, "PatrolRunner", new Vector2(350f, 350f));
            runner.anchoredPosition = new Vector2(-65f, -234f);
        }
        PrepareRunner(runner);
        panel.Find("ClueOrScout").gameObject.SetActive(false);
        awayMessage = (Text)panel.Find("Dialogue").GetComponent<Text>();
        awayMessage.rectTransform.anchoredPosition = new Vector2(0f, -190f);
        awayMessage.rectTransform.sizeDelta = new Vector2(900f, 150f);
        awayMessage.alignment = TextAnchor.MiddleCenter;
        awayArrival = null;
        shownAwaySeconds = int.MinValue;
        UpdateAwayCountdown();
    }
    void UpdateAwayCountdown()
    {
        var current = Now;
        // Rounds the remaining milliseconds up to whole seconds, floored at 0 and capped at
        // int.MaxValue; 1500 ms gives 2. The result is -1 when the clock is unavailable.
        var seconds = current > 0
            ? (int)Math.Min(int.MaxValue, Math.Ceiling(Math.Max(0, progress.ReadyAt - current) / 1000d))
            : -1;
        if (seconds == shownAwaySeconds && awayArrival != null) return;
        shownAwaySeconds = seconds;
        if (awayArrival == null)
            awayArrival = FirstScoutCopy.ExpectedReturn(progress.ReadyAt, TimeZoneInfo.Local);
        var status = seconds < 0 ? FirstScoutCopy.ClockWait
            : FirstScoutCopy.L("남은 시간", "Time remaining", "残り時間", "剩餘時間", "Tempo restante")
              + "  " + Util.GetTimeHourString(seconds);
        awayMessage.text = status + "\n" + awayArrival;
    }
    /// <summary>
    /// Adds a masked, route-tinted layer holding the illustration at 1.85 times the art width,
    /// anchored bottom-right at 72% opacity.
    /// </summary>
    void AddRouteBackdrop(Image art)
    {
        var clip = Rect(art.transform, "Backdrop", Vector2.zero); Stretch(clip);
        clip.gameObject.AddComponent<RectMask2D>();
        var cover = clip.gameObject.AddComponent<Image>();
        cover.raycastTarget = false;
        cover.color = Moon ? new Color(.36f, .39f, .48f) : new Color(.56f, .60f, .50f);
        var size = art.rectTransform.rect.width * 1.85f;
        var landscape = Graphic(clip, "Landscape", art.sprite,
            new Vector2(size, size * art.sprite.rect.height / art.sprite.rect.width));
        landscape.rectTransform.pivot = new Vector2(1f, 0f);
        landscape.rectTransform.anchorMax = landscape.rectTransform.anchorMin
            = new Vector2(1f, 0f);
        landscape.color = new Color(1f, 1f, 1f, .72f);
    }
    /// <summary>
    /// Creates the Spine graphic once, copying the template's asset and materials. Each call
    /// reapplies the skin, loops "move", and fits the pose bounds into the slot.
    /// </summary>
    void PrepareRunner(RectTransform slot)
    {
        var player = slot.GetComponentInChildren<SkeletonGraphic>(true);
        if (player == null)
        {
            player = Rect(slot, "Player", Vector2.zero).gameObject.AddComponent<SkeletonGraphic>();
            player.skeletonDataAsset = playerTemplate.skeletonDataAsset;
            player.material = playerTemplate.material;
            player.additiveMaterial = playerTemplate.additiveMaterial;
            player.multiplyMaterial = playerTemplate.multiplyMaterial;
            player.screenMaterial = playerTemplate.screenMaterial;
            player.allowMultipleCanvasRenderers = playerTemplate.allowMultipleCanvasRenderers;
            player.raycastTarget = false; player.unscaledTime = true;
            player.Initialize(false);
        }
        player.SetSkin();
        player.Skeleton.ScaleX = 1f;
        player.AnimationState.SetAnimation(0, "move", true);
        player.Update(0); // Apply the first pose before deriving its real bounds.
        if (!player.MatchRectTransformWithBounds()) return;
        var rect = player.rectTransform;
        // A uniform scale by the tighter axis keeps the pose inside the slot; a 350x350 slot and
        // 200x500 bounds give 0.7. The offset then centers the bounds.
        var scale = Mathf.Min(slot.rect.width / rect.rect.width, slot.rect.height / rect.rect.height);
        rect.localScale = Vector3.one * scale;
        rect.anchoredPosition = -rect.rect.center * scale;
    }
    /// <summary>
    /// Sets settling and renders the Saving state, then runs the claim as a critical mutation. The
    /// mutation rechecks the user and record, and that ReadyAt and Route still match the values
    /// from the click.
    /// </summary>
    void ClaimReturn()
    {
        var run = progress; // This same object must still own the saved record at commit time.
        if (settling != null || Now <= 0 || !run.IsDue(Now)) return;
        var uid = owner; var session = generation; var ready = run.ReadyAt; var route = run.Route;
        settling = run; claimFailed = false; Render();
        var applied = false; var currency = CostType.None; var amount = 0; var experience = 0;
        Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(delegate
        {
            if (!Matches() || run.ReadyAt != ready || run.Route != route) return;
            var coin = Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData");
            applied = run.TryClaimReturn(Now, coin, out currency, out amount, out experience);
            if (applied) LocalNotificationManager.CancelScoutNotification();
        }, delegate (bool saved)
        {
            // If a record change already cleared or replaced settling, this completion is stale
            // and ignored.
            if (this == null || settling != run) return;
            settling = null;
            if (!Matches()) return;
            if (run.ReadyAt != ready || run.Route != route) { Render(); return; }
            if (!applied) { claimFailed = true; Render(); return; }
            // The win event is logged only when the save reported success, but the reward popup
            // opens whenever the claim applied.
            if (saved) Log("scout_win");
            Render();
            var reward = new CostItem.Data { type = CostItem.Type.COST, costType = currency, amount = amount };
            var title = experience > 0
                ? FirstScoutCopy.ReturnReward + " · " + FirstScoutCopy.ScoutExperienceName + " +" + experience
                : FirstScoutCopy.ReturnReward;
            Singleton<PopupManager>.Instance.Open<PopupReward>(popup => popup.SetData(reward, title));
        });
        // Rechecks that the component is alive and the same user, generation and record are
        // current.
        bool Matches() => this != null && uid == Uid && session == Generation && run == CurrentProgress;
    }
    void Label(string path, string value) { panel.Find(path).GetComponent<Text>().text = value; }
    /// <summary>
    /// The route parameter becomes "none" when there is no record or route.
    /// </summary>
    void Log(string name) { if (Singleton<FirebaseManager>.HasInstance) Singleton<FirebaseManager>.Instance.LogEvent(name, "route", string.IsNullOrEmpty(progress?.Route) ? "none" : progress.Route); }
    static RectTransform Rect(Transform parent, string name, Vector2 size)
    {
        // New children take the parent's layer. SetParent with false keeps the given local size
        // instead of preserving world placement.
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.gameObject.layer = parent.gameObject.layer;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }
    static void Stretch(RectTransform rect)
    { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
    static Image Graphic(Transform parent, string name, Sprite sprite, Vector2 size)
    {
        var image = Rect(parent, name, size).gameObject.AddComponent<Image>();
        image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false;
        return image;
    }
    /// <summary>
    /// Adds the outline at most once per label and reuses it after that.
    /// </summary>
    static Outline OutlineLabel(Text label)
    {
        var outline = label.GetComponent<Outline>();
        if (outline != null) return outline;
        outline = label.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color32(32, 32, 29, 255);
        outline.effectDistance = new Vector2(2f, -2f);
        return outline;
    }
    /// <summary>
    /// Enum names are part of the panel names Render looks up.
    /// </summary>
    enum Page { Choose, Away, Report }
}

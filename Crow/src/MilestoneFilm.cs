/*
 * Plays one-time storyboard overlays and tracks, in PlayerPrefs, whether each has been seen.
 * Callers mark a film Pending through Queue or ObserveGuild, then run PlayPending or
 * PlayPendingWithOutcome, which call Play. Play creates a MilestoneFilm object in the host's scene
 * and steps its PlayStoryboard coroutine by hand. The title film uses its own device-wide key
 * through PlayTitleOnEntry. The static active field lets only one film show at a time; later calls
 * wait for it. Each film crops panels from one storyboard image, advances on tap or after five
 * seconds, and records Seen when it completes or is skipped.
 */
using System;
using System.Collections;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// One-time storyboard overlays. They are deliberately independent from scene
/// order: a player might enter the shop, arena, or bag first after a server lock.
/// Progress is stored locally per account and never changes combat rules.
/// </summary>
public sealed class MilestoneFilm : MonoBehaviour
{
    /// <summary>
    /// Value names are turned into strings inside PlayerPrefs keys and dialogue text keys, so
    /// renaming a value changes which stored status and text it reads.
    /// </summary>
    public enum Clip
    {
        Title = 0,
        Bag = 1,
        Guild = 2
    }

    /// <summary>
    /// Order matters: Queue promotes only values below Pending. Values are stored as ints, and a
    /// missing key reads as 0, which is Unseen.
    /// </summary>
    enum Status
    {
        Unseen = 0,
        Locked = 1,
        Pending = 2,
        Seen = 3
    }

    /// <summary>
    /// The film currently on screen; Play waits while it is set, and CleanUp clears it.
    /// </summary>
    static MilestoneFilm active;
    /// <summary>
    /// Film playback is allowed only while this host exists, and Update destroys the film once the
    /// host is destroyed or inactive.
    /// </summary>
    MonoBehaviour host;
    /// <summary>
    /// Null for the title film, which is gated by CanPlayTitle instead of by account.
    /// </summary>
    string owner;
    string key;
    /// <summary>
    /// Set by the Skip button or SkipActive; PlayStoryboard's panel loop stops through Cancelled.
    /// </summary>
    bool skipped;
    /// <summary>
    /// True only when the panel loop finished without a skip.
    /// </summary>
    bool ended;
    bool failed;
    /// <summary>
    /// Compared against unscaled time, so a zero timeScale does not stall auto-advance.
    /// </summary>
    const float AutoAdvanceSeconds = 5f;
    /// <summary>
    /// Set by a tap on the backdrop and reset at the start of each panel.
    /// </summary>
    bool advancePanel;
    Texture2D boardTexture;
    Font overlayFont;

    /// <summary>
    /// Pixel rectangles inside the storyboard image, measured from the top-left corner;
    /// PlayStoryboard converts them to bottom-left UV space.
    /// </summary>
    static readonly Rect[] TitlePanels =
    {
        new Rect(8, 9, 499, 438), new Rect(516, 10, 499, 437), new Rect(7, 516, 500, 412),
        new Rect(516, 516, 499, 412), new Rect(7, 1006, 498, 460), new Rect(512, 1007, 504, 459)
    };
    static readonly Rect[] BagPanels =
    {
        new Rect(11, 10, 496, 373), new Rect(519, 10, 496, 373), new Rect(10, 465, 497, 399),
        new Rect(519, 465, 496, 399), new Rect(4, 870, 896, 896)
    };
    static readonly Rect[] GuildPanels =
    {
        new Rect(6, 6, 502, 493), new Rect(516, 6, 501, 493), new Rect(6, 556, 502, 417),
        new Rect(516, 556, 501, 417), new Rect(6, 1032, 502, 454), new Rect(516, 1032, 501, 454)
    };

    public static string CurrentOwner
    {
        // Null when no auth manager exists, which makes every account-bound check below fail.
        get { return Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null; }
    }
    static string Key(string uid, Clip clip)
    {
        // For example, uid "abc" and Clip.Bag give "MilestoneFilm.live.abc.Bag".
        return "MilestoneFilm.live." + uid + "." + clip;
    }
    static void Store(string name, Status status)
    {
        PlayerPrefs.SetInt(name, (int)status);
        // Saved at once so a status change survives an abrupt exit.
        PlayerPrefs.Save();
    }

    public static bool IsPending(string uid, Clip clip)
    {
        return !AppReviewMode.IsEnabled
            && !string.IsNullOrEmpty(uid) && uid == CurrentOwner
            && PlayerPrefs.GetInt(Key(uid, clip)) == (int)Status.Pending;
    }

    /// <summary>
    /// The launcher is a player-independent device milestone. It consumes its own
    /// backup state so a fast real sign-in can still play even when network startup
    /// is interrupted. It never publishes identity or changes the account ledger.
    /// </summary>
    public static IEnumerator PlayTitleOnEntry(MonoBehaviour host, Action onSkip)
    {
        const string deviceKey = "MilestoneFilm.live.DeviceTitle";
        // The device key does not contain a uid, so it applies across accounts and before sign-in.
        if (PlayerPrefs.GetInt(deviceKey) == (int)Status.Seen || !CanPlayTitle) yield break;
        var uid = CurrentOwner;
        // If the signed-in account already saw the title, the device key is marked too and nothing
        // plays.
        if (!string.IsNullOrEmpty(uid) && PlayerPrefs.GetInt(Key(uid, Clip.Title)) == (int)Status.Seen)
        {
            Store(deviceKey, Status.Seen);
            yield break;
        }
        // A null uid sends Play down its title branch; onSkip runs only when the film finished and
        // was skipped.
        yield return Play(host, Clip.Title, null, deviceKey, skipped =>
        {
            if (skipped) onSkip?.Invoke();
        });
    }
    static bool CanPlayTitle { get { return !AppReviewMode.IsEnabled && AppRuntimeConfig.IsMinimumVersionSatisfied; } }

    /// <summary>
    /// Callers decide when a milestone becomes visible.
    /// </summary>
    public static void Queue(string uid, Clip clip)
    {
        if (string.IsNullOrEmpty(uid) || uid != CurrentOwner || AppReviewMode.IsEnabled) return;
        var name = Key(uid, clip);
        // A Seen or already Pending film is left alone, so queueing twice does not replay it.
        if (PlayerPrefs.GetInt(name) < (int)Status.Pending)
            Store(name, Status.Pending);
    }

    /// <summary>
    /// Guild tasks are account-write protected. A locked day remains silent, then
    /// one authoritative unlock can queue its film after a later network refresh.
    /// </summary>
    public static bool ObserveGuild(string uid, bool unlocked)
    {
        if (string.IsNullOrEmpty(uid) || uid != CurrentOwner || AppReviewMode.IsEnabled) return false;
        var name = Key(uid, Clip.Guild);
        // Example: a locked observation on Unseen stores Locked; a later unlocked observation
        // queues Pending and returns true. An unlocked observation on Unseen stores nothing and
        // returns false.
        var status = (Status)PlayerPrefs.GetInt(name);
        if (!unlocked && status == Status.Unseen) Store(name, Status.Locked);
        if (unlocked && status == Status.Locked) Queue(uid, Clip.Guild);
        // True only for an unlock while the stored status is Locked or Pending; Seen returns
        // false.
        return unlocked && (status == Status.Locked || status == Status.Pending);
    }

    public static IEnumerator PlayPending(MonoBehaviour host, Clip clip)
    {
        return PlayPendingWithOutcome(host, clip, null);
    }

    /// <summary>
    /// Returns whether the player manually skipped the locked film. A server
    /// rollback may use that to return to the actionable incomplete state rather
    /// than exposing a reward to a transcript the player never viewed in full.
    /// </summary>
    public static IEnumerator PlayPendingWithOutcome(MonoBehaviour host, Clip clip, Action<bool> onViewed)
    {
        var uid = CurrentOwner;
        if (string.IsNullOrEmpty(uid) || AppReviewMode.IsEnabled) yield break;
        var name = Key(uid, clip);
        // Only a Pending film plays; Unseen, Locked and Seen end here.
        if (PlayerPrefs.GetInt(name) != (int)Status.Pending) yield break;
        yield return Play(host, clip, uid, name, onViewed);
    }

    static IEnumerator Play(MonoBehaviour host, Clip clip, string uid, string name, Action<bool> onViewed)
    {
        if (active != null)
        {
            // Also stops waiting if this host is destroyed, so a waiting caller is not stranded.
            yield return new WaitUntil(() => active == null || host == null);
        }
        // Status is checked again after waiting because another film or account change may have
        // altered it.
        if (host == null || PlayerPrefs.GetInt(name) == (int)Status.Seen) yield break;
        if (clip == Clip.Title ? !CanPlayTitle : (uid != CurrentOwner || PlayerPrefs.GetInt(name) != (int)Status.Pending)) yield break;
        var go = new GameObject("MilestoneFilm", typeof(RectTransform));
        // Placed in the host's scene so it unloads with that scene.
        SceneManager.MoveGameObjectToScene(go, host.gameObject.scene);
        var film = go.AddComponent<MilestoneFilm>();
        active = film;
        film.host = host;
        film.owner = uid;
        film.key = name;
        var viewed = false;
        var finished = false;
        // The inner coroutine is stepped manually because C# forbids yield return inside a try
        // block that has a catch clause; only MoveNext is wrapped, and a thrown exception becomes
        // a Report.
        IEnumerator run = film.PlayStoryboard(clip);
        try
        {
            // Unity's null check turns true once the film object is destroyed, for example by
            // Update, which ends the loop without a callback.
            while (film != null)
            {
                bool moved;
                try { moved = run.MoveNext(); }
                catch (Exception exception) { film.Report(exception.Message); break; }
                if (!moved) break;
                yield return run.Current;
            }
            // Finished means no failure, a completed or skipped run, and the same owner or title
            // permission as at start.
            finished = film != null && !film.failed && (film.ended || film.skipped) && film.PlaybackAllowed;
            // onViewed receives true when the player skipped and false when the film played to the
            // end.
            viewed = finished && film.skipped;
        }
        finally
        {
            (run as IDisposable)?.Dispose();
            // The finally block also runs when the outer coroutine is stopped and disposed, so the
            // texture and object are released then too.
            if (film != null)
            {
                film.CleanUp();
                Destroy(go);
            }
        }
        if (finished) onViewed?.Invoke(viewed);
    }

    bool PlaybackAllowed
    {
        // An account film cancels when the signed-in user changes mid-play.
        get { return host != null && (owner == null ? CanPlayTitle : owner == CurrentOwner); }
    }
    bool Cancelled { get { return skipped || failed || !PlaybackAllowed; } }

    IEnumerator PlayStoryboard(Clip clip)
    {
        bool title = clip == Clip.Title;
        Rect[] panels;
        string asset;
        switch (clip)
        {
            case Clip.Title:
                (panels, asset) = (TitlePanels, "FirstTitleStoryboard");
                break;
            case Clip.Bag:
                (panels, asset) = (BagPanels, "BagUnlockStoryboard");
                break;
            case Clip.Guild:
                (panels, asset) = (GuildPanels, "GuildUnlockStoryboard");
                break;
            default: throw new ArgumentOutOfRangeException("clip");
        }
        // BuildScreen also sets overlayFont, which CreateBoardCaption reads, so it must run first.
        var screen = BuildScreen(out var progress, out var tapHint);
        // The storyboard is raw image bytes stored as a TextAsset and decoded by LoadImage, which
        // resizes the 2x2 texture.
        var source = Resources.Load<TextAsset>(asset);
        if (source == null) { Report("Missing storyboard for " + clip); yield break; }
        boardTexture = new Texture2D(2, 2, TextureFormat.RGB24, false);
        if (!boardTexture.LoadImage(source.bytes, true)) { Report("Invalid storyboard for " + clip); yield break; }
        boardTexture.wrapMode = TextureWrapMode.Clamp;
        boardTexture.filterMode = FilterMode.Bilinear;
        screen.texture = boardTexture;
        screen.enabled = true;
        var fit = screen.GetComponent<AspectRatioFitter>();
        var subtitle = CreateBoardCaption(screen.rectTransform, false);
        var meow = title ? CreateBoardCaption(screen.rectTransform, true) : null;
        float width = boardTexture.width, height = boardTexture.height;
        for (int index = 0; index < panels.Length && !Cancelled; index++)
        {
            progress.text = string.Format("{0}/{1}", index + 1, panels.Length);
            tapHint.text = TextManager.Get(index == panels.Length - 1 ? "MilestoneFilm/TapFinish" : "MilestoneFilm/TapNext");
            // UVs flip the y-axis: for a 1024x1536 image, Title panel 1 (y 9, height 438) gets v =
            // 1 - 447/1536 ≈ 0.709.
            var rect = panels[index]; screen.uvRect = new Rect(rect.x / width, 1 - rect.yMax / height, rect.width / width, rect.height / height);
            // For example, 499 by 438 pixels gives a ratio of about 1.14, so the fitter widens the
            // frame.
            fit.aspectRatio = rect.width / rect.height;
            // The last title panel hides the bottom caption and shows the speech bubble 0.7
            // seconds in.
            var waitForMeow = title && index == panels.Length - 1;
            subtitle.enabled = !waitForMeow;
            var caption = waitForMeow ? meow : subtitle;
            var dialogueKey = string.Format("MilestoneFilm/Dialogue/{0}/{1}", clip, index + 1);
            var dialogue = TextManager.Get(dialogueKey);
            // A result equal to the key is treated as missing text and leaves the caption blank.
            caption.text = dialogue == dialogueKey ? string.Empty : dialogue;
            advancePanel = false;
            var start = Time.unscaledTime;
            while (!Cancelled)
            {
                var age = Time.unscaledTime - start;
                if (waitForMeow && age >= 0.7f) caption.enabled = true;
                // One tap or five seconds moves to the next panel.
                if (advancePanel || age >= AutoAdvanceSeconds) break;
                yield return null;
            }
        }
        // Seen is stored on both completion and skip, but not after a failure or an owner change.
        if (PlaybackAllowed && !failed) { ended = !skipped; Store(key, Status.Seen); }
    }

    Text CreateBoardCaption(RectTransform frame, bool speech)
    {
        var card = Child(speech ? "Meow" : "Caption", frame);
        // The speech bubble sits in the right, upper-middle part of the film; the caption strip
        // hangs just below the film's bottom edge.
        if (speech) { card.anchorMin = new Vector2(.47f, .5f); card.anchorMax = new Vector2(.96f, .8f); }
        else { card.anchorMin = Vector2.zero; card.anchorMax = Vector2.right; card.offsetMin = new Vector2(8, -102); card.offsetMax = new Vector2(-8, -8); }
        var text = card.gameObject.AddComponent<Text>();
        text.font = overlayFont; text.fontStyle = FontStyle.Bold;
        text.fontSize = speech ? 50 : 36;
        text.resizeTextForBestFit = true; text.resizeTextMinSize = 22;
        text.resizeTextMaxSize = speech ? 52 : 36;
        // The speech bubble starts hidden until PlayStoryboard reveals it.
        text.enabled = !speech;
        text.color = new Color32(45, 31, 30, 255);
        text.alignment = TextAnchor.MiddleCenter;
        text.raycastTarget = false;
        return text;
    }

    RawImage BuildScreen(out Text progress, out Text tapHint)
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        // A very high sorting order puts the overlay above other screen-space canvases.
        canvas.sortingOrder = 32000;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(720, 1280);
        gameObject.AddComponent<GraphicRaycaster>();
        // The full-screen backdrop carries the tap Button, so taps outside the Skip button advance
        // panels.
        var backdrop = Child("Backdrop", transform);
        var image = backdrop.gameObject.AddComponent<Image>();
        image.color = new Color32(251, 246, 229, 255);
        var font = Singleton<TextManager>.Instance.GetFont();
        // The font falls back from the text manager to a loaded asset found by name, then to
        // Unity's built-in font.
        if (font == null)
        {
            // Some boot overlays can render before the first scene font asset is
            // discovered. LegacyRuntime is only a final safety net.
            font = Array.Find(Resources.FindObjectsOfTypeAll<Font>(), item => item.name == "NotoSansCJKkr-Bold");
        }
        if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        overlayFont = font;
        var button = backdrop.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(() => { advancePanel = true; });
        var safe = Child("Safe area", backdrop);
        var area = Screen.safeArea;
        // Safe-area pixels become normalized anchors; Mathf.Max(1, ...) avoids dividing by a zero
        // screen size.
        safe.anchorMin = new Vector2(area.xMin / Mathf.Max(1, Screen.width), area.yMin / Mathf.Max(1, Screen.height));
        safe.anchorMax = new Vector2(area.xMax / Mathf.Max(1, Screen.width), area.yMax / Mathf.Max(1, Screen.height));
        var page = Child("Page margin", safe);
        page.anchorMin = new Vector2(.035f, 0); page.anchorMax = new Vector2(.965f, 1);
        // Bottom and top offsets leave room for the tap hint and the progress and Skip controls.
        page.offsetMin = new Vector2(0, 169); page.offsetMax = new Vector2(0, -84);
        var filmTransform = Child("Film", page);
        var fit = filmTransform.gameObject.AddComponent<AspectRatioFitter>();
        fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        // The initial ratio applies only until the first panel sets its own.
        fit.aspectRatio = 9f / 16f;
        var image2 = filmTransform.gameObject.AddComponent<RawImage>();
        image2.raycastTarget = false;
        // The film stays hidden until PlayStoryboard has loaded the texture.
        image2.enabled = false;
        progress = CreatePageLabel("Progress", safe, TextAnchor.MiddleLeft);
        progress.rectTransform.anchorMin = progress.rectTransform.anchorMax = Vector2.up;
        progress.rectTransform.pivot = Vector2.up;
        progress.rectTransform.sizeDelta = new Vector2(120, 60);
        progress.rectTransform.anchoredPosition = new Vector2(24, -16);
        tapHint = CreatePageLabel("Tap hint", safe, TextAnchor.MiddleCenter);
        tapHint.rectTransform.anchorMin = Vector2.zero; tapHint.rectTransform.anchorMax = Vector2.right;
        tapHint.rectTransform.offsetMin = new Vector2(20, 12);
        tapHint.rectTransform.offsetMax = new Vector2(-20, 60);
        var skipButton = Child("Skip", safe);
        skipButton.anchorMin = skipButton.anchorMax = Vector2.one;
        skipButton.pivot = Vector2.one;
        skipButton.sizeDelta = new Vector2(144, 60);
        skipButton.anchoredPosition = new Vector2(-16, -16);
        var buttonImage = skipButton.gameObject.AddComponent<Image>();
        buttonImage.color = new Color(.1f, .09f, .12f, .90f);
        var skipControl = skipButton.gameObject.AddComponent<Button>();
        skipControl.targetGraphic = buttonImage;
        skipControl.onClick.AddListener(() => { skipped = true; });
        var skipLabel = Child("Label", skipButton).gameObject.AddComponent<Text>();
        skipLabel.raycastTarget = false;
        skipLabel.font = font;
        skipLabel.color = Color.white;
        skipLabel.fontSize = 26;
        skipLabel.alignment = TextAnchor.MiddleCenter;
        skipLabel.text = TextManager.Get("Arena/DevView/Skip");
        // A missing text entry, returned empty or as the key itself, falls back to "Skip".
        if (string.IsNullOrEmpty(skipLabel.text) || skipLabel.text == "Arena/DevView/Skip") skipLabel.text = "Skip";
        return image2;
    }

    Text CreatePageLabel(string name, RectTransform parent, TextAnchor alignment)
    {
        var label = Child(name, parent).gameObject.AddComponent<Text>();
        label.font = overlayFont;
        label.fontSize = 24;
        label.alignment = alignment;
        label.color = new Color32(84, 66, 50, 255);
        label.raycastTarget = false;
        return label;
    }

    static RectTransform Child(string name, Transform parent)
    {
        var result = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        // Each child starts stretched over its whole parent with zero offsets; callers then
        // override anchors.
        result.SetParent(parent, false); result.anchorMin = Vector2.zero; result.anchorMax = Vector2.one; result.offsetMin = result.offsetMax = Vector2.zero;
        return result;
    }

    /// <summary>
    /// Setting failed makes Cancelled true and stops Play from reporting an outcome.
    /// </summary>
    void Report(string message) { failed = true; UnityEngine.Debug.LogWarning("[MilestoneFilm] " + message); }

    /// <summary>
    /// Returns false when no film is showing; otherwise the film stops at its next frame and still
    /// records Seen.
    /// </summary>
    public static bool SkipActive()
    {
        if (active == null) return false;
        active.skipped = true;
        return true;
    }

    void Update()
    {
        // A destroyed or inactive host removes the overlay, so a film never outlives its screen.
        if (host == null || !host.gameObject.activeInHierarchy) Destroy(gameObject);
    }

    void OnDestroy() { CleanUp(); }

    /// <summary>
    /// It can run twice, from Play's finally and from OnDestroy; the checks make the second call
    /// harmless.
    /// </summary>
    void CleanUp()
    {
        if (active == this) active = null;
        if (boardTexture != null) { Destroy(boardTexture); boardTexture = null; }
    }
}

/*
 * Lets the user choose a guild emblem numbered from 1: the preview button opens an overlay of
 * choice buttons. A click on an unlocked choice stores it, updates the preview, moves the
 * selection frame onto that choice and closes the overlay. Choice i maps to emblem i + 1, and
 * GuildContract supplies each emblem's minimum guild level and the clamped valid range. ResetTo
 * records the guild level, locks and tints choices above it, fills unlock labels, selects the
 * given emblem and hides the overlay. Listeners are attached lazily by Init, once per instance,
 * from whichever public method runs first.
 */
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the existing preview button as the single emblem trigger.
/// The choices are shown in an overlay that is brought to the front when opened;
/// choices above the guild's level are locked.
/// </summary>
public class GuildEmblemPicker : MonoBehaviour
{
    /// <summary>
    /// Tint applied to a choice's image while the guild level is below that emblem's minimum.
    /// </summary>
    private static readonly Color LockedTint = new Color(0.45f, 0.45f, 0.45f, 1f);

    [SerializeField] private Button previewButton;
    [SerializeField] private Image previewImage;
    [SerializeField] private GameObject overlay;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button[] choices;
    [SerializeField] private GameObject[] lockMarks;
    [SerializeField] private Text[] lockLabels;
    [SerializeField] private RectTransform selectionFrame;

    /// <summary>
    /// Starts at 1, so a picker read before any SetSelected reports the first emblem.
    /// </summary>
    public int Selected { get; private set; } = 1;
    public int ChoiceCount => choices?.Length ?? 0;
    public bool HasLockMarks => lockMarks != null && lockLabels != null
        && lockMarks.Length == ChoiceCount && lockLabels.Length == ChoiceCount;
    /// <summary>
    /// Guild level used for locking; ResetTo keeps it at least 1, and the click handlers recheck
    /// it.
    /// </summary>
    private int unlockLevel = 1;
    private bool initialized;

    private void Init()
    {
        if (initialized) return;
        // Set before wiring so repeated SetSelected or ResetTo calls never add duplicate
        // listeners.
        initialized = true;
        previewButton.onClick.AddListener(() => SetOverlay(true));
        if (closeButton != null) closeButton.onClick.AddListener(() => SetOverlay(false));
        for (int i = 0; i < choices.Length; i++)
        {
            // Copied per iteration so each lambda captures its own emblem number rather than the
            // shared for-loop variable.
            int emblem = i + 1;
            GuildEmblem.Apply(choices[i].GetComponent<Image>(), emblem);
            choices[i].onClick.AddListener(() =>
            {
                // Guards clicks independently of interactable, so a choice left enabled cannot
                // select a locked emblem.
                if (GuildContract.EmblemMinLevel(emblem) > unlockLevel) return;
                SetSelected(emblem);
                SetOverlay(false);
            });
        }
    }

    public void SetSelected(int emblem)
    {
        Init();
        Selected = GuildContract.ClampEmblem(emblem);
        GuildEmblem.Apply(previewImage, Selected);
        // After clamping, an emblem beyond the last choice button leaves the frame where it was.
        int selectedIndex = Selected - 1;
        if (selectionFrame != null && selectedIndex < choices.Length)
        {
            // Reparenting without keeping world position keeps the frame's local layout, and
            // moving it last draws it over the choice image.
            selectionFrame.SetParent(choices[selectedIndex].transform, false);
            selectionFrame.SetAsLastSibling();
        }
    }

    public void ResetTo(int emblem, int guildLevel)
    {
        Init();
        // A level of 0 or below is treated as level 1.
        unlockLevel = Mathf.Max(1, guildLevel);
        for (int index = 0; index < choices.Length; index++)
        {
            int requiredLevel = GuildContract.EmblemMinLevel(index + 1);
            bool locked = requiredLevel > unlockLevel;
            choices[index].interactable = !locked;
            var choiceImage = choices[index].targetGraphic as Image;
            // Only choices whose target graphic is an Image are tinted.
            if (choiceImage != null) choiceImage.color = locked ? LockedTint : Color.white;
            if (lockMarks != null && index < lockMarks.Length && lockMarks[index] != null)
                lockMarks[index].SetActive(locked);
            if (lockLabels != null && index < lockLabels.Length && lockLabels[index] != null)
                lockLabels[index].text = GuildText.Get("Emblem/Unlock", requiredLevel);
        }
        SetSelected(emblem);
        SetOverlay(false);
    }

    private void SetOverlay(bool visible)
    {
        if (overlay == null) return;
        overlay.SetActive(visible);
        // Moving the overlay to the end of its parent's children draws it above sibling UI.
        if (visible) overlay.transform.SetAsLastSibling();
    }
}

/*
 * Popup view that passes button clicks to the FirstScout set by SetData, and asks that owner to
 * redraw it on update. SetData gives the fallback font to any label that has none, scales the
 * frame to fit and refreshes. Disabling the popup releases the view to the owner and clears it, so
 * later clicks do nothing.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public sealed class PopupScout : Popup
{
    [SerializeField] private RectTransform frame;
    [SerializeField] private Sprite selectedTab;
    [SerializeField] private Sprite inactiveTab;
    /// <summary>
    /// Keeps values that were serialized under the old field name.
    /// </summary>
    [FormerlySerializedAs("koreanFont")]
    [SerializeField] private Font fallbackFont;

    private FirstScout owner;

    internal RectTransform Frame => frame;
    internal Sprite TabSprite(bool selected) => selected ? selectedTab : inactiveTab;

    internal void SetData(FirstScout scout)
    {
        owner = scout;
        // Inactive children are included, so hidden labels also get the fallback font.
        Text[] labels = frame.GetComponentsInChildren<Text>(true);
        foreach (Text label in labels)
        {
            if (label.font == null)
            {
                label.font = fallbackFont;
            }
        }
        FitFrame();
        UpdatePopup();
    }

    private void FitFrame()
    {
        if (frame == null)
        {
            return;
        }
        // A zero-size rect, for example before layout has run, skips scaling.
        Rect rect = ((RectTransform)transform).rect;
        if (rect.width <= 0f || rect.height <= 0f)
        {
            return;
        }
        // The scale is the smallest of 1, width/1010 and height/1470, so the frame is never
        // enlarged. For example, an 808×1470 rect gives a scale of 0.8.
        const float contentWidth = 1010f;
        const float contentHeight = 1470f;
        frame.localScale = Vector3.one * Mathf.Min(
            1f, rect.width / contentWidth, rect.height / contentHeight);
    }

    /// <summary>
    /// Rescales whenever the popup's rect changes size.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        FitFrame();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        if (owner != null)
        {
            owner.RefreshView(this);
        }
    }

    /// <summary>
    /// The owner is released before being cleared, so it can stop driving this view.
    /// </summary>
    private void OnDisable()
    {
        if (owner != null)
        {
            owner.ReleaseView(this);
        }
        owner = null;
    }

    public void ClickMoon()
    {
        if (owner != null)
        {
            owner.Select("moon");
        }
    }

    public void ClickMoss()
    {
        if (owner != null)
        {
            owner.Select("moss");
        }
    }

    public void ClickHours(int hours)
    {
        if (owner != null)
        {
            owner.SelectHours(hours);
        }
    }

    public void ClickAction()
    {
        if (owner != null)
        {
            owner.Act();
        }
    }
}

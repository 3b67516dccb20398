/*
 * Shows a tip popup with a title and body; the three SetData overloads differ in where the title
 * comes from and whether the body alignment is given.
 */
using UnityEngine;
using UnityEngine.UI;

public class PopupTip : Popup
{
    [SerializeField]
    Text titleText;
    [SerializeField]
    Text tipText;

    public void SetData(string tip)
    {
        // The default title comes from localized text.
        titleText.text = TextManager.Get("Tip_Title");
        tipText.text = tip;
        tipText.alignment = TextAnchor.UpperCenter;
    }

    public void SetData(string title, string tip)
    {
        titleText.text = title;
        tipText.text = tip;
        tipText.alignment = TextAnchor.UpperCenter;
    }

    public void SetData(string title, string tip, TextAnchor anchor)
    {
        tipText.alignment = anchor;
        titleText.text = title;
        tipText.text = tip;
    }
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Settings popup. It shows the player's nickname, which is refreshed after the nickname changes.
/// </summary>
public class PopupOption : Popup
{
    [SerializeField] private Text nicknameText = null;

    public override void Open()
    {
        base.Open();

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        nicknameText.text = Singleton<BackendManager>.Instance.nickName;
    }
}

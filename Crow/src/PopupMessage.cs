/*
 * Shows a modal message popup whose title and body are each written into two Text components, with
 * either a single close button or a yes/no pair. SetData fills the texts and stores a callback.
 * ClickYes, ClickNo and Close hide the popup and then pass the callback whether yes was chosen.
 * The defaultNotClose flag, which SetData resets, turns Close into a no-op so that only the yes/no
 * buttons can dismiss the popup.
 */
using static Chart;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupMessage : Popup
{
    /// <summary>
    /// Receives true when the popup was dismissed through ClickYes, and false for ClickNo or for a
    /// Close that follows no yes press.
    /// </summary>
    public delegate void MessageCallback(bool confirm);

    private MessageCallback messageCallback;

    [SerializeField] private Text titleText1;
    [SerializeField] private Text titleText2;
    [SerializeField] private Text messageText1;
    [SerializeField] private Text messageText2;
    [SerializeField] private GameObject closeButton;
    [SerializeField] private GameObject choiceButtons;

    [SerializeField] private Text confirmText;
    [SerializeField] private Text noText;
    [SerializeField] private Text yesText;

    /// <summary>
    /// When true, Close returns at once and only ClickYes or ClickNo can hide the popup. SetData
    /// sets it back to false, so callers must set it after calling SetData.
    /// </summary>
    public bool defaultNotClose = false;
    private bool isYes = false;

    public void SetData(string title, string msg, bool showButton, MessageCallback callback)
    {
        // Cleared so that dismissing through Close without pressing yes reports false to the
        // callback.
        isYes = false;
        messageCallback = callback;
        titleText1.text = title;
        titleText2.text = title;
        messageText1.text = msg;
        messageText2.text = msg;
        // The close button and the choice buttons are never shown together: showButton true shows
        // yes/no and hides close.
        closeButton.SetActive(!showButton);
        choiceButtons.SetActive(showButton);
        // Resets all three button labels to defaults on every SetData; custom labels from
        // SetButtonText must be applied after this call.
        confirmText.text = TextManager.Get("MainTitle/LoginFail/Btn/Confirm");
        noText.text = TextManager.Get("MainTitle/LoginFail/Btn/Cancel");
        yesText.text = TextManager.Get("MainTitle/LoginFail/Btn/Confirm");
        defaultNotClose = false;
    }

    public void SetButtonText(string confirm, string no, string yes)
    {
        confirmText.text = confirm;
        noText.text = no;
        yesText.text = yes;
    }

    public void SetData(string msg, bool showButton, MessageCallback callback)
    {
        SetData("", msg, showButton, callback);
    }

    public void ClickYes()
    {
        isYes = true;
        if (defaultNotClose)
        {
            gameObject.SetActive(false);
            if (messageCallback != null)
            {
                Debug.Log("Message.Close");
                messageCallback(isYes);
                // The popup is hidden before the callback runs. If the callback reactivates it,
                // for example to show another message through SetData, the stored callback is kept
                // instead of being cleared.
                if (gameObject.activeSelf == false)
                {
                    messageCallback = null;
                }
            }
        }
        else
        {
            Close();
        }
    }

    public void ClickNo()
    {
        isYes = false;
        
        if (defaultNotClose)
        {
            gameObject.SetActive(false);
            if (messageCallback != null)
            {
                Debug.Log("Message.Close");
                messageCallback(isYes);
                if (gameObject.activeSelf == false)
                {
                    messageCallback = null;
                }
            }
        }
        else
        {
            Close();
        }
    }

    public override void Close()
    {
        // With defaultNotClose set, generic close paths do nothing and the callback is not
        // invoked.
        if (defaultNotClose)
        {
            return;
        }
        gameObject.SetActive(false);
        if(messageCallback != null)
        {
            Debug.Log("Message.Close");
            messageCallback(isYes);
            if (gameObject.activeSelf == false)
            {
                messageCallback = null;
            }
        }
    }
}

/*
 * Coordinates a row of TabButtons. When no buttons are assigned it finds them among its children,
 * and it shows only as many as needed. On Click it switches every button to the chosen id and
 * forwards that id to the registered callback. When a message is set, Click first asks for
 * confirmation through PopupManager and continues only if the player confirms. Focus and ClickSkip
 * only switch highlights, without a prompt or callback.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TabButtonParent : MonoBehaviour
{
    [SerializeField] private TabButton[] buttons = default;
    private UnityAction<int> clickEvent = null;
    private string message = string.Empty;

    /// <summary>
    /// Example: count 3 with 5 buttons shows the first three and hides the rest. There is no lookup
    /// here, so it relies on the one done in Awake.
    /// </summary>
    public void SetTabCount(int count)
    {
        for (int i = 0; i < buttons.Length; ++i)
        {
            buttons[i].gameObject.SetActive(count > i);
        }
    }

    private void Awake()
    {
        // This lookup is repeated in the other methods, because they can run before Awake.
        if (buttons == null || buttons.Length == 0)
        {
            buttons = transform.GetComponentsInChildren<TabButton>();
        }
    }

    public void SetNames(string[] names)
    {
        if (buttons == null || buttons.Length == 0)
        {
            buttons = transform.GetComponentsInChildren<TabButton>();
        }

        for (int i = 0; i < buttons.Length; ++i)
        {                             
            // Buttons beyond the number of names are hidden, and the visible ones take names in
            // order.
            if (names.Length > i)
            {
                buttons[i].gameObject.SetActive(true);
                buttons[i].SetName(names[i]);
            }
            else
            {
                buttons[i].gameObject.SetActive(false);                
            }
        }        
    }

    public void SetClickEvent(UnityAction<int> clickEvent)
    {
        this.clickEvent = clickEvent;
    }

    /// <summary>
    /// A non-empty message makes every later Click ask for confirmation first; an empty one turns
    /// the prompt off.
    /// </summary>
    public void SetMessage(string msg)
    {
        message = msg;
    }

    public void ClickSkip(int id)
    {
        if (buttons == null || buttons.Length == 0)
        {
            buttons = transform.GetComponentsInChildren<TabButton>();
        }

        for (int i = 0; i < buttons.Length; ++i)
        {
            buttons[i].ActiveTab(id);
        }     
    }

    public void Focus(int id)
    {
        if (buttons == null || buttons.Length == 0)
        {
            buttons = transform.GetComponentsInChildren<TabButton>();
        }

        for (int i = 0; i < buttons.Length; ++i)
        {
            buttons[i].ActiveTab(id);
        }
    }

    public void Click(int id)
    {
        if(buttons == null || buttons.Length == 0)
        {
            buttons = transform.GetComponentsInChildren<TabButton>();
        }

        if (string.IsNullOrEmpty(message) == false)
        {
            // The highlight and callback wait for the popup's answer, and a refusal leaves the
            // tabs unchanged.
            Singleton<PopupManager>.Instance.Message(message, true, (isConfirm) =>
            {
                if (isConfirm)
                {
                    for (int i = 0; i < buttons.Length; ++i)
                    {
                        buttons[i].ActiveTab(id);
                    }

                    if (clickEvent != null)
                    {
                        clickEvent(id);
                    }
                }
            });
        }
        else
        {
            for (int i = 0; i < buttons.Length; ++i)
            {
                buttons[i].ActiveTab(id);
            }

            if (clickEvent != null)
            {
                clickEvent(id);
            }
        }

        // This guide update runs right after Click returns, even while a confirmation is still
        // pending or is refused.
        if (Singleton<UIManager>.HasInstance && Singleton<DataManager>.Instance.IsCompleteGuideMission() == false)
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }        
    }

    /// <summary>
    /// Example: idx 2 leaves buttons 0 and 1 unlocked and locks buttons 2 onward.
    /// </summary>
    public void Unlock(int idx)
    {
        for (int i = 0; i < buttons.Length; ++i)
        {
            buttons[i].SetLock(idx <= i);
        }
    }
}

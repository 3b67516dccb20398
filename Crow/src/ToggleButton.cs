/*
 * A clickable UI toggle that flips its state on each pointer click, shows onObj or offObj to
 * match, and reports the new state to listeners.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ToggleButton : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private GameObject onObj;
    [SerializeField] private GameObject offObj;
    [SerializeField] private UnityEvent<bool> onOffCallback;
    public bool isOn { get; private set; }

    /// <summary>
    /// Updates only the visuals and state, so setting it from code fires no callback.
    /// </summary>
    public void SetOn(bool on)
    {
        isOn = on;
        if (onObj != null)
        {
            onObj.SetActive(on);
        }
        if (offObj != null)
        {
            offObj.SetActive(!on);
        }
    }

    public void AddEvent(UnityAction<bool> callback)
    {
        this.onOffCallback.AddListener(callback);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        isOn = !isOn;
        SetOn(isOn);
        this.onOffCallback?.Invoke(isOn);
    }
}

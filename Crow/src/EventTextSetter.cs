/*
 * Fills a Text with a localized string whose lookup key is the format template key with the event
 * name substituted, and can recolor it by event id. Setting eventId refreshes at once; on enable
 * an id of 0 falls back to the active event.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 이벤트 ID에 따라 텍스트/색상을 갱신한다.
/// </summary>
public class EventTextSetter : MonoBehaviour
{
    [SerializeField] private Text text;
    [SerializeField] private string key;
    [SerializeField] private UnityEngine.UI.Extensions.NicerOutline outline;

    [SerializeField] private Color[] textColor;
    [SerializeField] private Color[] outlineColor;

    private int _eventId;

    /// <summary>이벤트 ID를 설정하고 텍스트/색을 즉시 갱신한다.</summary>
    public int eventId
    {
        get => _eventId;
        set
        {
            _eventId = value;
            UpdateText();
        }
    }

    private void OnEnable()
    {
        if (text == null)
            text = GetComponent<Text>();

        // The setter already calls UpdateText, so this path refreshes twice.
        if (eventId == 0)
            eventId = Singleton<DataManager>.Instance.GetActivateEventId();

        UpdateText();
    }

    /// <summary>키/이벤트ID로 텍스트와 색상을 갱신한다.</summary>
    public void UpdateText()
    {
        if (text == null)
            return;

        // With key "{0}/Title" and event name "Summer", the lookup key becomes "Summer/Title".
        text.text = TextManager.Get(string.Format(key, Singleton<DataManager>.Instance.GetEventName(eventId)));

        // The event id indexes the colors directly, so id 2 with three colors picks textColor[2];
        // ids at or past the length keep the current color.
        if (textColor != null && eventId < textColor.Length)
            text.color = textColor[eventId];
    }
}

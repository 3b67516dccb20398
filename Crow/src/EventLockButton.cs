/*
 * Shows or hides a lock overlay on an event tab button and keeps a ChartContentsLock bound to the
 * current event's category. A check runs on enable and each time an event id is set. When the
 * popup manager's contents-lock flag is off, only the contents lock's own check applies. Otherwise
 * DataManager's tab visibility decides between showing lockObj and showing the contents lock.
 * Clicking shows a localized time-over message built from the event name.
 */
using UnityEngine;

public class EventLockButton : MonoBehaviour
{
    [SerializeField] private int eventId;
    [SerializeField] private Chart.EventType eventType;
    [SerializeField] private GameObject lockObj;
    [SerializeField] private ChartContentsLock contentsLock;

    private void OnEnable()
    {
        CheckLock();
    }

    public void SetEventId(int eventId, Chart.EventType eventType)
    {
        this.eventId = eventId;
        this.eventType = eventType;
        CheckLock();
    }

    public void SetEventId(int eventId)
    {
        this.eventId = eventId;
        CheckLock();
    }

    /// <summary>
    /// 이벤트 카테고리(및 탭 하위 카테고리)로 ChartContentsLock 을 다시 바인딩한다.
    /// </summary>
    private void RebindContentsLock()
    {
        // An unassigned contents lock or an id of zero or below skips rebinding, so the contents
        // lock keeps whatever binding it had before.
        if (contentsLock == null || eventId <= 0)
            return;

        var category = Singleton<DataManager>.Instance.GetEventCategory(eventId);

        // Event types that map to a tab sub-category bind with both category and sub-category; all
        // other types bind with the category alone.
        if (SeasonEventGatePolicy.TryGetTabSubCategory(eventType, out var subCategory))
            contentsLock.Rebind(category, subCategory);
        else
            contentsLock.Rebind(category);
    }

    public void CheckLock()
    {
        // Rebinding comes first so the contents lock's check further down runs against the current
        // event's category.
        RebindContentsLock();

        // On this path lockObj is left in whatever state it already had.
        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            if (contentsLock != null)
            {
                contentsLock.gameObject.SetActive(true);
                contentsLock.CheckLock();
            }
            return;
        }

        bool show = Singleton<DataManager>.Instance.IsSeasonEventTabVisible(eventId, eventType);
        // lockObj must be assigned on this path; it is shown exactly when the tab is not visible.
        lockObj.SetActive(!show);

        if (contentsLock != null)
        {
            if (show)
            {
                contentsLock.gameObject.SetActive(true);
                contentsLock.CheckLock();
            }
            else
            {
                // A hidden tab also hides the contents lock, leaving lockObj as the only lock
                // indicator.
                contentsLock.gameObject.SetActive(false);
            }
        }
    }

    public void Click()
    {
        // The message key nests the event name between the fixed prefix and the Time_Over suffix.
        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(eventId) + "/Event_Pass/EventMission/Desc/Time_Over"));
    }
}

/*
 * Draws one mission day tab: a localized day label plus lock and alert markers driven directly by
 * the row data.
 */
using UnityEngine;
using UnityEngine.UI;

public class NewMissionDateListItem : ListItem<NewMissionDateList.Data>
{
    [SerializeField] Text dateText;                       // 날짜
    [SerializeField] GameObject lockObj;                  // 잠금된 경우
    [SerializeField] GameObject alert;                    // 알림

    public override void SetData(NewMissionDateList.Data data)
    {
        base.SetData(data);

        // The "Days" text template is expected to contain a {0} placeholder, which receives the
        // day number.
        dateText.text = string.Format(TextManager.Get("Event/NewMission/Desc/Days"), data.date);
        lockObj.SetActive(data.isLock);
        alert.SetActive(data.alert);
    }
}

/*
 * Fills one report-list row with its message text and shows its check mark when the entry is
 * selected.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatReportListItem : ListItem<ChatReportList.Data>
{
    [SerializeField] GameObject checkObj;
    [SerializeField] Text messageText;

    public override void SetData(ChatReportList.Data data)
    {
        base.SetData(data);

        checkObj.SetActive(data.isSelect);

        messageText.text = data.message;
    }
}

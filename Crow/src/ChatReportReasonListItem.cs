/*
 * Shows a report reason row by passing the entry's message to TextManager.Get, treating it as a
 * text key.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatReportReasonListItem : ListItem<ChatReportReasonList.Data>
{
    [SerializeField] Text messageText;

    public override void SetData(ChatReportReasonList.Data data)
    {
        base.SetData(data);

        messageText.text = TextManager.Get(data.message);
    }
}

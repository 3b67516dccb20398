/*
 * Defines the row data for a list of report reasons.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatReportReasonList : CustomList<ChatReportReasonList.Data>
{
    public class Data
    {
        public int id;
        public string message;
    }
}

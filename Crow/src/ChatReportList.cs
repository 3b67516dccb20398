/*
 * Defines the row data for a chat report list, where each entry carries a message and a selection
 * flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatReportList : CustomList<ChatReportList.Data>
{
    public class Data
    {
        public ulong idx;
        public string tag;
        public int id;
        public bool isSelect;
        public string message;
    }
}

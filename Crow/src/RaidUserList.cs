/*
 * Declares the row data for the raid user list: the slot index, identity fields, and the mine and
 * waiting flags.
 */
using UnityEngine;
using UnityEngine.UI;

public class RaidUserList : CustomList<RaidUserList.Data>
{
    public class Data
    {
        public int idx;
        public string inDate;
        public string nickName;
        public string sessionId;

        public bool isMine;
        public bool isWaiting;
    }
}

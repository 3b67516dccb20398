/// <summary>
/// Defines the friend-message list; each Data row holds message fields as BackendCustom.Data
/// wrappers, and Table wraps the array of rows.
/// </summary>
public class FriendMessageList : CustomList<FriendMessageList.Data>
{
    public class Data
    {
        public BackendCustom.Data receiver;
        public BackendCustom.Data sender;
        public BackendCustom.Data content;
        public BackendCustom.Data inDate;
        public BackendCustom.Data senderNickname;
        public BackendCustom.Data isRead;
        public BackendCustom.Data receiverNickname;
        public BackendCustom.Data isReceiverDelete;
        public BackendCustom.Data isSenderDelete;
    }

    public class Table
    {
        public Data[] rows;
    }
}

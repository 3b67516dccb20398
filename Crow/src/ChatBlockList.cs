/// <summary>
/// A CustomList whose rows each carry a uid and a nickname string.
/// </summary>
public class ChatBlockList : CustomList<ChatBlockList.Data>
{
	public class Data
	{
		public string uid = null;
		public string nickname = null;
	}
}

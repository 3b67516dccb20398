/*
 * Defines a chat row built either from a server JSON entry or from explicit fields plus player
 * data. A row counts as mine when its inDate equals the signed-in Firebase user id. Its nickname
 * is replaced from playerData when blank or Unknown.
 */
using System;
using LitJson;

public class ChatList : CustomList<ChatList.Data>
{
	public class Data
	{
		public ulong idx = 0;
		public string inDate = null;
		public string nickName = null;
		public string msg = null;
		public string time = null;
		public string tag = null;
		public long inDateTick = 0;
        public bool mine = false;
        public bool isLog = false;  //log param 생성 시 사용

        public User.PlayerData playerData = null;

		public Data()
		{

		}

		/// <summary>
		/// Reads only inDate, message and nickname. The idx, inDate string, tag and playerData
		/// fields keep their defaults, so mine stays false.
		/// </summary>
		public Data(JsonData json)
		{
			DateTime indate = json["inDate"].ToString().ToDateTime();
			indate = indate.ToLocalTime();
			inDateTick = indate.ToTick();
			// Uses local hour without padding and two-digit minutes, for example 9:05.
			time = indate.ToString("H:mm");
			msg = json["message"].ToString();
			nickName = json["nickname"].ToString();
		}

		public override string ToString()
		{
			return "nickName : " + nickName +
				"\ntime : " + time +
				"\nmsg : " + msg +
				"\npower : " + playerData?.BattleScore +
				"\n" + playerData?.AvatarIdx + " | " + playerData?.AvatarLimit + " |  | " + playerData?.BattleScoreRank + " | " + mine;
		}

		public Data(ulong idx, User.PlayerData playerdata, string nickname, string message, string inDate, string tag)
		{
			this.idx = idx;
			this.inDate = inDate;
			this.tag = tag;
			nickName = nickname;

			if(playerdata != null)
			{
				playerData = playerdata;
				ApplyPlayerNicknameFallback();
			}

			string userId = Singleton<FirebaseAuthManager>.HasInstance
				? Singleton<FirebaseAuthManager>.Instance.UserId
				: string.Empty;
			// Both ids must be non-empty, so a missing auth manager or empty inDate is never mine.
			// The comparison is case-sensitive.
			mine = !string.IsNullOrEmpty(inDate) && !string.IsNullOrEmpty(userId)
				&& string.Equals(inDate, userId, StringComparison.Ordinal);
			msg = message;
		}

		/// <summary>
		/// Re-runs the nickname fallback, so player data set after construction can still replace a
		/// blank or Unknown name.
		/// </summary>
		public void SetPlayerData(User.PlayerData playerdata)
		{
			playerData = playerdata;
			ApplyPlayerNicknameFallback();
		}

		/// <summary>
		/// 채팅 row의 nickname이 Unknown/비어있으면 playerData에 보관된 값으로 표시를 보정한다.
		/// </summary>
		private void ApplyPlayerNicknameFallback()
		{
			if (playerData == null) return;
			string raw = playerData.nickname;
			if (string.IsNullOrWhiteSpace(raw)) return;
			// Only a blank or Unknown name (any case) is replaced, so a real nickname already on
			// the row always wins.
			if (string.IsNullOrWhiteSpace(nickName)
				|| string.Equals(nickName, "Unknown", StringComparison.OrdinalIgnoreCase))
			{
				nickName = raw.Trim();
			}
		}
	}
}

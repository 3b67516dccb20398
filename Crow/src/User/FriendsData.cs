/*
 * Tracks one day's friend activity: the string ids sent to, plus request and send-gift counters,
 * stamped with lastDate. Every public accessor first calls CheckDate, which on a new day or a
 * missing date clears the list and both counters and saves, so callers never see an earlier day's
 * counts. Mutators save after each change, and GetParam always sends all four fields.
 */
using System.Collections.Generic;
using LitJson;

namespace User
{
	public class FriendsData : UserData
	{
		public string lastDate;
		public List<string> sent = new List<string>();

		/// <summary>
		/// 일일 하트 요청 버튼 클릭 횟수.
		/// </summary>
		public int requestCount;

		/// <summary>
		/// 일일 하트 보내기 버튼 클릭 횟수.
		/// </summary>
		public int sendGiftCount;

		public override UserData Create(string name)
		{
			tableName = name;
			lastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
			sent.Clear();
			return this;
		}

		public FriendsData()
		{
		}

		public FriendsData(JsonData json)
		{
			// A missing lastDate becomes today, and a counter that is absent or whose ToString
			// text is not an int becomes 0.
			lastDate = Util.JField(json, "lastDate") is JsonData lastDateJson ? Util.JS(lastDateJson) : Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
			sent = Util.AddJsonData(sent, json, "sent");
			requestCount = Util.JField(json, "requestCount") is JsonData requestCountJson && int.TryParse(requestCountJson.ToString(), out int loadedRequestCount) ? loadedRequestCount : 0;
			sendGiftCount = Util.JField(json, "sendGiftCount") is JsonData sendGiftCountJson && int.TryParse(sendGiftCountJson.ToString(), out int loadedSendGiftCount) ? loadedSendGiftCount : 0;
		}

		public override Param GetParam()
		{
			Param param = new Param();
			param.Add("lastDate", lastDate);
			param.Add("sent", sent.ToPlainValues());
			param.Add("requestCount", requestCount);
			param.Add("sendGiftCount", sendGiftCount);
			return param;
		}

		void CheckDate()
		{
			// An empty lastDate counts as a rollover too, so a record without a date starts a
			// fresh day.
			if (string.IsNullOrEmpty(lastDate) || (!string.IsNullOrEmpty(lastDate) && lastDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc)))
			{
				lastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
				sent.Clear();
				requestCount = 0;
				sendGiftCount = 0;
				SaveData(false, true);
			}
		}

		public bool IsSent(string inDate)
		{
			CheckDate();
			// Matching is by exact string equality on inDate.
			return sent.Count > 0 && sent.Exists(x => x == inDate);
		}

		public void Send(string inDate)
		{
			CheckDate();
			// Duplicates are not checked, so sending to the same id twice adds it twice.
			sent.Add(inDate);
			SaveData(false, true);
		}

		/// <summary>
		/// 일일 하트 요청 버튼 카운트.
		/// </summary>
		public void CountRequest(int count = 1)
		{
			CheckDate();
			requestCount += count;
			SaveData(false, true);
		}

		/// <summary>
		/// 현재 일일 요청 클릭 횟수 반환 (날짜 체크 후).
		/// </summary>
		public int GetRequestCount()
		{
			CheckDate();
			return requestCount;
		}

		/// <summary>
		/// 일일 하트 보내기 버튼 카운트.
		/// </summary>
		public void CountSendGift(int count)
		{
			CheckDate();
			sendGiftCount += count;
			SaveData(false, true);
		}

		public int GetSendGiftCount()
		{
			CheckDate();
			return sendGiftCount;
		}
	}
}

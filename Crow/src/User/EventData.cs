/*
 * Tracks one event's per-user progress: mission counters and claim flags, reward claim flags,
 * points, attendance, dice position and shop purchase counts, using arrays built from chart rows
 * filtered by the event id DataManager maps from tableName. The JSON constructor first builds
 * defaults with Initialize, then overlays saved values and registers each with DataManager.
 * GetParam later includes a field only when IsChangeUserData reports it changed for that table and
 * key. CheckDate is the periodic driver: it restarts progress on a new occurrence, advances
 * attendance, clears daily and weekly missions and expires shop purchase counts, returning whether
 * anything changed. Most mutators change one field and then call SaveData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using LitJson;

namespace User
{
	public class EventData : UserData
	{
		/// <summary>
		/// MissionCounts, MissionIds and MissionReceives are parallel: slot i of each belongs to
		/// the mission id at MissionIds[i], ordered by the chart's Sort_Index.
		/// </summary>
		public double[] MissionCounts;

		public int[] MissionIds;

		public bool[] MissionReceives;

		public double Points;

		public string PlayDate;

		public string AttendanceDate;

		public int AttendanceCount;

		public bool[] AttendanceReward;

		public int DicePosition;

		/// <summary>
		/// RewardIds, RewardReceives and RewardReceivesPurchase share the same parallel layout for
		/// the event's reward rows.
		/// </summary>
		public int[] RewardIds;

		public int RewardIdx;

		public int RewardReceiveRepeatCount;

		public bool[] RewardReceives;

		public bool[] RewardReceivesPurchase;

		/// <summary>
		/// Start of the schedule occurrence this progress belongs to, in epoch seconds; 0 means
		/// none recorded yet, so ApplyOccurrence records the first one without wiping progress.
		/// </summary>
		public long OccurrenceStart;

		/// <summary>
		/// 지난 주차 인덱스. -1 = 미초기화. 주간 미션 리셋 판정용.
		/// </summary>
		public int LastWeekIndex = -1;

		/// <summary>
		/// Maps an id to a list whose length is the purchase count; the JSON constructor moves
		/// these counts into buyItemsNew and then empties it.
		/// </summary>
		public Dictionary<int, List<string>> buyItems = new Dictionary<int, List<string>>();
		/// <summary>
		/// Purchase count per shop id; ResetBuyCount removes an entry when its limit period rolls
		/// over, and GetBuyCount then reads it as 0.
		/// </summary>
		public Dictionary<int, int> buyItemsNew = new Dictionary<int, int>();

		public override UserData Create(string name)
		{
			tableName = name;
			Initialize();
			return this;
		}

		/// <summary>
		/// Rebuilds the arrays and scalar defaults from the charts for the current event id, so
		/// tableName must be set first. OccurrenceStart, DicePosition, RewardReceiveRepeatCount and
		/// buyItems are left untouched here.
		/// </summary>
		void Initialize()
		{
			int[] missionIds = Singleton<DataManager>.Instance.GetChart<EventMissionTable>("EventMission").rows.
				Where(x => Singleton<DataManager>.Instance.GetEventId(tableName) == x.Event_Id).OrderBy(x => x.Sort_Index).Select(x => x.EventMissionTable_Id).ToArray();
			MissionIds = missionIds.Length.CreateInitializedIntArray(0);
			for (int i = 0; i < missionIds.Length; ++i)
				MissionIds.SetIntArrayValue(i, missionIds[i]);
			MissionCounts = MissionIds.Length.CreateInitializedDoubleArray(0);
			MissionReceives = MissionIds.Length.CreateInitializedBoolArray(false);

			int[] rewardIds = Singleton<DataManager>.Instance.GetChart<EventRewardTable>("EventReward").rows.Where(x => x.Event_Id == Singleton<DataManager>.Instance.GetEventId(tableName)).OrderBy(x => x.Sort_Index).Select(x => x.EventRewardTable_Id).ToArray();
			RewardIds = rewardIds.Length.CreateInitializedIntArray(0);
			for (int i = 0; i < rewardIds.Length; ++i)
				RewardIds.SetIntArrayValue(i, rewardIds[i]);
			Points = 0;
			RewardIdx = 0;
			RewardReceives = RewardIds.Length.CreateInitializedBoolArray(false);
			RewardReceivesPurchase = RewardIds.Length.CreateInitializedBoolArray(false);

			PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToString();
			LastWeekIndex = Singleton<DataManager>.Instance
				.EventSchedule.WeekIndex(Singleton<DataManager>.Instance.GetEventId(tableName), Singleton<ACManager>.Instance.dateTimeUtc);
			// Season events count the first day as attended on creation; others start at zero with
			// an empty date.
			if (Singleton<DataManager>.Instance.IsSeasonEvent(Singleton<DataManager>.Instance.GetEventId(tableName)))
			{
				AttendanceCount = 1;
				AttendanceDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
			}
			else
			{
				AttendanceCount = 0;
				AttendanceDate = string.Empty;
			}

			// One flag per attendance day, sized by the largest Date in the whole EventAttendance
			// chart.
			int maxCount = Singleton<DataManager>.Instance.GetChart<EventAttendanceTable>("EventAttendance").rows.Max(x => x.Date);
			AttendanceReward = maxCount.CreateInitializedBoolArray(false);

			buyItemsNew.Clear();
		}

		/// <summary>
		/// Asks the schedule which occurrence covers now; a negative result or the start already
		/// stored means nothing to do. When a different start appears and one was stored before,
		/// all progress is reset, including dice position, repeat count and buyItems; a first start
		/// over a stored 0 is only recorded. Returns true whenever OccurrenceStart changes.
		/// </summary>
		bool ApplyOccurrence()
		{
			int eventId = Singleton<DataManager>.Instance.GetEventId(tableName);
			long occurrenceStart = Singleton<DataManager>.Instance.EventSchedule.OccurrenceStart(
				eventId,
				SeasonEventSchedule.ToEpochSeconds(Singleton<ACManager>.Instance.dateTimeUtc));
			if (occurrenceStart < 0 || occurrenceStart == OccurrenceStart)
				return false;

			if (OccurrenceStart > 0)
			{
				Initialize();
				RewardReceiveRepeatCount = 0;
				DicePosition = 0;
				buyItems.Clear();
			}

			OccurrenceStart = occurrenceStart;
			return true;
		}

		public EventData()
		{
		}

		public EventData(string tableName, JsonData json)
		{
			this.tableName = tableName;

			// Defaults come first so they serve as the fallbacks passed to JInt, JDouble and
			// AddJsonData for keys the saved data lacks.
			Initialize();

			Util.AddJsonData(buyItems, json, "buyItems");
			// Each RegistUserData call records the loaded value so GetParam can tell later whether
			// the field changed.
			Singleton<DataManager>.Instance.RegistUserData(tableName, "buyItems", buyItems.ToPlainValues());

			// When buyItems has entries, each list's length becomes that key's count, e.g. {7:
			// ["a","b"]} becomes {7: 2}. buyItemsNew is registered while still empty, and buyItems
			// is cleared after its registration, so GetParam treats both as changed and sends the
			// converted form. Any saved buyItemsNew is not read in this branch.
			if (buyItems.Count > 0)
			{
				Singleton<DataManager>.Instance.RegistUserData(tableName, "buyItemsNew", buyItemsNew.ToPlainValues());

				foreach (KeyValuePair<int, List<string>> keyValuePair in this.buyItems)
				{
					buyItemsNew.Add(keyValuePair.Key, keyValuePair.Value.Count);
				}

				buyItems.Clear();
			}
			else
			{
				Util.AddJsonData(buyItemsNew, json, "buyItemsNew");
				Singleton<DataManager>.Instance.RegistUserData(tableName, "buyItemsNew", buyItemsNew.ToPlainValues());
			}

			MissionIds = Util.AddJsonData(MissionIds, json, "MissionIds");
			MissionCounts = Util.AddJsonData(MissionCounts, json, "MissionCounts");
			MissionReceives = Util.AddJsonData(MissionReceives, json, "MissionReceives");
			Singleton<DataManager>.Instance.RegistUserData(tableName, "MissionIds", MissionIds.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "MissionCounts", MissionCounts.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "MissionReceives", MissionReceives.ToPlainValues());

			RewardIds = Util.AddJsonData(RewardIds, json, "RewardIds");
			RewardReceives = Util.AddJsonData(RewardReceives, json, "RewardReceives");
			RewardReceivesPurchase = Util.AddJsonData(RewardReceivesPurchase, json, "RewardReceivesPurchase");

			Singleton<DataManager>.Instance.RegistUserData(tableName, "RewardIds", RewardIds.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "RewardReceives", RewardReceives.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "RewardReceivesPurchase", RewardReceivesPurchase.ToPlainValues());

			Points = Util.JDouble(Util.JField(json, "Points"), Points);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Points", Points);

			RewardIdx = Util.JInt(Util.JField(json, "RewardIdx"), RewardIdx);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "RewardIdx", RewardIdx);

			RewardReceiveRepeatCount = Util.JInt(Util.JField(json, "RewardReceiveRepeatCount"), RewardReceiveRepeatCount);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "RewardReceiveRepeatCount", RewardReceiveRepeatCount);

			if (Util.JField(json, "PlayDate") is JsonData playDate)
				PlayDate = Util.JS(playDate);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "PlayDate", PlayDate);

			if (Util.JField(json, "AttendanceDate") is JsonData attendanceDate)
				AttendanceDate = Util.JS(attendanceDate);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "AttendanceDate", AttendanceDate);

			AttendanceCount = Util.JInt(Util.JField(json, "AttendanceCount"), AttendanceCount);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "AttendanceCount", AttendanceCount);

			AttendanceReward = Util.AddJsonData(AttendanceReward, json, "AttendanceReward");
			Singleton<DataManager>.Instance.RegistUserData(tableName, "AttendanceReward", AttendanceReward.ToPlainValues());

			DicePosition = Util.JInt(Util.JField(json, "DicePosition"), DicePosition);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "DicePosition", DicePosition);

			// The number is parsed from its text with invariant culture; if the key is missing or
			// unparsable, OccurrenceStart stays 0.
			if (Util.JField(json, "OccurrenceStart") is JsonData occurrenceStartJson &&
			    long.TryParse(Util.JN(occurrenceStartJson), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parsed))
				OccurrenceStart = parsed;
			Singleton<DataManager>.Instance.RegistUserData(tableName, "OccurrenceStart", OccurrenceStart);

			// Unlike the other fields, a missing LastWeekIndex falls back to -1 rather than the
			// week index Initialize computed.
			LastWeekIndex = Util.JInt(Util.JField(json, "LastWeekIndex"), -1);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "LastWeekIndex", LastWeekIndex);
		}

		/// <summary>
		/// Returns false without touching anything for non-season events. The occurrence check runs
		/// first, so a new run starts from defaults before attendance and resets are judged, and
		/// lastTime is read after that.
		/// </summary>
		public bool CheckDate()
		{
			if (!Singleton<DataManager>.Instance.IsSeasonEvent(Singleton<DataManager>.Instance.GetEventId(tableName)))
				return false;

			bool isUpdate = ApplyOccurrence();

			var lastTime = PlayDate.ToDateTime();
			if (string.IsNullOrEmpty(AttendanceDate))
			{
				// 이벤트 진입 시 출석 카운트 시작.
				AttendanceDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
				AttendanceCount = 1;
				isUpdate = true;
			}
			else if (AttendanceDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
			{
				AttendanceDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
				AttendanceCount++;
				isUpdate = true;
			}

			// If the clock reads earlier than the last play time, the daily, shop and weekly
			// resets are skipped and PlayDate keeps its later value.
			if (Singleton<ACManager>.Instance.dateTimeUtc < lastTime)
				return isUpdate;

			// Each daily mission of this event that has a slot gets count 0 and its claim flag
			// cleared; the Contains check skips chart ids absent from MissionIds, where IndexOf
			// would give -1.
			if (PlayDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
			{
				isUpdate = true;
				int[] dailyIds = Singleton<DataManager>.Instance.GetChart<EventMissionTable>("EventMission").rows
					.Where(x => x.Event_Id == Singleton<DataManager>.Instance.GetEventId(tableName) && x.Category == MissionCategory.Daily)
					.Select(x => x.EventMissionTable_Id).ToArray();
				for (int i = 0; i < dailyIds.Length; i++)
                {
					if(MissionIds.Contains(dailyIds[i]))
                    {
                        int index = Array.IndexOf(MissionIds, dailyIds[i]);
                        MissionCounts[index] = 0;
                        MissionReceives[index] = false;
                    }
                }
            }
            // Shop limits are compared against lastTime, the play time from before this call.
            isUpdate |= this.ResetBuyCount(lastTime);

			// 이벤트 주간 리셋.
			// 주차 인덱스가 바뀌면 WeeklyMission Count/Receive를 0으로 리셋.
			int nowWeek = Singleton<DataManager>.Instance
				.EventSchedule.WeekIndex(Singleton<DataManager>.Instance.GetEventId(tableName), Singleton<ACManager>.Instance.dateTimeUtc);
			// Weekly missions reset the same way when the week index moves; LastWeekIndex is
			// updated so the same week does not reset twice.
			if (SeasonEventSchedule.IsNewWeekPeriod(LastWeekIndex, nowWeek))
			{
				LastWeekIndex = nowWeek;
				isUpdate = true;

				int[] weeklyIds = Singleton<DataManager>.Instance.GetChart<EventMissionTable>("EventMission").rows
					.Where(x => x.Event_Id == Singleton<DataManager>.Instance.GetEventId(tableName) && x.Category == MissionCategory.Weekly)
					.Select(x => x.EventMissionTable_Id).ToArray();
				for (int i = 0; i < weeklyIds.Length; i++)
				{
					if (MissionIds.Contains(weeklyIds[i]))
					{
						int index = Array.IndexOf(MissionIds, weeklyIds[i]);
						MissionCounts[index] = 0;
						MissionReceives[index] = false;
					}
				}
			}

			// PlayDate moves to now only after every check above has compared against the old
			// value.
			PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToString();

			return isUpdate;
		}

		public override Param GetParam()
		{
			Param param = new Param();
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "MissionIds", MissionIds.ToPlainValues()))
				param.Add("MissionIds", MissionIds.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "MissionCounts", MissionCounts.ToPlainValues()))
				param.Add("MissionCounts", MissionCounts.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "MissionReceives", MissionReceives.ToPlainValues()))
				param.Add("MissionReceives", MissionReceives.ToPlainValues());

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "PlayDate", PlayDate))
				param.Add("PlayDate", PlayDate);

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "RewardIds", RewardIds.ToPlainValues()))
				param.Add("RewardIds", RewardIds.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Points", Points))
				param.Add("Points", Points);
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "RewardIdx", RewardIdx))
				param.Add("RewardIdx", RewardIdx);
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "RewardReceiveRepeatCount", RewardReceiveRepeatCount))
				param.Add("RewardReceiveRepeatCount", RewardReceiveRepeatCount);
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "RewardReceives", RewardReceives.ToPlainValues()))
				param.Add("RewardReceives", RewardReceives.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "RewardReceivesPurchase", RewardReceivesPurchase.ToPlainValues()))
				param.Add("RewardReceivesPurchase", RewardReceivesPurchase.ToPlainValues());

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "AttendanceCount", AttendanceCount))
				param.Add("AttendanceCount", AttendanceCount);
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "AttendanceReward", AttendanceReward.ToPlainValues()))
				param.Add("AttendanceReward", AttendanceReward.ToPlainValues());

			// Only null is replaced with today's date; an empty AttendanceDate is compared and
			// sent as it is.
			AttendanceDate ??= Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "AttendanceDate", AttendanceDate))
				param.Add("AttendanceDate", AttendanceDate);

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "buyItems", buyItems.ToPlainValues()))
				param.Add("buyItems", buyItems.ToPlainValues());

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "buyItemsNew", buyItemsNew.ToPlainValues()))
				param.Add("buyItemsNew", buyItemsNew.ToPlainValues());

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "DicePosition", DicePosition))
				param.Add("DicePosition", DicePosition);

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "OccurrenceStart", OccurrenceStart))
				param.Add("OccurrenceStart", OccurrenceStart);

			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "LastWeekIndex", LastWeekIndex))
				param.Add("LastWeekIndex", LastWeekIndex);

			return param;
		}

		public void UpdateCount(int id, double count, bool sum)
		{
			// CheckDate runs first so a day or week rollover clears counts before this update
			// lands; sum adds to the count, otherwise it is overwritten.
			CheckDate();
			if (sum)
				MissionCounts[Array.IndexOf(MissionIds, id)] += count;
			else
				MissionCounts[Array.IndexOf(MissionIds, id)] = count;

			// PlayDate only moves forward: a stored time later than now is kept.
			if (string.IsNullOrEmpty(PlayDate) || Singleton<ACManager>.Instance.dateTimeUtc >= PlayDate.ToDateTime())
				PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToString();

			SaveData(false, true);
		}

		public void ReceiveMission(int id)
		{
			MissionReceives[Array.IndexOf(MissionIds, id)] = true;

			SaveData(false, true);
		}

		public void ReceiveRepeat(int id, double count)
		{
			var missionIndex = Array.IndexOf(MissionIds, id);
			// Subtracts count from the mission's progress, e.g. 25 with count 10 leaves 15.
			MissionCounts[missionIndex] -= count;
			SaveData(false, true);
		}

		public void ChargePoint(double point)
		{
			Points += WholeAmount.Floor(point);

			SaveData(false, true);
		}

		public void ReceiveReward(int id)
		{
			int index = Array.IndexOf(RewardIds, id);
			// An unknown id (index -1) or a flags array shorter than RewardIds leaves the flags
			// alone, but the data is still saved.
			if (index >= 0 && RewardReceives.Length > index)
				RewardReceives[index] = true;

			SaveData(false, true);
		}

		public void ReceiveRewardPurchase(int id)
		{
			int index = Array.IndexOf(RewardIds, id);
			if (index >= 0 && RewardReceivesPurchase != null && RewardReceivesPurchase.Length > index)
				RewardReceivesPurchase[index] = true;

			SaveData(false, true);
		}

		/// <summary>
		/// date is 1-based; e.g. date 9 with 7 flags grows the array to 9, copies the first 7 and
		/// sets index 8. Values below 1 return without saving.
		/// </summary>
		public void Attendance(int date)
		{
			if (date < 1)
				return;

			if (AttendanceReward == null || AttendanceReward.Length < date)
			{
				bool[] temp = date.CreateInitializedBoolArray(false);

				if (AttendanceReward != null)
				{
					for (int i = 0; i < AttendanceReward.Length; i++)
						temp[i] = AttendanceReward[i];
				}

				AttendanceReward = temp;
			}

			AttendanceReward[date - 1] = true;
			SaveData(false, true);
		}

		public bool IsAttendanceReward(int date)
		{
			// Same 1-based index; a null array or an out-of-range date reads as not received.
			return AttendanceReward != null && date >= 1 && AttendanceReward.Length > date - 1 && AttendanceReward[date - 1];
		}

		/// <summary>
		/// For each shop row of this event with a recorded count, removes the count when its limit
		/// period differs between lastTime and now: Daily on a different calendar date, Weekly when
		/// IsSameWeek is false, Monthly when month or year differs. The same month in another year
		/// still resets. Other limit types are left alone. Returns true if any count was removed.
		/// </summary>
		private bool ResetBuyCount(DateTime lastTime)
		{
			bool ret = false;
			var eventId = Singleton<DataManager>.Instance.GetEventId(tableName);
			EventShopInfo[] purchaseInfo = Singleton<DataManager>.Instance.GetChart<EventShopTable>("EventShop").rows.Where(x => x.Event_Id == eventId).ToArray();

			for (int i = 0; i < purchaseInfo.Length; i++)
			{
				if (buyItemsNew.ContainsKey(purchaseInfo[i].EventShopTable_Id))
				{
					switch (purchaseInfo[i].Purchase_Limit_Type)
					{
						case ShopPeriod.Daily:
							if (lastTime.Date == Singleton<ACManager>.Instance.dateTimeUtc.Date)
								continue;
							buyItemsNew.Remove(purchaseInfo[i].EventShopTable_Id);
							ret = true;
							continue;

						case ShopPeriod.Weekly:
							if (lastTime.IsSameWeek(Singleton<ACManager>.Instance.dateTimeUtc))
								continue;
							buyItemsNew.Remove(purchaseInfo[i].EventShopTable_Id);
							ret = true;
							continue;

						case ShopPeriod.Monthly:
							if (lastTime.Month == Singleton<ACManager>.Instance.dateTimeUtc.Month)
							{
								if (lastTime.Year == Singleton<ACManager>.Instance.dateTimeUtc.Year)
									continue;
							}
							buyItemsNew.Remove(purchaseInfo[i].EventShopTable_Id);
							ret = true;
							continue;

						default:
							continue;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// GetBuyCount and GetPurchaseCount read the same buyItemsNew map, one by event shop id and
		/// the other by general shop id.
		/// </summary>
		public int GetBuyCount(EventShopInfo info)
		{
			if (!buyItemsNew.ContainsKey(info.EventShopTable_Id))
				return 0;

			return buyItemsNew[info.EventShopTable_Id];
		}

		public int GetPurchaseCount(ShopInfo info)
		{
			if (!buyItemsNew.ContainsKey(info.ShopTable_ID))
				return 0;

			return buyItemsNew[info.ShopTable_ID];
		}

		public void AddBuyItem(int id)
		{
			AddBuyItem(id, 1);
		}

		/// <summary>
		/// 지정한 개수만큼 구매 횟수를 더한다.
		/// </summary>
		public void AddBuyItem(int id, int count)
		{
			// Zero or negative counts are ignored without saving; otherwise the count is added to
			// any existing entry.
			if (count <= 0)
				return;

			if (buyItemsNew.TryGetValue(id, out int current))
				buyItemsNew[id] = current + count;
			else
				buyItemsNew.Add(id, count);

			this.SaveData(false, true);
		}
	}
}

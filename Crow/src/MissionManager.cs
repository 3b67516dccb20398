/*
 * Tracks player progress toward several kinds of missions and turns each reported count into table
 * updates, popup refreshes and rewards. Game code reports progress through UpdateMissionCount or
 * the batched UpdateMissionCounts, and each report passes in turn through guild progress, the
 * regular mission table, active event missions, surprise-box counters and the new-mission table.
 * Those steps set flags that LateUpdate turns into one refresh per popup per frame. Guide missions
 * follow their own path through UpdateGuideMissionCount and NextGuideMission, and GoMission sends
 * the player to the screen where a mission type can be progressed. Initialize must run before
 * counts are recorded, and ResetForAccountSwitch undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;

public class MissionManager : Singleton<MissionManager>
{
   /// <summary>
   /// Set by Initialize and cleared by ResetForAccountSwitch. While it is false,
   /// UpdateMissionCount, UpdateMissionCounts and UpdateEventMission return without recording
   /// anything, and Initialize can run again.
   /// </summary>
   bool isInit;
   /// <summary>
   /// Each Regist method disposes the previous subscription before making a new one, so at most one
   /// kill subscription and one battle-score subscription are live at a time.
   /// </summary>
   IDisposable killDisposable;
   IDisposable battleScoreDisposable;
   /// <summary>
   /// Dirty flags set by the count updates and consumed in LateUpdate, so a frame with many
   /// reported counts refreshes each affected popup once instead of once per report.
   /// </summary>
   bool missionRefreshPending;
   bool eventRefreshPending;
   bool newMissionRefreshPending;
   /// <summary>
   /// The rows array each type index below was built from. The comparison is by reference, so a
   /// different array from the chart causes the matching index to be rebuilt.
   /// </summary>
   Chart.MissionInfo[] indexedMissionRows;
   Chart.NewMissionInfo[] indexedNewMissionRows;
   /// <summary>
   /// Public counter that ResetSurprise sets back to zero.
   /// </summary>
   public int playTime;
   /// <summary>
   /// Maps each mission type to row positions in the chart arrays, so count updates visit only rows
   /// of the reported type instead of scanning the whole chart.
   /// </summary>
   readonly Dictionary<Chart.MissionType, List<int>> missionRowsByType = new Dictionary<Chart.MissionType, List<int>>();
   readonly Dictionary<Chart.MissionType, List<int>> newMissionRowsByType = new Dictionary<Chart.MissionType, List<int>>();
   /// <summary>
   /// Shared empty result for types that have no rows. Callers only read the returned lists, so
   /// every missing type can share this one instance.
   /// </summary>
   static readonly List<int> NoMissionRows = new List<int>();

   protected override void Awake()
   {
      base.Awake();
   }

   /// <summary>
   /// Repeated calls do nothing until ResetForAccountSwitch clears the flag. A run subscribes to
   /// battle score, loads the tracked guide missions and rebuilds the surprise-box counters. The
   /// kill subscription and event missions are set up separately through RegistKillProgress and
   /// RegistEventMissions.
   /// </summary>
   public void Initialize()
   {
      if (isInit)
      {
         return;
      }
      isInit = true;
      UpdateMission();
      UpdateGuideMission();
      UpdateFlyMission();
   }

   // Drops the battle-score/kill subscriptions and the cached mission state.
   public void ResetForAccountSwitch()
   {
      // Clearing the flag first turns the count paths into no-ops until Initialize runs again for
      // the new account.
      isInit = false;
      battleScoreDisposable?.Dispose();
      battleScoreDisposable = null;
      killDisposable?.Dispose();
      killDisposable = null;
      // The guide, event and surprise-box lists are emptied in place. Dropping the cached strip
      // mission makes GetCurrentMission return null until UpdateCurrentMission runs.
      guideInfos.Clear();
      currentEventMissions.Clear();
      flyMission.Clear();
      currentMission = null;
      // Besides the surprise totals, this also zeroes playTime.
      ResetSurprise();
   }

   protected override void OnDestroy()
   {
      // Tearing down the same way as an account switch disposes both subscriptions before the
      // singleton goes away.
      ResetForAccountSwitch();
      base.OnDestroy();
   }

   public void UpdateMission()
   {
      RegistBattleScore();
   }

   public void UpdateGuideMission()
   {
      // Replaces the list reference rather than filling it, so UpdateGuideMissionCount scans
      // whatever set DataManager last returned.
      guideInfos = Singleton<DataManager>.Instance.GetTrackedGuideMissionInfos();
   }

   public void RegistBattleScore()
   {
      battleScoreDisposable?.Dispose();
      // DistinctUntilChanged drops repeated equal scores. Each new score advances the normal stage
      // and is written to BattleScore_Achievement missions with sum false, so it replaces the
      // stored count instead of adding to it. Id 0 matches every mission of that type.
      battleScoreDisposable = Singleton<StatusManager>.Instance.BattleScore.DistinctUntilChanged().Subscribe(x =>
      {
         Singleton<DataManager>.Instance.UpdateNormalStage(x);
         Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.BattleScore_Achievement, x, 0, false);
      });
   }

   public void RegistKillProgress()
   {
      killDisposable?.Dispose();
      // The subscription captures preKill and keeps it for its lifetime, so re-registering counts
      // again from zero.
      int preKill = 0;
      killDisposable = Singleton<BattleManager>.Instance.currentProgressKill.DistinctUntilChanged().Subscribe(x =>
      {
         // The counter arrives as a running total, so only the increase is recorded. Example: 0→3
         // records 3 and 3→5 records 2. A drop from 5→0 records nothing but moves preKill to 0,
         // and then 0→1 records 1.
         int killCount = x - preKill;
         if (killCount > 0)
         {
            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Enemy_Kill_Count, killCount, 0, true);
         }
         preKill = x;
      });
   }

   public double GetCount(Chart.MissionType type)
   {
      return 0;
   }

   void UpdateEventMission(Chart.MissionType type, double count, int id, bool sum)
   {
      // Does nothing before Initialize, matching the guards on the two public count paths that
      // call it.
      if (!isInit)
      {
         return;
      }

      bool hasUpdate = false;
      for (int i = 0; i < currentEventMissions.Count; i++)
      {
         Chart.EventMissionInfo info = currentEventMissions[i];
         if (!MatchesMission(type, id, info.Mission_Type, info.Mission_Id))
         {
            continue;
         }
         // Each matching event mission looks up its event's user table by name. When that table is
         // missing, the null-conditional skips the write, but hasUpdate is still set and the event
         // popup refresh is still requested.
         Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(info.Event_Id))?.UpdateCount(info.EventMissionTable_Id, count, sum);
         hasUpdate = true;
      }

      if (hasUpdate)
      {
         eventRefreshPending = true;
      }
   }

   /// <summary>
   /// Each flag is cleared before its refresh runs, so a count raised during the refresh sets it
   /// again and is handled next frame rather than lost. UIManager is only touched when an instance
   /// exists.
   /// </summary>
   void LateUpdate()
   {
      if (missionRefreshPending)
      {
         missionRefreshPending = false;
         Singleton<PopupManager>.Instance.UpdatePopup<PopupMission>();
      }

      if (eventRefreshPending)
      {
         eventRefreshPending = false;
         Singleton<PopupManager>.Instance.UpdatePopup<PopupEvent>();
         if (Singleton<UIManager>.HasInstance)
         {
            Singleton<UIManager>.Instance.CheckEvent();
         }
      }

      if (newMissionRefreshPending)
      {
         newMissionRefreshPending = false;
         Singleton<PopupManager>.Instance.UpdatePopup<PopupNewMission>();
      }
   }

   public void RegistEventMissions()
   {
      // Clearing first ensures that a call with no events in date leaves no event missions behind.
      currentEventMissions.Clear();
      // Returns early when no event row of any type is in date at this moment.
      if (!Singleton<DataManager>.Instance.GetChart<Chart.EventInfoTable>("EventInfo").rows.Any(x => x.IsCurrentDate()))
      {
         return;
      }

      // Only Mission-type events that are in date contribute. Each of their ids is then rechecked
      // through IsEventDate, and non-positive ids are skipped.
      int[] activateEventIds = Singleton<DataManager>.Instance.GetChart<Chart.EventInfoTable>("EventInfo").rows.Where(x => x.Type == Chart.EventType.Mission && x.IsCurrentDate()).Select(x => x.Event_Id).ToArray();
      for (int i = 0; i < activateEventIds.Length; i++)
      {
         if (activateEventIds[i] <= 0 || !Singleton<DataManager>.Instance.IsEventDate(activateEventIds[i], Chart.EventType.Mission))
         {
            continue;
         }
         // ToList runs the query at once, so the lambda reads the loop index while it still holds
         // the current id.
         var info = Singleton<DataManager>.Instance.GetChart<Chart.EventMissionTable>("EventMission").rows.Where(x => x.Event_Id == activateEventIds[i]).ToList();
         currentEventMissions.AddRange(info);
      }
   }

   /// <summary>
   /// One progress report for the batched path, with the same meaning as the parameters of
   /// UpdateMissionCount. When sum is true, count is added to the stored value; otherwise it
   /// replaces it. An id of 0 or below matches any mission id.
   /// </summary>
   public struct MissionCountUpdate
   {
      public Chart.MissionType type;
      public double count;
      public int id;
      public bool sum;
   }

   /// <summary>
   /// Applies a batch of reports through the same stages as UpdateMissionCount, but fetches the
   /// user mission table once. Guild progress is recorded for every report before any mission table
   /// is touched. Does nothing before Initialize or for a null or empty batch.
   /// </summary>
   public void UpdateMissionCounts(MissionCountUpdate[] updates)
   {
      // The marker scope closes when the method returns, early returns included.
      using var _perfMarkers = PerfMarkers.MissionCounts.Auto();
      if (!isInit || updates == null || updates.Length == 0)
      {
         return;
      }
      for (int i = 0; i < updates.Length; i++)
      {
         GuildEconomyManager.RecordProgress(updates[i].type, updates[i].count, updates[i].sum);
      }

      var missionTable = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
      Chart.MissionInfo[] missionRows = Singleton<DataManager>.Instance.GetChart<Chart.MissionTable>("Mission").rows;
      bool hasMissionUpdate = false;
      for (int updateIndex = 0; updateIndex < updates.Length; updateIndex++)
      {
         MissionCountUpdate update = updates[updateIndex];
         // Rows come from the per-type index. A type with no chart rows yields the shared empty
         // list, and the inner loop does nothing.
         List<int> rows = MissionRowsOfType(missionRows, update.type);
         for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
         {
            Chart.MissionInfo info = missionRows[rows[rowIndex]];
            if (!MatchesMission(update.type, update.id, info.Mission_Type, info.Mission_Id))
            {
               continue;
            }
            // Writes both the stored count and the cached strip mission, so the guide strip shows
            // the new value without being rebuilt.
            missionTable.UpdateCount(info.MissionTable_Id, update.count, update.sum);
            UpdateCurrentMissionCount(info.MissionTable_Id, update.count, update.sum);
            hasMissionUpdate = true;
         }
      }
      if (hasMissionUpdate)
      {
         missionRefreshPending = true;
      }

      for (int i2 = 0; i2 < updates.Length; i2++)
      {
         UpdateEventMission(updates[i2].type, updates[i2].count, updates[i2].id, updates[i2].sum);
      }

      // Walks backwards because RemoveAll can shrink the list. Removing the entry at the current
      // index leaves the earlier indexes still to be visited unchanged.
      for (int flyIndex = flyMission.Count - 1; flyIndex >= 0; flyIndex--)
      {
         FlyMission fly = flyMission[flyIndex];
         bool flyChanged = false;
         // All reports of the fly's type are added up before the threshold check, so one batch
         // launches at most one box per fly. Example: total 10, current 8 and two reports of 5
         // give 18, one StartFly, and current reset to 0. Sending the same reports one at a time
         // through UpdateMissionCount launches at 13 and then leaves 5.
         for (int updateIndex = 0; updateIndex < updates.Length; updateIndex++)
         {
            if (fly.type != updates[updateIndex].type)
            {
               continue;
            }
            fly.current += updates[updateIndex].count;
            flyChanged = true;
         }
         // Flies that no report in this batch touched, or that are still below total, keep their
         // progress.
         if (!flyChanged || fly.current < fly.total)
         {
            continue;
         }
         // Below the daily limit, the counter restarts at zero, which drops any overflow, and the
         // box flight starts. At the limit, the fly is removed and stops counting until
         // UpdateFlyMission rebuilds the list.
         if (missionTable.GetSurpriseBoxCount(fly.id) < fly.dailyCount)
         {
            fly.current = 0;
            if (Singleton<UIManager>.HasInstance)
            {
               Singleton<UIManager>.Instance.StartFly(fly.infos);
            }
         }
         else
         {
            flyMission.RemoveAll(x => x.id == fly.id);
         }
      }

      // New-mission counts are written only when the chart is loaded and the user has a non-empty
      // NewMissionIds. Past that check, rows are chosen by type and id alone.
      if (Singleton<DataManager>.Instance.GetChart<Chart.NewMissionTable>("NewMission") != null && missionTable.NewMissionIds != null && missionTable.NewMissionIds.Length > 0)
      {
         Chart.NewMissionInfo[] newMissionRows = Singleton<DataManager>.Instance.GetChart<Chart.NewMissionTable>("NewMission").rows;
         bool hasNewMissionUpdate = false;
         for (int updateIndex = 0; updateIndex < updates.Length; updateIndex++)
         {
            MissionCountUpdate update = updates[updateIndex];
            List<int> rows = NewMissionRowsOfType(newMissionRows, update.type);
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
               Chart.NewMissionInfo info = newMissionRows[rows[rowIndex]];
               if (!MatchesMission(update.type, update.id, info.Mission_Type, info.Mission_Id))
               {
                  continue;
               }
               missionTable.UpdateCountNewMission(info.NewMissionTable_Id, update.count, update.sum);
               hasNewMissionUpdate = true;
            }
         }
         if (hasNewMissionUpdate)
         {
            newMissionRefreshPending = true;
         }
      }
   }

   /// <summary>
   /// Single-report form of UpdateMissionCounts, used by the battle-score and kill subscriptions.
   /// When sum is true, count is added; otherwise it replaces the stored value. An id of 0 or below
   /// matches every mission of the type. The stages run in the same order as in the batched path.
   /// </summary>
   public void UpdateMissionCount(Chart.MissionType type, double count, int id, bool sum)
   {
      using var _perfMarkers = PerfMarkers.MissionCount.Auto();
      if (!isInit)
      {
         return;
      }
      GuildEconomyManager.RecordProgress(type, count, sum);

      // Row positions come from the same cached type index the batched path uses, so both paths
      // touch the same rows for the same report.
      Chart.MissionInfo[] missionRows = Singleton<DataManager>.Instance.GetChart<Chart.MissionTable>("Mission").rows;
      bool hasMissionUpdate = false;
      List<int> rows = MissionRowsOfType(missionRows, type);
      for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
      {
         Chart.MissionInfo info = missionRows[rows[rowIndex]];
         if (!MatchesMission(type, id, info.Mission_Type, info.Mission_Id))
         {
            continue;
         }
         Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").UpdateCount(info.MissionTable_Id, count, sum);
         UpdateCurrentMissionCount(info.MissionTable_Id, count, sum);
         hasMissionUpdate = true;
      }
      if (hasMissionUpdate)
      {
         missionRefreshPending = true;
      }

      UpdateEventMission(type, count, id, sum);

      // Unlike the batched path, each matching fly is checked right after this single report. It
      // follows the same rule: below the daily limit it resets and launches, and at the limit it
      // is removed.
      for (int i = flyMission.Count - 1; i >= 0; i--)
      {
         var fly = flyMission[i];

         if (fly.type == type)
         {
            fly.current += count;
            // The surprise-box count is read from the user table when the threshold is reached, so
            // boxes already granted today limit further flights.
            if (fly.current >= fly.total && Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").GetSurpriseBoxCount(fly.id) < fly.dailyCount)
            {
               fly.current = 0;
               if (Singleton<UIManager>.HasInstance)
               {
                  Singleton<UIManager>.Instance.StartFly(fly.infos);
               }
            }
            else if (fly.current >= fly.total)
            {
               flyMission.RemoveAll(x => x.id == fly.id);
            }
         }
      }

      // The same gate as the batched path: the NewMission chart must be loaded and NewMissionIds
      // must be non-empty.
      if (Singleton<DataManager>.Instance.GetChart<Chart.NewMissionTable>("NewMission") != null && Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").NewMissionIds != null && Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").NewMissionIds.Length > 0)
      {
         Chart.NewMissionInfo[] newInfos = Singleton<DataManager>.Instance.GetChart<Chart.NewMissionTable>("NewMission").rows;
         bool hasNewMissionUpdate = false;
         List<int> newMissionRows = NewMissionRowsOfType(newInfos, type);
         for (int rowIndex = 0; rowIndex < newMissionRows.Count; rowIndex++)
         {
            Chart.NewMissionInfo newInfo = newInfos[newMissionRows[rowIndex]];
            if (!MatchesMission(type, id, newInfo.Mission_Type, newInfo.Mission_Id))
            {
               continue;
            }
            Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").UpdateCountNewMission(newInfo.NewMissionTable_Id, count, sum);
            hasNewMissionUpdate = true;
         }
         if (hasNewMissionUpdate)
         {
            newMissionRefreshPending = true;
         }
      }
   }

   /// <summary>
   /// The index is rebuilt only when a different rows array is passed, for example after the chart
   /// is reloaded. A rebuild clears the dictionary and fills it with new lists. Callers read the
   /// returned list but must not change it, since it belongs to the cache or is the shared empty
   /// list.
   /// </summary>
   List<int> MissionRowsOfType(Chart.MissionInfo[] rows, Chart.MissionType type)
   {
      if (rows != indexedMissionRows)
      {
         missionRowsByType.Clear();
         for (int i = 0; i < rows.Length; i++)
         {
            AddRow(missionRowsByType, rows[i].Mission_Type, i);
         }
         indexedMissionRows = rows;
      }
      return missionRowsByType.TryGetValue(type, out List<int> result) ? result : NoMissionRows;
   }

   /// <summary>
   /// Uses the same caching scheme for the NewMission chart, with its own dictionary and cached
   /// array reference.
   /// </summary>
   List<int> NewMissionRowsOfType(Chart.NewMissionInfo[] rows, Chart.MissionType type)
   {
      if (rows != indexedNewMissionRows)
      {
         newMissionRowsByType.Clear();
         for (int i = 0; i < rows.Length; i++)
         {
            AddRow(newMissionRowsByType, rows[i].Mission_Type, i);
         }
         indexedNewMissionRows = rows;
      }
      return newMissionRowsByType.TryGetValue(type, out List<int> result) ? result : NoMissionRows;
   }

   /// <summary>
   /// Creates the list for a type the first time that type appears, so row positions within each
   /// type stay in chart order.
   /// </summary>
   static void AddRow(Dictionary<Chart.MissionType, List<int>> index, Chart.MissionType type, int row)
   {
      if (!index.TryGetValue(type, out List<int> rows))
      {
         rows = new List<int>();
         index.Add(type, rows);
      }
      rows.Add(row);
   }

   /// <summary>
   /// Types must match exactly, and a non-positive id on either side acts as a wildcard. Example:
   /// requested id 0 matches missions 3 and 5, while requested id 3 matches missions 0 and 3 but
   /// not 5.
   /// </summary>
   static bool MatchesMission(Chart.MissionType requestedType, int requestedId, Chart.MissionType missionType, int missionId)
   {
      if (missionType != requestedType)
      {
         return false;
      }
      return requestedId <= 0 || missionId <= 0 || missionId == requestedId;
   }

   /// <summary>
   /// Removes the fly for id once the given count reaches its daily limit, so it stops counting
   /// toward boxes.
   /// </summary>
   public void CheckSurpriseBoxCount(int id, int count)
   {
      if (flyMission.SingleOrDefault(x => x.id == id).dailyCount <= count)
      {
         flyMission.RemoveAll(x => x.id == id);
      }
   }

   /// <summary>
   /// Session totals of surprise-box rewards, filled by SurpriseBox and zeroed by ResetSurprise.
   /// </summary>
   public int surpriseGoldCount { get; private set; }
   public int surpriseGemCount { get; private set; }
   public double surpriseGoldAmount { get; private set; }
   public double surpriseGemAmount { get; private set; }

   /// <summary>
   /// Only cost rewards are tallied, and only Gem or Gold. Other cost types, stat rewards and null
   /// change nothing. Example: gold rewards of 100 and then 50 leave surpriseGoldCount at 2 and
   /// surpriseGoldAmount at 150.
   /// </summary>
   public void SurpriseBox(CostItem.Data reward)
   {
      if (reward == null || reward.type != CostItem.Type.COST)
      {
         return;
      }

      switch (reward.costType)
      {
         case Chart.CostType.Gem:
            surpriseGemCount++;
            surpriseGemAmount += reward.amount;
            break;
         case Chart.CostType.Gold:
            surpriseGoldCount++;
            surpriseGoldAmount += reward.amount;
            break;
      }
   }

   public void ResetSurprise()
   {
      playTime = 0;
      surpriseGoldCount = 0;
      surpriseGemCount = 0;
      surpriseGoldAmount = 0;
      surpriseGemAmount = 0;
   }

   /// <summary>
   /// Has no isInit guard, unlike the regular counts. It updates every tracked guide whose type and
   /// id match, storing progress in GuideCount slot Sort_Index - 1.
   /// </summary>
   public void UpdateGuideMissionCount(Chart.MissionType type, double count, int id, bool sum)
   {
      using var _perfMarkers = PerfMarkers.GuideMissionCount.Auto();
      var user = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
      int currentGuide = user.GuideIdx;
      bool hasUpdate = false;
      bool requestNextGuide = false;

      for (int i = 0; i < guideInfos.Count; i++)
      {
         var info = guideInfos[i];
         // Skips guides whose slot lies past the end of GuideCount. Sort_Index 5, for example,
         // needs at least 5 entries.
         if (!MatchesGuideProgress(info, type, id) || user.GuideCount.Length < info.Sort_Index)
         {
            continue;
         }
         hasUpdate = true;
         double previous = user.GuideCount[info.Sort_Index - 1];
         user.UpdateGuideCount(info.Sort_Index, count, sum);
         double current = user.GuideCount[info.Sort_Index - 1];
         // The completion notice appears only on the update that crosses Mission_Value, and only
         // for the guide the player is on. Example: with a value of 5, going from 4 to 5 shows it,
         // and a later update from 5 to 6 does not.
         if (previous < info.Mission_Value && current >= info.Mission_Value && info.Sort_Index == currentGuide)
         {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/GuideMission/Desc/Complete"));
         }
         // GuideMissionPolicy decides whether to advance. The advance waits until after the loop,
         // so NextGuideMission runs at most once per call.
         if (GuideMissionPolicy.ShouldAdvanceAutomatically(info, currentGuide, previous, current))
         {
            requestNextGuide = true;
         }
      }

      // NextGuideMission refreshes the guide UI itself, so the plain refresh is needed only when
      // no advance happens.
      if (requestNextGuide)
      {
         NextGuideMission();
      }
      else if (hasUpdate && Singleton<UIManager>.HasInstance)
      {
         Singleton<UIManager>.Instance.UpdateGuideMission();
      }
   }

   /// <summary>
   /// Null info and other types never match, and a non-positive id on either side matches any
   /// target.
   /// </summary>
   static bool MatchesGuideProgress(Chart.GuideMissionInfo info, Chart.MissionType type, int id)
   {
      if (info == null || info.Mission_Type != type)
      {
         return false;
      }
      if (info.Mission_Id <= 0 || id <= 0)
      {
         return true;
      }
      // Stage-clear guides are an inclusive threshold (“clear stage N”):
      // any clear at or past the target counts. Other guide types keep
      // the exact-target match.
      if (type == Chart.MissionType.StageMission_Clear)
      {
         // Example: a target of 10 matches clears of stage 10 or 12 but not of stage 8.
         return info.Mission_Id <= id;
      }
      return info.Mission_Id == id;
   }

   /// <summary>
   /// Grants the current guide's reward plus any bonuses, advances the guide index, logs the grant
   /// and shows the reward popup. The review checks read GuideIdx before the increment. An index
   /// equal to the constant triggers the review, and an index one below it prepares it, so a
   /// constant of 7 prepares at 6 and reviews at 7.
   /// </summary>
   public void NextGuideMission()
   {
      var user = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");

      if (user.GuideIdx == Singleton<DataManager>.Instance.GetConstValue("Review_Popup_GuideMission"))
      {
         Singleton<GameManager>.Instance.Review();
      }

      if (user.GuideIdx + 1 == Singleton<DataManager>.Instance.GetConstValue("Review_Popup_GuideMission"))
      {
         Singleton<GameManager>.Instance.StartReadyReview();
      }
      List<CostItem.Data> rewardDatas = new List<CostItem.Data>();
      // This local shadows the currentMission field. It holds the current guide from DataManager,
      // not the strip mission.
      var currentMission = Singleton<DataManager>.Instance.GetGuideMission();
      CostItem.Data reward = new CostItem.Data();
      // A guide with no cost reward is granted as a stat identified by Reward_Stat.
      reward.type = currentMission.info.Reward_Type != Chart.CostType.None ? CostItem.Type.COST : CostItem.Type.STAT;
      reward.costType = currentMission.info.Reward_Type;
      // typeId is filled from Reward_Stat whether the reward was set to COST or STAT.
      reward.typeId = (int)currentMission.info.Reward_Stat;
      reward.amount = currentMission.info.Reward_Value;
      rewardDatas.Add(reward);

      // isEnd marks the last guide, after which no next-guide top-up is added and the guide
      // tooltip timer does not start.
      bool isEnd = currentMission.info.Sort_Index >= Singleton<DataManager>.Instance.GetMaxGuideSortIndex();

      // The two speed bonuses go to the guide at LegacyGuideEndSortIndex, or to the last guide
      // when the table is shorter. Their amounts come from constants.
      if (currentMission.info.Sort_Index == Math.Min(DataManager.LegacyGuideEndSortIndex, Singleton<DataManager>.Instance.GetMaxGuideSortIndex()))
      {
         CostItem.Data bonus1 = new CostItem.Data();
         bonus1.type = CostItem.Type.STAT;
         bonus1.typeId = (int)Chart.Stat.Attack_Speed_Val;
         bonus1.amount = Singleton<DataManager>.Instance.GetConstValue("RewardBuff_GuideMission_Attack_Speed");
         rewardDatas.Add(bonus1);

         CostItem.Data bonus2 = new CostItem.Data();
         bonus2.type = CostItem.Type.STAT;
         bonus2.typeId = (int)Chart.Stat.Move_Speed_Val;
         bonus2.amount = Singleton<DataManager>.Instance.GetConstValue("RewardBuff_GuideMission_Move_Speed");
         rewardDatas.Add(bonus2);
      }

      if (!isEnd)
      {
         // The top-up is resolved from the next guide's info and left out when it resolves to
         // null.
         CostItem.Data topUp = GuideMissionTopUp.ResolveNextMissionTopUp(
            Singleton<DataManager>.Instance.GetGuideMissionInfoBySortIndex(currentMission.info.Sort_Index + 1));
         if (topUp != null)
         {
            rewardDatas.Add(topUp);
         }
      }

      // The index increment, save, new-mission window check and guide list reload are handed to
      // GrantRewardWithLog as a callback. The returned log supplies the type and quantity values
      // for the log_guide event below.
      FirebaseManager.RewardLog log = Util.GrantRewardWithLog(rewardDatas, () =>
      {
         user.GuideIdx++;
         user.SaveData(false, true);
         Singleton<DataManager>.Instance.CheckNewMissionWindowStart();
         UpdateGuideMission();
      });

      if (!isEnd)
      {
         Singleton<GuideTooltipManager>.Instance.StartGuideShowTime();
      }
      Singleton<FirebaseManager>.Instance.LogNextFrame("log_guide",
         new FirebaseManager.LogParam("idx", currentMission.info.GuideMission_Id.ToString()),
         new FirebaseManager.LogParam("reward_type", log.types),
         new FirebaseManager.LogParam("before_quan", log.before),
         new FirebaseManager.LogParam("reward_quan", log.amount),
         new FirebaseManager.LogParam("after_quan", log.after));
      // The popup shows the same list that was granted, bonuses and top-up included.
      Singleton<PopupManager>.Instance.Open<PopupReward>(x =>
      {
         x.SetData(rewardDatas);
      });

      if (Singleton<UIManager>.HasInstance)
      {
         Singleton<UIManager>.Instance.UpdateGuideMission();
      }
      Singleton<DataManager>.Instance.CompleteLevelup();
   }

   /// <summary>
   /// Checks the required guide index or account level stored under a constant key.
   /// </summary>
   /// <param name="constKey">The constant holding the required value</param>
   bool CheckUnlock(string constKey, bool isGuide)
   {
      double requiredLevel = Singleton<DataManager>.Instance.GetConstValue(constKey);
      
      if (isGuide && requiredLevel > Singleton<DataManager>.Instance.GetGuideIdx())
      {
         Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), requiredLevel));
         return false;
      }
      if (!isGuide && requiredLevel > Singleton<DataManager>.Instance.GetPlayerLevel())
      {
         Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"), requiredLevel));
         return false;
      }
      
      return true;
   }

   /// <summary>Guide-mission call site: stage-enter targets try to load the stage directly first.</summary>
   public void GoGuideMission(Chart.MissionType type, int id)
   {
      // When the direct load is refused, Main_Stage_Enter falls through to GoMission, which opens
      // the stage-select popup instead.
      if (type == Chart.MissionType.Main_Stage_Enter && TryEnterGuideStage(id))
      {
         return;
      }
      GoMission(type, id);
   }

   /// <summary>
   /// Loads the target normal stage directly when it is unlocked and may be entered.
   /// Returns false when no playable target exists.
   /// </summary>
   bool TryEnterGuideStage(int stage)
   {
      // The checks run in this order: a positive stage, a BattleManager running a normal battle,
      // stage content unlocked, stage data present, and a matching entry in the normal stage list.
      if (stage <= 0 || !Singleton<BattleManager>.HasInstance)
      {
         return false;
      }
      if (Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal)
      {
         return false;
      }
      if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.Main))
      {
         return false;
      }
      var info = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, stage);
      if (info == null)
      {
         return false;
      }
      StageSelectList.Data target = PopupStageSelect.FindTutorialStageData(
         Singleton<DataManager>.Instance.GetNormalStageDatas(), info.Chapter_Info, stage);
      if (target == null)
      {
         return false;
      }
      // Entry rules are evaluated on the list entry. A block shows its message and returns false,
      // which lets the caller fall back to GoMission.
      StageEntryRule.Block block = StageEntryRule.Evaluate(target, target.chapter);
      if (block != StageEntryRule.Block.None)
      {
         Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(StageEntryRule.MessageKey(block)));
         return false;
      }
      // Popups are closed and automatic stage moving is turned off before the stage load is
      // requested. The selected stage is recorded afterwards.
      Singleton<PopupManager>.Instance.CloseAll();
      Singleton<GameManager>.Instance.isAutoStageMove = false;
      Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, stage);
      Singleton<DataManager>.Instance.GetTable<User.StageData>("StageData").SelectNormalStage(stage);
      return true;
   }

   /// <summary>
   /// Acts only while a BattleManager exists and its battle type is Normal. Most cases check the
   /// main content unlock and then the sub-content unlock, and return silently with popups
   /// untouched when either is locked. Otherwise they close all popups and open the screen for the
   /// mission type. Types with no case only close popups.
   /// </summary>
   public void GoMission(Chart.MissionType type, int id = 0)
   {
      if (!Singleton<BattleManager>.HasInstance)
      {
         return;
      }
      if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal)
      {
         return;
      }
      switch (type)
      {
         case Chart.MissionType.Enemy_Kill_Count:
            Singleton<PopupManager>.Instance.CloseAll();
            break;
         case Chart.MissionType.Growth_StatGrow_Level:
         case Chart.MissionType.Growth_StatGrow_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.StatGrow)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>(x => x.ClickLevelupTab(0));
            break;
         case Chart.MissionType.Growth_High_Level:
         case Chart.MissionType.Growth_High_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.HighStatGrow)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>(x => x.ClickLevelupTab(1));
            break;
         case Chart.MissionType.Growth_LevelStatGrow_Level:
         case Chart.MissionType.Growth_LevelStatGrow_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.LevelStatGrow)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>(x => x.ClickTab(1));
            break;
         case Chart.MissionType.Growth_Treasure_Level:
         case Chart.MissionType.Growth_Treasure_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Treasure)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>(x => x.ClickTab(2));
            break;
         case Chart.MissionType.Growth_JobStat_Level:
         case Chart.MissionType.Growth_JobStat_Change:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Possesion)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>(x => x.ClickTab(3));
            break;
         case Chart.MissionType.Gacha_Equipment_Weapon_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Weapon)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<BackendManager>.Instance.GetProbabilityList(Chart.GachaType.Weapon);
            break;
         case Chart.MissionType.Gacha_Equipment_Core_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Core)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<BackendManager>.Instance.GetProbabilityList(Chart.GachaType.Core);
            break;
         case Chart.MissionType.Gacha_Skill_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Skill)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<BackendManager>.Instance.GetProbabilityList(Chart.GachaType.Skill);
            break;
         case Chart.MissionType.Gacha_Equipment_Ring_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Ring)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<BackendManager>.Instance.GetProbabilityList(Chart.GachaType.Ring);
            break;
         case Chart.MissionType.Gacha_Costume_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Costume)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<BackendManager>.Instance.GetProbabilityList(Chart.GachaType.Costume);
            break;
         case Chart.MissionType.Gacha_Equipment_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<BackendManager>.Instance.GetProbabilityList(Chart.GachaType.Weapon);
            break;
         case Chart.MissionType.Menu_Touch:
            // id is read as a MenuTouchType. Values other than the three listed fall through with
            // nothing opened and popups left open.
            switch ((Chart.MenuTouchType)id)
            {
               case Chart.MenuTouchType.RewardBuff:
               case Chart.MenuTouchType.RewardBuff_Ads:
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.RewardBuff, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.CloseAll();
                  Singleton<UIManager>.Instance.ClickBuff();
                  break;
               case Chart.MenuTouchType.WeaponInfo:
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Equipment)) { return; }
                  Singleton<PopupManager>.Instance.CloseAll();
                  Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickTab(0));
                  break;
            }
            break;
         case Chart.MissionType.Dungeon_Any_Enter:
         case Chart.MissionType.Dungeon_Any_Clear:
         case Chart.MissionType.Dungeon_Any_Open:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Dungeon, Chart.ContentsSubCategory.Main)) { return; }
            // A positive id is read as a battle type that picks the dungeon's sub-content, and ids
            // without a mapping fall back to Main, which was already checked. The any-dungeon
            // types open the list without selecting; the case below passes id to ClickDungeon.
            if (id > 0 && !Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Dungeon, GetDungeonSubCategory(id))) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>();
            break;
         case Chart.MissionType.Dungeon_Enter:
         case Chart.MissionType.Dungeon_Clear:
         case Chart.MissionType.Dungeon_Open:
         case Chart.MissionType.Dungeon_Clear_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Dungeon, Chart.ContentsSubCategory.Main)) { return; }
            if (id > 0 && !Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Dungeon, GetDungeonSubCategory(id))) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x => x.ClickDungeon(id));
            break;
         case Chart.MissionType.Equipment_Level:
         case Chart.MissionType.Equipment_Limit_Level:
         case Chart.MissionType.Equipment_Limit_Count:
         case Chart.MissionType.Equipment_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Equipment)) { return; }
            // id picks the equipment tab. Ids 1, 2 and 3 also need their own sub-content unlocked,
            // and any other id opens ClickEquipmentTab(id) with no extra check.
            switch (id)
            {
               case 1:
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Weapon)) { return; }
                  break;
               case 2:
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Core)) { return; }
                  break;
               case 3:
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Ring)) { return; }
                  break;
            }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickEquipmentTab(id));
            break;
         case Chart.MissionType.Equipment_Weapon_Level:
         case Chart.MissionType.Equipment_Weapon_Limit_Level:
         case Chart.MissionType.Equipment_Weapon_Equip:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Weapon)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickEquipmentTab(1));
            break;
         case Chart.MissionType.Equipment_Core_Level:
         case Chart.MissionType.Equipment_Core_Limit_Level:
         case Chart.MissionType.Equipment_Core_Equip:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Core)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickEquipmentTab(2));
            break;
         case Chart.MissionType.Equipment_Ring_Level:
         case Chart.MissionType.Equipment_Ring_Limit_Level:
         case Chart.MissionType.Equipment_Ring_Equip:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Ring)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickEquipmentTab(3));
            break;
         case Chart.MissionType.Equipment_Avatar_Level:
         case Chart.MissionType.Equipment_Avatar_Limit_Level:
         case Chart.MissionType.Equipment_Avatar_Equip:
         case Chart.MissionType.Equipment_Avatar_Level_Count:
         case Chart.MissionType.Equipment_Avatar_Limit_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Avatar)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickTab(2));
            break;
         case Chart.MissionType.Skill_Level:
         case Chart.MissionType.Skill_Limit_Level:
         case Chart.MissionType.Skill_Equip:
         case Chart.MissionType.Skill_Level_Count:
         case Chart.MissionType.Skill_Limit_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x => x.ClickTab(0));
            break;
         case Chart.MissionType.Skill_Active_Level:
         case Chart.MissionType.Skill_Active_Limit_Level:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Active)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x => x.ClickTab(0));
            break;
         case Chart.MissionType.Skill_Passive_Level:
         case Chart.MissionType.Skill_Passive_Limit_Level:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Passive)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x => x.ClickTab(1));
            break;
         case Chart.MissionType.Skill_Bonus_Level:
         case Chart.MissionType.Skill_Bonus_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.SkillBonus)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x => x.ClickTab(2));
            break;
         case Chart.MissionType.Equipment_Combine_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickTab(0));
            break;
         case Chart.MissionType.Main_Stage_Enter:
         case Chart.MissionType.Main_Stage_Clear:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<PopupManager>.Instance.Open<PopupStageSelect>(x => x.ClickTab(0));
            break;
         case Chart.MissionType.StageBonus_Level:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.StageBonus)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<PopupManager>.Instance.Open<PopupStageSelect>(x => x.ClickTab(0));
            break;
         case Chart.MissionType.StageMission_Clear:
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenStageMissionBox();
            break;
         case Chart.MissionType.Account_Level:
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.ClosePopup();
            break;
         case Chart.MissionType.Mission_Clear:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Main)) { return; }
            // An open event popup is closed first. The mission popup then opens on tab id only if
            // it is not already current, and other popups stay open.
            if (Singleton<PopupManager>.Instance.GetCurrentPopup<PopupEvent>() != null)
            {
               Singleton<PopupManager>.Instance.GetCurrentPopup<PopupEvent>().Close();
            }
            if (Singleton<PopupManager>.Instance.GetCurrentPopup<PopupMission>() == null)
            {
               Singleton<PopupManager>.Instance.Open<PopupMission>(x => x.ClickTab(id));
            }
            break;
         case Chart.MissionType.Costume_Combine_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Costume)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickTab(3));
            break;
         case Chart.MissionType.Costume_Level:
         case Chart.MissionType.Costume_Level_Count:
         case Chart.MissionType.Costume_Limit_Level:
         case Chart.MissionType.Costume_Limit_Count:
         case Chart.MissionType.Costume_Equip:
         case Chart.MissionType.Costume_Weapon_Equip:
         case Chart.MissionType.Costume_Head_Equip:
         case Chart.MissionType.Costume_Body_Equip:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Costume)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickTab(3));
            break;
         case Chart.MissionType.Equipment_Spirit_Level:
         case Chart.MissionType.Equipment_Spirit_Equip:
         case Chart.MissionType.Equipment_Spirit_Level_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) { return; }
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.SpiritStat)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x => x.ClickTab(1));
            break;
         case Chart.MissionType.Attendance_Reward:
            if (!Singleton<DataManager>.Instance.CheckUnlock(Chart.ContentsCategory.Attendance, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<PopupManager>.Instance.OpenUnique<PopupAttendance>();
            break;
         case Chart.MissionType.Ads_Watch_Count:
            // Popups close before the id switch, so a target that turns out to be locked still
            // leaves them closed. Ids above 10 only close popups, ids of 0 or below do nothing,
            // and ids 7 and 8 open the same event popup.
            if (id > 0)
            {
               Singleton<PopupManager>.Instance.CloseAll();
            }
            switch (id)
            {
               case 1: // PopupBuff
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.RewardBuff, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupBuff>();
                  break;
               case 2: // PopupMailbox
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Mail, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupMailbox>();
                  break;
               case 3: // PopupMission
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Mission, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupMission>();
                  break;
               case 4: // PopupPass
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Pass, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupPass>();
                  break;
               case 5: // PopupOfflineReward
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.OfflineReward, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupOfflineReward>();
                  break;
               case 6: // PopupAttendance
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Attendance, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.OpenUnique<PopupAttendance>();
                  break;
               case 7: // PopupEvent
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupEvent>(x =>
                  {
                     x.SetEventId(Singleton<DataManager>.Instance.GetActivateEventId());
                     x.ClickTab(0);
                  });
                  break;
               case 8: // PopupTicket
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<PopupManager>.Instance.Open<PopupEvent>(x =>
                  {
                     x.SetEventId(Singleton<DataManager>.Instance.GetActivateEventId());
                     x.ClickTab(0);
                  });
                  break;
               case 9: // MainPopupSummon
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<UIManager>.Instance.OpenPopup<MainPopupSummon>();
                  break;
               case 10: // MainPopupShop
                  if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Shop, Chart.ContentsSubCategory.Main)) { return; }
                  Singleton<UIManager>.Instance.OpenPopup<MainPopupShop>(x => x.ClickTab(2));
                  break;
            }
            break;
         case Chart.MissionType.OfflineReward_Obtain_Count:
         case Chart.MissionType.OfflineReward_Obtain_Time:
         case Chart.MissionType.OfflineReward_Level:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.OfflineReward, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<PopupManager>.Instance.Open<PopupOfflineReward>();
            break;
         case Chart.MissionType.NewMission_Clear_Count:
         case Chart.MissionType.NewMission_Date_Open:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.NewMission)) { return; }
            var newMissionPopup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupNewMission>();
            // An open new-mission popup just switches to date id. Otherwise popups are closed and
            // a new one opens on that date.
            if (newMissionPopup != null)
            {
               newMissionPopup.ClickDate(id);
            }
            else
            {
               Singleton<PopupManager>.Instance.CloseAll();
               Singleton<PopupManager>.Instance.Open<PopupNewMission>(x => x.ClickDate(id));
            }
            break;
         case Chart.MissionType.Shop_Purchase_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Shop, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupShop>();
            break;
         case Chart.MissionType.SkillProductMTL_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x => x.ClickTab(0));
            break;
         case Chart.MissionType.SkillProduct_Count:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x => x.ClickTab(3));
            break;
         case Chart.MissionType.NickName_Setting:
            if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Option, Chart.ContentsSubCategory.Main)) { return; }
            Singleton<PopupManager>.Instance.CloseAll();
            Singleton<PopupManager>.Instance.Open<PopupNickname>();
            break;
         default:
            Singleton<PopupManager>.Instance.CloseAll();
            break;
      }
   }

   /// <summary>
   /// Reads id as a BattleManager.Type and returns the unlock sub-content of that dungeon. Any
   /// unlisted value returns Main.
   /// </summary>
   public Chart.ContentsSubCategory GetDungeonSubCategory(int id)
   {
      switch ((BattleManager.Type)id)
      {
         case BattleManager.Type.AvatarStage:
            return Chart.ContentsSubCategory.AvatarStage;
         case BattleManager.Type.CoinStage:
            return Chart.ContentsSubCategory.CoinStage;
         case BattleManager.Type.CostumeStage:
            return Chart.ContentsSubCategory.CostumeStage;
         case BattleManager.Type.DefenseStage:
            return Chart.ContentsSubCategory.DefenseStage;
         case BattleManager.Type.EquipmentStage:
            return Chart.ContentsSubCategory.EquipmentStage;
         case BattleManager.Type.GateStage:
            return Chart.ContentsSubCategory.GateStage;
         case BattleManager.Type.IdleRankStage:
            return Chart.ContentsSubCategory.IdleRankStage;
         case BattleManager.Type.JobStage:
            return Chart.ContentsSubCategory.JobStage;
         case BattleManager.Type.SkillStage:
            return Chart.ContentsSubCategory.SkillStage;
         case BattleManager.Type.TreasureStage:
            return Chart.ContentsSubCategory.TreasureStage;
         default:
            return Chart.ContentsSubCategory.Main;
      }
   }

   public MissionList.Data GetCurrentMission()
   {
      return currentMission;
   }

   /// <summary>
   /// Picks the mission shown in the guide strip: the daily pick, else the weekly pick, else the
   /// Repeat mission with the highest current / Mission_Value ratio.
   /// </summary>
   public void UpdateCurrentMission()
   {
      var missionDatas = Singleton<DataManager>.Instance.GetMissionListDatas();
      var dailyStripMission = PickGuideStripMission(missionDatas, Chart.MissionCategory.Daily);
      var weeklyStripMission = PickGuideStripMission(missionDatas, Chart.MissionCategory.Weekly);
      MissionList.Data current = dailyStripMission ?? weeklyStripMission;
      if (current != null)
      {
         currentMission = current;
      }
      else
      {
         currentMission = missionDatas.Where(x => x.info.Category == Chart.MissionCategory.Repeat).OrderByDescending(x => x.current / x.info.Mission_Value).First();
      }
   }

   /// <summary>
   /// Candidates are missions of the category that carry a cost reward and have not been received,
   /// and the highest current / Mission_Value wins. A Mission_Clear winner gives way to the
   /// runner-up when one exists. Example: Mission_Clear at 0.9 and a kill mission at 0.5 give the
   /// kill mission, while a lone Mission_Clear is kept. Ties keep list order.
   /// </summary>
   static MissionList.Data PickGuideStripMission(List<MissionList.Data> missionDatas, Chart.MissionCategory category)
   {
      var liveEntries = missionDatas
         .Where(x => x.info.Category == category && x.info.Reward_Type != Chart.CostType.None && !x.receive)
         .ToArray();
      if (liveEntries.Length == 0)
      {
         return null;
      }

      MissionList.Data current = liveEntries.OrderByDescending(x => x.current / x.info.Mission_Value).First();
      if (current.info.Mission_Type == Chart.MissionType.Mission_Clear && liveEntries.Length > 1)
      {
         current = liveEntries.OrderByDescending(x => x.current / x.info.Mission_Value).ElementAt(1);
      }
      return current;
   }

   /// <summary>
   /// Mirrors a count update onto the cached strip mission, but only when id is its table id. With
   /// sum, count is added and capped at Mission_Value, except for Repeat missions; without sum, the
   /// value is set with no cap. Example: value 10, current 8, adding 5 gives 10, or 13 for a Repeat
   /// mission.
   /// </summary>
   public void UpdateCurrentMissionCount(int id, double count, bool sum)
   {
      if (currentMission != null && currentMission.id == id)
      {
         if (sum)
         {
            currentMission.current += count;
            if (currentMission.info.Category != Chart.MissionCategory.Repeat && currentMission.info.Mission_Value < currentMission.current)
            {
               currentMission.current = currentMission.info.Mission_Value;
            }
         }
         else
         {
            currentMission.current = count;
         }
         if (Singleton<UIManager>.HasInstance)
         {
            Singleton<UIManager>.Instance.UpdateGuideMission(currentMission);
         }
      }
   }

   /// <summary>
   /// Returns true only while guides are unfinished, the guide index is exactly 1, the tooltip
   /// manager exists and is ready, and the current step is still below Mission_Value.
   /// </summary>
   public bool IsSkillGuide()
   {
      if (Singleton<DataManager>.Instance.IsCompleteGuideMission())
      {
         return false;
      }
      if (Singleton<DataManager>.Instance.GetGuideIdx() != 1)
      {
         return false;
      }
      if (!Singleton<GuideTooltipManager>.HasInstance || !Singleton<GuideTooltipManager>.Instance.IsGuideShowReady)
      {
         return false;
      }
      DataManager.GuideMissionData lMissionData = Singleton<DataManager>.Instance.GetGuideMission();
      return lMissionData.currentStep < lMissionData.info.Mission_Value;
   }

   /// <summary>
   /// Tracked guide missions scanned by UpdateGuideMissionCount. UpdateGuideMission replaces the
   /// list, and ResetForAccountSwitch empties it.
   /// </summary>
   List<Chart.GuideMissionInfo> guideInfos = new List<Chart.GuideMissionInfo>();
   /// <summary>
   /// Event mission rows active now, filled by RegistEventMissions and read by UpdateEventMission.
   /// </summary>
   List<Chart.EventMissionInfo> currentEventMissions = new List<Chart.EventMissionInfo>();

   /// <summary>
   /// Progress counter for one surprise-box id. Reports of its type add to current, and reaching
   /// total either launches the box with infos or removes the counter once the daily limit is
   /// reached. Every chart row that shares the id ends up in infos.
   /// </summary>
   class FlyMission
   {
      public int id;
      public double current;
      public Chart.MissionType type;
      public double total;
      public Chart.SurpriseBoxInfo[] infos;
      // Daily Limit Count
      public int dailyCount;
      /// <summary>
      /// The first chart row of an id supplies the condition type, threshold and daily limit, and
      /// counting starts at zero.
      /// </summary>
      public FlyMission(Chart.SurpriseBoxInfo info)
      {
         if(infos == null)
         {
            // it have to init the first index info.
            infos = new Chart.SurpriseBoxInfo[1];
            infos[0] = info;

            id = info.SurpriseBoxTable_Id;
            current = 0;
            type = info.Condition_Type;
            total = info.Condition_Value;
            dailyCount = info.Daily_Limit_Count;
         }
      }

      public void AddInfo(Chart.SurpriseBoxInfo info)
      {
         // Later rows for the same id only extend infos, which StartFly receives. Their conditions
         // are not read.
         infos = infos.Append(info).ToArray();
      }
   }

   /// <summary>
   /// Strip mission chosen by UpdateCurrentMission and kept current by UpdateCurrentMissionCount.
   /// It is null before the first pick and after a reset.
   /// </summary>
   MissionList.Data currentMission;

   List<FlyMission> flyMission = new List<FlyMission>();

   /// <summary>
   /// Rebuilds the counters from the SurpriseBox chart, grouping rows by SurpriseBoxTable_Id in
   /// chart order and discarding any progress made so far. Example: rows with ids 1, 1, 2 give two
   /// counters, with id 1 holding two infos. A missing chart leaves the list empty.
   /// </summary>
   void UpdateFlyMission()
   {
      flyMission.Clear();
      Chart.SurpriseBoxTable table = Singleton<DataManager>.Instance.GetChart<Chart.SurpriseBoxTable>("SurpriseBox");
      User.MissionData tableMission = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");

      if (table != null)
      {
         for(int i = 0; i < table.rows.Length; i++)
         {
            if(flyMission.Where(x => x.id == table.rows[i].SurpriseBoxTable_Id).Count() > 0)
            {
               flyMission.SingleOrDefault(x => x.id == table.rows[i].SurpriseBoxTable_Id).AddInfo(table.rows[i]);
            }
            else
            {
               flyMission.Add(new FlyMission(table.rows[i]));
            }
         }
      }
   }
}

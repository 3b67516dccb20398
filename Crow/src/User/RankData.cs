/*
 * Holds leaderboard scores and the time of the last idle-rank update. UpdateScore writes the
 * battle score here and on PlayerData, then offers it to FirebaseUserDataManager; only when that
 * call returns true does it send the score to BackendManager. UpdateScoreIdleRank stamps the time,
 * copies the score to StageData and PlayerData, saves, and submits it. Both idle-score getters
 * first run CheckResetIdleRankScore. When the stored time falls in another week on Live, or on
 * another date elsewhere, that check moves IdleRank into IdleRankPre and zeroes IdleRank.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using System.Dynamic;
using Newtonsoft.Json;

using Unity.Services.Core;
using Firebase;
using Firebase.Database;
using Firebase.Extensions;
using Firebase.Functions;
using LitJson;
using DG.Tweening;

namespace User
{
    /// <summary>
    /// 排行榜分数数据。
    /// </summary>
    public class RankData : UserData
    {
        public double BattleScore;
        public double DefenseRank;
        public double FactoryRank;
        public double IdleRank;
        public double IdleRankPre;
        public double PartsRank;
        public double PvPRank;
        /// <summary>
        /// Written with ToAll and read back with ToDateTime. Empty means no idle score has been
        /// stamped yet, and in that case the reset check does nothing.
        /// </summary>
        public string IdleRankPlayTime = "";

        public override void RegistData()
        {
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(BattleScore), BattleScore);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(DefenseRank), DefenseRank);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(FactoryRank), FactoryRank);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(IdleRank), IdleRank);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(IdleRankPre), IdleRankPre);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PartsRank), PartsRank);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PvPRank), PvPRank);
            // Unlike the other fields, a null here is replaced on the field itself, so the ""
            // stays on the object.
            if (IdleRankPlayTime == null)
            {
                IdleRankPlayTime = "";
            }
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(IdleRankPlayTime), IdleRankPlayTime);
        }

        public override Param GetParam()
        {
            // Normalised again here, so IsChangeUserData and Param.Add never receive null for this
            // field.
            if(IdleRankPlayTime == null)
            {
                IdleRankPlayTime = "";
            }

            Param param = new Param();

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(BattleScore), BattleScore)) param.Add(nameof(BattleScore), BattleScore);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(DefenseRank), DefenseRank)) param.Add(nameof(DefenseRank), DefenseRank);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(FactoryRank), FactoryRank)) param.Add(nameof(FactoryRank), FactoryRank);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(IdleRank), IdleRank)) param.Add(nameof(IdleRank), IdleRank);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(IdleRankPre), IdleRankPre)) param.Add(nameof(IdleRankPre), IdleRankPre);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PartsRank), PartsRank)) param.Add(nameof(PartsRank), PartsRank);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PvPRank), PvPRank)) param.Add(nameof(PvPRank), PvPRank);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(IdleRankPlayTime), IdleRankPlayTime)) param.Add(nameof(IdleRankPlayTime), IdleRankPlayTime);

            return param;
        }

        public void UpdateScore(double battleScore, UnityAction onComplete = null)
        {
            BattleScore = battleScore;
            // PlayerData may be missing. In that case only this object gets the new score, and the
            // null player is still passed to EnqueueBattleScore.
            var player = Singleton<DataManager>.Instance.GetTable<PlayerData>(nameof(PlayerData));
            if (player != null)
            {
                player.BattleScore = battleScore;
            }
            // A false result calls onComplete at once and skips UpdateRank. A true result leaves
            // onComplete uncalled here and passes it to UpdateRank instead.
            if (!Singleton<FirebaseUserDataManager>.Instance.EnqueueBattleScore(player, this))
            {
                if (onComplete != null)
                {
                    onComplete();
                }
                return;
            }
            Singleton<BackendManager>.Instance.UpdateRank(BackendCustom.RankUUID.Type.BattleScore, battleScore, onComplete);
        }

        public void UpdateScoreIdleRank(double score)
        {
            IdleRank = score;
            // Stamping the current UTC time here means the next getter call sees this week, or on
            // non-Live this date, and does not reset the score.
            IdleRankPlayTime = Singleton<ACManager>.Instance.dateTimeUtc.ToAll();
            Singleton<DataManager>.Instance.GetTable<StageData>(nameof(StageData)).UpdateIdleRankScore(score);
            Singleton<DataManager>.Instance.GetTable<PlayerData>(nameof(PlayerData)).UpdateIdleRankScore(score);
            // Saves locally before the score is submitted to BackendManager.
            SaveData(true);
            Singleton<BackendManager>.Instance.UpdateRank(BackendCustom.RankUUID.Type.IdleRank, score);
        }

        /// <summary> 放置排行榜分數獲得. 並更新上週的排名分數. </summary>
        public double GetCurrentIdleRankScore()
        {
            // May reset IdleRank before returning it, so a score from an earlier week comes back
            // as 0.
            CheckResetIdleRankScore();
            return IdleRank;
        }

        /// <summary> 週變換時 舊的分數更新至pre </summary>
        private void CheckResetIdleRankScore()
        {
            // On Live the reset happens once per week; on every other server type it compares
            // whole dates, so it happens daily.
            if (Singleton<GameManager>.Instance.serverType == GameManager.ServerType.Live)
            {
                //這週第一次加分時,上週的分數更新了
                if (IdleRankPlayTime != null && !string.IsNullOrEmpty(IdleRankPlayTime))
                {
                    var curTime = Singleton<ACManager>.Instance.dateTimeUtc;
                    var playTime = IdleRankPlayTime.ToDateTime();
                    // SpecifyKind only relabels the parsed value as UTC without shifting it, so it
                    // is compared on the same basis as the UTC current time.
                    playTime = DateTime.SpecifyKind(playTime, DateTimeKind.Utc);

                    // For example, with a stamp from last week and IdleRank 500, the result is
                    // IdleRankPre 500, IdleRank 0 and a new stamp. A stamp from this week leaves
                    // everything unchanged.
                    if (!curTime.IsSameWeek(playTime))
                    {
                        IdleRankPlayTime = curTime.ToAll();
                        IdleRankPre = IdleRank;
                        IdleRank = 0d;
                    }
                }
            }
            else
            {
                // This branch compares dates with ToDate and does not call SpecifyKind.
                if (IdleRankPlayTime != null && !string.IsNullOrEmpty(IdleRankPlayTime) && IdleRankPlayTime.ToDateTime().ToDate() != Singleton<ACManager>.Instance.dateTimeUtc.ToDate())
                {
                    // Re-stamping prevents the same day's later calls from resetting the score
                    // again.
                    IdleRankPlayTime = Singleton<ACManager>.Instance.dateTimeUtc.ToAll();
                    IdleRankPre = IdleRank;
                    IdleRank = 0d;
                }
            }
        }

        /// <summary> 放置排行榜上週的分數. </summary>
        public double GetPreIdleRankScore()
        {
            // Both getters can change three fields but do not save. The reset is stored only when
            // something later calls SaveData.
            CheckResetIdleRankScore();
            return IdleRankPre;
        }
    }
}

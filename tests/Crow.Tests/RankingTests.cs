/*
 * Tests that a battle score is submitted and that the ranking boards read it back correctly.
 * BackendManager syncs the score, and FirebaseRankingManager's in-flight count brackets the
 * submission. The score is saved under the user's data and also appears as a row on the board for
 * the current ranking pool. Other players' rows are written straight into the database with
 * PutRow. Results are read either from PopupRank's private row fields by reflection or through the
 * GetTopRank and GetMyRank callbacks. Each test waits for its asynchronous answers with
 * Game.RunUntil under a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Score submission and the ranking boards (FirebaseRankingManager, BackendManager, PopupRank).</summary>
    public class RankingTests
    {
        static DataManager Data => Singleton<DataManager>.Instance;
        static string Uid => Singleton<FirebaseAuthManager>.Instance.UserId;
        /// <summary>
        /// The path is rankings/pool/type, and the pool is read from CommunityServerRouter at each
        /// call, so the rows follow whichever pool is current.
        /// </summary>
        static DatabaseReference Board(string type) =>
            FirebaseDatabase.DefaultInstance.RootReference.Child("rankings").Child(CommunityServerRouter.CurrentRankingPoolId).Child(type);

        /// <summary>A board row as the ranking server writes it.</summary>
        static void PutRow(string type, string uid, double score, string nickname)
        {
            // Wait blocks until the write lands, so the popup or query that comes next already
            // sees the row.
            Board(type).Child(uid).SetValueAsync(new Dictionary<string, object>
            {
                { "score", score }, { "nickname", nickname }, { "avatarIdx", 1 }, { "server", "global" },
            }).Wait();
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field name fails here with a
        /// NullReferenceException.
        /// </summary>
        static BackendCustom.RankData Shown(PopupRank popup, string field) =>
            ((RankingListItem)typeof(PopupRank).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup)).GetData();

        [Fact]
        public void Ranking_ScoreIsSavedThenSubmittedAndTheBoardShowsTheOwnRowAmongOthers()
        {
            Game.StartToMain();
            // A new battle score is queued, settled in the user data, then handed to the ranking server.
            // (The in-flight count is process-wide; count from where it stands.)
            int inFlight = FirebaseRankingManager.RankSubmissionsInFlight;
            Singleton<BackendManager>.Instance.RequestBattleScoreSync(4321);
            // Waiting for the count to rise above the baseline shows the submission has started,
            // and the assert below shows the score is already settled in the user data by then.
            Game.RunUntil(() => FirebaseRankingManager.RankSubmissionsInFlight > inFlight, 10);
            Assert.Equal(4321, Data.GetTable<User.RankData>("RankData").BattleScore);
            // When the count is back at the baseline, this submission has finished and both the
            // save and the board row can be read.
            Game.RunUntil(() => FirebaseRankingManager.RankSubmissionsInFlight == inFlight, 20);
            DataSnapshot saved = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(Uid).Child("data").Child("RankData").GetValueAsync().Result;
            Assert.Contains("4321", saved.GetRawJsonValue());
            // The server put the player's row on the board from the saved score.
            DataSnapshot own = Board("BattleScore").Child(Uid).GetValueAsync().Result;
            Assert.Equal(4321d, Convert.ToDouble(own.Child("score").Value));
            Assert.Equal(Singleton<BackendManager>.Instance.nickName, own.Child("nickname").Value);

            // With the own score at 4321, the board orders Cid 7000, Bob 5000, own 4321, Ann 900,
            // Dee 100, which puts the player third on the podium and in the own-rank row.
            PutRow("BattleScore", "p-a", 900, "Ann");
            PutRow("BattleScore", "p-b", 5000, "Bob");
            PutRow("BattleScore", "p-c", 7000, "Cid");
            PutRow("BattleScore", "p-d", 100, "Dee");

            Singleton<UIManager>.Instance.ClickRank();
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>() != null, 10);
            PopupRank popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>();
            // Both the first podium slot and the own-rank row must be filled, because they can
            // arrive separately.
            Game.RunUntil(() => Shown(popup, "rankCharacter1") != null && Shown(popup, "myRankItem") != null, 10);

            Assert.Equal("Cid", Shown(popup, "rankCharacter1").nickname.S);
            Assert.Equal("Bob", Shown(popup, "rankCharacter2").nickname.S);
            Assert.Equal(Uid, Shown(popup, "rankCharacter3").gamerIndate.S);
            Assert.Equal("3", Shown(popup, "myRankItem").rank.N);
            // The computed rank is also written back into PlayerData.
            Assert.Equal(3, Data.GetTable<User.PlayerData>("PlayerData").BattleScoreRank);
        }

        [Fact]
        public void Ranking_PodiumRowDressesAPlayerWhoseDataHoldsTwoCostumes()
        {
            Game.StartToMain();
            PutRow("BattleScore", "p-c", 7000, "Cid");
            // An older save of the other player lists only the weapon and head costume slots.
            FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child("p-c").Child("data").Child("PlayerData")
                .SetRawJsonValueAsync("{\"nickname\":\"Cid\",\"CostumeEquipments\":[{\"id\":0,\"level\":0,\"limit\":0},{\"id\":0,\"level\":0,\"limit\":0}]}").Wait();

            Singleton<UIManager>.Instance.ClickRank();
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>() != null, 10);
            PopupRank popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>();
            Game.RunUntil(() => Shown(popup, "rankCharacter1") != null, 10);
            Assert.Equal("Cid", Shown(popup, "rankCharacter1").nickname.S);
            var row = (RankingListItem)typeof(PopupRank).GetField("rankCharacter1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
            // This field is read once, and the same skeleton object is then polled until its skin
            // is set.
            var skeleton = (Spine.Unity.SkeletonGraphic)typeof(RankingListItem).GetField("skeleton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row);
            // The player data arrives later; the row then dresses its skeleton in that player's look.
            Game.RunUntil(() => skeleton.Skeleton.Skin != null, 10);
        }

        [Fact]
        public void Ranking_TopListIsBoundedAndTiesShareTheOwnRank()
        {
            Game.StartToMain();
            PutRow("IdleRank", "p-a", 10, "A");
            PutRow("IdleRank", "p-b", 30, "B");
            PutRow("IdleRank", Uid, 20, "Me");
            PutRow("IdleRank", "p-c", 30, "C");
            PutRow("IdleRank", "p-d", 5, "D");
            var ranking = Singleton<FirebaseRankingManager>.Instance;

            List<FirebaseRankingManager.RankEntry> top = null;
            // The scores are 30, 30, 20, 10 and 5, so a limit of 3 keeps the top three. The two
            // 30s still get ranks 1 and 2 in the list.
            ranking.GetTopRank(FirebaseRankingManager.RankType.IdleRank, 3, x => top = x);
            Game.RunUntil(() => top != null, 10);
            Assert.Equal(new double[] { 30, 30, 20 }, top.Select(x => x.score));
            Assert.Equal(new[] { 1, 2, 3 }, top.Select(x => x.rank));

            // The own rank counts only strictly higher scores: tied players share a rank.
            PutRow("IdleRank", Uid, 30, "Me");
            // With the own score raised to 30, no row is strictly higher, so the own rank is 1
            // even though two other players share that score.
            FirebaseRankingManager.RankEntry mine = null;
            ranking.GetMyRank(FirebaseRankingManager.RankType.IdleRank, x => mine = x);
            Game.RunUntil(() => mine != null, 10);
            Assert.Equal(1, mine.rank);

            // A row with an unreadable score voids the own rank rather than guessing it.
            Board("IdleRank").Child("p-f").SetValueAsync(new Dictionary<string, object> { { "score", "40" }, { "nickname", "F" } }).Wait();
            // A null answer is expected, so a flag records that the callback ran. The new row
            // stores its score as the string "40".
            bool answered = false;
            ranking.GetMyRank(FirebaseRankingManager.RankType.IdleRank, x => { mine = x; answered = true; });
            Game.RunUntil(() => answered, 10);
            Assert.Null(mine);

            // Without an own row there is no rank at all.
            Board("IdleRank").Child(Uid).RemoveValueAsync().Wait();
            // The flag is reset so that the earlier answer cannot end this wait.
            answered = false;
            ranking.GetMyRank(FirebaseRankingManager.RankType.IdleRank, x => { mine = x; answered = true; });
            Game.RunUntil(() => answered, 10);
            Assert.Null(mine);
        }
    }
}

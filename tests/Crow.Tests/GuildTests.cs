/*
 * Tests the guild feature end to end through the running game. Each test starts the game with
 * Game.StartToTitle or Game.StartToMain, then acts through GuildManager, GuildBossManager,
 * GuildLocalEconomy or the create popup. Game.RunUntil pumps frames until an asynchronous callback
 * or a database effect shows up. Callbacks set a nullable flag, so a wait can tell "no answer yet"
 * from "answered false". The first test copies one world's database files into a second world, so
 * two players meet in the same guild. The local-economy test calls static methods directly and
 * runs no frames.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crow.Guild;
using Firebase.Database;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The guild (GuildManager and its popups); the game's server is a stand-in that keeps guilds in the database stand-in's tree.</summary>
    public class GuildTests
    {
        /// <summary>
        /// Reads a private instance field by exact name through reflection. A renamed field makes
        /// GetField return null, and the GetValue call then throws, so the test fails here rather
        /// than asserting on the wrong control.
        /// </summary>
        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void Guild_ACreatedGuildIsFoundAndJoinedByASecondUser()
        {
            Game.StartToTitle();
            GuildManager guild = Singleton<GuildManager>.Instance;
            // The start read the player's guild state (getMyGuild): enabled, no guild.
            Assert.True(guild.InitialStateReady);
            Assert.False(guild.State.InGuild);
            var coins = DataManager.Instance.GetTable<User.CoinData>("CoinData");
            // The player gets 6000 gems for the 5000-gem price, leaving 1000. The later wait
            // therefore expects exactly gems minus 5000.
            coins.Charge(Chart.CostType.Gem, 6000);
            double gems = coins.GetValue(Chart.CostType.Gem);

            // done is a nullable bool so the wait ends on any answer, including a refusal;
            // Assert.True then reports the refusal instead of a timeout.
            bool? done = null;
            guild.Create("Knights", "hello", 3, (ok, message) => done = ok);
            Game.RunUntil(() => done.HasValue, 10);
            Assert.True(done.Value);
            Assert.True(guild.State.IsMaster);
            Assert.Equal("Knights", guild.State.Guild.Name);
            // The price is charged once the server confirms the create, and the charge record is then settled.
            Game.RunUntil(() => coins.GetValue(Chart.CostType.Gem) == gems - 5000 && GuildCreateCharge.ReservedGems == 0, 10);
            // HasUnresolvedCommand is false once both the create callback and its charge have
            // settled, so nothing is left pending.
            Assert.False(guild.HasUnresolvedCommand);
            // The first player's uid is kept to prove the second world signs in as a different
            // user and to check member order after the join.
            string master = FirebaseAuthManager.Instance.UserId;

            // A second player (another device, the same server): finds the guild by its name's start and joins it.
            string database = Path.Combine(Application.persistentDataPath, "firebase-rtdb");
            // The database path was computed before NewWorld, so it still points at the first
            // world's files. The loop copies them into the new world's persistentDataPath,
            // creating the folder first, so the second start reads the guild the first player
            // made.
            Game.NewWorld();
            foreach (string file in Directory.GetFiles(database))
                File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "firebase-rtdb")).FullName, Path.GetFileName(file)));
            // The second world starts like a fresh install: the entry point runs, Title loads, the
            // terms popup is accepted, and the test waits until the backend finishes loading.
            Crow.HotUpdate.HotUpdateEntry.Main();
            UnityEngine.Headless.Engine.LoadScene("Title");
            Game.RunUntil(() => Game.Find<PopupTerms>() != null);
            Game.Find<PopupTerms>().ClickAllOk();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete);
            // Singletons are read again after NewWorld; the earlier GuildManager reference belongs
            // to the first world.
            guild = Singleton<GuildManager>.Instance;
            Assert.NotEqual(master, FirebaseAuthManager.Instance.UserId);
            GuildSearchPage page = null;
            // The lowercase partial "kni" finds "Knights", and Assert.Single proves it is the only
            // match.
            guild.Search("kni", null, (found, message) => page = found);
            Game.RunUntil(() => page != null, 10);
            Assert.Equal("Knights", Assert.Single(page.Items).Name);

            done = null;
            guild.Join(page.Items[0].GuildId, (ok, message) => done = ok);
            Game.RunUntil(() => done.HasValue, 10);
            Assert.True(done.Value);
            Assert.False(guild.State.IsMaster);
            // Comparing sequences checks both membership and order: the master is first, then the
            // joiner.
            Assert.Equal(new[] { master, FirebaseAuthManager.Instance.UserId }, guild.State.Guild.Members.Select(m => m.Uid));
            Assert.False(guild.HasUnresolvedCommand);
        }

        [Fact]
        public void Guild_ABossBattleIsFoughtSubmittedAndItsStageRewardClaimed()
        {
            Game.StartToMain();
            GuildManager guild = Singleton<GuildManager>.Instance;
            // 5000 gems pays exactly the create price.
            DataManager.Instance.GetTable<User.CoinData>("CoinData").Charge(Chart.CostType.Gem, 5000);
            bool? done = null;
            guild.Create("Knights", "hello", 3, (ok, message) => done = ok);
            // Only success ends this wait; a refusal leaves done false and never satisfies it.
            Game.RunUntil(() => done == true, 10);
            GuildBossManager boss = Singleton<GuildBossManager>.Instance;
            // Refresh fetches the boss snapshot asynchronously, so CanStart is polled for up to 20
            // seconds.
            boss.Refresh();
            Game.RunUntil(() => boss.CanStart, 20);
            // The rest of the guild's damage this week, one unit short of stage 1's threshold.
            string week = boss.Snapshot.ServerWeek;
            // The snapshot's server week keys the write, so it lands in the record the battle adds
            // to. Wait blocks until it is stored, before the battle starts. Because the seeded
            // total is one short of stage 1's threshold, any damage the battle deals clears stage
            // 1.
            FirebaseDatabase.DefaultInstance.RootReference.Child("guildServer").Child("guilds").Child(guild.State.Guild.GuildId).Child("boss").Child(week)
                .SetValueAsync(new Dictionary<string, object> { ["damageUnits"] = "2399999", ["clearedStage"] = 0 }).Wait();

            // The map, the three bosses and the HUD load; the battle fights by itself until it ends, and its result is submitted.
            boss.StartBattle(message => Assert.Fail(message));
            Assert.True(boss.InBattle);
            // The journal turns terminal once the submitted result is answered; 150 seconds leave
            // room for the whole self-running battle.
            Game.RunUntil(() => boss.Journal?.IsTerminal == true, 150);
            Assert.True((bool)boss.Journal.Terminal["ok"]);
            Assert.Equal(1, (int)boss.Journal.Terminal["clearedStage"]);
            boss.ReturnToNormal();
            // ReturnToNormal must put BattleManager back to its Normal type.
            Assert.Equal(BattleManager.Type.Normal, Singleton<BattleManager>.Instance.type);

            // The claim waits for a fresh snapshot whose rewards show a claimable mask of 1, the
            // same stage the claim names.
            Game.RunUntil(() => boss.Fresh && boss.Snapshot.Rewards.Any(r => r.ClaimableMask == 1), 20);
            done = null;
            boss.Claim(week, 1, (ok, error) => done = ok);
            Game.RunUntil(() => done.HasValue, 10);
            Assert.True(done.Value);
            var local = DataManager.Instance.GetTable<User.GuildLocalData>("GuildLocalData");
            // The reward reaches the local guild wallet asynchronously, so the test waits for it
            // to read 80 rather than checking right after the callback.
            Game.RunUntil(() => GuildLocalEconomy.Wallet(local) == 80, 20);
        }

        [Fact]
        public void Guild_LocalEconomyPaysAttendanceMissionsAndShopOncePerPeriod()
        {
            Game.StartToTitle();
            // These static calls return false when they pay or change nothing, so each refusal is
            // asserted as false.
            var data = DataManager.Instance.GetTable<User.GuildLocalData>("GuildLocalData");
            var coins = DataManager.Instance.GetTable<User.CoinData>("CoinData");
            // Nothing is paid before the first drain from the server seeds the local wallet.
            Assert.False(GuildLocalEconomy.Attend(data, "20250106"));
            Assert.True(GuildLocalEconomy.ApplyDrain(data, 1000, null, null));
            // Repeating the same 1000 drain is refused, so the wallet holds 1000, not 2000.
            Assert.False(GuildLocalEconomy.ApplyDrain(data, 1000, null, null));
            Assert.Equal(1000, GuildLocalEconomy.Wallet(data));

            Assert.True(GuildLocalEconomy.Attend(data, "20250106"));
            // Attendance pays once per day key. After a later key has been paid, an earlier one is
            // refused too.
            Assert.False(GuildLocalEconomy.Attend(data, "20250106"));
            Assert.False(GuildLocalEconomy.Attend(data, "20250105"));
            Assert.True(GuildLocalEconomy.ClaimMission(data, 4001, "20250106"));
            Assert.False(GuildLocalEconomy.ClaimMission(data, 4001, "20250106"));
            // Unknown mission 9999 is refused.
            Assert.False(GuildLocalEconomy.ClaimMission(data, 9999, "20250106"));
            // The same mission pays again under the next day's key.
            Assert.True(GuildLocalEconomy.ClaimMission(data, 4001, "20250107"));
            // Mission 4002 is refused under the earlier key. Attendance plus the two 4001 claims
            // take the wallet from 1000 to 1250.
            Assert.False(GuildLocalEconomy.ClaimMission(data, 4002, "20250106"));
            Assert.Equal(1250, GuildLocalEconomy.Wallet(data));

            // The coin-dungeon ticket: 250 guild coins, three a week (weeks start on Monday).
            double tickets = coins.GetValue(Chart.CostType.CoinStageTicket);
            // Three tickets cost 3 × 250 = 750, so the wallet drops from 1250 to 500. A fourth buy
            // later in the same Monday-started week is refused.
            for (int i = 0; i < 3; i++) Assert.True(GuildLocalEconomy.Buy(data, coins, "guild_coin_ticket", "20250107"));
            Assert.False(GuildLocalEconomy.Buy(data, coins, "guild_coin_ticket", "20250112"));
            Assert.Equal(tickets + 3, coins.GetValue(Chart.CostType.CoinStageTicket));
            Assert.Equal(500, GuildLocalEconomy.Wallet(data));
            // A key in the next week resets the weekly count, and this buy drops the wallet from
            // 500 to 250. A key back in the earlier week is then refused.
            Assert.True(GuildLocalEconomy.Buy(data, coins, "guild_coin_ticket", "20250113"));
            Assert.False(GuildLocalEconomy.Buy(data, coins, "guild_coin_ticket", "20250108"));
            // The skill product is refused here, and the wallet stays at 250.
            Assert.False(GuildLocalEconomy.Buy(data, coins, "guild_skill_produce", "20250113"));
            Assert.Equal(250, GuildLocalEconomy.Wallet(data));
            // The outbox records each paid attendance as "a|day" and each paid mission as
            // "m|day|id". Entries are comma-joined in payment order; refused calls and shop buys
            // add nothing.
            Assert.Equal("a|20250106,m|20250106|4001,m|20250107|4001", data.ExpOutbox);

            // Boss tickets refill two a day up to four.
            Assert.Equal(2, GuildLocalEconomy.EffectiveTickets(data, "20250113"));
            Assert.True(GuildLocalEconomy.SpendTicket(data, "20250113"));
            Assert.True(GuildLocalEconomy.SpendTicket(data, "20250113"));
            Assert.False(GuildLocalEconomy.SpendTicket(data, "20250113"));
            Assert.Equal(2, GuildLocalEconomy.EffectiveTickets(data, "20250114"));
            Assert.Equal(4, GuildLocalEconomy.EffectiveTickets(data, "20250120"));
        }

        [Fact]
        public void Guild_CreateNeedsANameAndTheGemPriceBeforeAnythingIsSent()
        {
            Game.StartToTitle();
            PopupGuildCreate popup = null;
            // Open is asynchronous; the callback captures the popup once it exists.
            Singleton<PopupManager>.Instance.Open<PopupGuildCreate>(p => popup = p);
            Game.RunUntil(() => popup != null, 10);
            InputField name = Field<InputField>(popup, "nameInput");
            Text error = Field<Text>(popup, "errorText");
            Button confirm = Field<Button>(popup, "confirmButton");
            // The name field accepts at most 12 characters.
            Assert.Equal(12, name.characterLimit);

            name.text = " K ";
            // " K " is refused as an invalid name before the gem check is reached.
            confirm.onClick.Invoke();
            Assert.Equal(GuildText.Error("INVALID_NAME"), error.text);
            // A new player has no gems for the 5000-gem price.
            name.text = " Knights ";
            // The padded name passes the name check, which shows its surrounding spaces do not
            // fail it, and then fails the gem check.
            confirm.onClick.Invoke();
            Assert.Equal(GuildText.Error("INSUFFICIENT_GEMS"), error.text);
            // The refusal happens locally: no gems are reserved, no command is pending and the
            // button stays usable.
            Assert.Equal(0d, GuildCreateCharge.ReservedGems);
            Assert.False(Singleton<GuildManager>.Instance.HasUnresolvedCommand);
            Assert.True(confirm.interactable);
        }
    }
}

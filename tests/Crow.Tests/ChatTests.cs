using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>World chat, report, block, and the forbidden-word filter.</summary>
    public class ChatTests
    {
        static Chart.ForbiddenWordTable Words(params string[] words)
        {
            return new Chart.ForbiddenWordTable
            {
                rows = words.Select((w, i) => new Chart.ForbiddenWordInfo { ForbiddednWordTable_Id = i + 1, Forbidden_Word = w }).ToArray()
            };
        }

        /// <summary>The newest toast (PopupManager.SimpleMessage) on screen.</summary>
        static string LastToast()
        {
            var toasts = (List<SimpleMessage>)typeof(PopupManager).GetField("currentSimpleMessages", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Singleton<PopupManager>.Instance);
            return toasts.Count == 0 ? null : toasts.Last().GetMessage();
        }

        static void Wait(double seconds)
        {
            float from = Time.realtimeSinceStartup;
            Game.RunUntil(() => Time.realtimeSinceStartup - from >= seconds, seconds + 5);
        }

        [Fact]
        public void Chat_SentMessageShowsInTheChannelAndAnotherPlayersRowIsReportedAndBlocked()
        {
            Game.StartToMain();
            BackendChatManagerV2 chat = Singleton<BackendChatManagerV2>.Instance;
            Game.RunUntil(() => chat.GlobalChannelInfo != null, 20);
            string channelId = chat.GlobalChannelInfo.ChannelId, uid = FirebaseAuthManager.Instance.UserId;
            DatabaseReference channel = FirebaseDatabase.DefaultInstance.RootReference.Child("chat").Child(channelId);
            // Another player's message, as the server stores it.
            channel.Push().SetValueAsync(new Dictionary<string, object>
            {
                { "uid", "rival-uid" }, { "gamerName", "Rival" }, { "message", "hi all" }, { "tag", "" }, { "ts", System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
            }).Wait();
            Game.RunUntil(() => chat.GetChatDatas("rival-uid", "Rival").Length == 1, 10);

            Assert.False(chat.SendChat("what a Bad Word"));
            Assert.Equal(TextManager.Get("Chat/Ban_Process"), LastToast());
            Assert.False(chat.SendChat("two\nlines"));
            Assert.Equal(TextManager.Get("Popup/Notice/Chat/Invalid_Characters"), LastToast());

            // A clean message waits out the join cooldown, is stored in the channel and comes back to the list.
            Game.RunUntil(() => chat.SendChat("hello everyone"), 5);
            Assert.False(chat.SendChat("again"));
            Assert.Equal(TextManager.Get("Popup/Notice/Chat/Cooldown"), LastToast());
            Game.RunUntil(() => chat.GetChatDatas(uid, "").Any(x => x.msg == "hello everyone"), 10);
            Assert.Equal(new[] { "hi all", "hello everyone" },
                channel.GetValueAsync().Result.Children.Select(x => (string)x.Child("message").Value));
            Assert.DoesNotContain("Bad Word", channel.GetValueAsync().Result.GetRawJsonValue());

            // The other player's line is reported to the server (the report popup's call), then its sender blocked.
            chat.Report(chat.GetChatDatas("rival-uid", "Rival")[0].idx, "OTHER");
            Game.RunUntil(() => LastToast() == TextManager.Get("Popup/Notice/Chat/User_Info/Report/Success"), 10);
            Assert.Contains("rival-uid", FirebaseDatabase.DefaultInstance.RootReference.Child("chatReports").Child(channelId).GetValueAsync().Result.GetRawJsonValue());

            bool? blocked = null;
            chat.Block("Rival", ok => blocked = ok);
            Game.RunUntil(() => blocked.HasValue, 10);
            Assert.True(blocked.Value);
            Assert.Empty(chat.GetChatDatas("rival-uid", "Rival"));
        }

        [Fact]
        public void Chat_BlockIsStoredInTheDatabaseAndOnTheDevice()
        {
            Game.StartToMain();
            BackendChatManagerV2 chat = Singleton<BackendChatManagerV2>.Instance;
            Game.RunUntil(() => chat.IsConnect, 10);
            string uid = FirebaseAuthManager.Instance.UserId;
            bool? done = null;
            chat.Block("rival-uid", " Rival ", ok => done = ok);
            Game.RunUntil(() => done.HasValue, 10);
            Assert.True(done.Value);
            Assert.True(chat.IsBlocked("rival-uid", "Renamed"));
            // An entry with a uid is matched by the uid, not by the name.
            Assert.False(chat.IsBlocked("", "Rival"));
            DatabaseReference stored = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data").Child("ChatBlockData");
            JObject saved = JObject.Parse(stored.GetValueAsync().Result.GetRawJsonValue());
            Assert.Equal("Rival", (string)saved["users"][0]["nickname"]);
            Assert.Contains("rival-uid", PlayerPrefs.GetString("CHAT_BLOCKED"));

            // Refused without a save: the same player again, oneself, or a blank name.
            done = null;
            chat.Block("rival-uid", "Rival", ok => done = ok);
            Assert.False(done.Value);
            done = null;
            chat.Block(uid, "Me", ok => done = ok);
            Assert.False(done.Value);
            done = null;
            chat.Block("other-uid", "  ", ok => done = ok);
            Assert.False(done.Value);
            Assert.Single(chat.GetBlockedUsers());

            done = null;
            chat.UnBlock("Rival", ok => done = ok);
            Game.RunUntil(() => done.HasValue, 10);
            Assert.True(done.Value);
            Assert.Empty(chat.GetBlockedUsers());
            // An empty list leaves no node in the database.
            Assert.False(stored.GetValueAsync().Result.Exists);

            // A list kept only on the device (an older version) is moved to the account on the next start.
            PlayerPrefs.SetString("CHAT_BLOCKED", "Old1|Old2");
            stored.RemoveValueAsync().Wait();
            chat.ReInitialize();
            Game.RunUntil(() => chat.IsConnect && stored.GetValueAsync().Result.Exists, 10);
            Assert.Equal(new[] { "Old1", "Old2" }, chat.GetBlockList());
            // Let the rejoin that follows the restart come back before the world is torn down.
            Wait(1);
        }

        [Fact]
        public void Chat_FilterManagerBuildsTheGeneralNicknameAndChatFiltersOnce()
        {
            Game.NewWorld();
            var filter = new GameObject("filter").AddComponent<ChatFilterManager>();
            // Before the charts arrive everything passes (the server still checks).
            Assert.Equal("badword", filter.Filter("badword"));
            Assert.False(filter.ContainsForbiddenWordForChat("badword"));

            filter.Initialize(Words("badword", "x", "pm", "ＰＭ", "ass", ""));
            Assert.Equal("My ******* here", filter.Filter("My BadWord here"));
            Assert.True(filter.ContainsForbiddenWord("x marks"));
            // Nicknames skip one-letter words and the allow-listed common words, in any width.
            Assert.False(filter.ContainsForbiddenWordForNickname("x1"));
            Assert.False(filter.ContainsForbiddenWordForNickname("pm2"));
            Assert.True(filter.ContainsForbiddenWordForNickname("mybadword"));
            Assert.False(filter.ContainsForbiddenWordForChat("x"));

            // A second table does not replace the first set.
            filter.Initialize(Words("other"));
            Assert.False(filter.ContainsForbiddenWord("other"));
            Assert.True(filter.ContainsForbiddenWord("badword"));
        }

        [Fact]
        public void Chat_MatcherSeesThroughSpacingFillerAndRepeatsButKeepsAllowedPhrases()
        {
            var matcher = new ChatFilter.ChatForbiddenMatcher(new[] { "badword", "시발", "자지", "ass" });
            Assert.True(matcher.Contains("b a d w o r d"));
            Assert.True(matcher.Contains("BAD.word"));
            Assert.True(matcher.Contains("ㅅ1ㅂ"));
            Assert.True(matcher.Contains("ㅅㅅㅂ"));
            Assert.True(matcher.Contains("ㅗㅗㅗ"));
            Assert.True(matcher.Contains("그건 씹 이다"));
            Assert.False(matcher.Contains("씹다"));
            // Allow rules exempt their word only inside the phrase.
            Assert.False(matcher.Contains("시발점에서"));
            Assert.True(matcher.Contains("시발점에서 시발"));
            Assert.False(matcher.Contains("자지마"));
            // A word ending in a vowel does not match when the text adds a final consonant.
            Assert.False(matcher.Contains("자질"));
            Assert.True(matcher.Contains("자지"));
            // Short Latin words match only as whole words.
            Assert.False(matcher.Contains("pass the class"));
            Assert.True(matcher.Contains("ass!"));
            Assert.False(matcher.Contains(""));
        }

        [Fact]
        public void Chat_MessagesAreNormalizedAndLimitedBeforeSending()
        {
            string normalized;
            ERROR_MESSAGE error;
            Assert.True(BackendChatManagerV2.TryNormalizeMessage("  hello \u3000  ＷＯＲＬＤ ", out normalized, out error));
            Assert.Equal("hello WORLD", normalized);
            Assert.True(BackendChatManagerV2.TryNormalizeMessage(new string('가', 40), out normalized, out error));
            Assert.True(BackendChatManagerV2.TryNormalizeMessage("\U0001F468\u200D\U0001F469", out normalized, out error));

            Assert.False(BackendChatManagerV2.TryNormalizeMessage(new string('a', 41), out normalized, out error));
            Assert.Equal(ERROR_MESSAGE.MESSAGE_TOO_LONG, error);
            Assert.False(BackendChatManagerV2.TryNormalizeMessage(new string(' ', 1025), out normalized, out error));
            Assert.Equal(ERROR_MESSAGE.MESSAGE_TOO_LONG, error);
            Assert.False(BackendChatManagerV2.TryNormalizeMessage("\u202Eevil", out normalized, out error));
            Assert.Equal(ERROR_MESSAGE.MESSAGE_INVALID_CHARACTERS, error);
            Assert.False(BackendChatManagerV2.TryNormalizeMessage("\uD800x", out normalized, out error));
            Assert.Equal(ERROR_MESSAGE.MESSAGE_INVALID_CHARACTERS, error);
            Assert.False(BackendChatManagerV2.TryNormalizeMessage("   ", out normalized, out error));
            Assert.Equal(ERROR_MESSAGE.MESSAGE_TOO_SHORT, error);
            Assert.False(BackendChatManagerV2.TryNormalizeMessage(null, out normalized, out error));
        }
    }
}

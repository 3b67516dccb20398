using System.Linq;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 20: world chat, report, block, and the forbidden-word filter.</summary>
    public class ChatTests
    {
        static Chart.ForbiddenWordTable Words(params string[] words)
        {
            return new Chart.ForbiddenWordTable
            {
                rows = words.Select((w, i) => new Chart.ForbiddenWordInfo { ForbiddednWordTable_Id = i + 1, Forbidden_Word = w }).ToArray()
            };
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
            Assert.False(BackendChatManagerV2.TryNormalizeMessage("two\nlines", out normalized, out error));
            Assert.Equal(ERROR_MESSAGE.MESSAGE_INVALID_CHARACTERS, error);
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

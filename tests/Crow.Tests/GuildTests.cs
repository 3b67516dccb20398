using System.Reflection;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 17: the guild (GuildManager and its popups); the game's server is a stand-in, so a command ends in its error path.</summary>
    public class GuildTests
    {
        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void Guild_EntryShowsTheLobbyAndAJoinEndsInTheServerErrorPath()
        {
            Game.StartToTitle();
            GuildManager guild = Singleton<GuildManager>.Instance;
            // The start read the player's guild state (getMyGuild): enabled, no guild.
            Assert.True(guild.InitialStateReady);
            Assert.False(guild.State.InGuild);

            guild.OpenEntry();
            Game.RunUntil(() => Game.Find<PopupGuildLobby>() != null, 10);
            PopupGuildLobby lobby = Game.Find<PopupGuildLobby>();
            Text empty = Field<Text>(lobby, "emptyText");
            // searchGuilds is not on this server: the list stays empty.
            Game.RunUntil(() => empty.text == GuildText.Get("Lobby/NoResult"), 10);

            bool? joined = null;
            string error = null;
            // A guild id the server would not accept is refused before anything is sent.
            guild.Join("guild-1", (ok, message) => { joined = ok; error = message; });
            Assert.False(joined.Value);
            Assert.Equal(GuildText.Error("INVALID_REQUEST"), error);
            Assert.False(guild.HasUnresolvedCommand);

            joined = null;
            guild.Join("g0123456789abcdef0123", (ok, message) => { joined = ok; error = message; });
            Game.RunUntil(() => joined.HasValue, 10);
            Assert.False(joined.Value);
            Assert.Equal(GuildText.Get("Error/Connection"), error);
            // The call may have reached the server, so the join stays pending (and kept on the device) to be settled later.
            Assert.True(guild.HasUnresolvedCommand);
            bool corrupt;
            Assert.Equal("joinGuild", GuildEconomyPending.Load(FirebaseAuthManager.Instance.UserId, out corrupt).Endpoint);
            Assert.False(guild.State.InGuild);
        }
    }
}

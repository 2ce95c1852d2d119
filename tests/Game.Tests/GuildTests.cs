using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Guilds, from the map's guild building: finding, joining and creating a guild, its page with
    /// members, chat, booster requests and gift box, duels between guildmates. The other guilds and
    /// players are the server's (data/server/guilds.json).
    /// </summary>
    public class GuildTests
    {
        [Fact]
        public void AGuildFoundByNameIsAskedToJoinAndAnOpenOneIsJoined()
        {
            using (GameHost game = Boot())
            {
                OpenGuilds(game);
                Assert.Equal("JoinGuild", State(GuildUI.Instance));
                Assert.Equal(new[] { "Oak Wardens", "Ember Court", "Frost Lions" }, ListedGuilds());

                // The search: by name, in English, at any fame level from the lowest.
                Press(game, GuildUI.Instance.joinGuildTabs, "SearchTab");
                Assert.Equal("SearchGuild", State(GuildUI.Instance));
                GuildUI.Instance.searchInput.text = "ember";
                Press(game, GuildUI.Instance.searchGuild, "ChooseLanguageButton");
                GuildUI.Instance.languages.transform.Find("English").GetComponent<Toggle>().isOn = true;
                Press(game, GuildUI.Instance.languages, "ConfirmButton");
                Assert.Equal("English", GuildUI.Instance.searchGuildLanguage.text);
                Tap(game, GuildUI.Instance.searchButton);
                Assert.Equal(new[] { "Ember Court" }, ListedGuilds());
                Assert.Contains(game.Server.RequestLog, x => x.Contains("/v1/guild/getguilds") && x.Contains("name=ember") && x.Contains("language=English"));

                // Ember Court takes players on request: its page asks to join.
                Tap(game, Listed("Ember Court").joinButton);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Assert.Equal("JoinGuild", State(info));
                Assert.Equal("Ember Court", info.title.text);
                Assert.Equal("Request to join", info.joinButtonText.text);
                Tap(game, info.joinButton);
                Assert.Equal("Your request to join has been sent.", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal("player-1", (string)WorldGuild(game, "guild_ember")["joinRequests"][0]["playerId"]);
                }
                game.RunUntil(() => false, 0.2f);
                Assert.False(info.joinButton.gameObject.activeInHierarchy);

                // Back to the search, and to the guilds to join: Oak Wardens is open.
                Press(game, GuildUI.Instance.gameObject, "BackButton");
                Press(game, GuildUI.Instance.gameObject, "BackButton");
                Assert.Equal("JoinGuild", State(GuildUI.Instance));
                Tap(game, Listed("Oak Wardens").joinButton);
                Assert.True(game.RunUntil(() => GuildController.Instance.PlayerGuild != null && State(info) == "GuildHub", 5f));
                Assert.Equal("Guild", State(GuildUI.Instance));
                Assert.Equal("Oak Wardens", info.title.text);
                Assert.Equal(new[] { "Ada", "Bram", "" }, Members(info));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal("guild_oak", (string)game.Server.PlayerState["guild"]["guildId"]);
                    Assert.Contains(WorldGuild(game, "guild_oak")["members"], m => (string)m["playerId"] == "player-1");
                }
                Assert.Empty(game.Errors);
            }
        }

        // ---- the player's taps ----

        /// <summary>The game booted to the map, the server's data prepared first.</summary>
        static GameHost Boot(Action<GameServer.Server> prepare = null)
        {
            GameHost game = new GameHost();
            lock (game.Server.SyncRoot)
            {
                prepare?.Invoke(game.Server);
            }
            game.BootToMap();
            return game;
        }

        /// <summary>Taps the guild building and waits for its window.</summary>
        static void OpenGuilds(GameHost game)
        {
            MapTests.Tap(FrontEnd.MapLocation.Guild);
            Assert.True(game.RunUntil(() => GuildUI.Instance.IsActive() && State(GuildUI.Instance) != "Active", 10f));
            game.RunUntil(() => false, 0.5f);
        }

        static void Tap(GameHost game, Button button, float seconds = 1f)
        {
            button.onClick.Invoke();
            game.RunUntil(() => false, seconds);
        }

        /// <summary>Taps the button of that name under the parent.</summary>
        static void Press(GameHost game, GameObject parent, string name)
        {
            Tap(game, parent.transform.Find(name).GetComponent<Button>());
        }

        // ---- what the player sees ----

        static string State(Component screen)
        {
            return screen.GetComponent<StateMachine>().CurrentState;
        }

        static string[] ListedGuilds()
        {
            return GuildUI.Instance.guildList.GetComponentsInChildren<GuildButton>().Select(x => x.guildName.text).ToArray();
        }

        static GuildButton Listed(string name)
        {
            return GuildUI.Instance.guildList.GetComponentsInChildren<GuildButton>().Single(x => x.guildName.text == name);
        }

        static string[] Members(GuildInfoUI info)
        {
            return info.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Select(x => x.GuildMember.name).ToArray();
        }

        // ---- what the server holds ----

        static JObject WorldGuild(GameHost game, string id)
        {
            return game.Server.Guilds["guilds"].OfType<JObject>().First(g => (string)g["id"] == id);
        }
    }
}

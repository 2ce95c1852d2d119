/*
 * End-to-end tests of the guild and guild war screens. Each test boots the game against an
 * in-process server, drives the UI by invoking button handlers and queuing keyboard text, then
 * checks both the screens and the server's JSON state. Boot lets a test reshape the server's data
 * under SyncRoot before BootToMap, so the game's first pulls already see it. Every read of server
 * state that follows takes the same lock. RunUntil advances the game until a condition holds or a
 * time budget runs out, and most tests finish by requiring game.Errors to be empty. The alias
 * keeps the battle scene's Game type, used here as BattleGame, apart from the Game.Tests
 * namespace.
 */
extern alias game;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using BattleGame = game::Game;

namespace Game.Tests
{
    using static Battles;

    /// <summary>
    /// Guilds, from the map's guild building: finding, joining and creating a guild, its page with
    /// members, chat, booster requests and gift box, duels between guildmates. The other guilds and
    /// players are the server's (data/server/guilds.json).
    /// </summary>
    public class GuildTests
    {
        /// <summary>
        /// A player with no guild sees the server's three listed guilds. A search by name narrows
        /// the list. A guild that takes players on request only records a join request, while an
        /// open guild lets the player in at once.
        /// </summary>
        [Fact]
        public void AGuildFoundByNameIsAskedToJoinAndAnOpenOneIsJoined()
        {
            using (GameHost game = Boot())
            {
                OpenGuilds(game);
                // State reads the screen's StateMachine, and a player without a guild lands on the
                // join state.
                Assert.Equal("JoinGuild", State(GuildUI.Instance));
                Assert.Equal(new[] { "Oak Wardens", "Ember Court", "Frost Lions" }, ListedGuilds());

                // The search: by name, in English, at any fame level from the lowest.
                Press(game, GuildUI.Instance.joinGuildTabs, "SearchTab");
                Assert.Equal("SearchGuild", State(GuildUI.Instance));
                // The field is written directly, and the lower-case query still finds "Ember
                // Court", as the list check below requires.
                GuildUI.Instance.searchInput.text = "ember";
                Press(game, GuildUI.Instance.searchGuild, "ChooseLanguageButton");
                // The language toggle is set directly, and the picker only applies it when its
                // confirm button is pressed.
                GuildUI.Instance.languages.transform.Find("English").GetComponent<Toggle>().isOn = true;
                Press(game, GuildUI.Instance.languages, "ConfirmButton");
                Assert.Equal("English", GuildUI.Instance.searchGuildLanguage.text);
                Tap(game, GuildUI.Instance.searchButton);
                Assert.Equal(new[] { "Ember Court" }, ListedGuilds());
                // RequestLog keeps each request as a string, so this ties the on-screen search to
                // the name and language parameters actually sent.
                Assert.Contains(game.Server.RequestLog, x => x.Contains("/v1/guild/getguilds") && x.Contains("name=ember") && x.Contains("language=English"));

                // Ember Court takes players on request: its page asks to join.
                Tap(game, Listed("Ember Court").joinButton);
                // The page's pulls are answered first: one answered after the request would bring
                // back the guild's join requests without it (the game records it locally at once).
                game.Settle();
                // One GuildInfoUI serves the join, create, hub and invite states, so this same
                // reference is checked again after joining the open guild.
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Assert.Equal("JoinGuild", State(info));
                Assert.Equal("Ember Court", info.title.text);
                Assert.Equal("Request to join", info.joinButtonText.text);
                Tap(game, info.joinButton);
                // WaitForMessage returns the message box that opens, and PressMessageButton closes
                // it by the label of a button.
                Assert.Equal("Your request to join has been sent.", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                lock (game.Server.SyncRoot)
                {
                    // "player-1" is the id the booted player has on the server throughout these
                    // tests.
                    Assert.Equal("player-1", (string)WorldGuild(game, "guild_ember")["joinRequests"][0]["playerId"]);
                }
                // RunUntil returns false if the time runs out, so the assertion fails when the
                // join button never hides after the request.
                Assert.True(game.RunUntil(() => !info.joinButton.gameObject.activeInHierarchy, 5f));

                // Back to the search, and to the guilds to join: Oak Wardens is open.
                Press(game, GuildUI.Instance.gameObject, "BackButton");
                Press(game, GuildUI.Instance.gameObject, "BackButton");
                Assert.Equal("JoinGuild", State(GuildUI.Instance));
                Tap(game, Listed("Oak Wardens").joinButton);
                // Joining an open guild needs no approval: the controller gains a guild and the
                // page switches to its hub within the wait.
                Assert.True(game.RunUntil(() => GuildController.Instance.PlayerGuild != null && State(info) == "GuildHub", 5f));
                Assert.Equal("Guild", State(GuildUI.Instance));
                Assert.Equal("Oak Wardens", info.title.text);
                // After joining there are three rows: the server's two members, then one whose
                // expected name is empty in this boot, which does not set the player's name.
                Assert.Equal(new[] { "Ada", "Bram", "" }, Members(info));
                lock (game.Server.SyncRoot)
                {
                    // The player's guild is recorded on the player's own state as well as in the
                    // guild's member list checked next.
                    Assert.Equal("guild_oak", (string)game.Server.PlayerState["guild"]["guildId"]);
                    Assert.Contains(WorldGuild(game, "guild_oak")["members"], m => (string)m["playerId"] == "player-1");
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Creating a guild: every setting chosen in the form must land on the server's new guild
        /// record, the cost is charged, and the player becomes its leader.
        /// </summary>
        [Fact]
        public void AGuildIsCreatedWithItsNameMottoCrestLanguageAccessAndMinimumFame()
        {
            using (GameHost game = Boot())
            {
                OpenGuilds(game);
                // The create tab hangs under joinGuildElements, not joinGuildTabs where the search
                // tab is.
                Press(game, GuildUI.Instance.joinGuildElements, "CreateTab");
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Assert.Equal("CreateGuild", State(info));
                Assert.Equal("Your guild's name", info.title.text);
                // With a cost of 100 shown here, the 400 gold checked after creation matches a
                // balance of 500 before it.
                Assert.Equal("100", GuildUI.Instance.createGuildCost.text);

                // Type queues the text first, so the keyboard that the edit button opens receives
                // it.
                Type(game, info.guildInfoElements, "EditNameButton", "Night Owls");
                Type(game, info.guildInfoElements, "EditMottoButton", "Wise and watchful");
                Press(game, info.guildInfoElements, "EditCrestButton");
                GuildCrest[] crests = GuildUI.Instance.crestList.GetComponentsInChildren<GuildCrest>();
                // The crest list offers eight crests, and the last one is picked.
                Assert.Equal(8, crests.Length);
                Tap(game, crests.Last().GetComponent<Button>());
                Press(game, info.guildInfoElements, "LanguageButton");
                // English is switched off before French is switched on, so French is the only
                // language chosen.
                GuildUI.Instance.languages.transform.Find("English").GetComponent<Toggle>().isOn = false;
                GuildUI.Instance.languages.transform.Find("French").GetComponent<Toggle>().isOn = true;
                Press(game, GuildUI.Instance.languages, "ConfirmButton");
                // One press raises the minimum fame: the form shows "2+" while the server stores
                // 1, so the label reads one more than the stored level.
                Press(game, info.guildInfoElements, "NextMinFameButton");
                // One press on the access setting turns it to "Closed".
                Press(game, info.guildInfoElements, "NextAccessButton");
                Assert.Equal("Night Owls", info.title.text);
                Assert.Equal("2+", info.minFameLevel.text);
                Assert.Equal("Closed", info.accessType.text);

                // Two seconds give the creation request time to be answered before the state is
                // checked.
                Tap(game, GuildUI.Instance.createGuild, 2f);
                Assert.Equal("Guild", State(GuildUI.Instance));
                // A freshly created guild opens straight on inviting players, not on its hub.
                Assert.Equal("InvitePlayers", State(info));
                Assert.Equal(400, Session.Instance.Player.Gold);
                lock (game.Server.SyncRoot)
                {
                    JObject created = game.Server.Guilds["guilds"].OfType<JObject>().Single(g => (string)g["name"] == "Night Owls");
                    // The seven stored fields are compared as one array, so a single failure shows
                    // every field at once.
                    Assert.Equal(new object[] { "Wise and watchful", 1, 1, 1, "French", 1, "Closed" },
                        new object[] { (string)created["motto"], (int)created["crestBG"], (int)created["crestBGColor"], (int)created["crestIcon"], (string)created["language"], (int)created["minFameLevel"], (string)created["accessType"] });
                    // The creator is the new guild's only member and holds the Leader position.
                    Assert.Equal("Leader", (string)created["members"].Single()["position"]);
                    // The guild's id is assigned by the server, and the player's record must point
                    // at that same id.
                    Assert.Equal((string)created["id"], (string)game.Server.PlayerState["guild"]["guildId"]);
                    Assert.Equal(400, (int)game.Server.PlayerState["gold"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A leader's edits of motto and access go through the same edit buttons as creation. Save
        /// stores them on the server and shows them on the hub.
        /// </summary>
        [Fact]
        public void TheLeaderEditsTheGuildsMottoAndAccess()
        {
            using (GameHost game = Boot(s => InGuild(s, "Leader")))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Assert.Equal("GuildHub", State(info));
                // The manage button reopens the info elements used by the creation form.
                Press(game, info.guildHubElements, "ManageButton");
                Type(game, info.guildInfoElements, "EditMottoButton", "Roots run deep");
                Press(game, info.guildInfoElements, "NextAccessButton");
                // The save button is visible to this leader; the member test below expects it
                // hidden.
                Assert.True(info.saveButton.gameObject.activeInHierarchy);
                Tap(game, info.saveButton);
                Assert.Equal("GuildHub", State(info));
                // The hub shows the new motto after saving without a reload.
                Assert.Equal("Roots run deep", info.motto.text);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal("Roots run deep", (string)WorldGuild(game, "guild_oak")["motto"]);
                    Assert.Equal("Closed", (string)WorldGuild(game, "guild_oak")["accessType"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A leader accepts one join request and denies the other from the chat. Then, from the
        /// manage list, the leader promotes and demotes a member and kicks the newly accepted one.
        /// </summary>
        [Fact]
        public void TheLeaderAnswersJoinRequestsPromotesDemotesAndKicksMembers()
        {
            using (GameHost game = Boot(s =>
            {
                // Guild index 0 is the one InGuild places the player in, with id guild_oak, so the
                // requests go to the player's guild.
                InGuild(s, "Leader");
                JArray requests = (JArray)s.Guilds["guilds"][0]["joinRequests"];
                // The chat lists the requests in the order the assertion below expects, Finn's
                // before Gwen's.
                requests.Add(new JObject { ["playerId"] = "p_finn", ["playerName"] = "Finn", ["chatTimeStamp"] = 1700000100000 });
                requests.Add(new JObject { ["playerId"] = "p_gwen", ["playerName"] = "Gwen", ["chatTimeStamp"] = 1700000200000 });
            }))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildTabs, "ChatTab");
                // Each pending join request appears as its own row in the chat history.
                GuildJoinRequestMessageUI[] requests = info.chatHistoryItems.GetComponentsInChildren<GuildJoinRequestMessageUI>();
                Assert.Equal(new[] { "Finn asks to join the guild.", "Gwen asks to join the guild." }, requests.Select(x => Text(x.gameObject)).ToArray());
                // Buttons searches inactive children too, so the accept and deny buttons are found
                // by name whatever their current visibility.
                Tap(game, Buttons(requests[0].gameObject).First(x => x.name == "acceptButton"), 2f);
                Tap(game, Buttons(requests[1].gameObject).First(x => x.name == "denyButton"), 2f);
                // Both answered requests leave the chat, whether accepted or denied.
                Assert.Empty(info.chatHistoryItems.GetComponentsInChildren<GuildJoinRequestMessageUI>());
                // The acceptance notice comes back through the chat, hence the longer wait. "Lead"
                // is the name InGuild gives the player.
                Assert.True(game.RunUntil(() => ChatLines(info).Contains("Finn was accepted into the guild by Lead."), 15f));

                // The management: Bram is promoted to co-leader and back, Finn is removed.
                Press(game, info.guildTabs, "MyGuildTab");
                Press(game, info.guildHubElements, "ManageButton");
                // The accepted player now appears in the member list after the two guildmates and
                // the player.
                Assert.Equal(new[] { "Lead", "Ada", "Bram", "Finn" }, Members(info));
                // Tapping a member's row opens memberInfo with that member's actions.
                Tap(game, MemberButton(info, "Bram"));
                // The button paths are under memberInfo. Promotion takes this member from Elder to
                // CoLeader, and demotion brings them back.
                Press(game, info.memberInfo.gameObject, "PromoteButtonRow/PromoteButton");
                // Position reads the server's record under the lock on every call, so each step is
                // checked right after its tap.
                Assert.Equal("CoLeader", Position(game, "p_bram"));
                Press(game, info.memberInfo.gameObject, "demoteButtonRow/demoteButton");
                Assert.Equal("Elder", Position(game, "p_bram"));
                Tap(game, MemberButton(info, "Finn"));
                Press(game, info.memberInfo.gameObject, "kickButtonRow/kickButton");
                Assert.Equal(new[] { "Lead", "Ada", "Bram" }, Members(info));
                lock (game.Server.SyncRoot)
                {
                    // A kicked member is absent from the list, so FirstOrDefault yields null and
                    // Position returns null.
                    Assert.Null(Position(game, "p_finn"));
                    // Both requests are gone on the server too, the accepted one and the denied
                    // one.
                    Assert.Empty(WorldGuild(game, "guild_oak")["joinRequests"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A guild that requires a higher fame level than the player's is not offered in the
        /// default list. Its page hides joining, and a join sent from the list is refused by the
        /// server.
        /// </summary>
        [Fact]
        public void AGuildsMinimumFameRefusesAPlayerBelowIt()
        {
            using (GameHost game = Boot())
            {
                OpenGuilds(game);
                // The default list leaves this guild out; only the search finds it.
                Assert.DoesNotContain("High Peak", ListedGuilds());
                Press(game, GuildUI.Instance.joinGuildTabs, "SearchTab");
                GuildUI.Instance.searchInput.text = "peak";
                Tap(game, GuildUI.Instance.searchButton);
                Assert.Equal(new[] { "High Peak" }, ListedGuilds());
                Assert.Equal("6+", Listed("High Peak").minFameLevel.text);

                // Its page offers no joining; asked from the list, the server refuses.
                Tap(game, Listed("High Peak").button);
                Assert.Equal("JoinGuild", State(GuildUI.Instance.guildInfo));
                // The guild's own page shows no join button for a player below its minimum.
                Assert.False(GuildUI.Instance.guildInfo.joinButton.gameObject.activeInHierarchy);
                Press(game, GuildUI.Instance.gameObject, "BackButton");
                // The list's join button still sends the request, and the checks below show that
                // the server refuses it.
                Tap(game, Listed("High Peak").joinButton, 2f);
                Assert.Null(GuildController.Instance.PlayerGuild);
                lock (game.Server.SyncRoot)
                {
                    // The player's guildId is still an explicit JSON null rather than missing,
                    // which Type checks.
                    Assert.Equal(JTokenType.Null, game.Server.PlayerState["guild"]["guildId"].Type);
                    // The guild still has its single member and nothing more.
                    Assert.Single(WorldGuild(game, "guild_peak")["members"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A plain member can open a guildmate's panel but is offered no kick, promote, demote or
        /// save, and no such command ever reaches the server.
        /// </summary>
        [Fact]
        public void OnlyALeaderOrOfficerMayKickOrPromote()
        {
            using (GameHost game = Boot(s => InGuild(s, "Member")))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildHubElements, "ManageButton");
                Button bram = MemberButton(info, "Bram");
                // The member row is not interactable for a plain member. Tap still fires its
                // handler, because it invokes onClick directly.
                Assert.False(bram.interactable);
                Tap(game, bram);
                foreach (string button in new[] { "kickButtonRow/kickButton", "PromoteButtonRow/PromoteButton", "demoteButtonRow/demoteButton" })
                {
                    // Each action row is looked up by path and must be hidden.
                    Assert.False(info.memberInfo.transform.Find(button).gameObject.activeInHierarchy);
                }
                Assert.False(info.saveButton.gameObject.activeInHierarchy);
                // ReceivedPackets holds every packet the server got, each with a "commands" array.
                // No kick command, matched by prefix, and no position change appears in any of
                // them.
                Assert.DoesNotContain(game.Server.ReceivedPackets.SelectMany(p => p["commands"]), c => ((string)c["cmd"]).StartsWith("guild_kick") || (string)c["cmd"] == "guild_change_member_position");
            }
        }

        /// <summary>
        /// A pending invitation shows the pip and replaces the list with the inviting guilds.
        /// Denying it restores the default list. The block toggle then reaches both client and
        /// server.
        /// </summary>
        [Fact]
        public void AnInvitationIsDeclinedAndInvitationsAreBlocked()
        {
            // One invitation from guild_ember is added to the player's state before boot.
            using (GameHost game = Boot(s => ((JArray)s.PlayerState["guild"]["invitations"]).Add("guild_ember")))
            {
                OpenGuilds(game);
                Assert.True(GuildUI.Instance.invitationsPip.activeInHierarchy);
                // While an invitation is pending, the list shows only the guilds that sent one.
                Assert.Equal(new[] { "Ember Court" }, ListedGuilds());
                Tap(game, Listed("Ember Court").denyButton);
                Assert.Equal(new[] { "Oak Wardens", "Ember Court", "Frost Lions" }, ListedGuilds());
                // Setting isOn on a Unity Toggle fires its onValueChanged listeners when the value
                // changes, so no tap is needed.
                GuildUI.Instance.blockInvitesToggle.isOn = true;
                // A condition that never holds turns RunUntil into a plain wait, here of one
                // second, for the change to be sent.
                game.RunUntil(() => false, 1f);
                Assert.True(Session.Instance.Player.BlockInvites);
                lock (game.Server.SyncRoot)
                {
                    Assert.Empty(game.Server.PlayerState["guild"]["invitations"]);
                    Assert.True((bool)game.Server.PlayerState["blockInvites"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A leader lists players to invite, narrows them by a name fragment, and sends an
        /// invitation that the guild's record stores.
        /// </summary>
        [Fact]
        public void TheLeaderFindsAPlayerByNameAndInvitesHim()
        {
            using (GameHost game = Boot(s => InGuild(s, "Leader")))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                // inviteButton carries the Button component that is tapped.
                Tap(game, info.inviteButton.GetComponent<Button>(), 2f);
                Assert.Equal("InvitePlayers", State(info));
                // The unfiltered search shows two players.
                Assert.Equal(new[] { "Finn", "Gwen" }, Found(info));
                // "fi" matches only Finn, as the next check confirms.
                info.searchInput.text = "fi";
                Tap(game, info.searchButton, 2f);
                Assert.Equal(new[] { "Finn" }, Found(info));
                Tap(game, info.searchResultsList.GetComponentInChildren<GuildInviteButton>().inviteButton);
                Assert.Equal("Your invitation has been sent.", MapTests.WaitForMessage(game).BoxData.message());
                lock (game.Server.SyncRoot)
                {
                    // The guild's "invited" array holds exactly the invited player's id.
                    Assert.Equal(new[] { "p_finn" }, WorldGuild(game, "guild_oak")["invited"].Values<string>());
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A pending kick is announced when the guild building is tapped, and the window does not
        /// open. The server then clears the flag. Afterwards the player joins an open guild and
        /// leaves it again after confirming.
        /// </summary>
        [Fact]
        public void AKickedPlayerIsToldAndItsGuildStateResetThenAGuildJoinedIsLeft()
        {
            // The "kicked" value holds the name of the member who did the kick, and it appears in
            // the message.
            using (GameHost game = Boot(s => s.PlayerState["guild"]["kicked"] = "Ada"))
            {
                // The building is tapped directly rather than through OpenGuilds, which would fail
                // waiting for a window that stays shut.
                MapTests.Tap(FrontEnd.MapLocation.Guild);
                Assert.Equal("Ada has removed you from the guild.", MapTests.WaitForMessage(game, 5f).BoxData.message());
                MapTests.PressMessageButton("OK");
                game.RunUntil(() => false, 1f);
                Assert.False(GuildUI.Instance.IsActive());
                lock (game.Server.SyncRoot)
                {
                    // Once the message is shown, the server no longer holds the kick flag.
                    Assert.Null(game.Server.PlayerState["guild"]["kicked"]);
                }

                OpenGuilds(game);
                Tap(game, Listed("Oak Wardens").joinButton, 2f);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                // Leaving asks for confirmation before anything is sent.
                Press(game, info.guildHubElements, "LeaveButton");
                Assert.Equal("Leave the guild?", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("Yes");
                // After leaving, the guild window closes on its own.
                Assert.True(game.RunUntil(() => !GuildUI.Instance.IsActive(), 5f));
                Assert.Null(GuildController.Instance.PlayerGuild);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(JTokenType.Null, game.Server.PlayerState["guild"]["guildId"].Type);
                    Assert.DoesNotContain(WorldGuild(game, "guild_oak")["members"], m => (string)m["playerId"] == "player-1");
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>In a guild whose chat is still empty, a guildmate's first message reaches the player.</summary>
        [Fact]
        public void AGuildmatesFirstMessageInAnEmptyChatIsShown()
        {
            // The guild's chat array is replaced with an empty one, so the later message is the
            // first it ever holds.
            using (GameHost game = Boot(s => { InGuild(s, "Member"); s.Guilds["guilds"][0]["chat"] = new JArray(); }))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildTabs, "ChatTab");
                // A one-second wait lets the empty chat tab open and settle before the server
                // gains a message.
                game.RunUntil(() => false, 1f);
                lock (game.Server.SyncRoot)
                {
                    ((JArray)WorldGuild(game, "guild_oak")["chat"]).Add(new JObject { ["message"] = "Hello, Lead", ["data"] = "", ["nickname"] = "Ada", ["timestamp"] = 1700000000000, ["id"] = "p_ada", ["message_id"] = 1 });
                }
                // The new message only arrives when the chat is pulled again, hence the fifteen
                // seconds.
                Assert.True(game.RunUntil(() => ChatLines(info).Contains("Hello, Lead"), 15f));
            }
        }

        /// <summary>
        /// The chat shows guildmates' messages with their names and the online count. A heartbeat
        /// reaches the server, and a line the player types is stored with the player's id and name.
        /// </summary>
        [Fact]
        public void GuildmatesChatAndThePlayerIsCountedOnline()
        {
            using (GameHost game = Boot(s => InGuild(s, "Member")))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildTabs, "ChatTab");
                Assert.True(game.RunUntil(() => ChatLines(info).Contains("Welcome, wardens!"), 5f));
                Assert.Equal("Ada", info.chatHistoryItems.GetComponentInChildren<GuildChatElement>().playerName.text);
                // Three members are in the guild, and "1/3" counts only the player as online.
                Assert.Equal("1/3 online", info.onlineText.text);
                // The heartbeat tells the server the player is here, once a minute.
                Assert.True(game.RunUntil(() => game.Server.RequestLog.Any(x => x.StartsWith("POST /v1/player/heartbeat")), 65f));

                // The typed line is sent when the say button's keyboard closes.
                Type(game, info.chatElements, "SayButton", "Hello, wardens");
                Assert.True(game.RunUntil(() => ChatLines(info).Contains("Hello, wardens"), 5f));
                lock (game.Server.SyncRoot)
                {
                    JToken said = WorldGuild(game, "guild_oak")["chat"].Last;
                    // The last chat entry on the server is the player's line, under the id
                    // "player-1" and the name "Lead".
                    Assert.Equal(new[] { "Hello, wardens", "player-1", "Lead" }, new[] { (string)said["message"], (string)said["id"], (string)said["nickname"] });
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A leader's message to all members is stored on the guild and pushed to the other
        /// members. A second attempt right after is refused with a wait notice.
        /// </summary>
        [Fact]
        public void TheLeaderMessagesAllMembersOnceInAWhile()
        {
            using (GameHost game = Boot(s => InGuild(s, "Leader")))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                // The text is queued before the tap, because the button opens the keyboard that
                // consumes it.
                TouchScreenKeyboard.Type("Raid at dusk");
                Tap(game, info.messageAllButton.GetComponent<Button>(), 2f);
                Assert.Equal("Your message has been sent to all members.", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                // Exactly one push notification is expected.
                Assert.True(game.RunUntil(() => game.Server.PushNotifications.Count == 1, 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(new[] { "Raid at dusk" }, WorldGuild(game, "guild_oak")["messages"].Values<string>());
                    // The push goes to the two other members, not to the player who sent it.
                    Assert.Equal(new[] { "p_ada", "p_bram" }, game.Server.PushNotifications[0]["player_ids"].Values<string>());
                    Assert.Equal("A message from your guild", (string)game.Server.PushNotifications[0]["messages"][0]);
                }

                // The next has to wait.
                Tap(game, info.messageAllButton.GetComponent<Button>());
                // Only the start of the notice is checked, since the remaining time it names
                // varies.
                Assert.StartsWith("You can message all members again in ", MapTests.WaitForMessage(game).BoxData.message());
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Boosters that guildmates gave to the player's request are collected on opening the chat.
        /// The player then gives one booster to a guildmate's request and asks the guild for
        /// boosters of another element.
        /// </summary>
        [Fact]
        public void DonationsAreCollectedABoosterIsGivenToAGuildmateAndBoostersAreRequested()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                JArray requests = (JArray)s.Guilds["guilds"][0]["boosterCardRequests"];
                // Bram's request has no donations yet, which matches "0/3" below.
                requests.Add(new JObject { ["id"] = "r_bram", ["playerId"] = "p_bram", ["element"] = "Fire", ["chatTimeStamp"] = 1700000100000, ["donations"] = new JArray() });
                JObject donation = new JObject { ["playerId"] = "p_ada", ["boosterId"] = "feeder_fire_rare", ["collected"] = false };
                // The player's own request holds three uncollected donations: the first object and
                // two deep copies, so each entry is a separate JObject.
                requests.Add(new JObject { ["id"] = "r_own", ["playerId"] = "player-1", ["element"] = "Fire", ["chatTimeStamp"] = 1700000200000, ["donations"] = new JArray(donation, donation.DeepClone(), donation.DeepClone()) });
            }))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildTabs, "ChatTab");

                // The player's own request has been given three rare fire boosters: they are collected.
                Assert.True(info.donateBoostersWindow.activeInHierarchy);
                Assert.Equal(new[] { "feeder_fire_rare", "feeder_fire_rare", "feeder_fire_rare" }, info.donateBoosterList.GetComponentsInChildren<FeederCardButton>().Select(x => x.Card.Id).ToArray());
                // Feeders counts the server's feeder cards, treating an absent id as 0, so three
                // collected boosters reach exactly 3.
                Assert.True(game.RunUntil(() => Feeders(game, "feeder_fire_rare") == 3, 5f));
                Assert.Equal(3, Session.Instance.Player.FeederCards.Count(x => x.Id == "feeder_fire_rare"));
                Press(game, info.donateBoostersWindow, "CloseButton");

                // Bram asked for fire boosters: the player gives a common one.
                GuildBoosterRequestMessageUI bram = info.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().Single();
                Assert.Equal("Bram", bram.playerName.text);
                Assert.Equal("0/3", bram.donationsText.text);
                Tap(game, bram.donateButton);
                // Single requires exactly one common fire booster button in the list.
                FeederCardButton common = info.donateBoosterList.GetComponentsInChildren<FeederCardButton>().Single(x => x.Card.Id == "feeder_fire_common");
                Tap(game, common.GetComponent<Button>(), 2f);
                // The count reaching 2 after giving one means the player held three common fire
                // boosters before.
                Assert.True(game.RunUntil(() => Feeders(game, "feeder_fire_common") == 2, 5f));
                lock (game.Server.SyncRoot)
                {
                    JObject request = WorldGuild(game, "guild_oak")["boosterCardRequests"].OfType<JObject>().Single(r => (string)r["id"] == "r_bram");
                    Assert.Equal("player-1", (string)request["donations"][0]["playerId"]);
                    // Starting from the 0 that InGuild sets, one common donation leaves the player
                    // with 2 gift points.
                    Assert.Equal(2, (int)WorldGuild(game, "guild_oak")["members"].Single(m => (string)m["playerId"] == "player-1")["giftPoints"]);
                    // Once collected, the player's own request is gone from the guild.
                    Assert.DoesNotContain(WorldGuild(game, "guild_oak")["boosterCardRequests"], r => (string)r["id"] == "r_own");
                }

                // The player asks for water boosters.
                Button water = info.requestBoosterList.GetComponentsInChildren<GuildBoosterButton>(true).Single(x => x.Element == global::Card.ECardElement.Water).GetComponent<Button>();
                Tap(game, water, 2f);
                Assert.True(game.RunUntil(() => info.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().Length == 2, 5f));
                // After asking, the request button shows a countdown until the next request.
                Assert.StartsWith("Next request in ", info.requestButtonText.text);
                lock (game.Server.SyncRoot)
                {
                    Assert.Contains(WorldGuild(game, "guild_oak")["boosterCardRequests"], r => (string)r["playerId"] == "player-1" && (string)r["element"] == "Water");
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A member with enough gift points collects the gift box. The reward window shows, the
        /// gold reaches client and server, and the points are spent.
        /// </summary>
        [Fact]
        public void TheGiftBoxIsCollectedWhenTheGuildsGiftPointsAreEarned()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                // The last member is the player, whom InGuild appends, and 10 points make the
                // collect button available.
                s.Guilds["guilds"][0]["members"].Last["giftPoints"] = 10;
            }))
            {
                OpenGuilds(game);
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildTabs, "ChatTab");
                Assert.True(info.giftCollectButton.interactable);
                Tap(game, info.giftCollectButton, 2f);
                Assert.NotNull(GuildUI.Instance.ui.GetComponentInChildren<RewardsReceivedUI>());
                // After collecting, the button can no longer be pressed.
                Assert.False(info.giftCollectButton.interactable);
                Assert.Equal(750, Session.Instance.Player.Gold);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(750, (int)game.Server.PlayerState["gold"]);
                    // Collecting spends the points down to 0.
                    Assert.Equal(0, (int)WorldGuild(game, "guild_oak")["members"].Single(m => (string)m["playerId"] == "player-1")["giftPoints"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Picking a guildmate in the duel window fetches that player's profile and shows their
        /// name, fame and the two heroes of their team.
        /// </summary>
        [Fact]
        public void AGuildmatesProfileShowsTheirNameFameAndHeroes()
        {
            using (GameHost game = Boot(s => InGuild(s, "Member")))
            {
                GuildDuelUI duel = OpenDuels(game);
                // The duel list offers the other two members but not the player.
                Assert.Equal(new[] { "Ada", "Bram" }, duel.guildMembersList.GetComponentsInChildren<GuildDuelMemberButton>().Select(x => x.GuildMember.name).ToArray());
                Tap(game, duel.guildMembersList.GetComponentsInChildren<GuildDuelMemberButton>().Single(x => x.GuildMember.name == "Bram").GetComponent<Button>(), 2f);
                Assert.Equal("ChooseTeam", State(duel));
                PitOpponentUI bram = duel.selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();
                Assert.Equal(new[] { "Bram", "4" }, new[] { bram.playerName.text, bram.fameLevel.text });
                Assert.Equal(new[] { "hero_knight", "hero_mage" }, new[] { bram.Archetype1.Id, bram.Archetype2.Id });
                // The profile comes from getplayerinfo, asked for with the chosen member's id.
                Assert.Contains(game.Server.RequestLog, x => x.Contains("/v1/player/getplayerinfo") && x.Contains("id_requested_player=p_bram"));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A duel against a guildmate's team is fought to its end. The guild window reopens on the
        /// map, and the chat shows the result whichever way it went.
        /// </summary>
        [Fact]
        public void ADuelWithAGuildmatesTeamIsFoughtAndItsResultPostedToTheChat()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                // AddHero gives the player a second hero with three cards, and the GuildDuel team
                // order puts both heroes in the team.
                AddHero(s, "hero_mage", 0, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                s.PlayerState["teamOrders"]["GuildDuel"] = new JArray("hero_knight", "hero_mage");
            }))
            {
                GuildDuelUI duel = OpenDuels(game);
                Tap(game, duel.guildMembersList.GetComponentsInChildren<GuildDuelMemberButton>().Single(x => x.GuildMember.name == "Bram").GetComponent<Button>(), 2f);
                Assert.True(FrontEnd.Instance.teamOrderWindow.HasCompleteTeam());
                // The battle button is tapped with no wait; the RunUntil that follows waits up to
                // thirty seconds for card selection.
                Tap(game, duel.battleButton, 0f);
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Assert.Equal(DungeonFlow.EGameMode.GuildDuel, DungeonFlow.Instance.GameMode);
                // Enemy titles are sorted, so the check does not depend on the order the enemies
                // appear.
                Assert.Equal(new[] { "HERO_KNIGHT", "HERO_MAGE" }, Enemies().Select(x => x.Title).OrderBy(x => x).ToArray());

                // The fight can go either way, so every later expectation branches on won.
                bool won = FightToTheEnd();
                Continue(game);

                // Back on the map, the guild window opens again, and the chat tells the result.
                Assert.True(game.RunUntil(() => GuildUI.Instance != null && GuildUI.Instance.IsActive() && State(GuildUI.Instance) == "Guild", 10f));
                // The chat line expected for each outcome, shown once the stored message is
                // rendered.
                string result = won ? "Lead won a duel against Bram." : "Lead lost a duel against Bram.";
                lock (game.Server.SyncRoot)
                {
                    JToken said = WorldGuild(game, "guild_oak")["chat"].Last;
                    Assert.Equal("pull", (string)said["data"]);
                    // The stored message is a JSON array in text form: a message key followed by
                    // both names, and its data field reads "pull".
                    Assert.Equal(new[] { won ? "GUILD_SOCIAL_MESSAGE_DUEL_SUCCESS" : "GUILD_SOCIAL_MESSAGE_DUEL_FAIL", "Lead", "Bram" }, JArray.Parse((string)said["message"]).Values<string>());
                }
                GuildInfoUI info = GuildUI.Instance.guildInfo;
                Press(game, info.guildTabs, "ChatTab");
                Assert.True(game.RunUntil(() => ChatLines(info).Contains(result), 5f));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A leader signs the guild up from the war popup and attacks a member of the enemy guild
        /// with a key. The key, the score and the booked battle are then checked against the
        /// fight's outcome.
        /// </summary>
        [Fact]
        public void TheLeaderSignsTheGuildUpForTheWarAndAWarBattleIsFoughtAgainstTheEnemyGuild()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Leader");
                // The war is running and the enemy guild is signed up, but the player's guild is
                // not yet.
                AtWar(s, false);
                s.PlayerState["battleKeys"] = 2;
                AddHero(s, "hero_mage", 0, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                s.PlayerState["teamOrders"]["GuildWarBattle"] = new JArray("hero_knight", "hero_mage");
            }))
            {
                // The event's popup tells of the war; the leader signs the guild up.
                GuildWarEventPopUp popUp = EventPopUp(game);
                Assert.True(popUp.signUpButton.gameObject.activeInHierarchy);
                Tap(game, popUp.signUpButton, 2f);
                Assert.True(game.RunUntil(() => GuildWarUI.Instance.IsActive(), 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Contains("guild_oak", game.Server.Guilds["war"]["signedUp"].Values<string>());
                }
                // The log shows each guild's score, with the enemy guild at 180 and the player's
                // guild starting at 0.
                Assert.True(game.RunUntil(() => LogLines().Contains("Iron Hounds: 180"), 5f));
                Assert.Contains("Oak Wardens: 0", LogLines());
                Assert.Equal("2 keys", GuildWarUI.Instance.battleKeysText.text);

                // The attack: the enemy guild's members, then Jory's heroes.
                Tap(game, GuildWarUI.Instance.attackButton);
                GuildDuelUI battle = GuildWarUI.Instance.battleUI;
                Assert.Equal("ChooseOpponent", State(battle));
                // The attack offers the enemy guild's two members as opponents.
                Assert.Equal(new[] { "Ivo", "Jory" }, battle.guildMembersList.GetComponentsInChildren<GuildWarBattleMemberButton>().Select(x => x.GuildMember.name).ToArray());
                Tap(game, battle.guildMembersList.GetComponentsInChildren<GuildWarBattleMemberButton>().Single(x => x.GuildMember.name == "Jory").GetComponent<Button>(), 2f);
                Assert.Equal("ChooseTeam", State(battle));
                Tap(game, battle.battleButton, 0f);
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Assert.Equal(DungeonFlow.EGameMode.GuildWarBattle, DungeonFlow.Instance.GameMode);
                bool won = FightToTheEnd();
                Continue(game);

                // Back on the map, the battle log opens again; the key is spent and the battle booked.
                Assert.True(game.RunUntil(() => GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive(), 10f));
                // A won battle that kept the team above half health also met the event's brag: its points and a key.
                bool brag;
                lock (game.Server.SyncRoot)
                {
                    // A recorded bragId on the first battle marks the brag as met.
                    brag = game.Server.Guilds["war"]["battles"][0]["bragId"] != null;
                    Assert.Equal(brag ? 2 : 1, (int)game.Server.PlayerState["battleKeys"]);
                    JObject score = (JObject)game.Server.Guilds["war"]["scores"]["guild_oak"]["player-1"];
                    // Wins, losses and score are compared together, choosing 1, 0 and 50 or 30 on
                    // a win, and 0, 1 and 5 on a loss.
                    Assert.Equal(won ? new[] { 1, 0, brag ? 50 : 30 } : new[] { 0, 1, 5 }, new[] { (int)score["wins"], (int)score["losses"], (int)score["score"] });
                    Assert.Equal("p_jory", (string)game.Server.Guilds["war"]["battles"][0]["opponentId"]);
                }
                // The client's key count must come to match the server's.
                Assert.True(game.RunUntil(() => Session.Instance.Player.BattleKeys == (brag ? 2 : 1), 5f));
                // The log's line for the player's guild shows the same points as the score record.
                Assert.True(game.RunUntil(() => LogLines().Contains("Oak Wardens: " + (won ? (brag ? 50 : 30) : 5)), 5f));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// With no keys, an attack is refused and a key message box opens. Buying one key with gems
        /// updates client, server and label, and the attack then proceeds.
        /// </summary>
        [Fact]
        public void AWarBattleWithoutKeysIsRefusedAndAKeyIsBoughtWithGems()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                // Nothing sets battleKeys here, and the label below reads "0 keys".
                AtWar(s, true);
            }))
            {
                OpenBattlelog(game);
                Assert.Equal("0 keys", GuildWarUI.Instance.battleKeysText.text);
                Tap(game, GuildWarUI.Instance.attackButton);
                // The battle screen stays Inactive while the key box is open.
                Assert.Equal("Inactive", State(GuildWarUI.Instance.battleUI));
                MessageBoxBattleKeys keys = UnityEngine.Object.FindObjectOfType<MessageBoxBattleKeys>();
                Assert.NotNull(keys);
                Assert.Equal("5 keys left to buy in this war.", keys.KeysRemaining.text);
                Tap(game, keys.SingleKeyBuyButton, 2f);
                Assert.True(game.RunUntil(() => Session.Instance.Player.BattleKeys == 1 && GuildWarUI.Instance.battleKeysText.text == "1 keys", 5f));
                // After buying one key the client holds 40 gems, the same value the server check
                // below expects.
                Assert.Equal(40, Session.Instance.Player.Gems);
                lock (game.Server.SyncRoot)
                {
                    // Keys, gems and the war's purchase counter are checked together.
                    Assert.Equal(new[] { 1, 40, 1 }, new[] { (int)game.Server.PlayerState["battleKeys"], (int)game.Server.PlayerState["gems"], (int)game.Server.PlayerState["battleKeysPurchasedCurrentWar"] });
                }
                Tap(game, GuildWarUI.Instance.attackButton);
                Assert.Equal("ChooseOpponent", State(GuildWarUI.Instance.battleUI));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// The player answers a guildmate's hero request by lending a hero, which fills in the
        /// request's donor and hero. The player then asks for a hero, and a second ask is refused
        /// while the first is open.
        /// </summary>
        [Fact]
        public void AHeroIsLentToAGuildmateForTheWarAndOneIsAskedFor()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                AtWar(s, true);
                // A single open request from Bram, with no donor or hero filled in yet.
                s.Guilds["guilds"][0]["archetypeRequests"] = new JArray(new JObject { ["requesterId"] = "p_bram", ["donorId"] = null, ["archetypeId"] = null, ["used"] = false, ["timeStamp"] = 1700000000000 });
            }))
            {
                OpenBattlelog(game);
                GuildWarBattleInfoUI bram = GuildWarUI.Instance.battlelogList.GetComponentsInChildren<GuildWarBattleInfoUI>().Single(x => x.message.text == "Bram asks for a hero.");
                Tap(game, bram.button);
                Assert.True(GuildWarUI.Instance.archetypeDonationUI.activeInHierarchy);
                // Single requires exactly one hero offered for lending, and it must be the knight.
                HeroCollectionItem knight = GuildWarUI.Instance.donationHeroList.GetComponentsInChildren<HeroCollectionItem>().Single();
                Assert.Equal("hero_knight", knight.Archetype.Id);
                Tap(game, knight.GetComponent<Button>(), 2f);
                Assert.False(GuildWarUI.Instance.archetypeDonationUI.activeInHierarchy);
                lock (game.Server.SyncRoot)
                {
                    JToken request = game.Server.Guilds["guilds"][0]["archetypeRequests"][0];
                    Assert.Equal(new[] { "player-1", "hero_knight" }, new[] { (string)request["donorId"], (string)request["archetypeId"] });
                }

                // The player asks the guild for a hero; a second request waits for the first.
                Tap(game, GuildWarUI.Instance.requestHeroButton, 2f);
                Assert.True(game.RunUntil(() => GuildWarUI.Instance.battlelogList.GetComponentsInChildren<GuildWarBattleInfoUI>().Any(x => x.message.text == "Lead asks for a hero."), 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal("player-1", (string)game.Server.Guilds["guilds"][0]["archetypeRequests"][1]["requesterId"]);
                }
                Tap(game, GuildWarUI.Instance.requestHeroButton);
                Assert.Equal("Your request for a hero is still open.", MapTests.WaitForMessage(game).BoxData.message());
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// The war popup shows a help card, and its help button opens the shop on the war box
        /// filter.
        /// </summary>
        [Fact]
        public void TheWarsGachaBoxOpensInTheShopFromTheEventsPopup()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                AtWar(s, true);
            }))
            {
                GuildWarEventPopUp popUp = EventPopUp(game);
                Assert.Equal("CARD_KNIGHT_FURY", popUp.helpCardPosition.GetComponentInChildren<CardButton>().Card.Title);
                Tap(game, popUp.helpButton, 2f);
                Assert.True(game.RunUntil(() => ShopUI.Instance != null && ShopUI.Instance.ContentFilter == ShopUI.ShopContentFilter.WarBox, 5f));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Announced winners of the previous war fill the popup with the guild's place and tier.
        /// The tier's wheel gives the server's prize to client and server and allows no more spins
        /// than remain. The guild standing and the leaderboard show the final ranks.
        /// </summary>
        [Fact]
        public void TheEndedWarsWinnersShowTheGuildsTierItsWheelIsSpunAndTheLeaderboardShowsItsRank()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                s.Guilds["previousWar"]["winnersAnnounced"] = true;
                // Today's login reward is collected: no calendar stands over the winners.
                s.PlayerState["dailyLogin"]["canCollectReward"] = false;
            }))
            {
                // The popup tells of the winners and the guild's tier (Oak Wardens came second).
                GuildWarEventPopUp popUp = EventPopUp(game);
                Assert.True(game.RunUntil(() => popUp.winnersAnnouncedPopUp.activeInHierarchy, 5f));
                Assert.Equal("The winners of The Frost March!\nYour guild finished #2, in the Contenders tier.", popUp.winnersCongratsText.text);
                Assert.Equal(new[] { "#1 Iron Hounds", "#2 Oak Wardens", "#3 High Peak" }, popUp.topWinnersEntries.GetComponentsInChildren<GuildWarTopGuild>().Select(x => x.guildRank.text + " " + x.guildName.text));
                // Filled once the crests have loaded: each of the top three shows its crest.
                Assert.All(popUp.topWinnersEntries.GetComponentsInChildren<GuildWarTopGuild>(), x => Assert.NotNull(x.crest.icon.sprite));

                // The tier's wheel: its prizes, the player's spin left and rank in the guild.
                Tap(game, popUp.winnersRewardsButton);
                GuildWarRewardWheelUI wheel = UnityEngine.Object.FindObjectOfType<GuildWarRewardWheelUI>();
                Assert.Equal("Contenders", wheel.title.text);
                Assert.Equal(new[] { "50 gems", "500 gold", "200 gold" }, wheel.rewardDescriptions.GetComponentsInChildren<GuildWarRewardDescription>().Select(x => x.descriptionText.text));
                // One spin remains of the two, and the player ranks third of three in the guild.
                Assert.Equal(new[] { "Spins left: 1 of 2", "Your rank in the guild: 3 of 3" }, new[] { wheel.numSpinsText.text, wheel.rankText.text });
                // Balances before the spin, for comparing after it.
                int gems = Session.Instance.Player.Gems, gold = Session.Instance.Player.Gold;

                // The spin lands on the server's prize, shown received; it reaches the player and the server.
                Tap(game, wheel.spinButton, 0f);
                // The wheel's StateMachine reaching RewardPopUp marks the end of the spin.
                Assert.True(game.RunUntil(() => wheel.SM.CurrentState == "RewardPopUp", 10f));
                Assert.True(wheel.rewardPopUp.gameObject.activeInHierarchy);
                lock (game.Server.SyncRoot)
                {
                    JToken score = game.Server.Guilds["previousWar"]["scores"]["guild_oak"]["player-1"];
                    Assert.Equal(0, (int)score["numSpinsRemaining"]);
                    // The prize is whichever the server chose: "gw_frost_gems_50" adds 50 gems;
                    // any other prize adds 500 or 200 gold, depending on whether it is
                    // "gw_frost_gold_500".
                    int[] won = (string)score["prizes"].Single() == "gw_frost_gems_50" ? new[] { 50, 0 } : new[] { 0, (string)score["prizes"][0] == "gw_frost_gold_500" ? 500 : 200 };
                    // The server's balances and the client's must both rise by the prize.
                    Assert.Equal(new[] { gems + won[0], gold + won[1] }, new[] { (int)game.Server.PlayerState["gems"], (int)game.Server.PlayerState["gold"] });
                    Assert.Equal(new[] { gems + won[0], gold + won[1] }, new[] { Session.Instance.Player.Gems, Session.Instance.Player.Gold });
                }

                // No spin left: a tap sends none.
                Tap(game, wheel.rewardPopUp.tapToContinue);
                Assert.Equal("Spins left: 0 of 2", wheel.numSpinsText.text);
                Tap(game, wheel.spinButton);
                lock (game.Server.SyncRoot)
                {
                    // Only one spin command ever reached the server, so the tap with no spins left
                    // sent nothing.
                    Assert.Single(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "guild_war_event_spin_wheel"));
                }

                // The guild's standing: its final tier, its members by their scores.
                Tap(game, wheel.guildRanksButton);
                GuildWarGuildStanding standing = UnityEngine.Object.FindObjectOfType<GuildWarGuildStanding>();
                Assert.Equal("Final reward tier: Contenders", standing.guildCurrentRewardText.text);
                // The members are listed with their war scores, highest first.
                Assert.Equal(new[] { "Ada 90", "Bram 70", "Lead 50" }, standing.playersList.GetComponentsInChildren<GuildWarMemberButton>().Select(x => x.GuildMember.name + " " + x.scoreText.text));
                Tap(game, standing.closeButton);

                // The leaderboard opens at the guild's rank, with its tier's top prize.
                Tap(game, wheel.leaderboardButton);
                GuildWarLeaderboard board = UnityEngine.Object.FindObjectOfType<GuildWarLeaderboard>();
                // The leaderboard lists all four guilds with their rank and score.
                Assert.Equal(new[] { "#1 Iron Hounds 320", "#2 Oak Wardens 210", "#3 High Peak 150", "#4 Frost Lions 90" }, board.leaderboardEntries.GetComponentsInChildren<GuildWarLeaderboardEntryUI>().Select(x => x.guildRank.text + " " + x.guildName.text + " " + x.scoreText.text));
                Assert.Equal("Contenders", board.topPrize.tierName.text);
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A war whose end passes while the game runs moves to the previous war. The map's guild
        /// wars button then announces its winners, and the player's score earns a spin.
        /// </summary>
        [Fact]
        public void AWarEventPastItsEndShowsItsResultOnTheMapsGuildWarsButton()
        {
            using (GameHost game = Boot(s =>
            {
                InGuild(s, "Member");
                AtWar(s, true);
                // The event ends a second after the map's first pull; the player scored 200 for the guild.
                s.Guilds["war"]["secondsToEventEnd"] = 1;
                // The player's 200 points are the score for the guild that earns the spin checked
                // below.
                s.Guilds["war"]["scores"]["guild_oak"] = new JObject { ["player-1"] = new JObject { ["score"] = 200, ["wins"] = 6, ["losses"] = 1, ["defensiveWins"] = 0, ["strikes"] = 0, ["totalSpins"] = 0, ["numSpinsRemaining"] = 0 } };
                s.PlayerState["dailyLogin"]["canCollectReward"] = false;
            }))
            {
                // Past its end (the server's clock is real time), the map's guild wars button announces the winners and the guild's tier.
                Assert.True(game.RunUntil(() => GuildWarController.Instance.ThereIsAPreviousGuildWarEvent(), 120f));
                Assert.True(FrontEnd.Instance.guildWarsSideButton.activeInHierarchy);
                // The button's child is found even when inactive, so the tap works whatever it
                // shows.
                Tap(game, FrontEnd.Instance.guildWarsSideButton.GetComponentInChildren<Button>(true), 2f);
                GuildWarEventPopUp popUp = EventPopUp(game);
                Assert.True(game.RunUntil(() => popUp.winnersAnnouncedPopUp.activeInHierarchy, 5f));
                Assert.Equal("The winners of The Ember Tide!\nYour guild finished #2, in the Champions tier.", popUp.winnersCongratsText.text);
                Assert.Equal(new[] { "#1 Iron Hounds", "#2 Oak Wardens", "#3 High Peak" }, popUp.topWinnersEntries.GetComponentsInChildren<GuildWarTopGuild>().Select(x => x.guildRank.text + " " + x.guildName.text));

                // The player's score earned a spin of the tier's wheel.
                Tap(game, popUp.winnersRewardsButton);
                GuildWarRewardWheelUI wheel = UnityEngine.Object.FindObjectOfType<GuildWarRewardWheelUI>();
                // One spin of one, earned by the player's score.
                Assert.Equal("Spins left: 1 of 1", wheel.numSpinsText.text);
                lock (game.Server.SyncRoot)
                {
                    // After the end, "war" is null and "previousWar" names the ended event.
                    Assert.Null(game.Server.Guilds["war"]);
                    Assert.Equal("gw_event_ember", (string)game.Server.Guilds["previousWar"]["event"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        // ---- the player's taps ----

        /// <summary>The game booted to the map, the server's data prepared first.</summary>
        static GameHost Boot(Action<GameServer.Server> prepare = null)
        {
            // Each test gets its own host and server, so no state carries over between tests.
            GameHost game = new GameHost();
            // The server is prepared under its lock and before BootToMap, so the first pulls
            // already see the changes.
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
            // The building is tapped through the map tests' helper, the same way a player would.
            MapTests.Tap(FrontEnd.MapLocation.Guild);
            // The window must be active and past its initial "Active" state, meaning it has chosen
            // its content.
            Assert.True(game.RunUntil(() => GuildUI.Instance.IsActive() && State(GuildUI.Instance) != "Active", 10f));
            // Half a second more lets the lists fill before a test reads them.
            game.RunUntil(() => false, 0.5f);
        }

        /// <summary>The war event runs, the enemy guild signed up; the player's guild too, if so.</summary>
        static void AtWar(GameServer.Server server, bool signed_up)
        {
            // Sets the flag that starts the war.
            server.Guilds["war"]["running"] = true;
            if (signed_up)
            {
                ((JArray)server.Guilds["war"]["signedUp"]).Add("guild_oak");
            }
        }

        /// <summary>The war event's popup, which the map shows once the event is pulled.</summary>
        static GuildWarEventPopUp EventPopUp(GameHost game)
        {
            // The popup only appears after the event has been pulled, which can take up to ten
            // seconds.
            Assert.True(game.RunUntil(() => GuildWarController.Instance.IsEventPopUpActive(), 10f));
            // Half a second more lets the popup's content appear.
            game.RunUntil(() => false, 0.5f);
            return UnityEngine.Object.FindObjectOfType<GuildWarEventPopUp>();
        }

        /// <summary>Opens the war's battle log from the event's popup.</summary>
        static void OpenBattlelog(GameHost game)
        {
            GuildWarEventPopUp popUp = EventPopUp(game);
            // The war button is shown only when the guild is signed up.
            Assert.True(popUp.warButton.gameObject.activeInHierarchy);
            Tap(game, popUp.warButton, 2f);
            // The battle log must have at least one line before a test reads it.
            Assert.True(game.RunUntil(() => GuildWarUI.Instance.IsActive() && LogLines().Length > 0, 5f));
        }

        /// <summary>Each of the player's heroes strikes the first enemy standing, in turn, to the battle's end; whether it was won.</summary>
        static bool FightToTheEnd()
        {
            // The heroes are looked up by title, and the list's order ties the knight to the
            // strike card and the mage to the bolt.
            Combatant[] heroes = { Hero("HERO_KNIGHT"), Hero("HERO_MAGE") };
            // The battle is over once its completion screen is shown.
            Func<bool> over = () => BattleGame.Instance.completionUI.gameObject.activeInHierarchy;
            while (!over())
            {
                // Fight, from Battles, advances the battle until the condition holds. Each round
                // waits for the end or for a hero able to play a card.
                Assert.True(Fight(() => over() || heroes.Any(x => BattleGame.Instance.IsCombatantReadyToPlayCard(x)), 120f));
                // The first ready hero in list order acts.
                Combatant ready = heroes.FirstOrDefault(x => BattleGame.Instance.IsCombatantReadyToPlayCard(x));
                if (!over() && ready != null)
                {
                    // If the ready hero's cards are not shown within a second, the switch button
                    // brings them up, with five more seconds allowed.
                    if (!Fight(() => ReadyToPlay(ready), 1f))
                    {
                        BattleGame.Instance.CardUI.SwitchHeroButton.onClick.Invoke();
                        Assert.True(Fight(() => ReadyToPlay(ready), 5f));
                    }
                    // Each hero plays its one card on the first enemy that still has health left.
                    Play(ready, ready == heroes[0] ? "CARD_KNIGHT_STRIKE" : "CARD_MAGE_BOLT", Enemies().First(x => Health(x) > 0));
                }
            }
            // Whether the fight was won is read from the dungeon flow after the battle.
            return DungeonFlow.Instance.Success;
        }

        /// <summary>Opens the guild's chat and its duel window.</summary>
        static GuildDuelUI OpenDuels(GameHost game)
        {
            // The duel button sits on the chat tab, so the tab is opened first.
            OpenGuilds(game);
            GuildInfoUI info = GuildUI.Instance.guildInfo;
            Press(game, info.guildTabs, "ChatTab");
            Tap(game, info.duelButton.GetComponent<Button>());
            // The duel window opens on choosing an opponent.
            Assert.Equal("ChooseOpponent", State(info.guildDuel));
            return info.guildDuel;
        }

        /// <summary>
        /// onClick is invoked directly, so the button's interactable flag is ignored; the member
        /// test relies on this. The game then runs for the given seconds, one by default.
        /// </summary>
        static void Tap(GameHost game, Button button, float seconds = 1f)
        {
            button.onClick.Invoke();
            game.RunUntil(() => false, seconds);
        }

        /// <summary>Taps the button of that name under the parent.</summary>
        static void Press(GameHost game, GameObject parent, string name)
        {
            // Find takes a name or a slash path under the parent; a missing child makes the call
            // throw.
            Tap(game, parent.transform.Find(name).GetComponent<Button>());
        }

        /// <summary>The player belongs to Oak Wardens (Ada leads, Bram is an elder) at that rank, named "Lead".</summary>
        public static void InGuild(GameServer.Server server, string position)
        {
            // The player is named "Lead", the name the chat and duel checks expect.
            server.PlayerState["name"] = "Lead";
            JArray members = (JArray)server.Guilds["guilds"][0]["members"];
            // A guild keeps a single leader: when the player leads, the first member becomes
            // co-leader.
            if (position == "Leader")
            {
                members[0]["position"] = "CoLeader";
            }
            // The player joins as the last member, with fame 0 and 0 gift points.
            members.Add(new JObject { ["playerId"] = "player-1", ["name"] = "Lead", ["position"] = position, ["fameLevel"] = 0, ["arenaScore"] = 300, ["giftPoints"] = 0, ["language"] = "English" });
            // The player's guildId must match the guild's id for the game to find the guild.
            server.PlayerState["guild"]["guildId"] = "guild_oak";
        }

        /// <summary>Types the text on the keyboard that the button opens.</summary>
        static void Type(GameHost game, GameObject parent, string button, string text)
        {
            // The text is queued before the press, because the press opens the keyboard that reads
            // it.
            TouchScreenKeyboard.Type(text);
            Press(game, parent, button);
        }

        static Button[] Buttons(GameObject row)
        {
            // Inactive buttons are included, so a button can be found by name whatever it shows.
            return row.GetComponentsInChildren<Button>(true);
        }

        static Button MemberButton(GuildInfoUI info, string name)
        {
            // Single throws unless exactly one member row has that name.
            return info.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Single(x => x.GuildMember.name == name).button;
        }

        // ---- what the player sees ----

        static string State(Component screen)
        {
            // Any screen with a StateMachine component can be checked this way.
            return screen.GetComponent<StateMachine>().CurrentState;
        }

        static string[] ListedGuilds()
        {
            // Guild names in list order, as shown on screen.
            return GuildUI.Instance.guildList.GetComponentsInChildren<GuildButton>().Select(x => x.guildName.text).ToArray();
        }

        static GuildButton Listed(string name)
        {
            // Single throws unless exactly one listed guild has that name.
            return GuildUI.Instance.guildList.GetComponentsInChildren<GuildButton>().Single(x => x.guildName.text == name);
        }

        static string[] Members(GuildInfoUI info)
        {
            // Member names in the manage list's order.
            return info.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Select(x => x.GuildMember.name).ToArray();
        }

        /// <summary>The text a row shows.</summary>
        static string Text(GameObject row)
        {
            // TextMeshPro texts come first, then legacy UI texts, with empty ones skipped and the
            // rest joined by spaces.
            return string.Join(" ", row.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(x => x.text).Concat(row.GetComponentsInChildren<Text>().Select(x => x.text)).Where(x => !string.IsNullOrEmpty(x)));
        }

        /// <summary>The lines of the chat, oldest first.</summary>
        static string[] ChatLines(GuildInfoUI info)
        {
            // Every chat element, including join-request rows and system lines, adds its message
            // text.
            return info.chatHistoryItems.GetComponentsInChildren<GuildChatBase>().Select(x => x.message.text).ToArray();
        }

        /// <summary>The lines of the war's battle log.</summary>
        static string[] LogLines()
        {
            // One line per entry in the battle log, as shown.
            return GuildWarUI.Instance.battlelogList.GetComponentsInChildren<GuildWarBattleInfoUI>().Select(x => x.message.text).ToArray();
        }

        static string[] Found(GuildInfoUI info)
        {
            // Names of the players found by the invite search.
            return info.searchResultsList.GetComponentsInChildren<GuildInviteButton>().Select(x => x.Player.name).ToArray();
        }

        // ---- what the server holds ----

        static int Feeders(GameHost game, string id)
        {
            // A card absent from the player's state counts as 0.
            lock (game.Server.SyncRoot)
            {
                return (int?)game.Server.PlayerState["feederCards"][id] ?? 0;
            }
        }

        static string Position(GameHost game, string player)
        {
            lock (game.Server.SyncRoot)
            {
                // FirstOrDefault with ?. gives null for a player who is not a member.
                return (string)WorldGuild(game, "guild_oak")["members"].FirstOrDefault(m => (string)m["playerId"] == player)?["position"];
            }
        }

        static JObject WorldGuild(GameHost game, string id)
        {
            // First throws if no guild has the id. Callers hold SyncRoot around it themselves,
            // except Position, which takes the lock on its own.
            return game.Server.Guilds["guilds"].OfType<JObject>().First(g => (string)g["id"] == id);
        }
    }
}

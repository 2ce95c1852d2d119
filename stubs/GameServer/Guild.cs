// Stand-in for the game's server: guilds and their chat (GuildController, ChatWebGL), and the guild
// war (GuildWarController). The guilds, the other players (each with the data v1/player/getplayerinfo
// hands out), the war event with its enemy guild and leaderboard, and the ended event with its final
// standings and scores (whose prizes the reward wheel draws from the event's reward tiers in
// data/configs/GuildWarEvent) live in data/server/guilds.json, read into Guilds when the server is
// made; the player's own side sits in the player's state under "guild" ({"guildId", "invitations",
// "joinRequests", "kicked", timers}).
// A command changes the guilds as it says; the other members are not played: they never chat,
// request or donate of themselves. Where the server decides (which guilds to offer, whom a search
// finds, who is online) it answers from the data in the plainest way.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>The guilds, the other players and the war event (data/server/guilds.json).</summary>
        public JObject Guilds = new JObject();

        /// <summary>Bodies received on v1/player/pushnotifications.</summary>
        public readonly System.Collections.Generic.List<JToken> PushNotifications = new System.Collections.Generic.List<JToken>();

        private void RegisterGuild()
        {
            string file = Path.Combine(DataDir, "server", "guilds.json");
            if (File.Exists(file))
                Guilds = JObject.Parse(File.ReadAllText(file));
            Pull("/v1/guild/get", PlayerGuildState);
            Query("/v1/guild/getguilds", FindGuilds);
            Query("/v1/guild/getmembers", (q, s) => (JToken)WorldGuild(q["guild"])?["members"]?.DeepClone() ?? new JArray());
            Query("/v1/guild/getinvitableplayers", InvitablePlayers);
            Query("/v1/guild/getmessagesguild", (q, s) => LastMessages(WorldGuild(q["guildId"]) ?? PlayerWorldGuild(s), int.TryParse(q["limit"], out int n) ? n : 100));
            Query("/v1/guild/sendmessageguild", SendMessage);
            Query("/v1/player/getplayerinfo", (q, s) => PlayerInfo(q["id_requested_player"], s));
            // Presence: the player alone is counted active (the stand-in plays no other member).
            Route("POST", "/v1/player/heartbeat", r => r.Form["sessionKey"] == SessionKey && r.Form["player"] == PlayerId
                ? ApiReply.Json(new JObject { ["active_guild_members"] = 1 }) : ApiReply.Error(401, "not logged in"));
            Route("POST", "/v1/player/pushnotifications", PushNotification);
            Pull("/v1/guildwars/get", GuildWars);
            Pull("/v1/guildwars/geteventdata", GuildWars);
            Query("/v1/guildwars/getrange", WarLeaderboard);
            Query("/v1/guildwars/getwinners", (q, s) => EventWinners(s));
            Query("/v1/guildwars/getmyguildmembersrange", (q, s) => OwnWarRanks(LeaderboardWar, s));
            Query("/v1/guildwars/getguildmembersrange", (q, s) => new JObject { ["ranks"] = WarRanks(LeaderboardWar, q["guildId"], s) });
            Commands["guild_war_event_spin_wheel"] = SpinWheel;
            Commands["guild_war_event_sign_up"] = WarSignUp;
            Commands["guild_war_battle_end"] = WarBattleEnd;
            Commands["guid_war_battle_quit"] = WarBattleQuit;
            Commands["purchase_battle_keys"] = PurchaseBattleKeys;
            Commands["guild_war_request_archetype"] = RequestArchetype;
            Commands["guild_war_donate_archetype"] = DonateArchetype;

            Commands["guild_join"] = JoinGuild;
            Commands["guild_request_join"] = RequestToJoin;
            Commands["guild_create"] = CreateGuild;
            Commands["guild_edit"] = EditGuild;
            Commands["guild_leave"] = LeaveGuild;
            Commands["guild_reset"] = (args, s) => { GuildState(s).Remove("kicked"); return new JObject(); };
            Commands["guild_accept_join_request"] = (args, s) => AnswerJoinRequest(args, s, true);
            Commands["guild_deny_join_request"] = (args, s) => AnswerJoinRequest(args, s, false);
            Commands["guild_change_member_position"] = ChangeMemberPosition;
            Commands["guild_kick"] = Kick;
            Commands["guild_invite"] = Invite;
            Commands["guild_invite_decline"] = (args, s) => { Remove(List(GuildState(s), "invitations"), (string)args["guildId"]); return new JObject(); };
            Commands["set_block_invites"] = (args, s) => { s["blockInvites"] = (bool?)args["block"] ?? false; return new JObject(); };
            Commands["guild_message_all"] = MessageAll;
            Commands["guild_request_booster_card"] = RequestBoosterCard;
            Commands["guild_donate_booster_card"] = DonateBoosterCard;
            Commands["guild_collect_booster_card_donation"] = CollectDonations;
            Commands["guild_collect_bonus_gift"] = CollectBonusGift;
        }

        /// <summary>A GET of the session's player, answered from its query and state; any other caller gets 401.</summary>
        private void Query(string path, Func<System.Collections.Specialized.NameValueCollection, JObject, JToken> answer)
        {
            Route("GET", path, r => IsSession(r) ? ApiReply.Json(answer(r.Query, PlayerState)) : ApiReply.Error(401, "not logged in"));
        }

        // ---- the guilds' data ----

        private JArray WorldGuilds
        {
            get { return List(Guilds, "guilds"); }
        }

        private JObject WorldGuild(string id)
        {
            return id == null ? null : WorldGuilds.OfType<JObject>().FirstOrDefault(g => (string)g["id"] == id);
        }

        private JObject PlayerWorldGuild(JObject state)
        {
            return WorldGuild((string)GuildState(state)["guildId"]);
        }

        private JObject WorldPlayer(string id)
        {
            return List(Guilds, "players").OfType<JObject>().FirstOrDefault(p => (string)p["id"] == id);
        }

        private static JObject GuildState(JObject state)
        {
            return Dictionary(state, "guild");
        }

        private static JObject Member(JObject guild, string player_id)
        {
            return List(guild, "members").OfType<JObject>().FirstOrDefault(m => (string)m["playerId"] == player_id);
        }

        private static void Remove(JArray list, string value)
        {
            foreach (JToken t in list.Where(x => (string)x == value).ToList())
                t.Remove();
        }

        /// <summary>The guild as the client reads it: without the server's own keys (its chat, its invitations).</summary>
        private static JObject ClientGuild(JObject guild)
        {
            JObject copy = (JObject)guild.DeepClone();
            copy.Remove("chat");
            copy.Remove("invited");
            return copy;
        }

        /// <summary>The player's row in a guild's roster, from the player's state.</summary>
        private JObject OwnMember(JObject state, string position)
        {
            return new JObject
            {
                ["playerId"] = PlayerId,
                ["name"] = (string)state["name"] ?? "",
                ["position"] = position,
                ["fameLevel"] = (int?)state["fameLevel"] ?? 0,
                ["arenaScore"] = 0,
                ["giftPoints"] = 0,
                ["language"] = (string)state["language"] ?? "English",
            };
        }

        /// <summary>A config value of the guilds (data/managers/GuildController.json), or the fallback.</summary>
        private int GuildConfig(string key, int fallback)
        {
            return (int?)(ReadJson("managers/GuildController.json") as JObject)?[key] ?? fallback;
        }

        private static long Remaining(JObject guild_state, string key)
        {
            return Math.Max(0L, ((long?)guild_state[key] ?? 0L) - NowSeconds);
        }

        // ---- v1/guild/get ----

        /// <summary>
        /// v1/guild/get. In a guild: "playerGuild" with its members, "booster_requests" and the
        /// player's timers. Without one: "kicked" (who kicked the player out) until guild_reset, else
        /// the invitations (none while invitations are blocked), the guilds offered to join (those
        /// not closed whose minimum fame the player has, the data's order) and the guilds asked to join.
        /// </summary>
        private JObject PlayerGuildState(JObject state)
        {
            JObject mine = GuildState(state);
            JObject guild = PlayerWorldGuild(state);
            if (guild != null && Member(guild, PlayerId) != null)
            {
                int interval = GuildConfig("boosterDonationIntervalInSeconds", 86400);
                if (Remaining(mine, "donationsIntervalEndsAt") == 0)
                {
                    mine["donationsIntervalEndsAt"] = NowSeconds + interval;
                    mine["remainingDonations"] = GuildConfig("maxBoosterDonationsPerInterval", 0);
                }
                if (Remaining(mine, "giftPointsIntervalEndsAt") == 0)
                {
                    // An interval that ended takes the members' gift points with it.
                    if (mine["giftPointsIntervalEndsAt"] != null)
                        foreach (JObject member in List(guild, "members").OfType<JObject>())
                            member["giftPoints"] = 0;
                    mine["giftPointsIntervalEndsAt"] = NowSeconds + GuildConfig("giftPointsIntervalInSeconds", 604800);
                }
                JObject client = ClientGuild(guild);
                return new JObject
                {
                    ["playerGuild"] = client,
                    ["members"] = client["members"] ?? new JArray(),
                    ["booster_requests"] = client["boosterCardRequests"] ?? new JArray(),
                    ["arenaScore"] = (int?)guild["arenaScore"] ?? 0,
                    ["active_guild_members"] = 1,
                    ["seconds_to_next_booster_card_request"] = Remaining(mine, "nextBoosterRequestAt"),
                    ["seconds_to_next_donations_interval"] = Remaining(mine, "donationsIntervalEndsAt"),
                    ["remaining_donations"] = (int?)mine["remainingDonations"] ?? 0,
                    ["seconds_to_next_message_all"] = Remaining(mine, "nextMessageAllAt"),
                    ["seconds_to_next_gift_points_interval"] = Remaining(mine, "giftPointsIntervalEndsAt"),
                };
            }
            mine["guildId"] = null;
            if (mine["kicked"] != null && mine["kicked"].Type != JTokenType.Null)
                return new JObject { ["kicked"] = mine["kicked"] };
            bool blocked = (bool?)state["blockInvites"] ?? false;
            int fame = (int?)state["fameLevel"] ?? 0;
            return new JObject
            {
                ["guildInvitations"] = new JArray(blocked ? new JObject[0] : List(mine, "invitations").Select(id => WorldGuild((string)id)).Where(g => g != null).Select(ClientGuild)),
                ["guildsToJoin"] = new JArray(WorldGuilds.OfType<JObject>().Where(g => (int?)g["minFameLevel"] <= fame && (string)g["accessType"] != "Closed").Select(ClientGuild)),
                ["joinRequests"] = List(mine, "joinRequests").DeepClone(),
            };
        }

        /// <summary>
        /// v1/guild/getguilds?name=&amp;joinableonly=&amp;language=&amp;minfamelevel=&amp;maxfamelevel=: the
        /// guilds whose name holds the text, of the language (any when it is none of the game's), whose minimum fame
        /// lies in the range; joinable only: not closed and not full.
        /// </summary>
        private JToken FindGuilds(System.Collections.Specialized.NameValueCollection q, JObject state)
        {
            string name = q["name"] ?? "";
            string language = q["language"] ?? "";
            int min = int.TryParse(q["minfamelevel"], out int a) ? a : 0;
            int max = int.TryParse(q["maxfamelevel"], out int b) ? b : int.MaxValue;
            bool joinable = string.Equals(q["joinableonly"], "true", StringComparison.OrdinalIgnoreCase);
            int size = GuildConfig("maximumSize", 30);
            return new JArray(WorldGuilds.OfType<JObject>()
                .Where(g => ((string)g["name"]).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(g => AnyLanguage(language) || (string)g["language"] == language)
                .Where(g => (int)g["minFameLevel"] >= min && (int)g["minFameLevel"] <= max)
                .Where(g => !joinable || ((string)g["accessType"] != "Closed" && List(g, "members").Count < size))
                .Select(ClientGuild));
        }

        /// <summary>
        /// v1/guild/getinvitableplayers?name=&amp;famelevel=&amp;language=: the other players in no
        /// guild, not blocking invitations, whose name holds the text, at the fame level or above,
        /// of the language (any when it is none of the game's).
        /// </summary>
        private JToken InvitablePlayers(System.Collections.Specialized.NameValueCollection q, JObject state)
        {
            string name = q["name"] ?? "";
            string language = q["language"] ?? "";
            int fame = int.TryParse(q["famelevel"], out int f) ? f : 0;
            return new JArray(List(Guilds, "players").OfType<JObject>()
                .Where(p => !WorldGuilds.OfType<JObject>().Any(g => Member(g, (string)p["id"]) != null))
                .Where(p => !((bool?)p["blockInvites"] ?? false))
                .Where(p => ((string)p["name"]).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(p => (int)p["fameLevel"] >= fame && (AnyLanguage(language) || (string)p["language"] == language))
                .Select(p => new JObject { ["playerId"] = p["id"], ["name"] = p["name"], ["fameLevel"] = p["fameLevel"], ["arenaScore"] = p["arenaScore"] ?? 0 }));
        }

        /// <summary>v1/player/getplayerinfo?id_requested_player=: that player's data, as a login hands out the player's own.</summary>
        private JToken PlayerInfo(string id, JObject state)
        {
            if (id == PlayerId)
                return state.DeepClone();
            JObject player = WorldPlayer(id);
            JObject data = (JObject)player?["data"]?.DeepClone() ?? new JObject();
            data["id"] = id;
            data["name"] = player?["name"];
            data["fameLevel"] = player?["fameLevel"] ?? 0;
            return data;
        }

        /// <summary>Whether a search's language asks for any: none, or no language of the game (the "any language" label).</summary>
        private bool AnyLanguage(string language)
        {
            return !Directory.GetFiles(Path.Combine(DataDir, "localisation"), "*.json").Any(f => (string)JObject.Parse(File.ReadAllText(f))["language"] == language);
        }

        // ---- joining, creating, leaving ----

        /// <summary>guild_join {guildId}: the player joins an open guild, or one that invited it, when its fame level is the guild's minimum or above and the guild has room.</summary>
        private JObject JoinGuild(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            JObject mine = GuildState(state);
            bool invited = List(mine, "invitations").Any(x => (string)x == (string)args["guildId"]);
            bool ok = guild != null && PlayerWorldGuild(state) == null
                && ((string)guild["accessType"] == "Open" || invited)
                && (int)guild["minFameLevel"] <= ((int?)state["fameLevel"] ?? 0)
                && List(guild, "members").Count < GuildConfig("maximumSize", 30);
            if (ok)
            {
                List(guild, "members").Add(OwnMember(state, "Member"));
                mine["guildId"] = guild["id"];
                Remove(List(mine, "invitations"), (string)guild["id"]);
            }
            return new JObject { ["success"] = ok };
        }

        /// <summary>guild_request_join {guildId, chat_timestamp}: the guild holds the player's request; the player remembers asking.</summary>
        private JObject RequestToJoin(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            if (guild == null)
                return new JObject { ["success"] = false };
            JArray requests = List(guild, "joinRequests");
            if (!requests.OfType<JObject>().Any(r => (string)r["playerId"] == PlayerId))
                requests.Add(new JObject { ["playerId"] = PlayerId, ["playerName"] = (string)state["name"] ?? "", ["chatTimeStamp"] = args["chat_timestamp"] ?? 0 });
            JArray asked = List(GuildState(state), "joinRequests");
            if (!asked.Any(x => (string)x == (string)guild["id"]))
                asked.Add(guild["id"]);
            return new JObject { ["success"] = true };
        }

        /// <summary>guild_create {name, motto, crestBG, crestIcon, crestBGColor, language, minFameLevel, accessType}: a new guild led by the player (its gold went with spend_gold); answers it as "playerGuild".</summary>
        private JObject CreateGuild(JObject args, JObject state)
        {
            int n = WorldGuilds.Count + 1;
            while (WorldGuild("guild_" + n) != null)
                n++;
            JObject guild = new JObject
            {
                ["id"] = "guild_" + n,
                ["name"] = args["name"],
                ["motto"] = args["motto"] ?? "",
                ["crestBG"] = int.Parse((string)args["crestBG"] ?? "0"),
                ["crestIcon"] = int.Parse((string)args["crestIcon"] ?? "0"),
                ["crestBGColor"] = int.Parse((string)args["crestBGColor"] ?? "0"),
                ["language"] = args["language"] ?? "",
                ["minFameLevel"] = int.Parse((string)args["minFameLevel"] ?? "0"),
                ["accessType"] = args["accessType"] ?? "Open",
                ["arenaScore"] = 0,
                ["members"] = new JArray(OwnMember(state, "Leader")),
                ["joinRequests"] = new JArray(),
                ["boosterCardRequests"] = new JArray(),
                ["messages"] = new JArray(),
                ["chat"] = new JArray(),
            };
            WorldGuilds.Add(guild);
            GuildState(state)["guildId"] = guild["id"];
            return new JObject { ["playerGuild"] = ClientGuild(guild) };
        }

        /// <summary>guild_edit {guildId, crest_bg, crest_bg_color, crest_icon, min_fame_level, access_type, motto, language}.</summary>
        private JObject EditGuild(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            if (guild != null)
            {
                guild["crestBG"] = args["crest_bg"];
                guild["crestBGColor"] = args["crest_bg_color"];
                guild["crestIcon"] = args["crest_icon"];
                guild["minFameLevel"] = args["min_fame_level"];
                guild["accessType"] = args["access_type"];
                guild["motto"] = args["motto"];
                guild["language"] = args["language"];
            }
            return new JObject();
        }

        /// <summary>guild_leave {guildId}: the player leaves; a guild left empty is gone.</summary>
        private JObject LeaveGuild(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            Member(guild ?? new JObject(), PlayerId)?.Remove();
            if (guild != null && List(guild, "members").Count == 0)
                guild.Remove();
            GuildState(state)["guildId"] = null;
            return new JObject { ["success"] = guild != null };
        }

        // ---- members ----

        /// <summary>guild_accept_join_request / guild_deny_join_request {guildId, requesting_player_id}: the request goes; accepted, the player joins as a member.</summary>
        private JObject AnswerJoinRequest(JObject args, JObject state, bool accept)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            string id = (string)args["requesting_player_id"];
            JObject request = guild == null ? null : List(guild, "joinRequests").OfType<JObject>().FirstOrDefault(r => (string)r["playerId"] == id);
            if (request == null)
                return new JObject { ["success"] = false };
            request.Remove();
            JObject player = WorldPlayer(id);
            if (accept && Member(guild, id) == null)
            {
                List(guild, "members").Add(new JObject
                {
                    ["playerId"] = id,
                    ["name"] = request["playerName"],
                    ["position"] = "Member",
                    ["fameLevel"] = player?["fameLevel"] ?? 0,
                    ["arenaScore"] = player?["arenaScore"] ?? 0,
                    ["giftPoints"] = 0,
                    ["language"] = player?["language"] ?? "",
                });
            }
            return new JObject { ["success"] = true };
        }

        /// <summary>guild_change_member_position {guildId, position, target_player_id}: the member's rank; a new leader makes the player a co-leader, as the client shows.</summary>
        private JObject ChangeMemberPosition(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            JObject member = guild == null ? null : Member(guild, (string)args["target_player_id"]);
            if (member == null)
                return new JObject { ["success"] = false };
            member["position"] = args["position"];
            if ((string)args["position"] == "Leader" && Member(guild, PlayerId) is JObject own)
                own["position"] = "CoLeader";
            return new JObject { ["success"] = true };
        }

        /// <summary>guild_kick {guildId, kicked_id}: the member is out of the guild.</summary>
        private JObject Kick(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            JObject member = guild == null ? null : Member(guild, (string)args["kicked_id"]);
            member?.Remove();
            return new JObject { ["success"] = member != null };
        }

        /// <summary>guild_invite {invitedPlayer, guildId}: the guild has invited that player.</summary>
        private JObject Invite(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            if (guild != null && !List(guild, "invited").Any(x => (string)x == (string)args["invitedPlayer"]))
                List(guild, "invited").Add(args["invitedPlayer"]);
            return new JObject();
        }

        /// <summary>guild_message_all {message, guildId}: the guild's message to its members (the mailbox reads them); the next may wait secondsBetweenMessageAll.</summary>
        private JObject MessageAll(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            if (guild == null)
                return new JObject { ["success"] = false };
            List(guild, "messages").Add(args["message"]);
            GuildState(state)["nextMessageAllAt"] = NowSeconds + GuildConfig("secondsBetweenMessageAll", 0);
            return new JObject { ["success"] = true };
        }

        /// <summary>v1/player/pushnotifications {player_ids, messages}: kept; answers how many were sent.</summary>
        private ApiReply PushNotification(ApiRequest r)
        {
            if (!(r.Json is JObject body) || (string)body["sessionKey"] != SessionKey)
                return ApiReply.Error(401, "not logged in");
            PushNotifications.Add(body);
            return ApiReply.Json(new JObject { ["success"] = true, ["num_recipients"] = (body["player_ids"] as JArray)?.Count ?? 0 });
        }

        // ---- booster cards and the gift box ----

        /// <summary>guild_request_booster_card {guildId, element, chat_time_stamp}: a request of the player's; answers its id.</summary>
        private JObject RequestBoosterCard(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            if (guild == null)
                return new JObject();
            JArray requests = List(guild, "boosterCardRequests");
            string id = "request_" + (requests.Count + 1) + "_" + NowSeconds;
            requests.Add(new JObject
            {
                ["id"] = id,
                ["playerId"] = PlayerId,
                ["element"] = args["element"],
                ["chatTimeStamp"] = args["chat_time_stamp"] ?? 0,
                ["donations"] = new JArray(),
            });
            GuildState(state)["nextBoosterRequestAt"] = NowSeconds + GuildConfig("secondsBetweenBoosterCardRequests", 0);
            return new JObject { ["id"] = id };
        }

        /// <summary>
        /// guild_donate_booster_card {guildId, request_id, booster_id}: the card goes from the
        /// player's feeder cards to the request; the player earns the gift points of its rarity
        /// (giftPointsPerRarity of the guilds' config) and has a donation less in this interval.
        /// </summary>
        private JObject DonateBoosterCard(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            JObject request = guild == null ? null : List(guild, "boosterCardRequests").OfType<JObject>().FirstOrDefault(r => (string)r["id"] == (string)args["request_id"]);
            string booster = (string)args["booster_id"];
            if (request == null || ((int?)Dictionary(state, "feederCards")[booster] ?? 0) <= 0)
                return new JObject { ["success"] = false };
            Count(state, "feederCards", booster, -1);
            List(request, "donations").Add(new JObject { ["playerId"] = PlayerId, ["boosterId"] = booster, ["collected"] = false });
            string rarity = (string)(ReadJson("configs/FeederCard/" + booster + ".json") as JObject)?["rarity"];
            int points = (int?)(ReadJson("managers/GuildController.json") as JObject)?["giftPointsPerRarity"]?[rarity ?? ""] ?? 0;
            JObject own = Member(guild, PlayerId);
            if (own != null)
                own["giftPoints"] = ((int?)own["giftPoints"] ?? 0) + points;
            JObject mine = GuildState(state);
            mine["remainingDonations"] = Math.Max(0, ((int?)mine["remainingDonations"] ?? 0) - 1);
            return new JObject { ["success"] = true };
        }

        /// <summary>guild_collect_booster_card_donation {guildId}: the player's request hands over its uncollected cards; a request given all it asked for is done.</summary>
        private JObject CollectDonations(JObject args, JObject state)
        {
            JObject guild = WorldGuild((string)args["guildId"]);
            JObject request = guild == null ? null : List(guild, "boosterCardRequests").OfType<JObject>().FirstOrDefault(r => (string)r["playerId"] == PlayerId);
            if (request == null)
                return new JObject { ["success"] = false };
            foreach (JObject donation in List(request, "donations").OfType<JObject>().Where(d => !((bool?)d["collected"] ?? false)))
            {
                donation["collected"] = true;
                Count(state, "feederCards", (string)donation["boosterId"], 1);
            }
            if (List(request, "donations").Count >= GuildConfig("numberOfBoostersToRequest", 0))
                request.Remove();
            return new JObject { ["success"] = true };
        }

        /// <summary>guild_collect_bonus_gift {rewards, guildId}: the gift's points are spent (the rewards come with give_reward).</summary>
        private JObject CollectBonusGift(JObject args, JObject state)
        {
            JObject own = Member(WorldGuild((string)args["guildId"]) ?? new JObject(), PlayerId);
            if (own == null)
                return new JObject { ["success"] = false };
            own["giftPoints"] = Math.Max(0, ((int?)own["giftPoints"] ?? 0) - GuildConfig("giftPointsRequiredForReward", 0));
            return new JObject { ["success"] = true };
        }

        // ---- chat ----

        /// <summary>The guild's last messages, oldest first (ChatWebGL.Message: message, data, nickname, timestamp, id, message_id).</summary>
        private static JToken LastMessages(JObject guild, int limit)
        {
            JArray chat = guild == null ? new JArray() : List(guild, "chat");
            return new JArray(chat.Skip(Math.Max(0, chat.Count - limit)).Select(m => m.DeepClone()));
        }

        /// <summary>v1/guild/sendmessageguild?guildId=&amp;message=&amp;data=: the player's message joins the guild's chat; answers it.</summary>
        private JToken SendMessage(System.Collections.Specialized.NameValueCollection q, JObject state)
        {
            JObject guild = WorldGuild(q["guildId"]) ?? PlayerWorldGuild(state);
            if (guild == null)
                return new JObject();
            JArray chat = List(guild, "chat");
            JObject message = new JObject
            {
                ["message"] = q["message"] ?? "",
                ["data"] = q["data"] ?? "",
                ["nickname"] = (string)state["name"] ?? "",
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["id"] = PlayerId,
                ["message_id"] = chat.Count == 0 ? 1 : (long)chat.Last["message_id"] + 1,
            };
            chat.Add(message);
            return message.DeepClone();
        }

        // ---- guild wars ----

        /// <summary>The war event (Guilds["war"]) while it runs, else null; once past its end time (secondsToEventEnd counted down), it ends (EndWar).</summary>
        private JObject RunningWar
        {
            get
            {
                if (!(Guilds["war"] is JObject war) || !((bool?)war["running"] ?? false))
                    return null;
                if (Countdown(war, "secondsToEventEnd", "eventEndsAt") > 0)
                    return war;
                EndWar(war);
                return null;
            }
        }

        /// <summary>
        /// The war event ends: it becomes the ended war (Guilds["previousWar"]), its winners
        /// announced. Each player who scored minScoreForSpins or more gets the wheel's spins:
        /// numSpinsContributedPerMember for each such guildmate, between minSpinsPerGuildMember and
        /// maxSpinsPerGuildMember.
        /// </summary>
        private void EndWar(JObject war)
        {
            int min_score = WarConfig("minScoreForSpins", 1), per_member = WarConfig("numSpinsContributedPerMember", 1);
            int min_spins = WarConfig("minSpinsPerGuildMember", 1), max_spins = WarConfig("maxSpinsPerGuildMember", 5);
            foreach (JObject scores in Dictionary(war, "scores").Properties().Select(p => p.Value).OfType<JObject>())
            {
                System.Collections.Generic.List<JObject> scorers = scores.Properties().Select(p => p.Value).OfType<JObject>().Where(x => (int)x["score"] >= min_score).ToList();
                int spins = Math.Min(Math.Max(scorers.Count * per_member, min_spins), max_spins);
                foreach (JObject score in scorers)
                {
                    score["totalSpins"] = spins;
                    score["numSpinsRemaining"] = spins;
                }
            }
            war["running"] = false;
            war["winnersAnnounced"] = true;
            Guilds.Remove("war");
            Guilds["previousWar"] = war;
        }

        /// <summary>The guild war controller's config (data/managers/GuildWarController.json), or the fallback.</summary>
        private int WarConfig(string key, int fallback)
        {
            return (int?)(ReadJson("managers/GuildWarController.json") as JObject)?[key] ?? fallback;
        }

        /// <summary>
        /// v1/guildwars/get and geteventdata: the war event running ("activeGuildWarEvent", its
        /// countdowns to the end times that the first answer sets), whether the player's guild
        /// signed up, and, for a guild signed up, the current war against the enemy guild (its
        /// guilds, members and scores), the archetype requests of the player's guild, and the
        /// player's battle keys. The client reads every key it finds, so a key without a value is
        /// left out.
        /// </summary>
        private JObject GuildWars(JObject state)
        {
            JObject reply = Section(state, "guildWars");
            foreach (JProperty p in reply.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
                p.Remove();
            reply["battleKeys"] = (int?)state["battleKeys"] ?? 0;
            reply["battleKeysPurchasedCurrentWar"] = (int?)state["battleKeysPurchasedCurrentWar"] ?? 0;
            JObject war = RunningWar;
            if (war == null)
                return EndedWar(reply, state);
            reply["activeGuildWarEvent"] = war["event"];
            reply["secondsToEventEnd"] = Countdown(war, "secondsToEventEnd", "eventEndsAt");
            reply["secondsToEndOfWar"] = Countdown(war, "secondsToEndOfWar", "warEndsAt");
            reply["numSignedUpGuilds"] = List(war, "signedUp").Count;
            JObject own = PlayerWorldGuild(state);
            bool signed_up = own != null && List(war, "signedUp").Any(x => (string)x == (string)own["id"]);
            reply["signedUp"] = signed_up;
            if (!signed_up)
                return reply;
            JObject enemy = WorldGuild((string)war["enemyGuild"]);
            reply["guildForWarEvent"] = own["id"];
            reply["currentWar"] = new JObject
            {
                ["id"] = war["warId"],
                ["participants"] = new JArray(
                    new JObject { ["guildId"] = own["id"], ["rank"] = 0 },
                    new JObject { ["guildId"] = enemy["id"], ["rank"] = 1 }),
            };
            reply["guilds"] = new JArray(ClientGuild(own), ClientGuild(enemy));
            reply["members"] = new JObject { [(string)own["id"]] = own["members"].DeepClone(), [(string)enemy["id"]] = enemy["members"].DeepClone() };
            reply["scores"] = Dictionary(war, "scores").DeepClone();
            if (Dictionary(war, "scores")[(string)own["id"]]?[PlayerId] is JObject score)
                reply["playerScore"] = score.DeepClone();
            reply["archetype_requests"] = List(own, "archetypeRequests").DeepClone();
            return reply;
        }

        /// <summary>guild_war_event_sign_up {guildId}: the guild takes part in the running event.</summary>
        private JObject WarSignUp(JObject args, JObject state)
        {
            JObject war = RunningWar;
            if (war == null || WorldGuild((string)args["guildId"]) == null)
                return new JObject { ["success"] = false };
            if (!List(war, "signedUp").Any(x => (string)x == (string)args["guildId"]))
                List(war, "signedUp").Add(args["guildId"]);
            Dictionary(state, "guildWars")["signedUp"] = true;
            return new JObject { ["success"] = true };
        }

        /// <summary>The player's score in the war, made on first use.</summary>
        private JObject WarScore(JObject war, string guild_id)
        {
            JObject scores = Dictionary(Dictionary(war, "scores"), guild_id);
            if (!(scores[PlayerId] is JObject score))
                scores[PlayerId] = score = new JObject { ["score"] = 0, ["wins"] = 0, ["losses"] = 0, ["defensiveWins"] = 0, ["strikes"] = 0, ["totalSpins"] = 0, ["numSpinsRemaining"] = 0 };
            return score;
        }

        /// <summary>
        /// guild_war_battle_end {guildId, opponentId, win, health, turns, war, own_archetypes}: the
        /// battle's key is spent and its result booked; the points are the controller config's
        /// pointsForWinning or pointsForLosing (and the event's brag points, bragId). Answers the
        /// score, the keys left.
        /// </summary>
        private JObject WarBattleEnd(JObject args, JObject state)
        {
            JObject war = RunningWar;
            int keys = (int?)state["battleKeys"] ?? 0;
            if (war == null || keys < WarConfig("battleKeyCost", 1))
                return new JObject { ["success"] = false };
            state["battleKeys"] = keys - WarConfig("battleKeyCost", 1);
            bool win = (bool?)args["win"] ?? false;
            int points = win ? WarConfig("pointsForWinning", 0) : WarConfig("pointsForLosing", 0);
            JObject score = WarScore(war, (string)args["guildId"]);
            score[win ? "wins" : "losses"] = (int)score[win ? "wins" : "losses"] + 1;
            JObject reply = new JObject { ["success"] = true };
            // A won battle that met the event's brag (the client names it) earns the event's brag
            // points, and a battle key while the event's maximum awardable has not been reached.
            // The keys awarded for the brag so far are always answered: the client reads them
            // whenever it finds the brag completed when the reply comes.
            JObject wars = Dictionary(state, "guildWars");
            int awarded = (int?)wars["battleKeysAwardedCurrentBrag"] ?? 0;
            if (win && args["bragId"] != null)
            {
                JObject config = ReadJson("configs/GuildWarEvent/" + (string)war["event"] + ".json") as JObject ?? new JObject();
                points += (int?)config["pointsForBragCompletion"] ?? 0;
                reply["brag_bonus"] = (int?)config["pointsForBragCompletion"] ?? 0;
                if (awarded < ((int?)config["maximumBragBattleKeysAwardable"] ?? 0))
                {
                    wars["battleKeysAwardedCurrentBrag"] = ++awarded;
                    state["battleKeys"] = (int)state["battleKeys"] + 1;
                }
            }
            reply["totalAwarded"] = awarded;
            score["score"] = (int)score["score"] + points;
            List(war, "battles").Add(args.DeepClone());
            reply["score"] = points;
            reply["battleKeys"] = state["battleKeys"];
            return reply;
        }

        /// <summary>guid_war_battle_quit {donated_archetype}: the battle was left; it is booked as quit.</summary>
        private JObject WarBattleQuit(JObject args, JObject state)
        {
            if (RunningWar is JObject war)
                List(war, "quits").Add(args.DeepClone());
            return new JObject();
        }

        /// <summary>purchase_battle_keys {count}: the keys for their gems (battleKeyGemsCost each); answers the cost.</summary>
        private JObject PurchaseBattleKeys(JObject args, JObject state)
        {
            int count = (int?)args["count"] ?? 1;
            int cost = WarConfig("battleKeyGemsCost", 0) * count;
            if (((int?)state["gems"] ?? 0) < cost)
                return new JObject { ["cost"] = 0 };
            state["gems"] = (int)state["gems"] - cost;
            state["battleKeys"] = ((int?)state["battleKeys"] ?? 0) + count;
            state["battleKeysPurchasedCurrentWar"] = ((int?)state["battleKeysPurchasedCurrentWar"] ?? 0) + count;
            return new JObject { ["cost"] = cost };
        }

        /// <summary>guild_war_request_archetype: the player asks the guild for a hero; answers the request.</summary>
        private JObject RequestArchetype(JObject args, JObject state)
        {
            JObject own = PlayerWorldGuild(state);
            if (own == null)
                return new JObject { ["success"] = false };
            JObject request = new JObject { ["requesterId"] = PlayerId, ["donorId"] = null, ["archetypeId"] = null, ["used"] = false, ["timeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            List(own, "archetypeRequests").Add(request);
            return new JObject { ["success"] = true, ["request"] = request.DeepClone() };
        }

        /// <summary>guild_war_donate_archetype {requester, archetype}: the player lends the hero to the guildmate's open request; answers its time stamp.</summary>
        private JObject DonateArchetype(JObject args, JObject state)
        {
            JObject request = List(PlayerWorldGuild(state) ?? new JObject(), "archetypeRequests").OfType<JObject>()
                .FirstOrDefault(r => (string)r["requesterId"] == (string)args["requester"] && r["donorId"].Type == JTokenType.Null);
            if (request == null)
                return new JObject { ["success"] = false };
            request["donorId"] = PlayerId;
            request["archetypeId"] = args["archetype"];
            return new JObject { ["success"] = true, ["request_timestamp"] = request["timeStamp"] };
        }

        /// <summary>The war event that ended, once its winners are announced (Guilds["previousWar"]), else null.</summary>
        private JObject AnnouncedWar
        {
            get { return Guilds["previousWar"] is JObject war && ((bool?)war["winnersAnnounced"] ?? false) ? war : null; }
        }

        /// <summary>The war whose leaderboard and ranks are asked for: the running one, else the one that ended.</summary>
        private JObject LeaderboardWar
        {
            get { return RunningWar ?? AnnouncedWar ?? (Guilds["war"] as JObject) ?? new JObject(); }
        }

        /// <summary>The guild the player fought for in the war: the one whose scores hold the player, else the player's guild.</summary>
        private string WarGuildId(JObject war, JObject state)
        {
            return Dictionary(war, "scores").Properties().FirstOrDefault(p => p.Value[PlayerId] != null)?.Name ?? (string)PlayerWorldGuild(state)?["id"];
        }

        /// <summary>
        /// The war's guild leaderboard, best first, each with its zero-based rank: the data's, with
        /// the player's guild by its members' scores when it signed up for the running war.
        /// </summary>
        private System.Collections.Generic.List<JObject> Standings(JObject war, JObject state)
        {
            JObject own = PlayerWorldGuild(state);
            System.Collections.Generic.List<JObject> entries = List(war, "leaderboard").OfType<JObject>().Select(e => (JObject)e.DeepClone()).ToList();
            if (own != null && List(war, "signedUp").Any(x => (string)x == (string)own["id"]))
            {
                JObject scores = Dictionary(war, "scores")[(string)own["id"]] as JObject ?? new JObject();
                entries.Add(new JObject
                {
                    ["id"] = own["id"], ["name"] = own["name"],
                    ["score"] = scores.Properties().Sum(p => (int?)p.Value["score"] ?? 0),
                    ["wins"] = scores.Properties().Sum(p => (int?)p.Value["wins"] ?? 0),
                    ["losses"] = scores.Properties().Sum(p => (int?)p.Value["losses"] ?? 0),
                    ["crest_bg"] = own["crestBG"], ["crest_bgBorder"] = own["crestBGColor"], ["crest_icon"] = own["crestIcon"],
                });
            }
            entries = entries.OrderByDescending(e => (long)e["score"]).ToList();
            for (int i = 0; i < entries.Count; i++)
                entries[i]["rank"] = i;
            return entries;
        }

        /// <summary>
        /// v1/guildwars/getrange?start=&amp;count=[&amp;rootGuild=]: count entries of the war's guild
        /// leaderboard from the rank start, or around the player's guild (start -1 or -2), and the
        /// guild's rank.
        /// </summary>
        private JToken WarLeaderboard(System.Collections.Specialized.NameValueCollection q, JObject state)
        {
            JObject war = LeaderboardWar;
            System.Collections.Generic.List<JObject> entries = Standings(war, state);
            string own = WarGuildId(war, state);
            int rank = own == null ? -1 : entries.FindIndex(e => (string)e["id"] == own);
            int count = int.TryParse(q["count"], out int c) && c > 0 ? c : entries.Count;
            int start = int.TryParse(q["start"], out int st) ? st : 0;
            if (start < 0)
                start = Math.Max(0, Math.Min(rank - count / 2, entries.Count - count));
            JObject reply = new JObject { ["leaderboardEntries"] = new JArray(entries.Skip(start).Take(count)) };
            if (rank >= 0)
                reply["rank"] = rank;
            return reply;
        }

        /// <summary>
        /// The ranking of a guild's members in the war (GuildWarController.GuildRankingEntry): its
        /// members and whoever scored for it, by their scores (none: all zero), best first.
        /// </summary>
        private JArray WarRanks(JObject war, string guild_id, JObject state)
        {
            JObject scores = guild_id == null ? new JObject() : Dictionary(war, "scores")[guild_id] as JObject ?? new JObject();
            JObject guild = WorldGuild(guild_id) ?? new JObject();
            System.Collections.Generic.List<JObject> ranks = List(guild, "members").OfType<JObject>().Select(m => (string)m["playerId"])
                .Union(scores.Properties().Select(p => p.Name))
                .Select(id =>
                {
                    JObject member = Member(guild, id);
                    JObject player = WorldPlayer(id);
                    JObject score = scores[id] as JObject ?? new JObject();
                    return new JObject
                    {
                        ["id"] = id,
                        ["name"] = member?["name"] ?? player?["name"] ?? (id == PlayerId ? state["name"] : null),
                        ["fameLevel"] = member?["fameLevel"] ?? player?["fameLevel"] ?? 0,
                        ["position"] = member?["position"] ?? "Member",
                        ["score"] = (int?)score["score"] ?? 0, ["wins"] = (int?)score["wins"] ?? 0, ["losses"] = (int?)score["losses"] ?? 0,
                        ["defensiveWins"] = (int?)score["defensiveWins"] ?? 0, ["strikes"] = (int?)score["strikes"] ?? 0,
                        ["totalSpins"] = (int?)score["totalSpins"] ?? 0, ["remainingSpins"] = (int?)score["numSpinsRemaining"] ?? 0,
                    };
                })
                .OrderByDescending(r => (int)r["score"]).ToList();
            for (int i = 0; i < ranks.Count; i++)
                ranks[i]["rank"] = i;
            return new JArray(ranks);
        }

        /// <summary>v1/guildwars/getmyguildmembersrange: the ranking in the war of the guild the player fought for, and the player's place in it.</summary>
        private JObject OwnWarRanks(JObject war, JObject state)
        {
            JArray ranks = WarRanks(war, WarGuildId(war, state), state);
            JObject reply = new JObject { ["ranks"] = ranks };
            int index = ranks.ToList().FindIndex(r => (string)r["id"] == PlayerId);
            if (index >= 0)
                reply["rankWithinGuild"] = index;
            return reply;
        }

        /// <summary>
        /// v1/guildwars/get and geteventdata once a war event has ended and its winners are
        /// announced: the event ("previousGuildWarEvent"), the guilds that took part, and the
        /// rank, score and guild of the player's guild with the player's own score (its spins).
        /// </summary>
        private JObject EndedWar(JObject reply, JObject state)
        {
            JObject war = AnnouncedWar;
            if (war == null)
                return reply;
            reply["previousGuildWarEvent"] = war["event"];
            System.Collections.Generic.List<JObject> entries = Standings(war, state);
            reply["numSignedUpGuilds"] = entries.Count;
            string guild = WarGuildId(war, state);
            JObject entry = entries.FirstOrDefault(e => (string)e["id"] == guild);
            if (entry != null)
            {
                reply["rank"] = entry["rank"];
                reply["eventScore"] = entry["score"];
            }
            if (guild != null && Dictionary(war, "scores")[guild]?[PlayerId] is JObject score)
            {
                reply["playerScore"] = score.DeepClone();
                reply["guildForWarEvent"] = guild;
            }
            return reply;
        }

        /// <summary>
        /// v1/guildwars/getwinners: the event's top guilds ("eventWinners"), the rank of the
        /// player's guild, the ranking of its members ("ranks") and the player's place in it.
        /// </summary>
        private JObject EventWinners(JObject state)
        {
            JObject war = AnnouncedWar ?? new JObject();
            System.Collections.Generic.List<JObject> entries = Standings(war, state);
            JObject reply = OwnWarRanks(war, state);
            reply["eventWinners"] = new JArray(entries.Take(3));
            string guild = WarGuildId(war, state);
            int rank = entries.FindIndex(e => (string)e["id"] == guild);
            if (rank >= 0)
                reply["rank"] = rank;
            return reply;
        }

        private static readonly Random WheelRandom = new Random();

        /// <summary>
        /// guild_war_event_spin_wheel: one of the player's spins of the ended event is used; the
        /// prize is drawn from the reward containers of the tier the guild's rank falls in (the
        /// event's config, data/configs/GuildWarEvent) and credited to the player. Answers the
        /// container and the cards it added; without a spin left, success false.
        /// </summary>
        private JObject SpinWheel(JObject args, JObject state)
        {
            JObject war = AnnouncedWar;
            string guild = war == null ? null : WarGuildId(war, state);
            JObject score = guild == null ? null : Dictionary(war, "scores")[guild]?[PlayerId] as JObject;
            if (score == null || ((int?)score["numSpinsRemaining"] ?? 0) <= 0)
                return new JObject { ["success"] = false };
            JObject config = ReadJson("configs/GuildWarEvent/" + (string)war["event"] + ".json") as JObject ?? new JObject();
            System.Collections.Generic.List<JObject> entries = Standings(war, state);
            int rank = entries.FindIndex(e => (string)e["id"] == guild) + 1;
            JArray parts = config["_with"] as JArray ?? new JArray();
            System.Collections.Generic.List<JObject> tiers = (config["_values"]?["rewardTiers"] as JArray ?? new JArray())
                .Select(child => parts.OfType<JObject>().FirstOrDefault(p => (string)p["type"] == "GuildWarEventRewardsTier" && (string)p["child"] == (string)child))
                .Where(t => t != null).ToList();
            // The first tier whose ranks hold the guild's (a percentage tier: the share of the guilds), else the last.
            JObject tier = tiers.FirstOrDefault(t => (bool?)t["config"]["isPercentage"] == true
                ? rank <= Math.Round((double)t["config"]["maxPercentage"] * entries.Count / 100.0, MidpointRounding.AwayFromZero)
                : (int)t["config"]["minRank"] <= rank && rank <= (int)t["config"]["maxRank"]) ?? tiers.LastOrDefault();
            JArray rewards = tier?["values"]?["rewards"] as JArray ?? new JArray();
            if (rewards.Count == 0)
                return new JObject { ["success"] = false };
            string id = (string)rewards[WheelRandom.Next(rewards.Count)];
            JObject container = parts.OfType<JObject>().FirstOrDefault(p => (string)p["id"] == id)?["config"] as JObject
                ?? ReadJson(Path.Combine("configs", "RewardContainer", id + ".json")) as JObject ?? new JObject();
            int quantity = (int?)container["quantity"] ?? 1;
            JArray added = new JArray();
            switch ((string)container["type"])
            {
                case "Reward": Credit(state, (string)container["basicReward"], quantity); break;
                case "Card":
                    for (int i = 0; i < quantity; i++)
                        added.Add(NewCard(state, (string)container["card"]).DeepClone());
                    break;
                case "FeederCard": Count(state, "feederCards", (string)container["feederCard"], quantity); break;
            }
            score["numSpinsRemaining"] = (int)score["numSpinsRemaining"] - 1;
            List(score, "prizes").Add(id);
            return new JObject { ["success"] = true, ["reward_container_id"] = id, ["added_cards"] = added };
        }
    }
}

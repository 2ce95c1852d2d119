// Stand-in for the game's server: the feature pulls that opening the map makes (FrontEnd.Start and the
// managers it calls read each feature's state with a signed GET), and the commands that logging in
// and opening the map send through v1/packet/execute. Each feature keeps its state in the player's
// state under a key of its own (data/new_player.json): a pull answers that state in the shape its
// client handler reads, and a command books what the client tells it. Where the server decides
// something (a clock), it is drawn from data/ in the plainest way; no game rule is computed here.
// The daily login's commands and the daily quests' pull are in Quests.cs.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterPulls()
        {
            Pull("/v1/player/challenges", s => Section(s, "challenges"));
            Pull("/v1/player/stamina", s => new JObject { ["stamina"] = (int?)s["stamina"] ?? 0, ["maxStamina"] = (int?)s["maxStamina"] ?? 0 });
            Pull("/v1/player/missions", s => Section(s, "missions"));
            Pull("/v1/player/rategame", s => new JObject { ["showRatingPrompt"] = (bool?)s["showRatingPrompt"] ?? false });
            Pull("/v1/player/mail", s => Section(s, "mail"));
            Pull("/v1/guild/get", Guild);
            Pull("/v1/player/pit", s => Section(s, "pit"));
            Pull("/v1/player/catacombs", s => Section(s, "catacombs"));
            Pull("/v1/player/bosslair", BossLair);
            Pull("/v1/player/goldconversion", s => Section(s, "goldConversion"));
            Pull("/v1/guildwars/get", GuildWars);
            Pull("/v1/player/bounties", s => WithServerTime(Section(s, "bounties")));
            Route("GET", "/v1/player/socialprogress", SocialProgress);
            // Presence: the player alone is counted active (the stand-in plays no other member).
            Route("POST", "/v1/player/heartbeat", r => r.Form["sessionKey"] == SessionKey && r.Form["player"] == PlayerId
                ? ApiReply.Json(new JObject { ["active_guild_members"] = 1 }) : ApiReply.Error(401, "not logged in"));

            Commands["rate_game"] = (args, s) => { s["showRatingPrompt"] = false; return new JObject { ["showRatingPrompt"] = false }; };
            Commands["bind_social_account"] = BindSocialAccount;
        }

        /// <summary>A GET that answers the session's player from its state; any other caller gets 401.</summary>
        private void Pull(string path, Func<JObject, JObject> answer)
        {
            Route("GET", path, r => IsSession(r) ? ApiReply.Json(answer(PlayerState)) : ApiReply.Error(401, "not logged in"));
        }

        private bool IsSession(ApiRequest r)
        {
            return SessionKey != null && r.Query["sessionKey"] == SessionKey && r.Query["player"] == PlayerId;
        }

        /// <summary>A copy of the feature's state (so that a reply never hands out the state itself), or {}.</summary>
        private static JObject Section(JObject state, string key)
        {
            return state[key] is JObject section ? (JObject)section.DeepClone() : new JObject();
        }

        private static long NowSeconds
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        /// <summary>The server's clock, which the shop and the bounty board count on from.</summary>
        private static JObject WithServerTime(JObject reply)
        {
            reply["serverTimeSeconds"] = NowSeconds;
            return reply;
        }

        // ---- guild ----

        /// <summary>
        /// v1/guild/get. Without a guild: the invitations, joinable guilds and join requests. In a
        /// guild: "playerGuild" with the booster requests and the timers the client reads with it.
        /// </summary>
        private static JObject Guild(JObject state)
        {
            JObject reply = Section(state, "guild");
            if (reply["playerGuild"] == null || reply["playerGuild"].Type == JTokenType.Null)
            {
                reply.Remove("playerGuild");
                return reply;
            }
            foreach (string key in new[] { "seconds_to_next_booster_card_request", "seconds_to_next_donations_interval", "remaining_donations", "seconds_to_next_message_all", "seconds_to_next_gift_points_interval" })
                reply[key] = reply[key] ?? 0;
            reply["booster_requests"] = reply["booster_requests"] ?? new JArray();
            return reply;
        }

        /// <summary>
        /// v1/guildwars/get: the war event state, with the player's battle keys. The client reads
        /// every key it finds, so a key without a value is left out.
        /// </summary>
        private static JObject GuildWars(JObject state)
        {
            JObject reply = Section(state, "guildWars");
            foreach (JProperty p in reply.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
                p.Remove();
            reply["battleKeys"] = (int?)state["battleKeys"] ?? 0;
            reply["battleKeysPurchasedCurrentWar"] = (int?)state["battleKeysPurchasedCurrentWar"] ?? 0;
            return reply;
        }

        // ---- boss lair ----

        /// <summary>
        /// v1/player/bosslair: the lair's persistence and "currentBossEvent", which the client always
        /// reads; with no event under way it is an event without an id or boss, which the client
        /// takes as none. A timer with nothing to wait for (timeTillNextKey with full keys,
        /// timeTillNextBoss with no boss to come) is -1: the client adds a second to each and pulls
        /// again when one runs out, so 0 would have it pull every second.
        /// </summary>
        private static JObject BossLair(JObject state)
        {
            JObject reply = Section(state, "bossLair");
            if (!(reply["currentBossEvent"] is JObject))
            {
                reply["currentBossEvent"] = new JObject
                {
                    ["eventId"] = "",
                    ["startTime"] = 0,
                    ["bossConfigId"] = "",
                    ["sceneName"] = "",
                    ["battlegroundElement"] = 0,
                    ["battlegroundElementBuff"] = 0,
                    ["seasonalEventString"] = "",
                    ["bossElement"] = 0,
                    ["passiveAbilityIds"] = new JArray(),
                    ["specialWeaknesses"] = new JArray(),
                };
            }
            reply["serverTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return reply;
        }

        // ---- social account ----

        /// <summary>
        /// v1/player/socialprogress?facebook_id=: the player whose progress the social account holds
        /// ("player", null for none). There is one player: it holds the accounts bound to it.
        /// </summary>
        private ApiReply SocialProgress(ApiRequest r)
        {
            if (!IsSession(r))
                return ApiReply.Error(401, "not logged in");
            JArray bound = PlayerState["socialAccounts"] as JArray ?? new JArray();
            bool known = bound.Any(id => (string)id == r.Query["facebook_id"]);
            return ApiReply.Json(new JObject { ["player"] = known ? PlayerId : null });
        }

        /// <summary>bind_social_account {facebook_id}: the account now holds this player's progress.</summary>
        private static JObject BindSocialAccount(JObject args, JObject state)
        {
            JArray bound = state["socialAccounts"] as JArray;
            if (bound == null)
                state["socialAccounts"] = bound = new JArray();
            string id = (string)args["facebook_id"];
            if (!string.IsNullOrEmpty(id) && !bound.Any(x => (string)x == id))
                bound.Add(id);
            return new JObject();
        }

        // ---- cards ----

        /// <summary>The first "c&lt;n&gt;" that no owned card has (the new player's cards are c1, c2, ...).</summary>
        private static string NewCardId(JArray owned)
        {
            for (int n = owned.Count + 1; ; n++)
            {
                string id = "c" + n;
                if (!owned.Any(c => (string)c["id"] == id))
                    return id;
            }
        }
    }
}

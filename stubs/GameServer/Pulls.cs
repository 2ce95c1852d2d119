// Stand-in for the game's server: the feature pulls that opening the map makes (FrontEnd.Start and the
// managers it calls read each feature's state with a signed GET), and the commands that logging in
// and opening the map send through v1/packet/execute. Each feature keeps its state in the player's
// state under a key of its own (data/new_player.json): a pull answers that state in the shape its
// client handler reads, and a command books what the client tells it. Where the server decides
// something (a clock, a daily reward), it is drawn from data/ in the plainest way; no game rule is
// computed here.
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
            Pull("/v1/player/catacombs", s => Section(s, "catacombs"));
            Pull("/v1/player/bosslair", BossLair);
            Pull("/v1/player/goldconversion", s => Section(s, "goldConversion"));
            Pull("/v1/guildwars/get", GuildWars);
            Pull("/v1/player/dailyquests", DailyQuests);
            Route("GET", "/v1/player/socialprogress", SocialProgress);
            // Presence: the player alone is counted active (the stand-in plays no other member).
            Route("POST", "/v1/player/heartbeat", r => r.Form["sessionKey"] == SessionKey && r.Form["player"] == PlayerId
                ? ApiReply.Json(new JObject { ["active_guild_members"] = 1 }) : ApiReply.Error(401, "not logged in"));

            Commands["start_daily_login"] = StartDailyLogin;
            Commands["claim_daily_reward"] = ClaimDailyReward;
            Commands["claim_srcard"] = ClaimSRCard;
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

        // ---- daily quests ----

        /// <summary>
        /// v1/player/dailyquests: today's set, and the seconds until the next one (the next UTC
        /// midnight; the client pulls again when they run out).
        /// </summary>
        private static JObject DailyQuests(JObject state)
        {
            JObject reply = Section(state, "dailyQuests");
            DateTime now = DateTime.UtcNow;
            reply["secondsToNextDailyQuests"] = (long)Math.Ceiling((now.Date.AddDays(1) - now).TotalSeconds);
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

        // ---- daily login ----

        /// <summary>The calendar's config (data/managers/DailyLogin.json), or {}.</summary>
        private JObject DailyLoginConfig()
        {
            return ReadJson("managers/DailyLogin.json") as JObject ?? new JObject();
        }

        private static JObject DailyLoginState(JObject state)
        {
            if (!(state["dailyLogin"] is JObject login))
                state["dailyLogin"] = login = new JObject();
            foreach (string key in new[] { "dailyRewards", "claimedDailyRewards", "claimedSRCards" })
            {
                if (!(login[key] is JArray))
                    login[key] = new JArray();
            }
            return login;
        }

        /// <summary>
        /// start_daily_login: the calendar starts (a month of unclaimed days, if it had none);
        /// answers {"can_collect"}.
        /// </summary>
        private JObject StartDailyLogin(JObject args, JObject state)
        {
            JObject login = DailyLoginState(state);
            JArray days = (JArray)login["dailyRewards"];
            if (days.Count == 0)
            {
                int count = (int?)DailyLoginConfig()["numDaysPerMonth"] ?? 30;
                for (int i = 0; i < count; i++)
                    days.Add(false);
                login["currentDay"] = 0;
                login["canCollectReward"] = true;
            }
            return new JObject { ["can_collect"] = (bool?)login["canCollectReward"] ?? false };
        }

        /// <summary>
        /// claim_daily_reward: today's reward is claimed. The reward container is the config's for
        /// the day: a gem day's, a wildcard day's, else the login rewards' in turn (none if the config
        /// lists none). Answers the container and the seconds to the next bonus.
        /// </summary>
        private JObject ClaimDailyReward(JObject args, JObject state)
        {
            JObject config = DailyLoginConfig();
            JObject login = DailyLoginState(state);
            int day = (int?)login["currentDay"] ?? 0;
            int month = (int?)login["currentMonth"] ?? 0;
            int numDays = (int?)config["numDaysPerMonth"] ?? 30;
            long interval = (long?)config["dailyIntervalInSeconds"] ?? 86400;

            string reward = DayReward(config, "gemRewardDays", "gemRewardIds", day);
            bool gems = reward != null;
            string wildcard = gems ? null : DayReward(config, "wildcardRewardDays", "wildcardRewardIds", day);
            reward = reward ?? wildcard;
            if (reward == null && config["loginRewardIds"] is JArray login_rewards && login_rewards.Count > 0)
                reward = (string)login_rewards[day % login_rewards.Count];

            JArray days = (JArray)login["dailyRewards"];
            while (days.Count <= day)
                days.Add(false);
            days[day] = true;
            ((JArray)login["claimedDailyRewards"]).Add(reward);
            bool sr_claimed = ((JArray)login["claimedSRCards"]).Any(m => (int)m == month);
            login["canCollectReward"] = day == numDays - 1 && !sr_claimed;
            login["secondsToNextDailyBonus"] = interval;

            return new JObject
            {
                ["added_cards"] = new JArray(),
                ["is_gems_reward"] = gems,
                ["is_wildcard_reward"] = wildcard != null,
                ["reward_container_id"] = reward,
                ["seconds_to_next_daily_bonus"] = interval,
            };
        }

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

        /// <summary>The reward id paired (by index) with the 1-based day in the config's day list, or null.</summary>
        private static string DayReward(JObject config, string days_key, string ids_key, int day)
        {
            JArray days = config[days_key] as JArray ?? new JArray();
            JArray ids = config[ids_key] as JArray ?? new JArray();
            int index = days.Select(d => (int)d).ToList().IndexOf(day + 1);
            return index >= 0 && index < ids.Count ? (string)ids[index] : null;
        }

        /// <summary>
        /// claim_srcard: the month's last-day card is claimed. The card is the config's card for
        /// the month (in turn), added to the player's cards; none if the config lists none.
        /// </summary>
        private JObject ClaimSRCard(JObject args, JObject state)
        {
            JObject config = DailyLoginConfig();
            JObject login = DailyLoginState(state);
            int month = (int?)login["currentMonth"] ?? 0;
            long interval = (long?)config["dailyIntervalInSeconds"] ?? 86400;

            JArray added = new JArray();
            string card_id = null;
            if (config["cards"] is JArray cards && cards.Count > 0)
            {
                card_id = (string)cards[month % cards.Count]["id"];
                if (!(state["cards"] is JArray owned))
                    state["cards"] = owned = new JArray();
                var card = new JObject
                {
                    ["configId"] = card_id,
                    ["id"] = NewCardId(owned),
                    ["level"] = 0,
                    ["experience"] = 0,
                    ["evolutionLevel"] = 0,
                    ["addedTime"] = NowSeconds,
                    ["isNew"] = true,
                    ["evolutionResults"] = new JObject(),
                };
                owned.Add(card);
                added.Add(card.DeepClone());
            }

            ((JArray)login["claimedSRCards"]).Add(month);
            login["canCollectReward"] = false;
            login["secondsToNextDailyBonus"] = interval;
            return new JObject
            {
                ["added_cards"] = added,
                ["card_id"] = card_id,
                ["seconds_to_next_daily_bonus"] = interval,
            };
        }
    }
}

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
            Pull("/v1/player/challenges", Challenges);
            Pull("/v1/player/stamina", s => new JObject { ["stamina"] = (int?)s["stamina"] ?? 0, ["maxStamina"] = (int?)s["maxStamina"] ?? 0 });
            Pull("/v1/player/missions", s => Section(s, "missions"));
            Pull("/v1/player/rategame", s => new JObject { ["showRatingPrompt"] = (bool?)s["showRatingPrompt"] ?? false });
            Pull("/v1/player/mail", s => Section(s, "mail"));
            Pull("/v1/player/catacombs", s => Section(s, "catacombs"));
            Pull("/v1/player/goldconversion", s => Section(s, "goldConversion"));
            Route("GET", "/v1/player/socialprogress", SocialProgress);

            Commands["rate_game"] = RateGame;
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

        /// <summary>
        /// The seconds left to a section's end time (end_key, unix seconds), which the first answer
        /// sets from the section's stored seconds (seconds_key).
        /// </summary>
        private static long Countdown(JObject section, string seconds_key, string end_key)
        {
            if (section[end_key] == null)
                section[end_key] = NowSeconds + ((long?)section[seconds_key] ?? 0);
            return Math.Max(0, (long)section[end_key] - NowSeconds);
        }

        /// <summary>
        /// v1/player/challenges: the active challenge with its "seconds_left" counted down to its
        /// end ("endsAt"); once the end has passed, no challenge.
        /// </summary>
        private static JObject Challenges(JObject state)
        {
            JObject challenges = Dictionary(state, "challenges");
            JObject reply = Section(state, "challenges");
            reply.Remove("endsAt");
            if (challenges["seconds_left"] == null && challenges["endsAt"] == null)
                return reply;
            reply["seconds_left"] = Countdown(challenges, "seconds_left", "endsAt");
            return (long)reply["seconds_left"] > 0 ? reply : new JObject();
        }

        /// <summary>The server's clock, which the shop and the bounty board count on from.</summary>
        private static JObject WithServerTime(JObject reply)
        {
            reply["serverTimeSeconds"] = NowSeconds;
            return reply;
        }


        /// <summary>
        /// rate_game {status, message}: "done" (rated, or feedback sent) turns the rating prompt off;
        /// "later" leaves it on, for the next rategame pull to offer it again.
        /// </summary>
        private static JObject RateGame(JObject args, JObject state)
        {
            if ((string)args["status"] == "later")
                return new JObject();
            state["showRatingPrompt"] = false;
            return new JObject { ["showRatingPrompt"] = false };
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

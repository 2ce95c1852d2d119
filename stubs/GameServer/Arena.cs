// Stand-in for the game's server: the bounty board and the King's Arena. The bounties' state is kept
// under "bounties" and the arena's under "pit" in the player's state; the pulls answer them in the
// shape BountyManager and Pit read, with the clocks counted from the times kept (new bounties, a new
// key, the end of a win streak, a hero's rest). Where the server decides, it draws from data/ in the
// plainest way: a new set of bounties is the bounties of data/configs/Bounty not under way (the
// tutorial's own, first, only while its step waits); a bounty's
// bonus loot is a container of its pool, given with the chance of its bonus; the arena's opponents
// and leaderboard are data/arena_players.json. The bonus a team earns and the points of a fight are
// worked out from the same data the client shows them from (data/managers/BountyLoot.json, Pit.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>Draws a bounty's bonus loot and the container it gives; tests may seed it.</summary>
        public Random ArenaRandom = new Random();

        private void RegisterArena()
        {
            Pull("/v1/player/bounties", Bounties);
            Commands["begin_bounty"] = BeginBounty;
            Commands["watch_incentivised_video"] = WatchIncentivisedVideo;
            Commands["complete_bounty"] = CompleteBounty;
            Commands["refresh_bounties"] = RefreshBounties;

            Pull("/v1/player/pit", Pit);
            Route("GET", "/v1/matchmaking/getmatches", r => IsSession(r) ? ApiReply.Json(Matches()) : ApiReply.Error(401, "not logged in"));
            Route("GET", "/v1/ranking/getrange", Ranking);
            Commands["pit_enter"] = PitEnter;
            Commands["pit_win"] = (args, s) => PitResult(args, s, true);
            Commands["pit_lose"] = (args, s) => PitResult(args, s, false);
            Commands["pit_quit"] = PitQuit;
            Commands["pit_buy_attempt"] = PitBuyAttempt;
            Commands["pit_reset"] = PitReset;
            Commands["report_cheat"] = ReportCheat;
        }

        private JObject Manager(string type)
        {
            return ReadJson("managers/" + type + ".json") as JObject ?? new JObject();
        }

        private static long Left(JToken at)
        {
            return Math.Max(0, ((long?)at ?? 0) - NowSeconds);
        }

        // ---- bounties ----

        /// <summary>
        /// v1/player/bounties: the available and active bounties, the heroes' rests and the seconds
        /// to the next set, with the server's clock. When that time has come, the next set is the
        /// bounties not under way, as many as the board holds beside the active ones.
        /// </summary>
        private JObject Bounties(JObject state)
        {
            JObject bounties = Dictionary(state, "bounties");
            if (Left(bounties["newBountiesAt"]) == 0)
                NewBounties(state);
            JObject reply = WithServerTime((JObject)bounties.DeepClone());
            reply["timeUntilNewBounties"] = Left(bounties["newBountiesAt"]);
            reply.Remove("newBountiesAt");
            return reply;
        }

        /// <summary>The tutorial's bounty (BountyLoot's onboardingBountyId) comes first until its step is done, and never after.</summary>
        private void NewBounties(JObject state)
        {
            JObject bounties = Dictionary(state, "bounties");
            JObject loot = Manager("BountyLoot");
            JArray active = bounties["activeBounties"] as JArray ?? new JArray();
            int room = (int?)loot["maximumNumberOfBounties"] ?? 3;
            string tutorial = (string)loot["onboardingBountyId"];
            bool done = (state["onboardingSteps"] as JArray ?? new JArray()).Any(x => (string)x == (string)loot["bountyOnboardingStepId"]);
            IEnumerable<string> ids = Directory.GetFiles(Path.Combine(DataDir, "configs", "Bounty"), "*.json").OrderBy(x => x)
                .Select(Path.GetFileNameWithoutExtension).Where(id => id != tutorial);
            bounties["availableBounties"] = new JArray((done ? ids : ids.Prepend(tutorial)).Where(id => !active.Any(a => (string)a["bountyId"] == id)).Take(Math.Max(0, room - active.Count)));
            bounties["newBountiesAt"] = NowSeconds + ((long?)loot["bountyRefresh"] ?? 0);
        }

        /// <summary>
        /// begin_bounty {begin_bounty_data: {bountyId, archetypeIds}}: the bounty is under way from
        /// now with its team and the bonus they earn (each hero's level range, the bounty's elements
        /// their elements beat, the video's bonus); each hero rests for the bounty's cooldown once it
        /// is over.
        /// </summary>
        private JObject BeginBounty(JObject args, JObject state)
        {
            JObject data = args["begin_bounty_data"] as JObject ?? new JObject();
            string id = (string)data["bountyId"];
            JObject bounty = Config("Bounty", id) ?? new JObject();
            List<string> heroes = (data["archetypeIds"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
            JObject bounties = Dictionary(state, "bounties");
            ((JArray)bounties["availableBounties"])?.Where(x => (string)x == id).ToList().ForEach(x => x.Remove());
            long start = NowSeconds;
            long end = start + ((long?)bounty["duration"] ?? 0);
            List(bounties, "activeBounties").Add(new JObject
            {
                ["bountyId"] = id,
                ["startTime"] = start,
                ["archetypeIds"] = new JArray(heroes),
                ["bonusLootPercentage"] = BonusLoot(state, bounty, id, heroes),
            });
            JArray cooldowns = List(bounties, "bountyArchetypeCooldowns");
            foreach (string hero in heroes)
            {
                cooldowns.Where(x => (string)x["archetypeId"] == hero).ToList().ForEach(x => x.Remove());
                cooldowns.Add(new JObject { ["archetypeId"] = hero, ["cooldownStartTime"] = end, ["cooldownDuration"] = (long?)bounty["cooldown"] ?? 0 });
            }
            return new JObject();
        }

        private int BonusLoot(JObject state, JObject bounty, string id, List<string> heroes)
        {
            JObject loot = Manager("BountyLoot");
            int bonus = 0;
            List<string> elements = (bounty["elements"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
            int wanted = elements.Count;
            foreach (string hero in heroes)
            {
                int level = Math.Max(1, (int?)Archetype(state, hero)?["level"] ?? 0);
                JObject range = (loot["bonusLootPercentageRanges"] as JArray ?? new JArray()).OfType<JObject>()
                    .FirstOrDefault(r => level >= (int)r["minimumLevel"] && level <= (int)r["maximumLevel"]);
                bonus += (int?)range?["bonusLootPercentage"] ?? 0;
                string element = (string)(Config("Archetype", hero)?["elements"] as JArray)?.FirstOrDefault();
                int beaten = elements.IndexOf(Beats(element));
                if (beaten >= 0)
                    elements.RemoveAt(beaten);
            }
            int per_hero = (int)(((float?)loot["maximumBonusLootPercentage"] ?? 0f) / Math.Max(1, (int?)bounty["numberOfHeroesRequired"] ?? 1));
            bonus += per_hero * (wanted - elements.Count);
            if ((Dictionary(state, "bounties")["bountyIdsWithBonusVideoWatched"] as JArray ?? new JArray()).Any(x => (string)x == id))
                bonus += (int)((float?)loot["bonusLootVideoPercentage"] ?? 0f);
            return bonus;
        }

        /// <summary>The element an element beats (water beats fire, fire earth, earth air, air spirit, spirit water).</summary>
        private static string Beats(string element)
        {
            string[] wheel = { "Water", "Fire", "Earth", "Air", "Spirit" };
            int i = Array.IndexOf(wheel, element);
            return i < 0 ? null : wheel[(i + 1) % wheel.Length];
        }

        /// <summary>watch_incentivised_video {bountyId}: the bounty's video has been watched.</summary>
        private static JObject WatchIncentivisedVideo(JObject args, JObject state)
        {
            JArray watched = List(Dictionary(state, "bounties"), "bountyIdsWithBonusVideoWatched");
            if (!watched.Any(x => (string)x == (string)args["bountyId"]))
                watched.Add(args["bountyId"]);
            return new JObject();
        }

        /// <summary>
        /// complete_bounty {bountyId}: the bounty is over; its guaranteed reward is given, and with
        /// the chance of its bonus a container of its pool. Answers the containers' ids and the cards
        /// given.
        /// </summary>
        private JObject CompleteBounty(JObject args, JObject state)
        {
            string id = (string)args["bountyId"];
            JObject bounties = Dictionary(state, "bounties");
            JObject active = List(bounties, "activeBounties").OfType<JObject>().FirstOrDefault(x => (string)x["bountyId"] == id);
            active?.Remove();
            List(bounties, "bountyIdsWithBonusVideoWatched").Where(x => (string)x == id).ToList().ForEach(x => x.Remove());
            JObject bounty = Config("Bounty", id) ?? new JObject();
            JArray cards = new JArray();
            string guaranteed = (string)bounty["guaranteedRewardId"];
            GiveContainer(state, bounty, guaranteed, cards);

            string bonus = "";
            JObject pool = Config("BountyRewardPool", (string)bounty["bonusLootRewardPoolId"]);
            JArray pool_ids = pool?["rewardIds"] as JArray ?? new JArray();
            if (active != null && pool_ids.Count > 0 && ArenaRandom.Next(100) < ((int?)active["bonusLootPercentage"] ?? 0))
            {
                bonus = (string)pool_ids[ArenaRandom.Next(pool_ids.Count)];
                GiveContainer(state, pool, bonus, cards);
            }
            return new JObject
            {
                ["guaranteedRewardContainerId"] = guaranteed,
                ["bonusRewardContainerId"] = bonus,
                ["isBonusRandom"] = false,
                ["bonusRandomRewardId"] = "",
                ["cardsGiven"] = cards,
            };
        }

        /// <summary>A reward container of a config's "_with" parts: its currency, material or cards are given.</summary>
        private void GiveContainer(JObject state, JObject config, string id, JArray cards)
        {
            JObject container = WithId(config, id);
            if (container == null)
                return;
            int quantity = (int?)container["quantity"] ?? 1;
            if ((string)container["type"] == "Card")
            {
                for (int i = 0; i < quantity; i++)
                    cards.Add(AddCard(state, (string)container["card"]));
            }
            else if ((string)container["type"] == "Reward")
            {
                GiveReward(state, WithId(config, (string)container["basicReward"]), quantity);
            }
        }

        /// <summary>A plain reward: a currency, or a crafting material.</summary>
        private static void GiveReward(JObject state, JObject reward, int quantity)
        {
            if ((string)reward?["rewardType"] == "CraftingMaterial")
                Count(state, "craftingMaterials", (string)reward["craftingMaterial"], ((int?)reward["baseAmountOffset"] ?? 0) * quantity);
            else
                GiveCurrency(state, reward, quantity);
        }

        /// <summary>
        /// refresh_bounties: with the gems for it (BountyLoot's refreshBountiesCost), a new set of
        /// bounties now. Answers {success, gemsDeducted}.
        /// </summary>
        private JObject RefreshBounties(JObject args, JObject state)
        {
            int cost = (int?)Manager("BountyLoot")["refreshBountiesCost"] ?? 0;
            if (((int?)state["gems"] ?? 0) < cost)
                return new JObject { ["success"] = false, ["gemsDeducted"] = 0 };
            AddTo(state, "gems", -cost);
            NewBounties(state);
            return new JObject { ["success"] = true, ["gemsDeducted"] = cost };
        }

        // ---- the arena ----

        private JArray ArenaPlayers()
        {
            return ReadJson("arena_players.json")?["players"] as JArray ?? new JArray();
        }

        /// <summary>v1/matchmaking/getmatches: the arena's players, each with its difficulty and its heroes and cards.</summary>
        private JArray Matches()
        {
            return new JArray(ArenaPlayers().Select(p => new JObject { ["playerId"] = p["playerId"], ["difficulty"] = p["difficulty"], ["player"] = p["player"] }));
        }

        /// <summary>
        /// v1/player/pit: the arena's state; the keys come back one by one (staminaPointRefillTime
        /// apart), a win streak ends winStreakTime after the last win, a hero rests
        /// archetypeCooldownTime after a fight; the rank is the player's place among the arena's
        /// players while the player takes part in the current event.
        /// </summary>
        private JObject Pit(JObject state)
        {
            JObject pit = PitState(state);
            JObject reply = (JObject)pit.DeepClone();
            reply["secondsToMoreStamina"] = (int)Left(pit["nextKeyAt"]);
            reply["secondsToWinStreakEnd"] = (int)Left(pit["winStreakEndsAt"]);
            JObject cooldowns = new JObject();
            foreach (JProperty rest in (pit["restsUntil"] as JObject ?? new JObject()).Properties().Where(p => Left(p.Value) > 0))
                cooldowns[rest.Name] = (int)Left(rest.Value);
            reply["archetypeCooldowns"] = cooldowns;
            reply["currentEventRank"] = Rank(state);
            foreach (string kept in new[] { "nextKeyAt", "winStreakEndsAt", "restsUntil" })
                reply.Remove(kept);
            return reply;
        }

        /// <summary>The arena's state with its clocks brought up to now: keys come back, a streak ends.</summary>
        private JObject PitState(JObject state)
        {
            JObject pit = Dictionary(state, "pit");
            JObject config = Manager("Pit");
            int max = LevelValue(config["staminaLevels"], 0);
            long refill = Math.Max(1, (long?)config["staminaPointRefillTime"] ?? 3600);
            // Times kept as seconds from the last pull (the new player's data) start from now.
            foreach (string[] clock in new[] { new[] { "secondsToMoreStamina", "nextKeyAt" }, new[] { "secondsToWinStreakEnd", "winStreakEndsAt" } })
            {
                if (pit[clock[1]] == null && ((long?)pit[clock[0]] ?? 0) > 0)
                    pit[clock[1]] = NowSeconds + (long)pit[clock[0]];
            }
            if (pit["restsUntil"] == null && pit["archetypeCooldowns"] is JObject rests)
                pit["restsUntil"] = new JObject(rests.Properties().Select(p => new JProperty(p.Name, NowSeconds + (long)p.Value)));
            while ((int?)pit["stamina"] < max && pit["nextKeyAt"] != null && Left(pit["nextKeyAt"]) == 0)
            {
                pit["stamina"] = (int)pit["stamina"] + 1;
                pit["nextKeyAt"] = (int)pit["stamina"] < max ? (long)pit["nextKeyAt"] + refill : (JToken)null;
            }
            if ((int?)pit["stamina"] >= max)
                pit.Remove("nextKeyAt");
            if (Left(pit["winStreakEndsAt"]) == 0)
            {
                pit["winStreak"] = 0;
                pit.Remove("winStreakEndsAt");
            }
            return pit;
        }

        /// <summary>The arena's players and the player (while in the current event), best score first.</summary>
        private List<JObject> Leaderboard(JObject state)
        {
            JObject pit = Dictionary(state, "pit");
            List<JObject> board = ArenaPlayers().OfType<JObject>().Select(p => new JObject
            {
                ["id"] = p["playerId"], ["name"] = p["player"]?["name"], ["fameLevel"] = p["player"]?["fameLevel"] ?? 0,
                ["score"] = p["score"] ?? 0, ["premiumTime"] = p["premiumTime"] ?? false,
            }).ToList();
            if (pit["currentEvent"] != null && (string)pit["playerEvent"] == (string)pit["currentEvent"])
            {
                board.Add(new JObject
                {
                    ["id"] = PlayerId ?? state["id"], ["name"] = state["name"], ["fameLevel"] = state["fameLevel"] ?? 0,
                    ["score"] = pit["score"] ?? 0, ["premiumTime"] = false,
                });
            }
            board = board.OrderByDescending(x => (int)x["score"]).ToList();
            for (int i = 0; i < board.Count; i++)
                board[i]["rank"] = i;
            return board;
        }

        private int Rank(JObject state)
        {
            string me = PlayerId ?? (string)state["id"];
            JObject entry = Leaderboard(state).FirstOrDefault(x => (string)x["id"] == me);
            return entry == null ? -1 : (int)entry["rank"];
        }

        /// <summary>
        /// v1/ranking/getrange?start&amp;count[&amp;rootPlayer]: count entries of the leaderboard from
        /// start; a negative start with rootPlayer counts from that many places above the player.
        /// </summary>
        private ApiReply Ranking(ApiRequest r)
        {
            lock (SyncRoot)
            {
                List<JObject> board = Leaderboard(PlayerState);
                int start = int.TryParse(r.Query["start"], out int s) ? s : 0;
                int count = int.TryParse(r.Query["count"], out int c) ? c : 10;
                string root = r.Query["rootPlayer"];
                JObject me = board.FirstOrDefault(x => (string)x["id"] == root);
                if (root != null && start < 0)
                    start = Math.Max(0, (me == null ? 0 : (int)me["rank"]) + start);
                return ApiReply.Json(new JObject
                {
                    ["players"] = new JArray(board.Skip(Math.Max(0, start)).Take(count)),
                    ["rootPlayerRank"] = me == null ? -1 : (int)me["rank"],
                    ["rootPlayerScore"] = me == null ? 0 : (int)me["score"],
                    ["totalPlayers"] = board.Count,
                });
            }
        }

        /// <summary>pit_enter {archetypes}: a key is spent (the next one comes back in time) and the player takes part in the current event.</summary>
        private JObject PitEnter(JObject args, JObject state)
        {
            JObject pit = PitState(state);
            JObject config = Manager("Pit");
            if ((int?)pit["stamina"] >= LevelValue(config["staminaLevels"], 0))
                pit["nextKeyAt"] = NowSeconds + ((long?)config["staminaPointRefillTime"] ?? 3600);
            pit["stamina"] = Math.Max(0, ((int?)pit["stamina"] ?? 0) - 1);
            pit["playerEvent"] = pit["currentEvent"];
            return new JObject();
        }

        /// <summary>
        /// pit_win / pit_lose {archetypes, difficulty, opponent}: the fight's points (a win's by the
        /// opponent's difficulty and the streak's bonus, winPoints and winStreakBonus; a loss's by
        /// lossPoints) are scored, the streak grows or ends, the heroes rest. Answers {points,
        /// win_streak, rank, opponent_score, opponent_rank}.
        /// </summary>
        private JObject PitResult(JObject args, JObject state, bool won)
        {
            JObject pit = PitState(state);
            JObject config = Manager("Pit");
            int difficulty = (int?)args["difficulty"] ?? 0;
            int streak = (int?)pit["winStreak"] ?? 0;
            int points = won
                ? ((int?)(config["winPoints"] as JArray)?.ElementAtOrDefault(difficulty) ?? 0) + LevelValue(config["winStreakBonus"], streak)
                : (int?)(config["lossPoints"] as JArray)?.ElementAtOrDefault(difficulty) ?? 0;
            pit["score"] = ((int?)pit["score"] ?? 0) + points;
            pit["winStreak"] = won ? streak + 1 : 0;
            if (won)
                pit["winStreakEndsAt"] = NowSeconds + ((long?)config["winStreakTime"] ?? 0);
            else
                pit.Remove("winStreakEndsAt");
            Rest(pit, config, args["archetypes"] as JArray);
            int rank = Rank(state);
            pit["playerEventRank"] = rank;
            JObject opponent = Leaderboard(state).FirstOrDefault(x => (string)x["id"] == (string)args["opponent"]);
            return new JObject
            {
                ["points"] = points,
                ["win_streak"] = (int)pit["winStreak"],
                ["rank"] = rank,
                ["opponent_score"] = (int?)opponent?["score"] ?? 0,
                ["opponent_rank"] = (int?)opponent?["rank"] ?? -1,
            };
        }

        private static void Rest(JObject pit, JObject config, JArray heroes)
        {
            JObject rests = Dictionary(pit, "restsUntil");
            foreach (JToken hero in heroes ?? new JArray())
                rests[(string)hero] = NowSeconds + ((long?)config["archetypeCooldownTime"] ?? 0);
        }

        /// <summary>pit_quit {archetypes}: the fight is given up: the streak ends and the heroes rest.</summary>
        private JObject PitQuit(JObject args, JObject state)
        {
            JObject pit = PitState(state);
            pit["winStreak"] = 0;
            pit.Remove("winStreakEndsAt");
            Rest(pit, Manager("Pit"), args["archetypes"] as JArray);
            return new JObject();
        }

        /// <summary>pit_buy_attempt: a full set of keys for its gems (staminaCost at the number bought before).</summary>
        private JObject PitBuyAttempt(JObject args, JObject state)
        {
            JObject pit = PitState(state);
            JObject config = Manager("Pit");
            int bought = (int?)pit["purchasedStamina"] ?? 0;
            AddTo(state, "gems", -LevelValue(config["staminaCost"], bought));
            pit["stamina"] = LevelValue(config["staminaLevels"], 0);
            pit["purchasedStamina"] = bought + 1;
            pit.Remove("nextKeyAt");
            return new JObject();
        }

        /// <summary>pit_reset: the player's last event is done with: its score, rank and streak start again.</summary>
        private JObject PitReset(JObject args, JObject state)
        {
            JObject pit = PitState(state);
            pit["playerEvent"] = null;
            pit["score"] = 0;
            pit["playerEventRank"] = -1;
            pit["winStreak"] = 0;
            pit.Remove("winStreakEndsAt");
            return new JObject();
        }

        /// <summary>give_milestone_rewards {rewards, wildcards}: each reward and wildcard container (by id, from data/configs) is given.</summary>

        /// <summary>report_cheat {name, playerId}: the opponent is reported.</summary>
        private static JObject ReportCheat(JObject args, JObject state)
        {
            List(state, "reportedCheats").Add(new JObject { ["playerId"] = args["playerId"], ["name"] = args["name"] });
            return new JObject();
        }
    }
}

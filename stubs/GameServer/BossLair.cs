// Stand-in for the game's server: the Boss Lair. Its state sits under "bossLair" in the player's
// state: the keys, the boss's level and health, the boss's cooldown (an end time, which the pull
// counts down), the heroes' cooldown ends and pushes (15 slots, a hero's by its class and first
// element, as the client indexes them), the guild members used, minions killed, offers bought, the
// second wind, the chat messages' times, the damage done and the current boss event. Prices and
// times are read from the manager's prefab values in data/prefabs/BossLairManager.json (the same
// values the client reads), a card's rarity from its config. Where the server decides (the rivals
// on the leaderboards) it reads data/bosslair_rivals.json; the player's guild, its members and their
// heroes are the guilds' (Guild.cs).
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterBossLair()
        {
            Pull("/v1/player/bosslair", BossLair);
            // The boards are public: the client names no player nor session for them.
            Route("GET", "/v1/bosslair/leaderboard", r => ApiReply.Json(BossLairLeaderboard(r, false)));
            Route("GET", "/v1/bosslair/leaderboardfinishtime", r => ApiReply.Json(BossLairLeaderboard(r, true)));
            Commands["bosslair_started"] = BossLairStarted;
            Commands["bosslair_bossdefeated"] = BossLairBossDefeated;
            Commands["bosslair_heroesdefeated"] = BossLairHeroesDefeated;
            Commands["bosslair_miniondefeated"] = BossLairMinionDefeated;
            Commands["bosslair_bosslairbuykey"] = BossLairBuyKey;
            Commands["bosslair_bosslairbuyheropush"] = BossLairBuyHeroPush;
            Commands["bosslair_bosslairsecondwind"] = BossLairSecondWind;
            Commands["bosslair_buyoffercards"] = BossLairBuyOfferCards;
            Commands["bosslair_chatmessage"] = BossLairChatMessage;
            Commands["bosslair_give_milestone_rewards"] = BossLairGiveMilestoneRewards;
        }

        private static long NowMillis
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }

        /// <summary>The lair manager's values, as data/prefabs/BossLairManager.json holds them.</summary>
        private JObject BossLairValues
        {
            get { return JObject.Parse(File.ReadAllText(Path.Combine(DataDir, "prefabs", "BossLairManager.json"))); }
        }

        private static JObject LairState(JObject state)
        {
            return Dictionary(state, "bossLair");
        }

        /// <summary>A list of the lair's state (15 hero slots, 3 chat message types), made when missing.</summary>
        private static JArray Slots(JObject lair, string key, int count)
        {
            if (!(lair[key] is JArray slots) || slots.Count < count)
                lair[key] = slots = new JArray(Enumerable.Repeat(0L, count).Cast<object>().ToArray());
            return slots;
        }

        /// <summary>The client's slot for a hero: Magic 0-4, Ranged 5-9, Tank 10-14, then Fire, Earth, Air, Spirit, Water.</summary>
        private int HeroSlot(string archetype)
        {
            JObject config = Config("Archetype", archetype);
            int index = 0;
            switch ((string)config?["archetypeClass"])
            {
                case "Melee": case "Tank": case "Might": index += 10; break;
                case "Ranged": index += 5; break;
            }
            string element = (string)config?["elements"]?.FirstOrDefault();
            int e = Array.IndexOf(new[] { "Fire", "Earth", "Air", "Spirit", "Water" }, element);
            return index + Math.Max(0, e);
        }

        private static int Gems(JObject state)
        {
            return (int?)state["gems"] ?? 0;
        }

        /// <summary>
        /// v1/player/bosslair: the lair's persistence and "currentBossEvent", which the client always
        /// reads; with no event under way it is an event without an id or boss, which the client
        /// takes as none. A timer with nothing to wait for (timeTillNextKey with full keys,
        /// timeTillNextBoss with no boss to come) is -1: the client adds a second to each and pulls
        /// again when one runs out, so 0 would have it pull every second. The boss's cooldown counts
        /// down to its end time.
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
            if (reply["cooldownEnds"] != null)
                reply["cooldownTimeRemaining"] = Math.Max(0L, ((long)reply["cooldownEnds"] - NowMillis) / 1000);
            reply["serverTime"] = NowMillis;
            return reply;
        }

        /// <summary>bosslair_started {archetypes, guildMemberUsed}: a key for each hero sent, and each of the player's heroes goes on its cooldown.</summary>
        private JObject BossLairStarted(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            JObject values = BossLairValues;
            string[] heroes = (args["archetypes"] as JArray ?? new JArray()).Select(x => (string)x).ToArray();
            string ally = (string)args["guildMemberUsed"];
            lair["numKeys"] = Math.Max(0, ((int?)lair["numKeys"] ?? 0) - heroes.Length - (ally == null ? 0 : 1));
            if ((int)lair["numKeys"] < ((int?)values["maxKeys"] ?? 0) && ((int?)lair["timeTillNextKey"] ?? -1) <= 0)
                lair["timeTillNextKey"] = (int?)values["keyGainInterval"] ?? 0;
            lair["lastArchetypesUsed"] = new JArray(heroes);
            if (ally != null)
            {
                JArray used = List(lair, "guildMembersUsed");
                used.Add(ally);
            }
            JArray cooldowns = Slots(lair, "archetypeCooldownTimestamps", 15);
            JArray pushes = Slots(lair, "archetypeTimesPushed", 15);
            foreach (string hero in heroes)
            {
                int slot = HeroSlot(hero);
                long seconds = ((long?)values["heroCooldownBase"] ?? 0) + ((long?)values["heroCooldownPerBossMilestone"] ?? 0) * ((int?)lair["bossLevel"] ?? 0)
                    + ((long?)values["heroCooldownPerGemPush"] ?? 0) * (long)pushes[slot];
                cooldowns[slot] = NowMillis + seconds * 1000;
            }
            return new JObject { ["keys"] = lair["numKeys"], ["timeTillNextKey"] = lair["timeTillNextKey"], ["archetypeCooldownTimestamps"] = cooldowns.DeepClone() };
        }

        /// <summary>bosslair_bossdefeated {damage}: the boss goes up a level at full health and rests for its cooldown; the damage is booked.</summary>
        private JObject BossLairBossDefeated(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            JObject values = BossLairValues;
            int level = (int?)lair["bossLevel"] ?? 0;
            lair["damage"] = ((long?)lair["damage"] ?? 0) + ((long?)args["damage"] ?? 0);
            lair["bossLevel"] = level + 1;
            lair["bossHealth"] = 0;
            lair["minionsDefeated"] = 0;
            long cooldown = 60L * (((long?)values["bossCooldownMinsBase"] ?? 0) + ((long?)values["bossCooldownMinsPerBossLevel"] ?? 0) * level);
            lair["cooldownEnds"] = NowMillis + cooldown * 1000;
            lair["cooldownTimeRemaining"] = cooldown;
            // The last milestone's level ends the event: the time it took goes on the finish-time board.
            int last = (values["bossRewards"] as JArray ?? new JArray()).Select(x => (int?)Config("MilestoneReward", (string)x)?["score"] ?? 0).DefaultIfEmpty(0).Max();
            if (level + 1 >= last && lair["finishTime"] == null)
                lair["finishTime"] = (NowMillis - ((long?)lair["currentBossEvent"]?["startTime"] ?? 0)) / 1000;
            return new JObject { ["cooldownTimeRemaining"] = cooldown, ["bossLevel"] = level + 1 };
        }

        /// <summary>bosslair_heroesdefeated {damage, bossHealth}: the boss keeps the health it has left; the damage is booked.</summary>
        private static JObject BossLairHeroesDefeated(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            lair["damage"] = ((long?)lair["damage"] ?? 0) + ((long?)args["damage"] ?? 0);
            lair["bossHealth"] = (int?)args["bossHealth"] ?? 0;
            return new JObject();
        }

        /// <summary>
        /// bosslair_miniondefeated {minionConfigId}: a minion of the boss, killed while the boss
        /// rests, takes an equal share of the rest off its cooldown, so that the number of minions
        /// the boss's level asks for (minionsNumBase, minionsNumPerBossLevel, minionsNumMax) ends it.
        /// </summary>
        private JObject BossLairMinionDefeated(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            JObject values = BossLairValues;
            JObject boss = Config("Boss", (string)lair["currentBossEvent"]?["bossConfigId"]);
            bool minion = (boss?["relatedBossMinionConfigIds"] as JArray ?? new JArray()).Any(x => (string)x == (string)args["minionConfigId"]);
            long remaining = Math.Max(0L, ((long?)lair["cooldownEnds"] ?? 0) - NowMillis);
            if (!minion || remaining <= 0)
                return new JObject { ["cooldownTimeRemaining"] = remaining / 1000, ["didDecreaseCooldown"] = false };
            int level = (int?)lair["bossLevel"] ?? 0;
            int needed = Math.Min((int?)values["minionsNumMax"] ?? 0, ((int?)values["minionsNumBase"] ?? 0) + ((int?)values["minionsNumPerBossLevel"] ?? 0) * level);
            int killed = (int?)lair["minionsDefeated"] ?? 0;
            long share = needed - killed <= 1 ? remaining : remaining / (needed - killed);
            lair["minionsDefeated"] = killed + 1;
            lair["cooldownEnds"] = NowMillis + remaining - share;
            lair["cooldownTimeRemaining"] = (remaining - share) / 1000;
            return new JObject { ["cooldownTimeRemaining"] = lair["cooldownTimeRemaining"], ["didDecreaseCooldown"] = true };
        }

        /// <summary>bosslair_bosslairbuykey {numKeys}: keys for gems, at the manager's price a key.</summary>
        private JObject BossLairBuyKey(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            int keys = (int?)args["numKeys"] ?? 0;
            int cost = keys * ((int?)BossLairValues["gemCostPerKey"] ?? 0);
            if (keys > 0 && Gems(state) >= cost)
            {
                state["gems"] = Gems(state) - cost;
                lair["numKeys"] = ((int?)lair["numKeys"] ?? 0) + keys;
            }
            return new JObject { ["keys"] = lair["numKeys"], ["timeTillNextKey"] = lair["timeTillNextKey"], ["gems"] = Gems(state) };
        }

        /// <summary>
        /// bosslair_bosslairbuyheropush {archetypes}: each hero comes off its cooldown for gems (the
        /// base price, more for each earlier push, a gem for each started block of minutes left),
        /// and its next cooldown grows by a push.
        /// </summary>
        private JObject BossLairBuyHeroPush(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            JObject values = BossLairValues;
            JArray cooldowns = Slots(lair, "archetypeCooldownTimestamps", 15);
            JArray pushes = Slots(lair, "archetypeTimesPushed", 15);
            foreach (string hero in (args["archetypes"] as JArray ?? new JArray()).Select(x => (string)x))
            {
                int slot = HeroSlot(hero);
                long seconds = ((long)cooldowns[slot] - NowMillis) / 1000;
                if (seconds <= 0)
                    continue;
                int cost = ((int?)values["heroPushGemCostBase"] ?? 0) + ((int?)values["heroPushGemsPerPush"] ?? 0) * (int)(long)pushes[slot]
                    + (int)Math.Ceiling(seconds / 60.0 / Math.Max(1, (int?)values["heroPushMinsPerGem"] ?? 1));
                if (Gems(state) < cost)
                    continue;
                state["gems"] = Gems(state) - cost;
                cooldowns[slot] = NowMillis;
                pushes[slot] = (long)pushes[slot] + 1;
            }
            return new JObject { ["gems"] = Gems(state), ["archetypeCooldownTimestamps"] = cooldowns.DeepClone(), ["archetypeTimesPushed"] = pushes.DeepClone() };
        }

        /// <summary>bosslair_bosslairsecondwind: the boss may be fought a level past the event's last, for the manager's price.</summary>
        private JObject BossLairSecondWind(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            int cost = (int?)BossLairValues["secondWindCost"] ?? 0;
            if (!((bool?)lair["hasBoughtSecondWind"] ?? false) && Gems(state) >= cost)
            {
                state["gems"] = Gems(state) - cost;
                lair["hasBoughtSecondWind"] = true;
            }
            return new JObject { ["gems"] = Gems(state) };
        }

        /// <summary>
        /// bosslair_buyoffercards: the boss's weakness cards, each priced by its rarity; the cards
        /// join the player's, while offers are left (maxCardOffers).
        /// </summary>
        private JObject BossLairBuyOfferCards(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            JObject values = BossLairValues;
            JObject[] cards = (lair["currentBossEvent"]?["specialWeaknesses"] as JArray ?? new JArray()).Select(x => Config("Card", (string)x["cardId"])).Where(x => x != null).ToArray();
            string[] ids = (lair["currentBossEvent"]?["specialWeaknesses"] as JArray ?? new JArray()).Select(x => (string)x["cardId"]).Where(x => Config("Card", x) != null).ToArray();
            int cost = cards.Sum(x => (int?)values[Char.ToLowerInvariant(((string)x["cardRarity"])[0]) + ((string)x["cardRarity"]).Substring(1) + "OfferGemCostPerCard"]
                ?? ((string)x["cardRarity"] == "SSRare" ? (int?)values["legendaryOfferGemCostPerCard"] : null) ?? 0);
            int bought = (int?)lair["cardOffersBought"] ?? 0;
            if (cards.Length == 0 || bought >= ((int?)values["maxCardOffers"] ?? 0) || Gems(state) < cost)
                return new JObject { ["result"] = false, ["gems"] = Gems(state) };
            state["gems"] = Gems(state) - cost;
            lair["cardOffersBought"] = bought + 1;
            JArray added = new JArray(ids.Select(x => (object)AddCard(state, x).DeepClone()).ToArray());
            return new JObject { ["result"] = true, ["gems"] = Gems(state), ["added_cards"] = added, ["cardOffersBought"] = bought + 1 };
        }

        /// <summary>bosslair_chatmessage {messageType, messageTS}: when the guild was last told of this kind of fight.</summary>
        private static JObject BossLairChatMessage(JObject args, JObject state)
        {
            JArray times = Slots(LairState(state), "chatMessageTimestamps", 3);
            int type = (int?)args["messageType"] ?? 0;
            if (type >= 0 && type < times.Count)
                times[type] = (long?)args["messageTS"] ?? 0;
            return new JObject { ["chatMessageTimestamps"] = times.DeepClone() };
        }

        /// <summary>bosslair_give_milestone_rewards {bossEventId, rewards, score, wildcards}: the milestone's rewards go to the player (Credit); the milestone is booked.</summary>
        private JObject BossLairGiveMilestoneRewards(JObject args, JObject state)
        {
            JObject lair = LairState(state);
            foreach (string id in (args["rewards"] as JArray ?? new JArray()).Select(x => (string)x))
                Credit(state, id);
            JArray given = List(lair, "milestonesGiven");
            given.Add(args["score"]);
            return new JObject();
        }

        /// <summary>
        /// v1/bosslair/leaderboard(finishtime)?count&amp;bossEventId&amp;rootPlayer|start[&amp;guildId][&amp;pages]:
        /// the rivals of data/bosslair_rivals.json and the player, by damage done (most first) or
        /// by the time taken to finish the event (fastest first, those who finished); a guild's
        /// members only when a guild is named; a page of count from start, or the page that holds
        /// rootPlayer. Ranks count from 0.
        /// </summary>
        private JObject BossLairLeaderboard(ApiRequest r, bool finishTime)
        {
            JObject lair = LairState(PlayerState);
            string file = Path.Combine(DataDir, "bosslair_rivals.json");
            JArray all = new JArray(((File.Exists(file) ? JObject.Parse(File.ReadAllText(file))["players"] : null) as JArray ?? new JArray()).Select(x => x.DeepClone()).ToArray());
            all.Add(new JObject
            {
                ["id"] = PlayerId, ["name"] = (string)PlayerState["name"] ?? "", ["guildId"] = (string)PlayerWorldGuild(PlayerState)?["id"] ?? "",
                ["damage"] = (long?)lair["damage"] ?? 0, ["finishTime"] = lair["finishTime"],
            });
            string guild = r.Query["guildId"];
            JObject[] ranked = all.OfType<JObject>()
                .Where(x => string.IsNullOrEmpty(guild) || (string)x["guildId"] == guild)
                .Where(x => !finishTime || (x["finishTime"] != null && x["finishTime"].Type != JTokenType.Null))
                .OrderBy(x => finishTime ? (long)x["finishTime"] : -(long)x["damage"]).ToArray();
            int count = int.TryParse(r.Query["count"], out int c) ? c : 10;
            int start = int.TryParse(r.Query["start"], out int s) ? s : 0;
            if (r.Query["rootPlayer"] != null)
            {
                int me = Array.FindIndex(ranked, x => (string)x["id"] == r.Query["rootPlayer"]);
                start = me < 0 ? 0 : me / count * count;
            }
            JArray page = new JArray(ranked.Skip(start).Take(count).Select((x, i) => (object)new JObject
            {
                ["id"] = x["id"], ["name"] = x["name"], ["rank"] = start + i,
                ["score"] = finishTime ? x["finishTime"] : x["damage"], ["premiumTime"] = false,
            }).ToArray());
            return new JObject { ["players"] = page, ["totalPlayers"] = ranked.Length };
        }
    }
}

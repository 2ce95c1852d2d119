// Stand-in for the game's server: the daily-login calendar, the quests and their chapters, the daily
// quests and the milestone rewards. The calendar's day and the day's set of daily quests follow the
// server's clock (a day after the last claim, the next UTC midnight) and are drawn from data/ in the
// plainest way; a command books what the client tells it, and a reward it names (a reward id, a
// calendar day's reward container, a daily quest's kind) is looked up in data/ only to learn what
// it adds. No game rule is computed here.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterQuests()
        {
            Pull("/v1/player/dailyquests", DailyQuests);
            Commands["start_daily_login"] = StartDailyLogin;
            Commands["claim_daily_reward"] = ClaimDailyReward;
            Commands["claim_srcard"] = ClaimSRCard;
            Commands["quest_progress"] = QuestProgress;
            Commands["collect_quest"] = CollectQuest;
            Commands["give_milestone_rewards"] = GiveMilestoneRewards;
        }

        /// <summary>Adds a plain reward (by its id in data/configs) to the player's gold, gems or fragments.</summary>
        private void Credit(JObject state, string reward_id, int times = 1)
        {
            JObject config = reward_id == null ? null : RewardConfig(reward_id);
            if (config != null)
                GiveReward(new JObject { ["reward"] = reward_id, ["amount"] = ((int?)config["baseAmountOffset"] ?? 0) * times }, state);
        }

        /// <summary>Adds a reward container's plain reward (data/configs/RewardContainer/&lt;id&gt;.json).</summary>
        private void CreditContainer(JObject state, string container_id)
        {
            JObject container = container_id == null ? null : ReadJson(Path.Combine("configs", "RewardContainer", container_id + ".json")) as JObject;
            if (container != null && (string)container["type"] == "Reward")
                Credit(state, (string)container["basicReward"], (int?)container["quantity"] ?? 1);
        }

        // ---- daily login ----

        /// <summary>The calendar's config (data/managers/DailyLogin.json), or {}.</summary>
        private JObject DailyLoginConfig()
        {
            return ReadJson("managers/DailyLogin.json") as JObject ?? new JObject();
        }

        private static JObject DailyLoginState(JObject state)
        {
            JObject login = Dictionary(state, "dailyLogin");
            foreach (string key in new[] { "dailyRewards", "claimedDailyRewards", "claimedSRCards" })
                List(login, key);
            return login;
        }

        /// <summary>
        /// At login: a day after the last claim ("lastClaimTime", unix seconds) the calendar moves on
        /// to its next day (after its last day, to the first day of the next month) and today's
        /// reward can be collected; until then "secondsToNextDailyBonus" counts down to it. The
        /// months turn through the config's cards, as claim_srcard does (the client reads the
        /// month's card by its index), each with its card unclaimed.
        /// </summary>
        private void AdvanceDailyLogin(JObject state)
        {
            JObject login = DailyLoginState(state);
            if (login["lastClaimTime"] == null)
                return;
            JObject config = DailyLoginConfig();
            long interval = (long?)config["dailyIntervalInSeconds"] ?? 86400;
            long next = (long)login["lastClaimTime"] + interval;
            login["secondsToNextDailyBonus"] = Math.Max(0, next - NowSeconds);
            if (NowSeconds < next || (bool?)login["canCollectReward"] == true)
                return;
            int numDays = (int?)config["numDaysPerMonth"] ?? 30;
            int day = ((int?)login["currentDay"] ?? 0) + 1;
            if (day >= numDays)
            {
                day = 0;
                login["currentMonth"] = (((int?)login["currentMonth"] ?? 0) + 1) % Math.Max(1, (config["cards"] as JArray)?.Count ?? 0);
                login["dailyRewards"] = new JArray(Enumerable.Repeat(false, numDays));
                login["claimedDailyRewards"] = new JArray();
                login["claimedSRCards"] = new JArray();
            }
            login["currentDay"] = day;
            login["canCollectReward"] = true;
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
        /// claim_daily_reward: today's reward is claimed and credited. The reward container is the
        /// config's for the day: a gem day's, a wildcard day's, else the login rewards' in turn (none
        /// if the config lists none). Answers the container and the seconds to the next bonus.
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
            CreditContainer(state, reward);

            JArray days = (JArray)login["dailyRewards"];
            while (days.Count <= day)
                days.Add(false);
            days[day] = true;
            ((JArray)login["claimedDailyRewards"]).Add(reward);
            bool sr_claimed = ((JArray)login["claimedSRCards"]).Any(m => (int)m == month);
            login["canCollectReward"] = day == numDays - 1 && !sr_claimed;
            login["secondsToNextDailyBonus"] = interval;
            login["lastClaimTime"] = NowSeconds;

            return new JObject
            {
                ["added_cards"] = new JArray(),
                ["is_gems_reward"] = gems,
                ["is_wildcard_reward"] = wildcard != null,
                ["reward_container_id"] = reward,
                ["seconds_to_next_daily_bonus"] = interval,
            };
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
                added.Add(NewCard(state, card_id).DeepClone());
            }

            ((JArray)login["claimedSRCards"]).Add(month);
            login["canCollectReward"] = false;
            login["secondsToNextDailyBonus"] = interval;
            login["lastClaimTime"] = NowSeconds;
            return new JObject
            {
                ["added_cards"] = added,
                ["card_id"] = card_id,
                ["seconds_to_next_daily_bonus"] = interval,
            };
        }

        // ---- quests ----

        /// <summary>A quest's config (data/configs/Quest/&lt;id&gt;.json), or null.</summary>
        private JObject QuestConfig(string id)
        {
            return id == null ? null : ReadJson(Path.Combine("configs", "Quest", id + ".json")) as JObject;
        }

        /// <summary>
        /// quest_progress {quest, objectives: [{configId, progress}]}: the quest's progress, which
        /// v1/player/missions hands back under "quests".
        /// </summary>
        private static JObject QuestProgress(JObject args, JObject state)
        {
            JArray quests = List(Dictionary(state, "missions"), "quests");
            string id = (string)args["quest"];
            quests.Where(q => (string)q["id"] == id).ToList().ForEach(q => q.Remove());
            quests.Add(new JObject { ["id"] = id, ["objectives"] = args["objectives"]?.DeepClone() ?? new JArray() });
            return new JObject();
        }

        /// <summary>
        /// collect_quest {quest, rewards, chapter, chapter_rewards}: the quest is collected (a daily
        /// quest in the day's "collectedQuests", any other in the missions' "completedQuests") and its
        /// plain rewards, those of a finished chapter and, for a daily quest, the rewards of its kind
        /// (data/prefabs/DailyQuests.json) are credited.
        /// </summary>
        private JObject CollectQuest(JObject args, JObject state)
        {
            string id = (string)args["quest"];
            JObject missions = Dictionary(state, "missions");
            List(missions, "quests").Where(q => (string)q["id"] == id).ToList().ForEach(q => q.Remove());
            JObject config = QuestConfig(id);
            bool daily = (string)config?["category"] == "DailyQuest";
            JArray collected = daily ? List(Dictionary(state, "dailyQuests"), "collectedQuests") : List(missions, "completedQuests");
            if (!collected.Any(q => (string)q == id))
                collected.Add(id);

            foreach (JToken reward in (args["rewards"] as JArray ?? new JArray()).Concat(args["chapter_rewards"] as JArray ?? new JArray()))
                Credit(state, (string)reward);
            if (daily)
            {
                JArray kinds = (ReadJson("prefabs/DailyQuests.json") as JObject)?["rewardsBySubcategory"] as JArray ?? new JArray();
                foreach (JToken kind in kinds.Where(k => (string)k["subcategory"] == (string)config["questSubcategory"]))
                    foreach (JToken container in kind["rewards"] as JArray ?? new JArray())
                        CreditContainer(state, (string)container);
            }
            if (!string.IsNullOrEmpty((string)args["chapter"]))
                List(missions, "completedChapters").Add((string)args["chapter"]);
            return new JObject();
        }

        // ---- daily quests ----

        /// <summary>
        /// v1/player/dailyquests: today's set, and the seconds until the next one ("resetsAt", unix
        /// seconds: the next UTC midnight; the client pulls again when they run out). Once the reset
        /// has passed, the next set is drawn: for each kind (easy, hard) as many daily quests of data/
        /// as the last set had, those that follow the last set's in the order of their ids; nothing
        /// is collected and nothing has progress yet.
        /// </summary>
        private JObject DailyQuests(JObject state)
        {
            JObject daily = Dictionary(state, "dailyQuests");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            long midnight = new DateTimeOffset(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeSeconds();
            if (daily["resetsAt"] == null)
                daily["resetsAt"] = midnight;
            if (now.ToUnixTimeSeconds() >= (long)daily["resetsAt"])
            {
                JArray progress = List(Dictionary(state, "missions"), "quests");
                foreach (string[] kind in new[] { new[] { "easyQuests", "Easy" }, new[] { "hardQuests", "Hard" } })
                {
                    JArray last = List(daily, kind[0]);
                    string[] pool = Directory.GetFiles(Path.Combine(DataDir, "configs", "Quest"), "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.Ordinal)
                        .Where(x => (string)QuestConfig(x)["category"] == "DailyQuest" && (string)QuestConfig(x)["questSubcategory"] == kind[1]).ToArray();
                    int start = last.Count == 0 ? 0 : Array.IndexOf(pool, (string)last.Last()) + 1;
                    daily[kind[0]] = new JArray(Enumerable.Range(0, Math.Min(last.Count, pool.Length)).Select(i => pool[(start + i) % pool.Length]));
                    progress.Where(q => pool.Contains((string)q["id"])).ToList().ForEach(q => q.Remove());
                }
                daily["collectedQuests"] = new JArray();
                daily["resetsAt"] = midnight;
            }
            JObject reply = (JObject)daily.DeepClone();
            reply.Remove("resetsAt");
            reply["secondsToNextDailyQuests"] = Math.Max(0, (long)daily["resetsAt"] - now.ToUnixTimeSeconds());
            return reply;
        }

        // ---- milestones ----

        /// <summary>
        /// give_milestone_rewards {rewards, wildcards}: a milestone's (or an arena rank's) plain
        /// rewards are credited; its wildcards, given by their reward containers, are added to the
        /// player's wildcards.
        /// </summary>
        private JObject GiveMilestoneRewards(JObject args, JObject state)
        {
            foreach (JToken reward in args["rewards"] as JArray ?? new JArray())
                Credit(state, (string)reward);
            foreach (JToken id in args["wildcards"] as JArray ?? new JArray())
            {
                JObject container = ReadJson(Path.Combine("configs", "RewardContainer", (string)id + ".json")) as JObject;
                string wildcard = (string)container?["wildcard"];
                if (!string.IsNullOrEmpty(wildcard))
                {
                    JObject wildcards = Dictionary(state, "wildcards");
                    wildcards[wildcard] = ((int?)wildcards[wildcard] ?? 0) + ((int?)container["quantity"] ?? 1);
                }
            }
            return new JObject();
        }
    }
}

// Stand-in for the game's server: the campaign's own commands beside those of a dungeon's battle
// (Battle.cs): a raid, the campaign video's loot bonus, and the Gauntlet's climb (enter, a floor's
// result, the reset when its milestone rewards are banked) with the milestone rewards it gives. Each
// books what the client says in the player's state ("catacombs" is what v1/player/catacombs answers);
// costs and rewards are read from the same data/ the client reads. No game rule is computed here.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>The loot multiplier a watched campaign video grants, until the next dungeon won.</summary>
        private const int VideoLootMultiplier = 2;

        private void RegisterCampaign()
        {
            Commands["raid_dungeon"] = RaidDungeon;
            Commands["watch_campaign_video"] = (args, s) => { s["lootMultiplier"] = VideoLootMultiplier; return new JObject { ["lootMultiplier"] = VideoLootMultiplier }; };
            Commands["catacombs_enter"] = CatacombsEnter;
            Commands["catacombs_dungeon_complete"] = CatacombsDungeonComplete;
            Commands["catacombs_reset"] = (args, s) => { ResetCatacombs(Catacombs(s)); return new JObject(); };
        }

        /// <summary>raid_dungeon {dungeon, difficulty}: a raid key and the dungeon's stamina cost are spent.</summary>
        private JObject RaidDungeon(JObject args, JObject state)
        {
            state["raidKeys"] = System.Math.Max(0, ((int?)state["raidKeys"] ?? 0) - 1);
            return PayKeysForDungeon(args, state);
        }

        private static JObject Catacombs(JObject state)
        {
            return state["catacombs"] as JObject ?? (JObject)(state["catacombs"] = new JObject());
        }

        private static void ResetCatacombs(JObject catacombs)
        {
            catacombs["level"] = -1;
            catacombs["dungeonIndex"] = 0;
            catacombs["archetypes"] = new JArray();
            catacombs["health"] = new JObject();
        }

        /// <summary>catacombs_enter {level, archetypes}: an attempt at the level starts with that team.</summary>
        private static JObject CatacombsEnter(JObject args, JObject state)
        {
            JObject catacombs = Catacombs(state);
            ResetCatacombs(catacombs);
            catacombs["level"] = args["level"];
            catacombs["archetypes"] = args["archetypes"] ?? new JArray();
            return new JObject();
        }

        /// <summary>
        /// catacombs_dungeon_complete {level, dungeonIndex, success, health}: the heroes keep the
        /// health they ended with; a won dungeon is cleared, and the level's last one completes the
        /// level and ends the attempt (its floors are counted from the Gauntlet's data,
        /// data/prefabs/Catacombs.json).
        /// </summary>
        private JObject CatacombsDungeonComplete(JObject args, JObject state)
        {
            JObject catacombs = Catacombs(state);
            catacombs["health"] = args["health"] ?? new JObject();
            if ((bool?)args["success"] == true)
            {
                int level = (int?)args["level"] ?? 0;
                int cleared = ((int?)args["dungeonIndex"] ?? 0) + 1;
                catacombs["dungeonIndex"] = cleared;
                JArray levels = (ReadJson(Path.Combine("prefabs", "Catacombs.json")) as JObject)?["levels"] as JArray;
                JArray completed = catacombs["completedLevels"] as JArray ?? (JArray)(catacombs["completedLevels"] = new JArray());
                if (levels != null && level < levels.Count && cleared >= ((JArray)levels[level]["dungeons"]).Count)
                {
                    if (!completed.Any(x => (int)x == level))
                    {
                        completed.Add(level);
                    }
                    ResetCatacombs(catacombs);
                }
            }
            return new JObject();
        }
    }
}

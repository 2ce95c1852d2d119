// Stand-in for the game's server: the commands a campaign dungeon sends (DungeonFlow and Player). Paying
// for a dungeon spends its stamina cost, as the dungeon's data (data/configs/Dungeon) names it, whether
// the dungeon was finished or quit; a won dungeon is booked with its stars. The battle itself is played
// on the client: no rule of it is computed here.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterBattle()
        {
            Commands["dungeon_paykeys"] = PayKeysForDungeon;
            Commands["complete_dungeon"] = CompleteDungeon;
        }

        /// <summary>{dungeon, difficulty, quit}: the dungeon's stamina cost is spent (never below none left).</summary>
        private JObject PayKeysForDungeon(JObject args, JObject state)
        {
            JObject dungeon = ReadJson(Path.Combine("configs", "Dungeon", (string)args["dungeon"] + ".json")) as JObject;
            int cost = dungeon != null ? (int?)dungeon["staminaCost"] ?? 0 : 0;
            int stamina = (int?)state["stamina"] ?? 0;
            state["stamina"] = System.Math.Max(0, stamina - cost);
            return new JObject { ["stamina"] = state["stamina"] };
        }

        /// <summary>{sequence, dungeon, stars}: the dungeon is completed, with the stars the client counted; the loot multiplier that now holds is answered.</summary>
        private JObject CompleteDungeon(JObject args, JObject state)
        {
            string dungeon = (string)args["dungeon"];
            JArray completed = state["completedDungeons"] as JArray ?? (JArray)(state["completedDungeons"] = new JArray());
            if (!completed.Any(x => (string)x == dungeon))
            {
                completed.Add(dungeon);
            }
            JObject stars = state["dungeonStars"] as JObject ?? (JObject)(state["dungeonStars"] = new JObject());
            stars[dungeon] = ((int?)stars[dungeon] ?? 0) | ((int?)args["stars"] ?? 0);
            // A campaign video's loot bonus (Campaign.cs) ends with the dungeon it was won for.
            state["lootMultiplier"] = 1;
            return new JObject { ["lootMultiplier"] = 1 };
        }
    }
}

// Stand-in for the game's server: the commands of the settings area, the mail and the shared rewards
// (set_language, set_player_name, set_kongregate_id, read_mail, give_reward; report_cheat is the
// arena's; the materials a drop adds go through the heroes' add_crafting_materials). Each books what
// the command says in the player's state; a reward named by its id (give_reward) is looked up in
// data/configs (a config's "_with" parts) only to learn which currency or material it is. No game rule
// is computed here.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterSettings()
        {
            Commands["set_language"] = (args, s) => { s["language"] = args["language"]; return new JObject(); };
            Commands["set_player_name"] = (args, s) => { s["name"] = args["name"]; return new JObject(); };
            Commands["set_kongregate_id"] = (args, s) => { s["kongregateId"] = args["kongregate_id"]; return new JObject(); };
            Commands["read_mail"] = ReadMail;
            Commands["give_reward"] = GiveReward;
        }

        /// <summary>read_mail {message}: the message is read (v1/player/mail lists it under "read").</summary>
        private static JObject ReadMail(JObject args, JObject state)
        {
            JObject mail = Dictionary(state, "mail");
            JArray read = List(mail, "read");
            string id = (string)args["message"];
            if (!read.Any(x => (string)x == id))
                read.Add(id);
            return new JObject();
        }

        /// <summary>give_reward {reward, giver, amount}: the amount is added to the reward's currency or material.</summary>
        private JObject GiveReward(JObject args, JObject state)
        {
            string key = null;
            JObject reward = RewardConfig((string)args["reward"]);
            switch ((string)reward?["rewardType"])
            {
                case "CraftingMaterial":
                    Count(state, "craftingMaterials", (string)reward["craftingMaterial"], (int?)args["amount"] ?? 0);
                    return new JObject();
                case "Gold": key = "gold"; break;
                case "Gems":
                case "Gem": key = "gems"; break;
                case "Fragments": key = "fragments"; break;
            }
            if (key != null)
                state[key] = ((int?)state[key] ?? 0) + ((int?)args["amount"] ?? 0);
            return new JObject();
        }

        /// <summary>A reward's config, from the "_with" part of a config or manager file that has its id.</summary>
        private JObject RewardConfig(string id)
        {
            // A manager's rewards (the guild's gift box) stand in its data/managers file.
            foreach (string file in new[] { "configs", "managers" }.SelectMany(dir => Directory.GetFiles(Path.Combine(DataDir, dir), "*.json", SearchOption.AllDirectories)))
            {
                JObject part = (JObject.Parse(File.ReadAllText(file))["_with"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id);
                if (part != null)
                    return part["config"] as JObject;
            }
            return null;
        }

        /// <summary>add_crafting_materials {material, quantity}: the player holds that many more.</summary>
    }
}

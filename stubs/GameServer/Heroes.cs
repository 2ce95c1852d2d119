// Stand-in for the game's server: the commands of the heroes, cards and evolution jobs (the tavern,
// the party, card management, the Apothecary, wildcard crafting and the legendary merge). Each books
// in the player's state (data/new_player.json: "gold", "cards", "archetypes", "teamOrders",
// "feederCards", "wildcards", "craftingMaterials", "evolutionArtisanLevel") what the client tells it,
// and answers in the shape the client's validate callback reads. Where the reply must name what the
// server charged or gave (an ability's costs, a sale's gems and fragments, a craft's price), it is
// read from the same data/ the client reads; no rule of its own is computed.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterHeroes()
        {
            Commands["spend_gold"] = SpendGold;
            Commands["hire_archetype"] = AddArchetype;
            Commands["add_archetype"] = AddArchetype;
            Commands["train_archetype"] = TrainArchetype;
            Commands["unlock_ability"] = (args, s) => AbilityLevelUp(args, s, true);
            Commands["upgrade_ability"] = (args, s) => AbilityLevelUp(args, s, false);
            Commands["set_team_order"] = SetTeamOrder;
            Commands["set_deck"] = SetDeck;
            Commands["set_card_as_viewed"] = SetCardAsViewed;
            Commands["sell_card"] = SellCard;
            Commands["add_crafting_materials"] = (args, s) => { Count(s, "craftingMaterials", (string)args["material"], (int?)args["quantity"] ?? 0); return new JObject(); };
            Commands["add_feeder_cards"] = (args, s) => { Count(s, "feederCards", (string)args["feeder"], (int?)args["quantity"] ?? 0); return new JObject(); };
            Commands["feed_card"] = FeedCard;
            Commands["evolve_card"] = EvolveCard;
            Commands["train_evolution_artisan"] = TrainEvolutionArtisan;
            Commands["craft_wildcard"] = CraftWildcard;
            Commands["merge_legendary_card"] = MergeLegendaryCard;
        }

        private static JArray List(JObject state, string key)
        {
            if (!(state[key] is JArray list))
                state[key] = list = new JArray();
            return list;
        }

        private static JObject Dictionary(JObject state, string key)
        {
            if (!(state[key] is JObject dictionary))
                state[key] = dictionary = new JObject();
            return dictionary;
        }

        /// <summary>Adds to a count kept by config id (feeder cards, wildcards, materials); none left drops the entry.</summary>
        private static void Count(JObject state, string key, string id, int quantity)
        {
            if (id == null)
                return;
            JObject counts = Dictionary(state, key);
            int total = ((int?)counts[id] ?? 0) + quantity;
            if (total > 0)
                counts[id] = total;
            else
                counts.Remove(id);
        }

        private static JObject Card(JObject state, string persistence_id)
        {
            return List(state, "cards").OfType<JObject>().FirstOrDefault(c => (string)c["id"] == persistence_id);
        }

        private static JObject Archetype(JObject state, string id)
        {
            return List(state, "archetypes").OfType<JObject>().FirstOrDefault(a => (string)a["id"] == id);
        }

        /// <summary>Takes the cards out of the collection and out of every deck.</summary>
        private static void RemoveCards(JObject state, JArray cards)
        {
            foreach (string id in (cards ?? new JArray()).Select(c => c is JObject o ? (string)o["id"] : (string)c))
            {
                Card(state, id)?.Remove();
                foreach (JObject archetype in List(state, "archetypes").OfType<JObject>())
                {
                    (archetype["deck"] as JArray)?.Where(x => (string)x == id).ToList().ForEach(x => x.Remove());
                }
            }
        }

        /// <summary>A card config of data/configs/Card, or {}.</summary>
        private JObject CardConfig(string config_id)
        {
            return ReadJson("configs/Card/" + config_id + ".json") as JObject ?? new JObject();
        }

        /// <summary>A LevelUpDataWithBaseIntValue record's value at the level, as the data defines it.</summary>
        private static int LevelValue(JToken data, int level)
        {
            JToken curve = data?["levelUpData"];
            float value = (float?)data?["baseValue"] ?? 0f;
            if (curve != null && curve.Type == JTokenType.Object)
            {
                if (curve["overrides"]?[level.ToString()] is JToken exact)
                    return (int)Math.Round((float)exact, MidpointRounding.ToEven);
                float a = (float?)curve["a"] ?? 0f;
                value += a + (((float?)curve["b"] ?? 0f) - a) * level;
            }
            return (int)Math.Round(value, MidpointRounding.ToEven);
        }

        // ---- heroes ----

        /// <summary>spend_gold {gold}: the gold is spent; answers the gold left.</summary>
        private static JObject SpendGold(JObject args, JObject state)
        {
            int gold = ((int?)state["gold"] ?? 0) - ((int?)args["gold"] ?? 0);
            state["gold"] = gold;
            return new JObject { ["gold"] = gold };
        }

        /// <summary>hire_archetype / add_archetype {archetype, cards}: the hero joins the player with its new cards.</summary>
        private static JObject AddArchetype(JObject args, JObject state)
        {
            JObject archetype = args["archetype"] as JObject;
            if (archetype == null || Archetype(state, (string)archetype["id"]) != null)
                return new JObject();
            foreach (JObject card in (args["cards"] as JArray ?? new JArray()).OfType<JObject>())
                List(state, "cards").Add(card.DeepClone());
            List(state, "archetypes").Add(archetype.DeepClone());
            return new JObject();
        }

        /// <summary>train_archetype {archetype}: the hero goes up a level (its gold was spent with spend_gold).</summary>
        private static JObject TrainArchetype(JObject args, JObject state)
        {
            JObject archetype = Archetype(state, (string)args["archetype"]);
            if (archetype != null)
            {
                archetype["level"] = ((int?)archetype["level"] ?? 0) + 1;
                archetype["experience"] = 0;
            }
            return new JObject();
        }

        /// <summary>
        /// unlock_ability / upgrade_ability {archetype, ability}: the ability's level rises and its
        /// material is used up (the gold went with spend_gold); answers the costs, from the ability's
        /// config, as {gold_cost, material_cost}.
        /// </summary>
        private JObject AbilityLevelUp(JObject args, JObject state, bool unlock)
        {
            JObject archetype = Archetype(state, (string)args["archetype"]);
            string ability_id = (string)args["ability"];
            JObject config = ReadJson("configs/ArchetypeAbility/" + ability_id + ".json") as JObject;
            if (archetype == null || config == null)
                return new JObject { ["success"] = false };
            JObject levels = archetype["abilityLevels"] as JObject;
            if (levels == null)
                archetype["abilityLevels"] = levels = new JObject();
            int level = (int?)levels[ability_id] ?? -1;
            int gold = unlock ? (int?)config["unlockGoldCost"] ?? 0 : LevelValue(config["upgradeGoldCosts"], level);
            int material = unlock ? (int?)config["unlockMaterialCost"] ?? 0 : LevelValue(config["upgradeMaterialCosts"], level);
            levels[ability_id] = level + 1;
            Count(state, "craftingMaterials", (string)config["craftingMaterial"], -material);
            return new JObject { ["gold_cost"] = gold, ["material_cost"] = material };
        }

        /// <summary>set_team_order {gameMode, archetypes}: the team of the mode (null for an empty slot).</summary>
        private static JObject SetTeamOrder(JObject args, JObject state)
        {
            Dictionary(state, "teamOrders")[(string)args["gameMode"]] = args["archetypes"]?.DeepClone() ?? new JArray();
            return new JObject();
        }

        /// <summary>set_deck {archetype, deck}: the hero's deck, by card persistence id.</summary>
        private static JObject SetDeck(JObject args, JObject state)
        {
            JObject archetype = Archetype(state, (string)args["archetype"]);
            if (archetype != null)
                archetype["deck"] = args["deck"]?.DeepClone() ?? new JArray();
            return new JObject();
        }

        // ---- cards ----

        /// <summary>set_card_as_viewed {card}: the card is no longer new.</summary>
        private static JObject SetCardAsViewed(JObject args, JObject state)
        {
            JObject card = Card(state, (string)args["card"]?["id"]);
            if (card != null)
                card["isNew"] = false;
            return new JObject();
        }

        /// <summary>
        /// sell_card {cards, gold}: the cards go and the gold comes. A card sold fresh (never
        /// levelled or evolved) gives its rarity's gems and fragments (data/managers/CardManager.json);
        /// a levelled or evolved one comes back as fresh copies, one and half the sum of its
        /// evolution steps, as the sale's preview shows. Answers {gems, fragments, added_cards}.
        /// </summary>
        private JObject SellCard(JObject args, JObject state)
        {
            JObject manager = ReadJson("managers/CardManager.json") as JObject ?? new JObject();
            int gems = 0, fragments = 0;
            JArray added = new JArray();
            JArray sold = args["cards"] as JArray ?? new JArray();
            foreach (JObject card in sold.OfType<JObject>())
            {
                string config_id = (string)card["configId"];
                int evolution = (int?)card["evolutionLevel"] ?? 0;
                if ((int?)card["level"] == 0 && (int?)card["experience"] == 0 && evolution == 0)
                {
                    string rarity = (string)CardConfig(config_id)["cardRarity"];
                    gems += (int?)manager["resaleGemAmount"]?[rarity ?? ""] ?? 0;
                    fragments += (int?)manager["resaleFragmentAmount"]?[rarity ?? ""] ?? 0;
                    continue;
                }
                int copies = 1 + Enumerable.Range(1, evolution).Sum() / 2;
                for (int i = 0; i < copies; i++)
                {
                    JObject copy = NewCard(state, config_id);
                    added.Add(copy.DeepClone());
                }
            }
            RemoveCards(state, sold);
            state["gold"] = ((int?)state["gold"] ?? 0) + ((int?)args["gold"] ?? 0);
            state["gems"] = ((int?)state["gems"] ?? 0) + gems;
            state["fragments"] = ((int?)state["fragments"] ?? 0) + fragments;
            return new JObject { ["gems"] = gems, ["fragments"] = fragments, ["added_cards"] = added };
        }

        /// <summary>A new copy of a card, added to the player's cards.</summary>
        private static JObject NewCard(JObject state, string config_id)
        {
            JArray owned = List(state, "cards");
            JObject card = new JObject
            {
                ["configId"] = config_id,
                ["id"] = NewCardId(owned),
                ["level"] = 0,
                ["experience"] = 0,
                ["evolutionLevel"] = 0,
                ["addedTime"] = NowSeconds,
                ["isNew"] = true,
                ["evolutionResults"] = new JObject(),
            };
            owned.Add(card);
            return card;
        }

        /// <summary>feed_card {card, feeder_cards, used_cards}: the card's new level and experience; what was fed is used up.</summary>
        private static JObject FeedCard(JObject args, JObject state)
        {
            JObject fed = args["card"] as JObject;
            JObject card = Card(state, (string)fed?["id"]);
            if (card != null)
            {
                card["level"] = fed["level"];
                card["experience"] = fed["experience"];
            }
            foreach (string feeder in (args["feeder_cards"] as JArray ?? new JArray()).Select(x => (string)x))
                Count(state, "feederCards", feeder, -1);
            RemoveCards(state, args["used_cards"] as JArray);
            return new JObject();
        }

        // ---- evolution, crafting, merging ----

        /// <summary>
        /// evolve_card {card, materials, dupes, wildcards, results}: the card goes up an evolution
        /// level (back to level 0) with the results rolled for it; the materials, duplicates and
        /// wildcards are used up (the gold went with spend_gold).
        /// </summary>
        private static JObject EvolveCard(JObject args, JObject state)
        {
            JObject card = Card(state, (string)args["card"]);
            if (card == null)
                return new JObject();
            int evolution = (int?)card["evolutionLevel"] ?? 0;
            JObject results = Dictionary(card, "evolutionResults");
            foreach (JProperty result in (args["results"] as JObject ?? new JObject()).Properties())
            {
                JObject levels = Dictionary(results, result.Name);
                levels[evolution.ToString()] = result.Value;
            }
            card["evolutionLevel"] = evolution + 1;
            card["level"] = 0;
            card["experience"] = 0;
            foreach (JProperty material in (args["materials"] as JObject ?? new JObject()).Properties())
                Count(state, "craftingMaterials", material.Name, -(int)material.Value);
            RemoveCards(state, args["dupes"] as JArray);
            foreach (string wildcard in (args["wildcards"] as JArray ?? new JArray()).Select(x => (string)x))
                Count(state, "wildcards", wildcard, -1);
            return new JObject();
        }

        /// <summary>
        /// train_evolution_artisan: the artisan goes up a level (its gold went with spend_gold);
        /// answers that level's {gold_cost} from the Player prefab's artisan levels.
        /// </summary>
        private JObject TrainEvolutionArtisan(JObject args, JObject state)
        {
            int level = ((int?)state["evolutionArtisanLevel"] ?? 0) + 1;
            state["evolutionArtisanLevel"] = level;
            JArray levels = (ReadJson("prefabs/Player.json") as JObject)?["evolutionArtisanLevels"] as JArray ?? new JArray();
            return new JObject { ["gold_cost"] = level < levels.Count ? (int?)levels[level]["goldCost"] ?? 0 : 0 };
        }

        /// <summary>
        /// craft_wildcard {wildcard_id, used_cards, used_wc}: the cards and wildcards go, the
        /// wildcard comes, and the price of its rarity (data/managers/Crafting.json) is paid.
        /// </summary>
        private JObject CraftWildcard(JObject args, JObject state)
        {
            string wildcard = (string)args["wildcard_id"];
            string rarity = (string)(ReadJson("configs/Wildcard/" + wildcard + ".json") as JObject)?["rarity"];
            JObject requirement = ((ReadJson("managers/Crafting.json") as JObject)?["craftingRequirements"] as JArray ?? new JArray())
                .OfType<JObject>().FirstOrDefault(r => (string)r["rarity"] == rarity);
            if (requirement != null)
            {
                Pay(state, (string)requirement["baseCurrency"], (int?)requirement["baseCost"] ?? 0);
                Pay(state, (string)requirement["extraCurrency"], (int?)requirement["extraCost"] ?? 0);
            }
            RemoveCards(state, args["used_cards"] as JArray);
            foreach (string used in (args["used_wc"] as JArray ?? new JArray()).Select(x => (string)x))
                Count(state, "wildcards", used, -1);
            Count(state, "wildcards", wildcard, 1);
            return new JObject();
        }

        private static void Pay(JObject state, string currency, int cost)
        {
            string key = currency == "Gems" ? "gems" : currency == "Gold" ? "gold" : null;
            if (key != null && cost > 0)
                state[key] = ((int?)state[key] ?? 0) - cost;
        }

        /// <summary>
        /// merge_legendary_card {legendary_id, sr_id}: the super rare goes, and the legendary takes
        /// its evolution level less one, each step at its best result (the card config names each
        /// step's targets). Answers {success}.
        /// </summary>
        private JObject MergeLegendaryCard(JObject args, JObject state)
        {
            JObject legendary = Card(state, (string)args["legendary_id"]);
            JObject sr = Card(state, (string)args["sr_id"]);
            if (legendary == null || sr == null)
                return new JObject { ["success"] = false };
            JArray steps = CardConfig((string)legendary["configId"])["evolutionLevels"] as JArray ?? new JArray();
            int target = ((int?)sr["evolutionLevel"] ?? 0) - 1;
            JObject results = Dictionary(legendary, "evolutionResults");
            for (int step = (int?)legendary["evolutionLevel"] ?? 0; step < target && step < steps.Count; step++)
            {
                foreach (JObject data in (steps[step]["targets"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string id = (string)data["targetId"];
                    JObject levels = Dictionary(results, id);
                    levels[step.ToString()] = 1;
                }
                legendary["evolutionLevel"] = step + 1;
            }
            legendary["level"] = 0;
            legendary["experience"] = 0;
            RemoveCards(state, new JArray(sr["id"]));
            return new JObject { ["success"] = true };
        }
    }
}

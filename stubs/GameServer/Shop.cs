// Stand-in for the game's server: the shop's commands. The shop's state sits under "shop" in the
// player's state (special offers with their seconds left, free packs with the time they can be
// claimed again, the gacha boxes' remaining items, the store's products), the gold conversion's
// rates under "goldConversion", the gem subscription under "subscription". Prices, pack loot tables,
// bonus items, box contents and offer contents are read from the configs in data/configs; where the
// server decides (the cards a pack gives, a pack's bonus items, a gacha box's prize) it draws from
// them in the plainest way. It never makes a purchase: a real-money command credits only a receipt
// that names the offer's product, and only a test's own call makes one.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>Draws for packs and gacha boxes.</summary>
        public Random ShopRandom = new Random();

        private void RegisterShop()
        {
            Pull("/v1/player/shop", ShopPull);
            Commands["gem_purchase"] = GemPurchase;
            Commands["buy_pack"] = BuyPack;
            Commands["open_gacha_box"] = OpenGachaBox;
            Commands["buy_gem_offer"] = BuyGemOffer;
            Commands["buy_subscription_offer"] = BuySubscriptionOffer;
            Commands["collect_subscription"] = CollectSubscription;
            Commands["buy_special_offer"] = BuySpecialOffer;
            Commands["convert_gold"] = ConvertGold;
        }

        /// <summary>A config resource's record (data/configs/&lt;type&gt;/&lt;id&gt;.json), or null.</summary>
        private JObject Config(string type, string id)
        {
            string file = Path.Combine(DataDir, "configs", type, id + ".json");
            return !string.IsNullOrEmpty(id) && File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        /// <summary>The config of a component beside a resource ("_with"), by its type or id.</summary>
        private static JObject[] With(JObject config, string type)
        {
            return (config?["_with"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(x => (string)x["type"] == type).Select(x => x["config"] as JObject ?? new JObject()).ToArray();
        }

        private static JObject WithId(JObject config, string id)
        {
            return (config?["_with"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id)?["config"] as JObject;
        }

        private static JObject ShopState(JObject state)
        {
            return Dictionary(state, "shop");
        }

        private static void AddTo(JObject state, string key, long amount)
        {
            state[key] = ((long?)state[key] ?? 0) + amount;
        }

        /// <summary>A new card of the config in the player's cards; its record.</summary>
        private static JObject AddCard(JObject state, string config_id)
        {
            return (JObject)NewCard(state, config_id).DeepClone();
        }

        private static void AddPurchasedOffer(JObject state, string offer)
        {
            JArray offers = List(state, "purchasedOffers");
            if (!offers.Any(x => (string)x == offer))
                offers.Add(offer);
        }

        /// <summary>
        /// v1/player/shop: the shop's state with the server's clock; each free pack's seconds to its
        /// next claim count down to the time it was claimed, and a pack never claimed is ready.
        /// </summary>
        private JObject ShopPull(JObject state)
        {
            JObject reply = WithServerTime(Section(state, "shop"));
            JObject free = reply["freePacksAvailableAt"] as JObject ?? new JObject();
            JObject seconds = reply["secondsToNextFreePacks"] as JObject ?? new JObject();
            foreach (string file in Directory.GetFiles(Path.Combine(DataDir, "configs", "ShopHeroCardPack"), "*.json"))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                if ((bool?)JObject.Parse(File.ReadAllText(file))["isFreePack"] == true)
                    seconds[id] = Math.Max(0, ((long?)free[id] ?? 0) - NowSeconds);
            }
            reply["secondsToNextFreePacks"] = seconds;
            reply.Remove("freePacksAvailableAt");
            return reply;
        }

        // ---- gems ----

        /// <summary>
        /// gem_purchase {purchase_id, store_item_id}: the item's gem price (its GemPurchase) is
        /// spent and its reward containers given: cards are added (answered in added_cards), plain
        /// currencies credited. Answers {gems, added_cards}.
        /// </summary>
        private JObject GemPurchase(JObject args, JObject state)
        {
            JObject item = Config("StoreItem", (string)args["store_item_id"]);
            int cost = (int?)WithId(item, (string)args["purchase_id"])?["cost"] ?? 0;
            AddTo(state, "gems", -cost);
            var added = new JArray();
            foreach (JObject container in With(item, "RewardContainer"))
            {
                int quantity = (int?)container["quantity"] ?? 1;
                if ((string)container["type"] == "Card")
                {
                    for (int i = 0; i < quantity; i++)
                        added.Add(AddCard(state, (string)container["card"]));
                }
                else if ((string)container["type"] == "Reward")
                {
                    GiveCurrency(state, WithId(item, (string)container["basicReward"]), quantity);
                }
            }
            return new JObject { ["gems"] = cost, ["added_cards"] = added };
        }

        /// <summary>A plain reward's currency (gold, gems, fragments) credited in the state.</summary>
        private static void GiveCurrency(JObject state, JObject reward, int quantity)
        {
            string key = ((string)reward?["rewardType"] ?? "").ToLowerInvariant();
            if (key == "gold" || key == "gems" || key == "fragments")
                AddTo(state, key, ((int?)reward["baseAmountOffset"] ?? 0) * quantity);
        }

        // ---- packs ----

        /// <summary>
        /// buy_pack {pack, currency}: the pack's price in that currency is spent (a free pack's
        /// next claim waits its frequency); its cards are drawn from its loot table (an entry by
        /// weight, then a shop card of that rarity and type) and its bonus items by their chances.
        /// Answers {gems, fragments, added_cards, extra_rewards, seconds_to_next_free_pack,
        /// premiumTimeEnd, premiumTimeRemaining}.
        /// </summary>
        private JObject BuyPack(JObject args, JObject state)
        {
            string id = (string)args["pack"];
            JObject pack = Config("ShopHeroCardPack", id);
            if (pack == null)
                return new JObject { ["gems"] = 0, ["fragments"] = 0, ["added_cards"] = new JArray(), ["extra_rewards"] = new JArray() };
            var reply = new JObject { ["gems"] = 0, ["fragments"] = 0 };
            string[] tutorial = TutorialPack(id, state);
            if ((bool?)pack["isFreePack"] == true)
            {
                long frequency = (long?)pack["packFrequencyInSeconds"] ?? 0;
                JObject shop = ShopState(state);
                JObject free = Dictionary(shop, "freePacksAvailableAt");
                free[id] = NowSeconds + frequency;
                reply["seconds_to_next_free_pack"] = frequency;
            }
            else if ((string)args["currency"] == "Fragments")
            {
                reply["fragments"] = (int?)pack["fragmentsPrice"] ?? 0;
            }
            else
            {
                // The tutorial's pack is on the house (the shop shows its price as 0).
                reply["gems"] = tutorial != null ? 0 : (int?)pack["price"] ?? 0;
            }
            AddTo(state, "gems", -(int)reply["gems"]);
            AddTo(state, "fragments", -(int)reply["fragments"]);

            var added = new JArray();
            JObject table = Config("HeroCardLootTable", (string)pack["lootTable"]);
            JObject[] entries = With(table, "HeroCardLootTableItem");
            foreach (string card in tutorial ?? new string[0])
                added.Add(AddCard(state, card));
            for (int i = 0; i < ((int?)pack["cardsPerPack"] ?? 0) && entries.Length > 0 && tutorial == null; i++)
            {
                JObject entry = Weighted(entries, x => (int?)x["weight"] ?? 0);
                string card = ShopCard(entry);
                if (card != null)
                    added.Add(AddCard(state, card));
            }
            reply["added_cards"] = added;

            var extras = new JArray();
            foreach (JObject extra in pack["extraRewards"] as JArray ?? new JArray())
            {
                if (ShopRandom.NextDouble() * 100.0 >= ((double?)extra["percentageChance"] ?? 0))
                    continue;
                int amount = ShopRandom.Next((int?)extra["min"] ?? 0, ((int?)extra["max"] ?? 0) + 1);
                string type = (string)extra["type"];
                string item = type == "CraftingMaterial" ? (string)extra["craftingMaterial"] : type == "PremiumTimeItem" ? (string)extra["premiumTimeItem"] : null;
                if (type == "PremiumTimeItem")
                    AddPremiumTime(state, item, amount);
                else if (type == "CraftingMaterial")
                    Count(state, "craftingMaterials", item, amount);
                else
                    GiveCurrency(state, new JObject { ["rewardType"] = type, ["baseAmountOffset"] = amount }, 1);
                extras.Add(new JObject { ["type"] = type, ["item"] = item, ["amount"] = amount });
            }
            reply["extra_rewards"] = extras;
            reply["premiumTimeEnd"] = (long?)state["premiumTimeEnd"] ?? 0;
            reply["premiumTimeRemaining"] = (long?)state["premiumTimeRemaining"] ?? 0;
            return reply;
        }

        /// <summary>One of the entries, drawn by weight.</summary>
        private JObject Weighted(JObject[] entries, Func<JObject, int> weight)
        {
            int roll = ShopRandom.Next(Math.Max(1, entries.Sum(weight)));
            foreach (JObject entry in entries)
            {
                roll -= weight(entry);
                if (roll < 0)
                    return entry;
            }
            return entries[0];
        }

        /// <summary>A card sold in the shop with the loot table entry's rarity and type (and element, if it names one), or null.</summary>
        private string ShopCard(JObject entry)
        {
            string dir = Path.Combine(DataDir, "configs", "Card");
            var cards = Directory.GetFiles(dir, "*.json").OrderBy(x => x)
                .Select(f => (id: Path.GetFileNameWithoutExtension(f), card: JObject.Parse(File.ReadAllText(f))))
                .Where(c => (bool?)c.card["availableInShop"] == true
                    && (string)c.card["cardRarity"] == (string)entry["rarity"] && (string)c.card["cardType"] == (string)entry["cardType"]
                    && ((bool?)entry["specificElement"] != true || (string)c.card["cardElement"] == (string)entry["element"]))
                .ToList();
            return cards.Count > 0 ? cards[ShopRandom.Next(cards.Count)].id : null;
        }

        /// <summary>Premium time of an item, amount times, added to what is left.</summary>
        private void AddPremiumTime(JObject state, string item_id, int amount)
        {
            JObject item = Config("PremiumTimeItem", item_id);
            long duration = (long?)item?["duration"] ?? 0;
            string unit = (string)item?["unit"];
            long seconds = (unit == "Days" ? duration * 86400 : unit == "Minutes" ? duration * 60 : duration) * amount;
            state["premiumTimeRemaining"] = Math.Max(0, ((long?)state["premiumTimeEnd"] ?? 0) - NowSeconds) + seconds;
            state["premiumTimeEnd"] = NowSeconds + (long)state["premiumTimeRemaining"];
            AddTo(state, "totalPremiumTimeGifted", seconds);
        }

        // ---- gacha boxes ----

        private static readonly string[] BoxCategories = { "rewards", "cards", "feeders", "materials", "wildcards" };

        /// <summary>
        /// open_gacha_box {box}: one pull for the box's dip price. The prize is drawn among the
        /// items left (each counted as many times as it is left); a full box is filled from its
        /// config first, and an emptied box that resets is full again. A card prize is added to the
        /// player's cards (packSize copies); other prizes the client credits. Answers {prizes,
        /// added_cards, gems, box: {inProgress, items}}.
        /// </summary>
        private JObject OpenGachaBox(JObject args, JObject state)
        {
            string id = (string)args["box"];
            JObject config = Config("GachaBox", id) ?? new JObject();
            JObject shop = ShopState(state);
            JObject boxes = Dictionary(shop, "gachaBoxes");
            if (!(boxes[id] is JObject box) || (bool?)box["inProgress"] != true)
            {
                box = new JObject { ["inProgress"] = true, ["items"] = new JObject() };
                foreach (string category in BoxCategories)
                    box["items"][category] = new JObject((config[category.TrimEnd('s') + "Items"] as JArray ?? new JArray())
                        .Select(x => new JProperty((string)x["id"], (int?)x["quantity"] ?? 0)));
                boxes[id] = box;
            }
            int price = (int?)config["dipPrice"] ?? 0;
            AddTo(state, "gems", -price);

            var left = BoxCategories.SelectMany(c => ((JObject)box["items"][c] ?? new JObject()).Properties().Select(p => (category: c, prop: p)))
                .Where(x => (int)x.prop.Value > 0).ToList();
            var prizes = new JArray();
            var added = new JArray();
            if (left.Count > 0)
            {
                int roll = ShopRandom.Next(left.Sum(x => (int)x.prop.Value));
                var prize = left.First(x => (roll -= (int)x.prop.Value) < 0);
                prize.prop.Value = (int)prize.prop.Value - 1;
                prizes.Add(prize.prop.Name);
                JObject item = (config["cardItems"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(x => (string)x["id"] == prize.prop.Name);
                if (prize.category == "cards" && item != null)
                {
                    for (int i = 0; i < ((int?)item["packSize"] ?? 1); i++)
                        added.Add(AddCard(state, (string)item["itemId"]));
                }
                if (left.Sum(x => (int)x.prop.Value) == 0 && (bool?)config["resetOnEmpty"] == true)
                    box["inProgress"] = false;
            }
            return new JObject { ["prizes"] = prizes, ["added_cards"] = added, ["gems"] = price, ["box"] = box.DeepClone() };
        }

        // ---- real-money offers ----

        /// <summary>Whether the store's receipt names the offer's product (a test's own purchase makes it).</summary>
        private static bool Paid(JObject args, JObject offer)
        {
            try
            {
                return offer != null && !string.IsNullOrEmpty((string)args["signature"])
                    && (string)JObject.Parse((string)args["receipt"] ?? "{}")["productId"] == (string)offer["iap"];
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// buy_gem_offer {offer, receipt, signature, store, publisher}: a paid receipt credits the
        /// offer's gems and its premium time prize. Answers {retry, gems, premiumTimeEnd,
        /// premiumTimeRemaining, premiumTimeGifted}.
        /// </summary>
        private JObject BuyGemOffer(JObject args, JObject state)
        {
            string id = (string)args["offer"];
            JObject offer = Config("GemOffer", id);
            var reply = new JObject { ["retry"] = true, ["gems"] = 0 };
            if (Paid(args, offer))
            {
                int gems = (int?)offer["quantity"] ?? 0;
                AddTo(state, "gems", gems);
                AddTo(state, "totalGemsBought", gems);
                AddPurchasedOffer(state, id);
                string prize = (string)offer["premiumTimePrize"];
                if (!string.IsNullOrEmpty(prize))
                {
                    AddPremiumTime(state, prize, 1);
                    reply["premiumTimeGifted"] = prize;
                }
                reply["retry"] = false;
                reply["gems"] = gems;
            }
            reply["premiumTimeEnd"] = (long?)state["premiumTimeEnd"] ?? 0;
            reply["premiumTimeRemaining"] = (long?)state["premiumTimeRemaining"] ?? 0;
            return reply;
        }

        /// <summary>
        /// buy_subscription_offer: a paid receipt starts the subscription, its gems collectable at
        /// once. Answers {retry}.
        /// </summary>
        private JObject BuySubscriptionOffer(JObject args, JObject state)
        {
            string id = (string)args["offer"];
            JObject offer = Config("GemSubscriptionOffer", id);
            if (!Paid(args, offer))
                return new JObject { ["retry"] = true };
            AddPurchasedOffer(state, id);
            state["subscription"] = new JObject
            {
                ["subscription"] = id,
                ["collect"] = true,
                ["secondsToSubscriptionEnd"] = (long?)offer["durationInSeconds"] ?? 0,
                ["secondsToNextCollection"] = 0L,
            };
            return new JObject { ["retry"] = false };
        }

        /// <summary>collect_subscription: the day's gems of the subscription, if they are due. Answers {gems}.</summary>
        private JObject CollectSubscription(JObject args, JObject state)
        {
            JObject subscription = state["subscription"] as JObject;
            JObject offer = Config("GemSubscriptionOffer", (string)subscription?["subscription"]);
            if (offer == null || (bool?)subscription["collect"] != true)
                return new JObject { ["gems"] = 0 };
            int gems = (int?)offer["quantity"] ?? 0;
            AddTo(state, "gems", gems);
            AddTo(state, "totalGemsBought", gems);
            subscription["collect"] = false;
            subscription["secondsToNextCollection"] = (long?)offer["collectionIntervalInSeconds"] ?? 0;
            return new JObject { ["gems"] = gems };
        }

        /// <summary>
        /// buy_special_offer: a paid receipt gives the offer's content (its cards added, its
        /// currencies credited) and ends the offer. Answers {retry, added_cards}.
        /// </summary>
        private JObject BuySpecialOffer(JObject args, JObject state)
        {
            string id = (string)args["offer"];
            JObject offer = Config("SpecialOffer", id);
            var added = new JArray();
            if (!Paid(args, offer))
                return new JObject { ["retry"] = true, ["added_cards"] = added };
            foreach (JObject container in With(offer, "RewardContainer"))
            {
                int quantity = (int?)container["quantity"] ?? 1;
                if ((string)container["type"] == "Card")
                {
                    for (int i = 0; i < quantity; i++)
                        added.Add(AddCard(state, (string)container["card"]));
                }
                else if ((string)container["type"] == "Reward")
                {
                    GiveCurrency(state, WithId(offer, (string)container["basicReward"]), quantity);
                }
            }
            AddPurchasedOffer(state, id);
            (ShopState(state)["specialOffers"] as JObject)?.Remove(id);
            return new JObject { ["retry"] = false, ["added_cards"] = added };
        }

        // ---- gold conversion ----

        /// <summary>convert_gold {multi}: the rate's gems bought into its gold. Answers {gold, gems}.</summary>
        private static JObject ConvertGold(JObject args, JObject state)
        {
            JObject rates = Section(state, "goldConversion");
            bool multi = (bool?)args["multi"] ?? false;
            int gold = (int?)rates[multi ? "multiGold" : "gold"] ?? 0;
            int gems = (int?)rates[multi ? "multiGems" : "gems"] ?? 0;
            AddTo(state, "gold", gold);
            AddTo(state, "gems", -gems);
            return new JObject { ["gold"] = gold, ["gems"] = gems };
        }
    }
}

using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>What several areas' tests share: the player's heroes in the server's data, and a battle played on.</summary>
    public static class Shared
    {
        public static void AddCard(GameServer.Server server, string config_id, string id, int level)
        {
            ((JArray)server.PlayerState["cards"]).Add(new JObject
            {
                ["configId"] = config_id, ["id"] = id, ["level"] = level, ["experience"] = 0, ["evolutionLevel"] = 0,
                ["addedTime"] = 0, ["isNew"] = false, ["evolutionResults"] = new JObject(),
            });
        }

        /// <summary>A hero the player already has, with a deck of new copies of its cards.</summary>
        public static void AddHero(GameServer.Server server, string id, int level, params string[] cards)
        {
            JArray deck = new JArray();
            foreach (string card in cards)
            {
                string card_id = id + "_" + card;
                AddCard(server, card, card_id, 0);
                deck.Add(card_id);
            }
            ((JArray)server.PlayerState["archetypes"]).Add(new JObject
            {
                ["id"] = id, ["level"] = level, ["experience"] = 0, ["abilityLevels"] = new JObject(), ["deck"] = deck,
            });
        }

        /// <summary>Plays the battle on (it needs no server) until the condition holds.</summary>
        public static bool Fight(Func<bool> until, float seconds = 60f)
        {
            return PlayerLoop.RunUntil(until, (int)(seconds * 60f), 1f / 60f, false);
        }
    }
}

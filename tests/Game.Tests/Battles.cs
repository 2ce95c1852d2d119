extern alias game;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>What the tests of several areas share: a battle's taps and what it shows, heroes given to the player.</summary>
    public static class Battles
    {
        /// <summary>Drags a card of the hero's hand onto the target's panel.</summary>
        public static void Play(Combatant hero, string title, Combatant target)
        {
            Assert.True(Fight(() => ReadyToPlay(hero) && Card(hero, title) != null && Card(hero, title).GetComponent<Button>().interactable));
            CardButton card = Card(hero, title);
            CardButtonMovement movement = card.GetComponent<CardButtonMovement>();
            PointerEventData pointer = new PointerEventData(EventSystem.current) { position = card.transform.position };
            movement.OnBeginDrag(pointer);
            pointer.position = target.UI.transform.position;
            movement.OnDrag(pointer);
            movement.OnEndDrag(pointer);
            Assert.Equal(title, hero.CardInPlay.Title);
        }

        /// <summary>The card of the hero's hand with the title, if it holds one.</summary>
        public static CardButton Card(Combatant hero, string title)
        {
            return hero.CardUI.GetComponentsInChildren<CardButton>(true).FirstOrDefault(x => x.Card && x.Card.Title == title);
        }

        /// <summary>Looks at the completion screen a moment, closes it and waits for the map.</summary>
        public static void Continue(GameHost game)
        {
            game.RunUntil(() => false, 1.5f);
            BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
        }

        /// <summary>Plays the battle on (it needs no server) until the condition holds.</summary>
        public static bool Fight(Func<bool> until, float seconds = 60f)
        {
            return PlayerLoop.RunUntil(until, (int)(seconds * 60f), 1f / 60f, false);
        }

        public static Combatant Hero(string title)
        {
            return BattleGame.Instance.Combatants.Single(x => x.Faction == Faction.Player && x.Title == title);
        }

        public static List<Combatant> Enemies()
        {
            return BattleGame.Instance.GetEnemies(Faction.Player);
        }

        public static int Health(Combatant combatant)
        {
            return combatant.GetComponent<HealthComponent>().CurrentHealth;
        }

        public static bool ReadyToPlay(Combatant hero)
        {
            return BattleGame.Instance != null && BattleGame.Instance.IsCombatantReadyToPlayCard(hero) && hero.CardUI.IsInState(CombatantCardUI.State.Showing);
        }

        // ---- the server's state ----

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
    }
}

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
    /// <summary>
    /// The player's taps in a battle and what the battle shows, for the tests of every area that
    /// fights one: a campaign dungeon entered from the map, a card dragged onto its target, the
    /// completion screen closed, the server's data for the player set before the game logs in.
    /// </summary>
    public static class Battles
    {
        // ---- the player's taps ----

        /// <summary>Boots to the map, opens the campaign location, picks the dungeon and enters it with the team.</summary>
        public static void Enter(GameHost game, string dungeon)
        {
            game.BootToMap();
            WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<CampaignNodeUI>().Any(x => x.Dungeon.Id == dungeon), 5f));
            UnityEngine.Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon.Id == dungeon).GetComponent<Button>().onClick.Invoke();
            game.RunUntil(() => false, 0.2f);
            FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
            Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
        }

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

        /// <summary>Taps the button of that name under the object.</summary>
        public static void Tap(Component parent, string name)
        {
            parent.transform.Find(name).GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>Looks at the completion screen a moment, closes it and waits for the map.</summary>
        public static void Continue(GameHost game)
        {
            game.RunUntil(() => false, 1.5f);
            BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
        }


        /// <summary>The mage joins the knight (with its cards, under ids of their own, and its place in the team), and both heroes' traits are open.</summary>
        public static void TwoHeroesWithTraits(JObject state)
        {
            JArray cards = (JArray)state["cards"];
            foreach (string[] card in new[] { new[] { "mage_bolt", "card_mage_bolt" }, new[] { "mage_ward", "card_mage_ward" }, new[] { "mage_frost", "card_mage_frost" } })
            {
                JObject copy = (JObject)cards[0].DeepClone();
                copy["id"] = card[0];
                copy["configId"] = card[1];
                cards.Add(copy);
            }
            JArray heroes = (JArray)state["archetypes"];
            heroes[0]["abilityLevels"] = new JObject { ["ability_knight_trait"] = 0 };
            heroes.Add(new JObject { ["id"] = "hero_mage", ["level"] = 0, ["experience"] = 0, ["abilityLevels"] = new JObject { ["ability_mage_trait"] = 0 }, ["deck"] = new JArray("mage_bolt", "mage_ward", "mage_frost") });
            state["teamOrders"]["Campaign"] = new JArray("hero_knight", "hero_mage");
        }

        /// <summary>The server's data for the player, before the game logs in.</summary>
        public static void Server(GameHost game, Action<JObject> change)
        {
            lock (game.Server.SyncRoot)
            {
                change(game.Server.PlayerState);
            }
        }

        // ---- what the battle shows ----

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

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
    /// <summary>The taps that take a test into a dungeon from the map and fight it, and what the battle shows.</summary>
    internal static class Battles
    {
        // ---- the player's taps ----

        /// <summary>Boots to the map, opens the campaign location, picks the dungeon and enters it with the team.</summary>
        internal static void Enter(GameHost game, string dungeon)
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
        internal static void Play(Combatant hero, string title, Combatant target)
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
        internal static CardButton Card(Combatant hero, string title)
        {
            return hero.CardUI.GetComponentsInChildren<CardButton>(true).FirstOrDefault(x => x.Card && x.Card.Title == title);
        }

        /// <summary>Looks at the completion screen a moment, closes it and waits for the map.</summary>
        internal static void Continue(GameHost game)
        {
            game.RunUntil(() => false, 1.5f);
            BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
        }

        /// <summary>The mage joins the knight (with its cards and its place in the team), and both heroes' traits are open.</summary>
        internal static void TwoHeroesWithTraits(JObject state)
        {
            JArray cards = (JArray)state["cards"];
            foreach (string[] card in new[] { new[] { "c4", "card_mage_bolt" }, new[] { "c5", "card_mage_ward" }, new[] { "c6", "card_mage_frost" } })
            {
                JObject copy = (JObject)cards[0].DeepClone();
                copy["id"] = card[0];
                copy["configId"] = card[1];
                cards.Add(copy);
            }
            JArray heroes = (JArray)state["archetypes"];
            heroes[0]["abilityLevels"] = new JObject { ["ability_knight_trait"] = 0 };
            heroes.Add(new JObject { ["id"] = "hero_mage", ["level"] = 0, ["experience"] = 0, ["abilityLevels"] = new JObject { ["ability_mage_trait"] = 0 }, ["deck"] = new JArray("c4", "c5", "c6") });
            state["teamOrders"]["Campaign"] = new JArray("hero_knight", "hero_mage");
        }

        /// <summary>The server's data for the player, before the game logs in.</summary>
        internal static void Server(GameHost game, Action<JObject> change)
        {
            lock (game.Server.SyncRoot)
            {
                change(game.Server.PlayerState);
            }
        }

        // ---- what the battle shows ----

        /// <summary>Plays the battle on (it needs no server) until the condition holds.</summary>
        internal static bool Fight(Func<bool> until, float seconds = 60f)
        {
            return PlayerLoop.RunUntil(until, (int)(seconds * 60f), 1f / 60f, false);
        }

        internal static Combatant Hero(string title)
        {
            return BattleGame.Instance.Combatants.Single(x => x.Faction == Faction.Player && x.Title == title);
        }

        internal static List<Combatant> Enemies()
        {
            return BattleGame.Instance.GetEnemies(Faction.Player);
        }

        internal static int Health(Combatant combatant)
        {
            return combatant.GetComponent<HealthComponent>().CurrentHealth;
        }

        internal static bool ReadyToPlay(Combatant hero)
        {
            return BattleGame.Instance != null && BattleGame.Instance.IsCombatantReadyToPlayCard(hero) && hero.CardUI.IsInState(CombatantCardUI.State.Showing);
        }
    }
}

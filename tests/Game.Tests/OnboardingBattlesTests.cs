extern alias game;
using System.Linq;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>
    /// The guided tutorial's scripted battles and dungeon steps, from a new player past the
    /// campaign's introduction: the second battle with its fixed deck and its one card shown, the
    /// dungeon list skipped and replays locked until the meadow is done, each step's reward and the
    /// next step begun.
    /// </summary>
    public class OnboardingBattlesTests
    {
        const string A = "onboarding_second_dungeon_a", B = "onboarding_second_dungeon_b", Skip = "onboarding_skip_dungeon_list", Replay = "onboarding_replay_dungeon_locked";

        [Fact]
        public void TheScriptedBattlesAndTheDungeonStepsRunFromTheMapInTheGraphsOrder()
        {
            using (GameHost game = new GameHost(null, "fresh_player.json"))
            {
                // Past the first battle (the meadow's first dungeon won) and the map's and campaign's introductions.
                Battles.Server(game, s =>
                {
                    s["onboardingSteps"] = new JArray("onboarding_elemental_first_dungeon", "onboarding_map_intro", "onboarding_campaign_intro");
                    s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 };
                    s["completedDungeons"] = new JArray("dungeon_meadow_1");
                });
                game.BootToMap();
                Assert.Equal("Inactive", State(A));
                Assert.False(FrontEnd.Instance.mailBoxSideButton.GetComponentInChildren<Button>(true).interactable);

                // The location skips its list: the next dungeon's team is chosen at once, and its battle uses the step's deck.
                MapTests.Tap(FrontEnd.MapLocation.Campaign);
                Assert.True(game.RunUntil(() => WorldMap.Instance.Campaign, 5f));
                WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "ChooseTeam", 5f));
                Assert.Equal("dungeon_meadow_2", FrontEnd.Instance.dungeonsUI.Dungeon.Id);
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => State(A) == "DragFirstCard" && OnboardingManager.Instance.ActiveMessage != null, 30f));
                Assert.Equal("The goblin's speed is shown above him. Play a faster card.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Combatant hero = BattleGame.Instance.Combatants.Single(x => x.Faction == Faction.Player);
                Assert.True(game.RunUntil(() => Battles.ReadyToPlay(hero), 10f));
                Assert.Equal(new[] { "CARD_KNIGHT_CHARGE" }, Shown(hero).Select(x => x.Card.Title));
                PlayCard(game, hero);
                Assert.Equal("WaitForFirstCard", State(A));
                Assert.True(game.RunUntil(() => State(A) == "AfterFirstCard", 20f));
                Assert.Equal("Now finish the fight.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Assert.Equal(3, Shown(hero).Count());
                Fight(game, hero);

                // Won: the step is done and its card given; the completion screen's tap shows the outro, whose OK ends the dungeon.
                Assert.Equal("WaitForBattleOver", State(A));
                Assert.True(game.RunUntil(() => Steps(game).Contains(A) && Session.Instance.Player.Collection.Any(x => x.Id == "card_knight_cleave"), 5f));
                BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Outro", State(A));
                Assert.Equal("Another dungeon cleared!", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
                Assert.Null(Child(A));
                // The meadow done, replays are allowed and the forest is open (the list is no longer skipped); the next battle waits for the forest.
                Assert.True(game.RunUntil(() => Child(Replay) == null && Child(Skip) == null, 5f));
                Assert.True(game.RunUntil(() => Steps(game).Contains(Replay) && Steps(game).Contains(Skip), 5f));
                Assert.True(Child(B).gameObject.activeSelf);
                Assert.DoesNotContain(game.Errors, e => e.Contains("Onboarding"));
            }
        }

        // ---- the player's taps ----

        /// <summary>The cards of the hero's hand the player sees (the step hides the others).</summary>
        static CardButton[] Shown(Combatant hero)
        {
            return hero.CardUI.CardSlots.Where(x => x.CardUI && x.CardUI.Card && !x.EmptyImage.activeSelf).Select(x => x.CardUI.GetComponent<CardButton>()).ToArray();
        }

        /// <summary>Drags the hero's strongest card shown (the fast charge, then the strike) onto a living enemy, once the hero is ready.</summary>
        static void PlayCard(GameHost game, Combatant hero)
        {
            Assert.True(Battles.Fight(() => Battles.ReadyToPlay(hero) && Playable(hero) != null, 20f));
            CardButton card = Playable(hero);
            CardButtonMovement movement = card.GetComponent<CardButtonMovement>();
            PointerEventData pointer = new PointerEventData(EventSystem.current) { position = card.transform.position };
            movement.OnBeginDrag(pointer);
            pointer.position = Battles.Enemies().First(x => Battles.Health(x) > 0).UI.transform.position;
            movement.OnDrag(pointer);
            movement.OnEndDrag(pointer);
        }

        static CardButton Playable(Combatant hero)
        {
            return Shown(hero).Where(x => x.GetComponent<Button>().interactable).OrderBy(x => x.Card.Title == "CARD_KNIGHT_CHARGE" ? 0 : x.Card.Title == "CARD_KNIGHT_STRIKE" ? 1 : 2).FirstOrDefault();
        }

        /// <summary>Plays the battle on until its completion screen shows.</summary>
        static void Fight(GameHost game, Combatant hero)
        {
            for (int turn = 0; turn < 30 && !BattleGame.Instance.completionUI.gameObject.activeSelf; turn++)
            {
                Assert.True(game.RunUntil(() => BattleGame.Instance.completionUI.gameObject.activeSelf || Battles.ReadyToPlay(hero) && Playable(hero) != null, 20f));
                if (!BattleGame.Instance.completionUI.gameObject.activeSelf)
                {
                    PlayCard(game, hero);
                    game.RunUntil(() => BattleGame.Instance.completionUI.gameObject.activeSelf || !Battles.ReadyToPlay(hero), 5f);
                }
            }
            Assert.True(DungeonFlow.Instance.Success);
        }

        // ---- what the game and the server hold ----

        /// <summary>The manager's copy of a step (null once done), active or waiting for its unlock.</summary>
        static OnboardingStep Child(string id)
        {
            return OnboardingManager.Instance.GetComponentsInChildren<OnboardingStep>(true).FirstOrDefault(x => x && x.Id == id);
        }

        static string State(string id)
        {
            OnboardingStep step = Child(id);
            return step == null ? null : step.GetComponent<StateMachine>().CurrentState;
        }

        static string[] Steps(GameHost game)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.PlayerState["onboardingSteps"].Values<string>().ToArray();
            }
        }
    }
}

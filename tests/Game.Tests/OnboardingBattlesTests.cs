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
    /// dungeon list skipped and replays locked until the meadow is done, the forest's battle with its
    /// card tapped before it is dragged and its taunting goblin missing; each step's reward and the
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
                Assert.Equal("Inactive", State(B));

                // The forest's battle: its conversation, then only the shield wall is shown, locked until it is tapped.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive", 5f));
                WorldMap.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence.Id == "sequence_forest").SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                Assert.True(game.RunUntil(() => Object.FindObjectsOfType<CampaignNodeUI>().Any(x => x.Dungeon.Id == "dungeon_forest_1"), 5f));
                Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon.Id == "dungeon_forest_1").GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "ChooseTeam", 5f));
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => State(B) == "PreIntro" && OnboardingManager.Instance.ActiveConversation != null, 30f));
                hero = BattleGame.Instance.Combatants.Single(x => x.Faction == Faction.Player);
                Assert.Empty(Shown(hero));
                Talk(game);
                Assert.True(game.RunUntil(() => State(B) == "Intro" && OnboardingManager.Instance.ActiveMessage != null && Battles.ReadyToPlay(hero) && Shown(hero).All(x => x.GetComponent<Button>().interactable), 10f));
                Assert.Equal("See the mark on this card? Tap it to see what it does.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                CardButton wall = Shown(hero).Single();
                Assert.Equal("CARD_KNIGHT_SHIELD_WALL", wall.Card.Title);
                Assert.True(wall.DisableDrag);
                Assert.NotNull(wall.StatusIcons.transform.GetChild(0).GetComponent<UIPulse>());
                wall.GetComponent<CardButtonMovement>().OnPointerUp(new PointerEventData(EventSystem.current));
                Assert.Equal("DragFirstCard", State(B));
                Assert.Equal("It shields your whole team. Drag it onto your hero before the goblin that taunts you swings.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Assert.False(wall.DisableDrag);
                Assert.Equal(new[] { 1, 0 }, Battles.Enemies().Select(x => x.GetActiveEffectsOfType<Taunt>(false).Count));

                // The taunting goblin misses; the other one taunts next, and the fight is finished.
                PlayCard(game, hero);
                Assert.Equal("WaitForFirstCard", State(B));
                Assert.True(game.RunUntil(() => State(B) == "EnemyMissed", 20f));
                Assert.Equal(100, Battles.Health(hero));
                Assert.Equal("He missed! Now the other goblin taunts you. Play your next card.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Assert.Equal(new[] { 0, 1 }, Battles.Enemies().Select(x => x.GetActiveEffectsOfType<Taunt>(false).Count));
                Fight(game, hero);
                Assert.Equal("WaitForBattleOver", State(B));
                Assert.True(game.RunUntil(() => Steps(game).Contains(B), 5f));

                // The completion screen's tap plays the outro's conversation, which takes the player back; hiring the first hero begins.
                BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Outro", State(B));
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
                Assert.Null(Child(B));
                Assert.True(Child("onboarding_hire_bree").gameObject.activeSelf);
                Assert.Empty(game.Errors);
            }
        }

        // ---- the player's taps ----

        /// <summary>Taps through the conversation on screen until it has closed.</summary>
        static void Talk(GameHost game)
        {
            ConversationUI conversation = OnboardingManager.Instance.ActiveConversation;
            Button tap = conversation.transform.Find("TapAnywhere").GetComponent<Button>();
            for (int line = 0; line < 10 && ReferenceEquals(OnboardingManager.Instance.ActiveConversation, conversation); line++)
            {
                game.RunUntil(() => false, 0.5f);
                tap.onClick.Invoke();
            }
            Assert.True(game.RunUntil(() => !ReferenceEquals(OnboardingManager.Instance.ActiveConversation, conversation), 5f));
        }

        /// <summary>The cards of the hero's hand the player sees (the step hides the others).</summary>
        static CardButton[] Shown(Combatant hero)
        {
            return hero.CardUI.CardSlots.Where(x => x.CardUI && x.CardUI.Card && !x.EmptyImage.activeSelf).Select(x => x.CardUI.GetComponent<CardButton>()).ToArray();
        }

        /// <summary>Drags the hero's strongest card shown (the fast charge, then the strike) onto its target, once the hero is ready.</summary>
        static void PlayCard(GameHost game, Combatant hero)
        {
            Assert.True(Battles.Fight(() => Battles.ReadyToPlay(hero) && Playable(hero) != null, 20f));
            CardButton card = Playable(hero);
            CardButtonMovement movement = card.GetComponent<CardButtonMovement>();
            PointerEventData pointer = new PointerEventData(EventSystem.current) { position = card.transform.position };
            movement.OnBeginDrag(pointer);
            // A defence card is dropped on the hero, an attack on the goblin that taunts, or the first one standing.
            Combatant target = Battles.Enemies().Where(x => Battles.Health(x) > 0).OrderBy(x => x.GetActiveEffectsOfType<Taunt>(false).Count > 0 ? 0 : 1).First();
            pointer.position = card.Card.CardType == Card.ECardType.Defense ? hero.UI.transform.position : target.UI.transform.position;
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

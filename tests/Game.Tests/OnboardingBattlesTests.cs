extern alias game;
using System.Linq;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.OnboardingTests;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>
    /// The guided tutorial's scripted battles and dungeon steps in the graph's order: from a new
    /// player past the campaign's introduction, the second battle with its fixed deck and its one
    /// card shown, the dungeon list skipped and replays locked until the meadow is done, the forest's
    /// battle with its card tapped before it is dragged and its taunting goblin missing; once Bree is
    /// hired, the elements' battle; past the heroes' steps, the forest's introduction, the elite tab
    /// and the forest kept shut until a card is upgraded. Each step's reward, and the next step begun.
    /// </summary>
    public class OnboardingBattlesTests
    {
        const string A = "onboarding_second_dungeon_a", B = "onboarding_second_dungeon_b", Skip = "onboarding_skip_dungeon_list", Replay = "onboarding_replay_dungeon_locked",
            Elements = "onboarding_elements_intro", DungeonIntro = "onboarding_dungeon_intro", Elite = "onboarding_elite", Lock = "onboarding_lock_dungeon_until_quest";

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
                Assert.Equal("The ogre's speed is shown above him. Play a faster card.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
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
                game.Settle();
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive", 5f));
                OpenForest(game);
                Node("dungeon_forest_1").onClick.Invoke();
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

            // Bree hired (the steps between are the heroes' and cards'): the next battle, whichever, introduces the elements.
            using (GameHost game = new GameHost(null, "fresh_player.json"))
            {
                Battles.Server(game, s =>
                {
                    s["onboardingSteps"] = new JArray("onboarding_elemental_first_dungeon", "onboarding_map_intro", "onboarding_campaign_intro", A, B, Skip, Replay, "onboarding_hire_bree");
                    s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1, ["dungeon_meadow_2"] = 1, ["dungeon_forest_1"] = 1 };
                    Battles.AddHero(game.Server, "hero_mage", 0, "card_mage_bolt", "card_mage_frost", "card_mage_ward");
                    s["teamOrders"]["Campaign"] = new JArray("hero_knight", "hero_mage");
                });
                Battles.Enter(game, "dungeon_meadow_1");
                Assert.True(game.RunUntil(() => State(Elements) == "BreeIntro" && OnboardingManager.Instance.ActiveConversation != null, 10f));
                Combatant knight = Battles.Hero("HERO_KNIGHT");
                Assert.Empty(Shown(knight));
                Talk(game);
                Assert.Equal("Intro", State(Elements));
                Talk(game);
                Assert.True(game.RunUntil(() => State(Elements) == "DragCard" && OnboardingManager.Instance.ActiveMessage != null, 5f));
                Assert.Equal("Your enemy's weaknesses are shown above it. Drag this card onto it.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                // The step's deck, of which only the second card is shown.
                Assert.Equal(new[] { "CARD_MAGE_BOLT", "CARD_MAGE_FROST", "CARD_MAGE_WARD" }, knight.CardUI.CardSlots.Select(x => x.CardUI.Card.Title));
                Assert.Equal(new[] { "CARD_MAGE_FROST" }, Shown(knight).Select(x => x.Card.Title));
                PlayCard(game, knight);
                Assert.True(game.RunUntil(() => State(Elements) == "Outro", 10f));
                Assert.Equal("Well aimed! Now play the rest of your cards as you see fit.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Combatant mage = Battles.Hero("HERO_MAGE");
                Assert.Equal(3, Shown(mage).Length);
                PlayCard(game, mage);
                Assert.True(game.RunUntil(() => Child(Elements) == null, 1f));
                Assert.True(game.RunUntil(() => Steps(game).Contains(Elements), 5f));
                Assert.Empty(game.Errors);
            }

            // Past every step before the forest's introduction (the quest the lock waits for still to do).
            using (GameHost game = new GameHost())
            {
                Battles.Server(game, s =>
                {
                    s["onboardingSteps"] = new JArray(s["onboardingSteps"].Values<string>().Where(x => x != DungeonIntro && x != Elite && x != Lock));
                    s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1, ["dungeon_meadow_2"] = 1, ["dungeon_forest_1"] = 1 };
                    s["missions"]["quests"] = new JArray(new JObject { ["id"] = "quest_upgrade_card", ["objectives"] = new JArray(new JObject { ["configId"] = "objective_quest_upgrade_card", ["progress"] = 0 }) });
                });
                game.BootToMap();

                // The forest opened: its introduction, which unlocks the elite's step and the lock.
                MapTests.Tap(FrontEnd.MapLocation.Campaign);
                Assert.True(game.RunUntil(() => WorldMap.Instance.Campaign, 5f));
                OpenForest(game);
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                Assert.Null(Child(DungeonIntro));
                Assert.True(game.RunUntil(() => Steps(game).Contains(DungeonIntro), 5f));
                Assert.True(Child(Elite).gameObject.activeSelf && Child(Lock).gameObject.activeSelf);

                // Opened again, its beaten dungeon shows on elite with the step's message; its OK ends the step.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive", 5f));
                OpenForest(game);
                Assert.Equal("Active", State(Elite));
                Assert.Equal(DungeonBase.EDungeonDifficulty.ELITE, DungeonFlow.Instance.Difficulty);
                Assert.Equal("You have beaten this dungeon. Play it again on Elite: tougher foes, better rewards.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Child(Elite) == null, 1f));
                Assert.True(game.RunUntil(() => Steps(game).Contains(Elite), 5f));

                // The forest's dungeon stays shut, with the lock's message, until a card is upgraded.
                Node("dungeon_forest_1").onClick.Invoke();
                Assert.Equal("DungeonList", FrontEnd.Instance.dungeons.CurrentState);
                Assert.Equal("Not so fast! Upgrade a card first: your quests show you how.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();
                Assert.Null(OnboardingManager.Instance.ActiveMessage);
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive", 5f));
                FrontEnd.Instance.cardManagementButton.GetComponent<Button>().onClick.Invoke();
                CardManagement.Instance.collectionButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                HeroTests.CardIn(CardManagement.Instance.collectionScreenCollectionList, "c1").GetComponent<Button>().onClick.Invoke();
                CardManagement.Instance.cardDetails.GetComponentInChildren<CardDetails>(true).upgradeButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("Upgrade", CardManagement.Instance.SM.CurrentState);
                HeroTests.Feed(CardManagement.Instance.upgradeUI, 2);
                CardManagement.Instance.upgradeUI.confirmButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => QuestManager.Instance.ActiveQuests.Single(x => x.Id == "quest_upgrade_card").Complete, 5f));
                // Back to the map: the upgrade's results, the collection's back button, the heroes' back button.
                for (int back = 0; back < 6 && CardManagement.Instance.IsOpen(); back++)
                {
                    string screen = CardManagement.Instance.SM.CurrentState;
                    if (screen == "Collection")
                    {
                        CardManagement.Instance.collectionBackButton.onClick.Invoke();
                    }
                    else if (screen == "ChooseHero")
                    {
                        CardManagement.Instance.backButton.onClick.Invoke();
                    }
                    else
                    {
                        PlayerLoop.PressKey(KeyCode.Escape);
                    }
                    game.RunUntil(() => false, 0.5f);
                }
                Assert.False(CardManagement.Instance.IsOpen());
                OpenForest(game);
                Node("dungeon_forest_1").onClick.Invoke();
                Assert.Equal("ChooseTeam", FrontEnd.Instance.dungeons.CurrentState);
                Assert.True(game.RunUntil(() => Child(Lock) == null, 1f));
                Assert.True(game.RunUntil(() => Steps(game).Contains(Lock), 5f));
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>Taps the forest's location on the campaign map; its dungeon screen opens.</summary>
        static void OpenForest(GameHost game)
        {
            WorldMap.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence.Id == "sequence_forest").SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "DungeonList" && Object.FindObjectsOfType<CampaignNodeUI>().Any(x => x.Dungeon.Id == "dungeon_forest_1"), 5f));
        }

        static Button Node(string dungeon)
        {
            return Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon.Id == dungeon).GetComponent<Button>();
        }

        // ---- the player's taps ----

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

        static string[] Steps(GameHost game)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.PlayerState["onboardingSteps"].Values<string>().ToArray();
            }
        }
    }
}

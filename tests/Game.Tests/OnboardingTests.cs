extern alias game;
using System;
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
    /// The guided tutorial of a new player (data/fresh_player.json): the first scripted battle from
    /// the first start, the map's introduction with its reward and the step it unlocks, the
    /// campaign kept locked until its step opens it, the rating prompt at the prologue's end, and the
    /// knight's pack at its price while no pack step guides to it (free while its step does).
    /// </summary>
    public class OnboardingTests
    {
        const string First = "onboarding_elemental_first_dungeon", MapIntroStep = "onboarding_map_intro", Campaign = "onboarding_campaign_intro", Rating = "onboarding_bree_to_knolls_wood",
            Collect = "onboarding_collect_quest_rewards";

        [Fact]
        public void ANewPlayersFirstStartPlaysTheScriptedFirstBattleAndReturnsToTheMap()
        {
            using (GameHost game = new GameHost(null, "fresh_player.json"))
            {
                game.BootToLoggedIn();
                // The map opens for the session, and the first battle starts from it with Amethyst's apology.
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && OnboardingManager.Instance.ActiveConversation != null, 30f));
                Assert.Equal("dungeon_meadow_1", DungeonFlow.Instance.Dungeon.Id);
                Assert.True(game.RunUntil(() => Line(OnboardingManager.Instance.ActiveConversation) != "", 5f));
                Assert.Equal("Forgive me, hero. The goblins came while I slept, and the meadow is theirs.", Line(OnboardingManager.Instance.ActiveConversation));
                Talk(game);
                Assert.True(game.RunUntil(() => State(First) == "Intro" && OnboardingManager.Instance.ActiveConversation != null, 10f));
                Talk(game);

                // The fixed deck; the first prompt asks for a card, and each card played moves the script on.
                Combatant hero = BattleGame.Instance.Combatants.Single(x => x.Faction == Faction.Player);
                Assert.Equal(new[] { "CARD_KNIGHT_STRIKE", "CARD_KNIGHT_CHARGE", "CARD_KNIGHT_GUARD" }, hero.CardUI.GetComponentsInChildren<CardButton>(true).Where(x => x.Card).Select(x => x.Card.Title));
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveMessage != null, 5f));
                Assert.Equal("Drag this card onto the goblin to attack it.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                PlayCard(game, hero);
                Assert.Equal("WaitForFirstCard", State(First));
                Assert.True(game.RunUntil(() => State(First) == "DragSecondCard", 20f));
                Assert.Equal("This card is faster than the goblin's. Drag it onto him before he strikes.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                for (int turn = 0; turn < 20 && State(First) != "GiveDungeonRewards"; turn++)
                {
                    PlayCard(game, hero);
                    game.RunUntil(() => State(First) == "GiveDungeonRewards" || Battles.ReadyToPlay(hero), 20f);
                }

                // Won: the step is done with the server, the completion screen's tap plays the outro, and the map opens.
                Assert.True(game.RunUntil(() => State(First) == "GiveDungeonRewards" && BattleGame.Instance.completionUI.gameObject.activeSelf, 10f));
                BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Outro", State(First));
                Assert.False(BattleGame.Instance.completionUI.tapToContinue.activeSelf);
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
                Assert.Null(OnboardingManager.Instance.GetStep<ElementalFirstDungeon>());
                Assert.True(Session.Instance.Player.HasCompletedOnboardingStep(Resource(First)));
                Assert.True(game.RunUntil(() => Steps(game.Server).Contains(First), 5f));
                // The map's introduction begins once the first battle is behind the player.
                Assert.True(game.RunUntil(() => State(MapIntroStep) == "Intro", 10f));
                Assert.DoesNotContain(game.Errors, e => e.Contains("Onboarding"));
            }
        }

        [Fact]
        public void TheMapsIntroductionIsCompletedByOpeningAQuestGivesItsRewardAndBeginsTheCampaignsIntroduction()
        {
            using (GameHost game = Boot(First))
            {
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null, 10f));
                Assert.Equal("Intro", State(MapIntroStep));
                Talk(game);
                Assert.True(game.RunUntil(() => State(MapIntroStep) == "PromptQuest", 5f));
                Assert.Equal("Your quests tell you what to do next. Tap the quests button.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);

                // The quests: the screen's message, then a quest's details end the step.
                FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => State(MapIntroStep) == "QuestScreen", 5f));
                Assert.False(Child(Campaign).gameObject.activeSelf);
                Assert.Equal("Tap a quest to see what it asks and what it gives.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                game.RunUntil(() => false, 0.3f);
                int gold = Session.Instance.Player.Gold;
                QuestUI.Instance.questList.GetComponentsInChildren<QuestButton>().First(x => x.Quest != null).GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => Child(MapIntroStep) == null, 5f));

                // The step's reward (100 gold) reaches the player from the server's answer, and the campaign's step begins.
                Assert.True(game.RunUntil(() => Session.Instance.Player.Gold == gold + 100, 5f));
                lock (game.Server.SyncRoot)
                {
                    JObject command = (JObject)game.Server.ReceivedPackets.SelectMany(p => p["commands"]).Single(c => (string)c["cmd"] == "complete_onboarding_step");
                    Assert.Equal(MapIntroStep, (string)command["args"]["onboarding_step"]);
                    Assert.Equal(new[] { MapIntroStep + "_reward" }, command["args"]["reward_containers"].Values<string>());
                    Assert.Contains(MapIntroStep, Steps(game.Server));
                    Assert.Equal(gold + 100, (int)game.Server.PlayerState["gold"]);
                }
                Assert.True(Child(Campaign).gameObject.activeSelf);
                Assert.Equal("Inactive", State(Campaign));
                Assert.DoesNotContain(game.Errors, e => e.Contains("Onboarding"));
            }
        }

        [Fact]
        public void TheCampaignStaysLockedUntilItsIntroductionOpensItAndOpeningItsLocationEndsTheStep()
        {
            using (GameHost game = Boot(First, MapIntroStep))
            {
                // The step the map's introduction unlocked keeps the campaign locked: a tap only tells so.
                Assert.Equal("Inactive", State(Campaign));
                MapTests.Tap(FrontEnd.MapLocation.Campaign);
                Assert.Equal("Not yet! Follow the guide to open this place.", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                game.RunUntil(() => false, 0.5f);
                Assert.False(WorldMap.Instance.Campaign);

                // The quest screen closed, the campaign opens and is pointed at; its location opens the dungeon screen.
                FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => QuestUI.Instance.SM.CurrentState == "QuestList", 5f));
                QuestUI.Instance.backButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => State(Campaign) == "WorldMap", 5f));
                Assert.NotNull(WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign).GetComponent<UIPulse>());
                game.RunUntil(() => false, 0.5f);
                MapTests.Tap(FrontEnd.MapLocation.Campaign);
                Assert.True(game.RunUntil(() => WorldMap.Instance.Campaign && State(Campaign) == "CampaignMap", 5f));
                WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                Assert.True(game.RunUntil(() => Child(Campaign) == null, 5f));
                Assert.True(game.RunUntil(() => Steps(game.Server).Contains(Campaign), 5f));
                // Its follow-on steps begin: the second scripted battle waits for its dungeon.
                Assert.True(Child("onboarding_second_dungeon_a").gameObject.activeSelf);
                Assert.DoesNotContain(game.Errors, e => e.Contains("Onboarding"));
            }
        }

        [Fact]
        public void TheRatingPromptIsOfferedWhenThePrologueEnds()
        {
            // At the step before it in the graph's order: the steps before a quest's rewards collected done (the elements' battle
            // and the upgrade warnings still wait for theirs), the prologue's quests done by them and waiting for their collection.
            string[] prologue = { "quest_win_dungeon", "quest_hire_hero", "quest_buy_pack", "quest_upgrade_card" };
            using (GameHost game = Boot(new[] { First, MapIntroStep, Campaign, "onboarding_second_dungeon_a", "onboarding_skip_dungeon_list", "onboarding_replay_dungeon_locked",
                "onboarding_second_dungeon_b", "onboarding_hire_bree", "onboarding_buy_cards_bree", "onboarding_equip_cards_bree", "onboarding_upgrade_card", "onboarding_card_management_intro" }, s =>
            {
                s["missions"]["quests"] = new JArray(prologue.Select(q => new JObject { ["id"] = q, ["objectives"] = new JArray(new JObject { ["configId"] = "objective_" + q, ["progress"] = 1 }) }));
                s["showRatingPrompt"] = true;
            }))
            {
                // The quests collected: the first ends the step before it (which unlocks this one), the last the prologue.
                Assert.True(game.RunUntil(() => State(Collect) == "Intro", 5f));
                FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
                foreach (string id in prologue)
                {
                    Assert.True(game.RunUntil(() => QuestUI.Instance.SM.CurrentState == "QuestList", 5f));
                    game.RunUntil(() => false, 0.3f);
                    QuestUI.Instance.questList.GetComponentsInChildren<QuestButton>().First(x => x.Quest != null && x.Quest.Id == id).button.onClick.Invoke();
                    Assert.True(game.RunUntil(() => QuestUI.Instance.SM.CurrentState == "ShowRewards", 5f));
                    QuestUI.Instance.rewardsReceivedUI.tapToContinue.onClick.Invoke();
                    Assert.True(game.RunUntil(() => Child(Collect) == null && State(Rating) == "Inactive", 5f));
                }
                Assert.Equal(2, QuestManager.Instance.CurrentChapterNumber);

                // The quest screen closed puts it in rating mode.
                QuestUI.Instance.backButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => QuestUI.Instance.SM.CurrentState == "Inactive" && State(Rating) == "Active", 5f));
                Assert.True(RatingPrompt.Instance == null);

                // Back on the map (the calendar closed), the prologue is over: the prompt is offered and the step done.
                FrontEnd.Instance.calendarLoginSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                Assert.True(game.RunUntil(() => DailyLoginUI.Instance != null && DailyLoginUI.Instance.ui.activeInHierarchy, 5f));
                DailyLoginUI.Instance.Deactivate();
                Assert.True(game.RunUntil(() => RatingPrompt.Instance != null && Child(Rating) == null, 5f));
                Assert.True(game.RunUntil(() => Steps(game.Server).Contains(Rating), 5f));
                Assert.DoesNotContain(game.Errors, e => e.Contains("Onboarding"));
            }
        }

        [Fact]
        public void TheKnightsPackIsChargedAndDrawnFromItsLootTableWhileNoPackStepGuidesToIt()
        {
            // Just past the map's introduction: no pack step is active, and the pack shows its price.
            using (GameHost game = Boot(First, MapIntroStep))
            {
                OnboardingHeroesTests.OpenShop(game);
                ShopPackButton pack = OnboardingHeroesTests.Pack("pack_shop_knight");
                Assert.Equal("30", pack.inset.text);
                pack.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => CardOpeningUI.Instance != null && Session.Instance.Player.Gems == 20, 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(20, (int)game.Server.PlayerState["gems"]);
                    Assert.All(game.Server.PlayerState["cards"].Skip(3), x => Assert.StartsWith("card_shop_knight_", (string)x["configId"]));
                    Assert.Equal(5, game.Server.PlayerState["cards"].Count());
                }
                Assert.DoesNotContain(Session.Instance.Player.Collection, x => x.Id == "card_knight_fury");
            }

            // While its step guides to it (a returning player short of that step, the next chapter's quests on), with 10 gems: it reads 0 and comes with the step's card.
            using (GameHost game = new GameHost())
            {
                Battles.Server(game, s =>
                {
                    ((JArray)s["onboardingSteps"]).First(x => (string)x == "onboarding_buy_cards_monty").Remove();
                    s["missions"]["completedQuests"] = new JArray("quest_win_dungeon", "quest_hire_hero", "quest_upgrade_card", "quest_buy_pack");
                    s["gems"] = 10;
                });
                game.BootToMap();
                Assert.True(game.RunUntil(() => State("onboarding_buy_cards_monty") == "Intro", 5f));
                OnboardingHeroesTests.OpenShop(game);
                ShopPackButton pack = OnboardingHeroesTests.Pack("pack_shop_knight");
                Assert.Equal("0", pack.inset.text);
                pack.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => CardOpeningUI.Instance != null && Session.Instance.Player.Collection.Any(x => x.Id == "card_knight_fury"), 5f));
                Assert.Equal(10, Session.Instance.Player.Gems);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(10, (int)game.Server.PlayerState["gems"]);
                }
            }
        }

        // ---- the player's taps ----

        /// <summary>Taps through the conversation on screen until it has closed.</summary>
        internal static void Talk(GameHost game)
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

        /// <summary>Drags the first card the hand lets the hero play onto a living enemy, once the hero is ready.</summary>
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
            return hero.CardUI.GetComponentsInChildren<CardButton>(true).FirstOrDefault(x => x.Card && x.GetComponent<Button>().interactable);
        }

        // ---- what the game and the server hold ----

        /// <summary>A new player past these steps (and the server's data changed), booted to the map.</summary>
        static GameHost Boot(params string[] done)
        {
            return Boot(done, null);
        }

        static GameHost Boot(string[] done, Action<JObject> change)
        {
            GameHost game = new GameHost(null, "fresh_player.json");
            try
            {
                Battles.Server(game, s =>
                {
                    s["onboardingSteps"] = new JArray(done);
                    change?.Invoke(s);
                });
                game.BootToMap();
            }
            catch
            {
                game.Dispose();
                throw;
            }
            return game;
        }

        static OnboardingStep Resource(string id)
        {
            return ConfigResourceManager.Instance.GetResource<OnboardingStep>(id);
        }

        /// <summary>The manager's copy of a step (null once done), active or waiting for its unlock.</summary>
        internal static OnboardingStep Child(string id)
        {
            return OnboardingManager.Instance.GetComponentsInChildren<OnboardingStep>(true).FirstOrDefault(x => x && x.Id == id);
        }

        internal static string State(string id)
        {
            OnboardingStep step = Child(id);
            return step == null ? null : step.GetComponent<StateMachine>().CurrentState;
        }

        static string Line(ConversationUI conversation)
        {
            return conversation.ActorUI[0].MessageBody.text;
        }

        static string[] Steps(GameServer.Server server)
        {
            lock (server.SyncRoot)
            {
                return server.PlayerState["onboardingSteps"].Values<string>().ToArray();
            }
        }
    }
}

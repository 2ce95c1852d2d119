using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.OnboardingTests;

namespace Game.Tests
{
    /// <summary>
    /// The tutorial's heroes and cards, in the graph's order, as the player's taps run them: Bree
    /// hired, her pack bought, its card put in her deck, a card upgraded and card management shown;
    /// then (past the prologue's steps of the other guides) Brom hired, his pack, his deck, a trait
    /// unlocked, Monty's pack and the new hero announced and hired. Each step completes by its action,
    /// its reward (10 gems) reaches the player and the next step begins.
    /// </summary>
    public class OnboardingHeroesTests
    {
        [Fact]
        public void HeroesAreHiredAndTheirCardsBoughtEquippedAndUpgradedStepByStep()
        {
            // Past the second scripted battle: the first step of this guide is the active one.
            using (GameHost game = Boot(new[] { "onboarding_elemental_first_dungeon", "onboarding_map_intro", "onboarding_campaign_intro",
                "onboarding_second_dungeon_a", "onboarding_second_dungeon_b", "onboarding_skip_dungeon_list", "onboarding_replay_dungeon_locked" },
                s => s["feederCards"] = new JObject { ["feeder_fire_common"] = 2 }))
            {
                // HireBree: the tavern pointed at, its conversation, the hire screen with only the hire to tap.
                Assert.True(game.RunUntil(() => State("onboarding_hire_bree") == "Intro" && OnboardingManager.Instance.ActiveConversation != null, 10f));
                Talk(game);
                Assert.True(game.RunUntil(() => State("onboarding_hire_bree") == "PulseHeroHire" && OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                Assert.True(game.RunUntil(() => State("onboarding_hire_bree") == "ShowHeroHire" && OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                TrainArchetypeDialog hire = TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>();
                Assert.Equal("HireScreen", TavernUI.Instance.SM.CurrentState);
                Assert.False(TavernUI.Instance.backButton.gameObject.activeSelf);
                Assert.NotNull(hire.trainButton.GetComponent<UIPulse>());
                int gems = Player.Gems;
                hire.trainButton.onClick.Invoke();
                Completed(game, gems, "onboarding_buy_cards_bree", "onboarding_hire_bree");
                Assert.Contains(Player.Archetypes, x => x.Id == "hero_mage");
                Talk(game);
                Popups(game);

                // BuyCardsBree: in the shop only the guided pack can be bought; it holds her card.
                OpenShop(game);
                Assert.Equal("CardShop", State("onboarding_buy_cards_bree"));
                Assert.Equal("Buy this pack of cards for Bree.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Assert.False(ShopUI.Instance.backButton.gameObject.activeSelf);
                Assert.False(Pack("pack_shop_knight").GetComponentInChildren<Button>(true).interactable);
                gems = Player.Gems;
                OpenPack(game, "pack_shop_free");
                Completed(game, gems, "onboarding_equip_cards_bree", "onboarding_buy_cards_bree");
                Reveal(game);
                Assert.Equal("PackOpened", State("onboarding_buy_cards_bree"));
                CloseOpening(game);
                Assert.True(game.RunUntil(() => ShopUI.Instance == null && Child("onboarding_buy_cards_bree") == null, 5f));
                Assert.Contains(Player.Collection, x => x.Id == "card_mage_revive");

                // EquipCardsBree: card management on Bree, the deck editor, the new card dragged in.
                CardManagement cards = CardManagement.Instance;
                Press(FrontEnd.Instance.cardManagementButton);
                Assert.True(game.RunUntil(() => State("onboarding_equip_cards_bree") == "CardManagement", 5f));
                Assert.Equal("hero_mage", cards.Archetype.Id);
                Assert.Equal("Tap Edit Deck to change Bree's cards.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Assert.False(cards.backButton.interactable);
                cards.editDeckButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => State("onboarding_equip_cards_bree") == "Deck", 5f));
                Assert.Equal("Drag the new card onto the card it replaces.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                gems = Player.Gems;
                HeroTests.DragCard(CardIn(cards.deckScreenCollectionList, "card_mage_revive"), CardIn(cards.deckList, "card_mage_ward"));
                Completed(game, gems, "onboarding_upgrade_card", "onboarding_equip_cards_bree");
                Assert.Contains(Player.Archetypes.Single(x => x.Id == "hero_mage").Deck, x => x.Id == "card_mage_revive");
                Assert.Equal(3, Player.FeederCards.Count);
                cards.doneButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Child("onboarding_equip_cards_bree") == null, 5f));
                cards.backButton.onClick.Invoke();

                // UpgradeCard: back on the map (the calendar closed) the cards are pointed at; a
                // conversation, the knight's strike tapped, fed and upgraded.
                CloseCalendar(game);
                Assert.True(game.RunUntil(() => State("onboarding_upgrade_card") == "Intro" && OnboardingManager.Instance.ActiveMessage != null, 5f));
                Assert.Equal("Tap the cards button to see your cards.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                Assert.NotNull(FrontEnd.Instance.cardManagementButton.GetComponent<UIPulse>());
                Press(FrontEnd.Instance.cardManagementButton);
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveMessage != null && OnboardingManager.Instance.ActiveMessage.MessageBody.text == "Tap the glowing card.", 5f));
                GameObject strike = CardIn(cards.deckList, "card_knight_strike");
                Assert.NotNull(strike.GetComponent<UIPulse>());
                strike.GetComponent<Button>().onClick.Invoke();
                cards.cardDetails.GetComponent<CardDetails>().upgradeButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveMessage != null && OnboardingManager.Instance.ActiveMessage.MessageBody.text == "Choose a feeder card, then confirm.", 5f));
                HeroTests.Feed(cards.upgradeUI, 3);
                gems = Player.Gems;
                cards.upgradeUI.confirmButton.onClick.Invoke();
                Completed(game, gems, "onboarding_card_management_intro", "onboarding_upgrade_card");
                Assert.Equal(1, Player.Collection.Find(x => x.Id == "card_knight_strike").Level);
                // The upgrade warnings begin beside it: feeding a high-level card now warns.
                Assert.True(Child("onboarding_card_upgrade_warnings").gameObject.activeSelf);
                Assert.True(OnboardingManager.Instance.HasString("HighLevelCardFeed"));
                cards.backButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => OnboardingManager.Instance.ActiveConversation != null, 5f));
                Talk(game);
                Assert.True(game.RunUntil(() => Child("onboarding_upgrade_card") == null && cards.SM.CurrentState == "Inactive", 5f));

                // CardManagementIntro: the map (the hire's popup closed first) tells of the deck and
                // the shop; a pack bought (at its price: no pack step guides to it) ends it.
                Popups(game);
                CloseCalendar(game);
                Assert.StartsWith("Now that your deck size has increased", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                Assert.True(game.RunUntil(() => State("onboarding_card_management_intro") == "CardManagement", 5f));
                Assert.StartsWith("This is where you can edit your deck", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                cards.backButton.onClick.Invoke();
                OpenShop(game);
                gems = Player.Gems;
                OpenPack(game, "pack_shop_knight");
                Assert.StartsWith("Great! Card packs give out random cards.", MapTests.WaitForMessage(game).BoxData.message());
                MapTests.PressMessageButton("OK");
                Completed(game, gems - 30, "onboarding_collect_quest_rewards", "onboarding_card_management_intro");
            }

            // Past the prologue (the quest rewards and the prologue's end are other guides' steps):
            // Brom's steps, with the next chapter's quests.
            string[] later = { "onboarding_hire_brom", "onboarding_buy_cards_brom", "onboarding_equip_cards_brom", "onboarding_unlock_trait",
                "onboarding_sell_cards_locked", "onboarding_buy_cards_monty", "onboarding_unlock_archetypes", "onboarding_dungeon_intro",
                "onboarding_elite", "onboarding_lock_dungeon_until_quest" };
            using (GameHost game = Boot(AllSteps().Where(x => !later.Contains(x)).ToArray(), s =>
            {
                s["gold"] = 1600;
                // Past the prologue the player has fame level 2 (shown 3): a fourth hero may be hired.
                s["fameLevel"] = 2;
                s["craftingMaterials"] = new JObject { ["material_hero_crystal"] = 1 };
                s["missions"]["completedQuests"] = new JArray("quest_win_dungeon", "quest_hire_hero", "quest_upgrade_card", "quest_buy_pack");
                // Bree hired, with her pack's card in her deck.
                foreach (string card in new[] { "card_mage_bolt", "card_mage_revive", "card_mage_frost", "card_mage_ward" })
                {
                    ((JArray)s["cards"]).Add(new JObject { ["configId"] = card, ["id"] = card, ["level"] = 0, ["experience"] = 0, ["evolutionLevel"] = 0, ["addedTime"] = 0, ["isNew"] = false, ["evolutionResults"] = new JObject() });
                }
                ((JArray)s["archetypes"]).Add(new JObject { ["id"] = "hero_mage", ["level"] = 0, ["experience"] = 0, ["abilityLevels"] = new JObject(), ["deck"] = new JArray("card_mage_bolt", "card_mage_revive", "card_mage_frost") });
            }))
            {
                // HireBrom: while the forest's quest is on, the hire screen offers Brom alone, hired at a tap.
                Assert.Equal("Inactive", State("onboarding_hire_brom"));
                MapTests.Tap(FrontEnd.MapLocation.HeroHire);
                Assert.True(game.RunUntil(() => State("onboarding_hire_brom") == "HireHero", 5f));
                int gems = Player.Gems;
                TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton.onClick.Invoke();
                Completed(game, gems, "onboarding_buy_cards_brom", "onboarding_hire_brom");
                Assert.Contains(Player.Archetypes, x => x.Id == "hero_archer");
                Popups(game);

                // BuyCardsBrom: the guided pack holds his new card.
                OpenShop(game);
                Assert.Equal("Buy this pack of cards for Brom.", OnboardingManager.Instance.ActiveMessage.MessageBody.text);
                gems = Player.Gems;
                OpenPack(game, "pack_shop_free");
                Completed(game, gems, "onboarding_equip_cards_brom", "onboarding_buy_cards_brom");
                Reveal(game);
                CloseOpening(game);
                Assert.True(game.RunUntil(() => ShopUI.Instance == null && Child("onboarding_buy_cards_brom") == null, 5f));

                // EquipCards: the equip quest points at card management; Brom's deck takes the card.
                Assert.True(game.RunUntil(() => State("onboarding_equip_cards_brom") == "Intro", 5f));
                Assert.NotNull(Message("Put Brom's new card in his deck. Tap the cards button."));
                Assert.False(FrontEnd.Instance.missionsSideButton.GetComponentInChildren<Button>(true).interactable);
                CardManagement cards = CardManagement.Instance;
                Press(FrontEnd.Instance.cardManagementButton);
                Assert.True(game.RunUntil(() => State("onboarding_equip_cards_brom") == "CardManagement", 5f));
                cards.heroes.GetComponentsInChildren<HeroCollectionItem>().First(x => x.Archetype.Id == "hero_archer").GetComponent<Button>().onClick.Invoke();
                cards.editDeckButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => State("onboarding_equip_cards_brom") == "Deck", 5f));
                gems = Player.Gems;
                HeroTests.DragCard(CardIn(cards.deckScreenCollectionList, "card_archer_longshot"), CardIn(cards.deckList, "card_archer_dodge"));
                // Its follow-on steps: the trait's, and the sale lock, which its quest already lifts.
                Completed(game, gems, "onboarding_unlock_trait", "onboarding_equip_cards_brom", "onboarding_sell_cards_locked");
                Assert.Contains(Player.Archetypes.Single(x => x.Id == "hero_archer").Deck, x => x.Id == "card_archer_longshot");
                Message("That's better! Your deck is ready.").OkButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Child("onboarding_equip_cards_brom") == null && cards.SM.CurrentState == "Inactive", 5f));

                // UnlockTrait: the trait quest points at the heroes; the trait unlocked in the tavern.
                Assert.True(game.RunUntil(() => State("onboarding_unlock_trait") == "Intro", 5f));
                Assert.NotNull(Message("Your heroes have traits to unlock. Tap the heroes button."));
                Press(FrontEnd.Instance.heroesSideButton);
                Assert.True(game.RunUntil(() => State("onboarding_unlock_trait") == "Unlock", 5f));
                Assert.False(TavernUI.Instance.backButton.gameObject.activeSelf);
                gems = Player.Gems;
                game.RunUntil(() => false, 0.5f);
                // The knight's trait, the one the step asks for.
                TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>().Single().action.onClick.Invoke();
                Completed(game, gems, "onboarding_buy_cards_monty", "onboarding_unlock_trait");
                Assert.True(TavernUI.Instance.backButton.gameObject.activeSelf);
                TavernUI.Instance.backButton.onClick.Invoke();

                // BuyCardsMonty: the pack quest points at the shop; the guided pack costs nothing.
                Assert.True(game.RunUntil(() => State("onboarding_buy_cards_monty") == "Intro", 5f));
                Assert.NotNull(Message("More cards make a stronger party. Tap the shop."));
                OpenShop(game);
                Assert.Equal("CardShop", State("onboarding_buy_cards_monty"));
                Assert.False(Pack("pack_shop_free").GetComponentInChildren<Button>(true).interactable);
                gems = Player.Gems;
                OpenPack(game, "pack_shop_knight");
                Completed(game, gems, "onboarding_unlock_archetypes", "onboarding_buy_cards_monty");
                Assert.Contains(Player.Collection, x => x.Id == "card_knight_fury");
                Reveal(game);
                CloseOpening(game);
                Assert.True(game.RunUntil(() => ShopUI.Instance == null && Child("onboarding_buy_cards_monty") == null, 5f));

                // UnlockArchetypes: back on the map the new hero's announcement is queued; the druid hired in the tavern ends it.
                CloseCalendar(game);
                Assert.True(game.RunUntil(() => State("onboarding_unlock_archetypes") == "Map", 5f));
                MapTests.Tap(FrontEnd.MapLocation.HeroHire);
                TrainArchetypeDialog druid = null;
                Assert.True(game.RunUntil(() => TavernUI.Instance.SM.CurrentState == "HireScreen" && (druid = TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>()) != null && druid.TitleText.text == "Druid", 5f),
                    TavernUI.Instance.SM.CurrentState + " " + druid?.TitleText.text);
                gems = Player.Gems;
                druid.trainButton.onClick.Invoke();
                Assert.Equal("Hire this hero?", MapTests.WaitForMessage(game).body.text);
                MapTests.PressMessageButton("Yes");
                Completed(game, gems, "onboarding_dungeon_intro", "onboarding_unlock_archetypes");
                Assert.Contains(Player.Archetypes, x => x.Id == "hero_druid");
                Assert.DoesNotContain(game.Errors, e => e.Contains("Onboarding"));
            }
        }

        static Player Player
        {
            get { return Session.Instance.Player; }
        }

        // ---- the player's taps ----

        static void Press(GameObject sideButton)
        {
            sideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
        }

        /// <summary>Taps the OK of the progress popups on screen (a hero hired).</summary>
        static void Popups(GameHost game)
        {
            while (game.RunUntil(() => ProgressEvents.Instance.CurrentEventUI != null, 0.5f))
            {
                ProgressEvents.Instance.CurrentEventUI.transform.Find("OkButton").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
            }
        }

        /// <summary>The calendar opened from its side button and closed again: the map is back.</summary>
        static void CloseCalendar(GameHost game)
        {
            Press(FrontEnd.Instance.calendarLoginSideButton);
            Assert.True(game.RunUntil(() => DailyLoginUI.Instance != null && DailyLoginUI.Instance.ui.activeInHierarchy, 5f));
            DailyLoginUI.Instance.Deactivate();
        }

        internal static void OpenShop(GameHost game)
        {
            Press(FrontEnd.Instance.cardShopSideButton);
            Assert.True(game.RunUntil(() => ShopUI.Instance != null && ShopUI.Instance.itemsList.transform.childCount > 0, 5f));
            game.RunUntil(() => false, 0.5f);
        }

        internal static ShopPackButton Pack(string id)
        {
            return ShopUI.Instance.itemsList.GetComponentsInChildren<ShopPackButton>().First(x => x.Pack.Id == id);
        }

        /// <summary>The pack bought and tapped open: its cards lie face down.</summary>
        static void OpenPack(GameHost game, string id)
        {
            Pack(id).GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => CardOpeningUI.Instance != null && CardOpeningUI.Instance.SM.CurrentState == "OpenPack", 5f));
            CardOpeningUI.Instance.PackScreen.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => CardOpeningUI.Instance.SM.CurrentState == "ShowCards", 5f));
        }

        /// <summary>Each card of the opened pack tapped face up.</summary>
        static void Reveal(GameHost game)
        {
            CardOpeningUI opening = CardOpeningUI.Instance;
            foreach (CardButton card in opening.CardLayout.GetComponentsInChildren<CardButton>())
            {
                opening.RevealHelper.OnPointerClick(new PointerEventData(EventSystem.current) { position = card.transform.position });
                game.RunUntil(() => false, 1f);
            }
        }

        /// <summary>A tap beside the cards closes the opening.</summary>
        static void CloseOpening(GameHost game)
        {
            CardOpeningUI.Instance.RevealHelper.OnPointerClick(new PointerEventData(EventSystem.current) { position = new Vector2(5f, 500f) });
            game.RunUntil(() => false, 0.5f);
        }

        static GameObject CardIn(Transform list, string id)
        {
            return list.GetComponentsInChildren<CardButton>().First(x => x.Card && x.Card.Id == id).gameObject;
        }

        // ---- what the game and the server hold ----

        /// <summary>A new player past these steps (fame enough to hire, the campaign's first dungeons won), booted to the map.</summary>
        static GameHost Boot(string[] done, Action<JObject> change)
        {
            GameHost game = new GameHost(null, "fresh_player.json");
            try
            {
                Battles.Server(game, s =>
                {
                    s["onboardingSteps"] = new JArray(done);
                    s["fameLevel"] = 1;
                    s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7, ["dungeon_meadow_2"] = 7 };
                    change(s);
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

        /// <summary>
        /// The steps are done with the server, which answered their reward containers: the 10 gems
        /// of each reached the player; the next step has begun.
        /// </summary>
        static void Completed(GameHost game, int gems, string next, params string[] steps)
        {
            Assert.True(game.RunUntil(() => steps.All(x => Steps(game.Server).Contains(x)), 5f));
            Assert.True(game.RunUntil(() => Player.Gems == gems + 10 * steps.Length, 5f));
            lock (game.Server.SyncRoot)
            {
                Assert.Equal((int)game.Server.PlayerState["gems"], Player.Gems);
                foreach (string step in steps)
                {
                    JToken command = game.Server.ReceivedPackets.SelectMany(p => p["commands"]).Single(c => (string)c["cmd"] == "complete_onboarding_step" && (string)c["args"]["onboarding_step"] == step);
                    Assert.Equal(new[] { step + "_reward" }, command["args"]["reward_containers"].Values<string>());
                }
            }
            Assert.True(Player.HasCompletedOnboardingStep(ConfigResourceManager.Instance.GetResource<OnboardingStep>(steps[0])));
            Assert.True(Child(next).gameObject.activeSelf);
        }

        static string[] AllSteps()
        {
            string file = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "data", "new_player.json");
            return JObject.Parse(System.IO.File.ReadAllText(file))["onboardingSteps"].Values<string>().ToArray();
        }

        /// <summary>The tutorial's message box showing this text, or null.</summary>
        static OnboardingMessageUI Message(string text)
        {
            return FrontEnd.Instance.OnboardingUILayer.GetComponentsInChildren<OnboardingMessageUI>(true).FirstOrDefault(x => x.MessageBody.text == text);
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

/*
 * Drives the hero, card and evolution screens through a GameHost the way a player would: it
 * invokes buttons, sends map taps and builds drag events by hand. After each action it checks both
 * the client's Player session and the server's PlayerState JSON. Each test either boots straight
 * to the map or first edits the server's state (heroes, cards, gold, fame, stars) and only then
 * calls BootToMap. Waits go through game.RunUntil with a condition and a time limit, and a
 * condition of false is used just to let time pass. The helpers at the end chain these steps: Tap
 * and Press open screens, Dialog and Answer find the dialogs and message boxes that follow, and
 * Hero and Card read the server's JSON by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Screens;

namespace Game.Tests
{
    using static Battles;

    /// <summary>
    /// The heroes, cards and evolution jobs, each from the map as the player's taps run it: the
    /// tavern, the team window, card management, the inventory, the Apothecary, crafting and the
    /// legendary merge; then the rules they rest on.
    /// </summary>
    public class HeroTests
    {
        // ---- heroes ----

        [Fact]
        public void AHeroIsHiredInTheTavernForGold()
        {
            // Boot gives the default state, in which the player holds 500 gold (the refused tests
            // below still read 500), so the 200 hire leaves the 300 awaited here.
            using (GameHost game = Boot())
            {
                // HeroHire is reached through the tavern: Tap first taps the tavern, then the hire
                // location.
                Tap(game, FrontEnd.MapLocation.HeroHire);
                TrainArchetypeDialog hire = Dialog(game);
                Assert.Equal("200", hire.gold.text);
                hire.trainButton.onClick.Invoke();
                // The hire goes ahead only once the confirmation box is answered; Answer fails the
                // test if that message never appears.
                Answer(game, "Hire this hero?", "Yes");

                // Waits up to five seconds for the tavern to close, the mage to appear in the
                // server's archetypes and the server's gold to reach 300; the assertions after it
                // check the client's copy against the same values.
                Assert.True(game.RunUntil(() => TavernUI.Instance.SM.CurrentState == "Inactive" && Hero(game.Server, "hero_mage") != null && (int)game.Server.PlayerState["gold"] == 300, 5f));
                Assert.Equal("Inactive", TavernUI.Instance.SM.CurrentState);
                // The hired hero is listed after the starting knight.
                Assert.Equal(new[] { "hero_knight", "hero_mage" }, Player.Archetypes.Select(x => x.Id));
                Assert.Equal(300, Player.Gold);
                // The new hero comes with a three-card deck, on the client and in the server's
                // record.
                Assert.Equal(3, Player.Archetypes[1].Deck.Count);
                Assert.Equal(3, ((JArray)Hero(game.Server, "hero_mage")["deck"]).Count);
                // No error was logged during the hire.
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AHeroIsTrainedALevelUpForGold()
        {
            using (GameHost game = Boot())
            {
                // The heroes side button opens the train dialog of the first hero, the knight, at
                // level 0.
                Press(FrontEnd.Instance.heroesSideButton);
                TrainArchetypeDialog train = Dialog(game);
                // Training at level 0 costs 100, so gold falls from 500 to 400.
                Assert.Equal("100", train.gold.text);
                train.trainButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => (int)Hero(game.Server, "hero_knight")["level"] == 1 && Player.Archetypes[0].Level == 1 && (int)game.Server.PlayerState["gold"] == 400, 5f));
                Assert.Equal(1, Player.Archetypes[0].Level);
                Assert.Equal(400, Player.Gold);
                // The same dialog object is read again: its price updates in place to the next
                // level's 150.
                Assert.Equal("150", train.gold.text);
            }
        }

        [Fact]
        public void AHerosAbilityIsUnlockedThenUpgradedWithItsMaterial()
        {
            using (GameHost game = new GameHost())
            {
                // AddHero puts the archer into the server's state at level 1 with three cards
                // before the boot, so the client loads it.
                AddHero(game.Server, "hero_archer", 1, "card_archer_shot", "card_archer_volley", "card_archer_dodge");
                game.BootToMap();
                Press(FrontEnd.Instance.heroesSideButton);
                // Picks the archer's entry in the tavern's hero list; the condition is never met,
                // so the half-second run only lets its screen build.
                HeroItems().First(x => x.Archetype.Id == "hero_archer").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                // The archer shows two abilities, and the second is locked until level 3, so at
                // level 1 its button cannot be pressed.
                AbilityUIElement[] abilities = TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>();
                Assert.Equal(new[] { "Steady Aim", "Volley" }, abilities.Select(x => x.nameText.text));
                Assert.Equal("Unlocks at level 3", abilities[1].levelText.text);
                Assert.False(abilities[1].action.interactable);

                // The first tap unlocks Steady Aim at level 1, after which the next level's cost
                // text reads "150 / 2".
                abilities[0].action.onClick.Invoke();
                Assert.True(game.RunUntil(() => abilities[0].levelText.text == "Level 1", 5f));
                Assert.Equal("150 / 2", abilities[0].costText.text);
                abilities[0].action.onClick.Invoke();

                // The server counts the ability from 0, so the screen's "Level 2" matches an
                // abilityLevels value of 1.
                Assert.True(game.RunUntil(() => abilities[0].levelText.text == "Level 2" && (int?)Hero(game.Server, "hero_archer")["abilityLevels"]["ability_archer_aim"] == 1, 5f));
                Assert.Equal("Level 2", abilities[0].levelText.text);
                // The rune is used up: the client reports 0 and the server drops the key entirely,
                // so its lookup is null rather than 0. Gold goes from 500 to 250 over the two
                // taps.
                Assert.Equal(0, Player.GetCraftingMaterial("material_archer_rune"));
                Assert.Equal(250, Player.Gold);
                Assert.Null(game.Server.PlayerState["craftingMaterials"]["material_archer_rune"]);
                Assert.Equal(250, (int)game.Server.PlayerState["gold"]);
            }
        }

        [Fact]
        public void ThePartyIsBuiltByDraggingHeroesAndItsOrderIsSaved()
        {
            using (GameHost game = new GameHost())
            {
                // Two more heroes at level 0 make a roster of three for a party of two slots.
                AddHero(game.Server, "hero_mage", 0, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                AddHero(game.Server, "hero_archer", 0, "card_archer_shot", "card_archer_volley", "card_archer_dodge");
                // The meadow stars are set in the server's state before OpenForestTeamWindow
                // boots, as in every test here that reaches the forest.
                game.Server.PlayerState["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7, ["dungeon_meadow_2"] = 7 };
                TeamOrderWindow team = OpenForestTeamWindow(game);
                // With no saved order, the party opens with the knight alone and an empty second
                // slot.
                Assert.Equal(new[] { "hero_knight", null }, Team(team));

                // The heroes are rated against the dungeon's goblins.
                HeroCollectionItem[] heroes = team.CollectionList.GetComponentsInChildren<HeroCollectionItem>();
                // The rating shows on the first and third heroes of the collection list and is
                // hidden on the second.
                Assert.Equal(new[] { true, false, true }, heroes.Select(x => x.rating.gameObject.activeSelf));
                NewHeroTeamItem[] slots = team.TeamList.GetComponentsInChildren<NewHeroTeamItem>();
                // Dropping the second listed hero, the mage, on the empty second slot fills it.
                DragHero(heroes[1], slots[1]);
                Assert.Equal(new[] { "hero_knight", "hero_mage" }, Team(team));
                // Dragging the mage's details from slot 1 onto slot 0 swaps the two heroes rather
                // than leaving a gap.
                DragHero(slots[1].HeroDetails, slots[0]);
                Assert.Equal(new[] { "hero_mage", "hero_knight" }, Team(team));
                Assert.Equal("Your team is ready for battle!", team.InfoText.text);

                // The order is saved when the battle button is pressed; the wait polls the
                // server's Campaign entry until it holds two ids.
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => game.Server.PlayerState["teamOrders"]["Campaign"].Count() == 2, 5f));
                Assert.Equal(new[] { "hero_mage", "hero_knight" }, game.Server.PlayerState["teamOrders"]["Campaign"].Select(x => (string)x));
            }
        }

        /// <summary>A saved party's empty slot is filled, here by the roster's other hero as two heroes fill a party of two.</summary>
        [Fact]
        public void ASavedPartysEmptySlotIsFilled()
        {
            using (GameHost game = new GameHost())
            {
                AddHero(game.Server, "hero_mage", 0, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                // The saved order keeps a JSON null for the empty slot; the window fills it with
                // the mage, the one hero not already in the party.
                game.Server.PlayerState["teamOrders"]["Campaign"] = new JArray("hero_knight", JValue.CreateNull());
                game.Server.PlayerState["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7, ["dungeon_meadow_2"] = 7 };
                TeamOrderWindow team = OpenForestTeamWindow(game);
                Assert.Equal(new[] { "hero_knight", "hero_mage" }, Team(team));
            }
        }

        [Fact]
        public void APartysHeroOpensItsDetailsOrItsDeckFromTheTeamWindow()
        {
            using (GameHost game = new GameHost())
            {
                AddHero(game.Server, "hero_mage", 0, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                // The saved order puts the mage first, so slot 0 holds the mage and slot 1 the
                // knight.
                game.Server.PlayerState["teamOrders"]["Campaign"] = new JArray("hero_mage", "hero_knight");
                game.Server.PlayerState["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7, ["dungeon_meadow_2"] = 7 };
                OpenForestTeamWindow(game);

                NewHeroTeamItem[] slots = FrontEnd.Instance.teamOrderWindow.TeamList.GetComponentsInChildren<NewHeroTeamItem>();
                // The details button switches the tavern to its upgrade screen at once, on that
                // slot's hero.
                slots[0].HeroDetailsButton.onClick.Invoke();
                Assert.Equal("UpgradeScreen", TavernUI.Instance.SM.CurrentState);
                Assert.Equal("hero_mage", TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>().GetComponentInChildren<HeroCollectionItem>().Archetype.Id);
                // Back leaves the tavern so that the deck button of the other slot can be used.
                TavernUI.Instance.backButton.onClick.Invoke();

                // The edit deck button opens card management in its Deck state for that slot's
                // hero.
                slots[1].EditDeckButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => CardManagement.Instance.SM.CurrentState == "Deck", 5f));
                Assert.Equal("hero_knight", CardManagement.Instance.Archetype.Id);
            }
        }

        // ---- cards ----

        [Fact]
        public void TheCollectionIsFilteredAndSortedAndANewCardIsMarkedViewed()
        {
            using (GameHost game = Boot())
            {
                CardManagement cards = OpenCollection(game);
                // Under the default sort the collection shows these six cards in this order; c5
                // and c6 appear only once the duplicates toggle is on.
                Assert.Equal(new[] { "c7", "c8", "c3", "c4", "c2", "c1" }, Shown(cards.collectionScreenCollectionList));
                // Opening a card's details clears its new flag on the server and on the client.
                CardIn(cards.collectionScreenCollectionList, "c3").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("CardDetails", cards.SM.CurrentState);
                Assert.True(game.RunUntil(() => (bool)Card(game.Server, "c3")["isNew"] == false, 5f));
                Assert.False(Player.Collection.Find(x => x.PersistenceId == "c3").IsNew);
                cards.cardDetails.GetComponentInChildren<CardDetails>(true).tapToContinue.onClick.Invoke();
                Assert.Equal("Collection", cards.SM.CurrentState);

                // One tap moves the sort to rarity, which puts c8 before c7.
                cards.collectionSortButton.onClick.Invoke();
                Assert.Equal("Rarity", cards.collectionSortButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
                Assert.Equal(new[] { "c8", "c7" }, Shown(cards.collectionScreenCollectionList).Take(2));
                // Setting the toggle's isOn from code raises its change event; the short run lets
                // the list rebuild to the duplicates alone, here c5.
                cards.duplicatesToggle.isOn = true;
                game.RunUntil(() => false, 0.2f);
                Assert.Equal(new[] { "c5" }, Shown(cards.collectionScreenCollectionList));
            }
        }

        [Fact]
        public void AHerosDeckIsEditedByDragAndDropAndSaved()
        {
            using (GameHost game = Boot())
            {
                // The knight's deck is c1, c2 and c3, so the deck editor's collection list shows
                // only the cards outside it: c7, c8 and c4.
                Press(FrontEnd.Instance.cardManagementButton);
                CardManagement cards = CardManagement.Instance;
                cards.editDeckButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.Equal(new[] { "c7", "c8", "c4" }, Shown(cards.deckScreenCollectionList));

                // Dropping c4 on c1 replaces it in the same place, turning the deck from c1, c2,
                // c3 into c4, c2, c3.
                DragCard(CardIn(cards.deckScreenCollectionList, "c4"), CardIn(cards.deckList, "c1"));

                Assert.Equal(new[] { "c4", "c2", "c3" }, Player.Archetypes[0].Deck.Select(x => x.PersistenceId));
                // The client's deck changes at once, but the server's copy has to be awaited; the
                // half second after that lets the lists rebuild, so c1 is back in the collection
                // list.
                Assert.True(game.RunUntil(() => (string)Hero(game.Server, "hero_knight")["deck"][0] == "c4", 5f));
                game.RunUntil(() => false, 0.5f);
                Assert.Contains("c1", Shown(cards.deckScreenCollectionList));
                Assert.Contains("c4", cards.deckList.GetComponentsInChildren<CardButtonProxy>().Select(x => x.Content.PersistenceId));
            }
        }

        [Fact]
        public void CardsAreSoldForGoldGemsFragmentsFeederCardsAndMaterials()
        {
            using (GameHost game = Boot())
            {
                // An evolved super rare comes back as fresh copies, with gold and its materials.
                CardManagement cards = OpenCollection(game);
                // c7 is evolved, so selling it asks a second question before it goes ahead.
                CardIn(cards.collectionScreenCollectionList, "c7").GetComponent<Button>().onClick.Invoke();
                CardDetails details = cards.cardDetails.GetComponentInChildren<CardDetails>(true);
                details.sellButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("This card is evolved. Sell it anyway?", details.sellTitle.text);
                details.confirmSellButton.onClick.Invoke();
                // The wait ends once c7 is gone from the server and ember reaches 14, eight more
                // than the six held at the start (the inventory test shows Ember x6).
                Assert.True(game.RunUntil(() => Card(game.Server, "c7") == null && (int?)game.Server.PlayerState["craftingMaterials"]["material_ember"] == 14, 5f));
                // The sold card comes back as two fresh copies of its config, on both sides.
                Assert.Equal(2, Player.Collection.Count(x => x.Id == "card_knight_blaze_sr"));
                Assert.Equal(14, Player.GetCraftingMaterial("material_ember"));
                // The exact gold paid is not fixed here: it only has to rise above the starting
                // 500 and match between client and server.
                Assert.True(Player.Gold > 500);
                Assert.Equal(Player.Gold, (int)game.Server.PlayerState["gold"]);
                Assert.Equal(2, game.Server.PlayerState["cards"].Count(x => (string)x["configId"] == "card_knight_blaze_sr"));
                // Escape backs out of the details to the collection state.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => cards.SM.CurrentState == "Collection", 5f));

                // Fresh duplicates give their rarity's gems and fragments, and a feeder card each.
                cards.duplicatesToggle.isOn = true;
                game.RunUntil(() => false, 0.2f);
                // With the duplicates toggle on, c5 stands for the pair c5 and c6, so the sell
                // button offers both.
                CardIn(cards.collectionScreenCollectionList, "c5").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Sell 2 duplicates", details.sellDupesButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                details.sellDupesButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("Sell for these rewards?", details.sellTitle.text);
                details.confirmSellButton.onClick.Invoke();

                // The feeder count is read before the sale, so the check asks for two more, one
                // per card sold, whatever the starting count.
                int feeders = Player.FeederCards.Count(x => x.Id == "feeder_fire_common");
                Assert.True(game.RunUntil(() => Card(game.Server, "c5") == null && Player.Gems == 52
                    && (int?)game.Server.PlayerState["feederCards"]["feeder_fire_common"] == feeders + 2, 5f));
                // Gems end at 52 and fragments at 2; both are checked on the client and on the
                // server.
                Assert.Equal(52, Player.Gems);
                Assert.Equal(2, Player.Fragments);
                Assert.Equal(feeders + 2, Player.FeederCards.Count(x => x.Id == "feeder_fire_common"));
                Assert.DoesNotContain(Player.Collection, x => x.PersistenceId == "c5" || x.PersistenceId == "c6");
                Assert.Equal(52, (int)game.Server.PlayerState["gems"]);
                Assert.Equal(2, (int)game.Server.PlayerState["fragments"]);
                Assert.Null(Card(game.Server, "c6"));
                // The rewards panel stays open after the sale.
                Assert.NotNull(FrontEnd.Instance.activeRewardsReceivedUI);
            }
        }

        [Fact]
        public void ACardIsUpgradedByFeedingItFeederCards()
        {
            using (GameHost game = Boot())
            {
                // Feeding two feeder cards previews "1 -> 2" for 40 gold; the displayed level is
                // one above the stored one, which goes from 0 to 1.
                CardUpgradeUI upgrade = OpenUpgrade(game, "c1");
                Feed(upgrade, 2);
                Assert.Equal("1 -> 2", upgrade.levelText.text);
                Assert.Equal("40", upgrade.goldCostText.text);
                upgrade.confirmButton.onClick.Invoke();

                // 500 - 40 = 460 gold, and of the three feeders held at the start one is left.
                Assert.True(game.RunUntil(() => (int)Card(game.Server, "c1")["level"] == 1 && (int?)game.Server.PlayerState["gold"] == 460
                    && (int?)game.Server.PlayerState["feederCards"]["feeder_fire_common"] == 1, 5f));
                Card strike = Player.Collection.Find(x => x.PersistenceId == "c1");
                Assert.Equal(1, strike.Level);
                Assert.Equal(460, Player.Gold);
                Assert.Single(Player.FeederCards);
                Assert.Equal(1, (int)game.Server.PlayerState["feederCards"]["feeder_fire_common"]);
                Assert.Equal(460, (int)game.Server.PlayerState["gold"]);
            }
        }

        [Fact]
        public void TheInventoryListsMaterialsAndWildcards()
        {
            using (GameHost game = Boot())
            {
                Press(FrontEnd.Instance.inventorySideButton);
                // The inventory opens from its side button and is awaited until its list holds
                // three items.
                Assert.True(game.RunUntil(() => InventoryUI.Instance != null && InventoryUI.Instance.itemsList.childCount == 3, 5f));
                InventoryItemUI[] items = InventoryUI.Instance.itemsList.GetComponentsInChildren<InventoryItemUI>();
                // The amounts read x5, x6 and x1 in list order; the second entry is the ember.
                Assert.Equal(new[] { "x5", "x6", "x1" }, items.Select(x => x.Amount.text));
                items[1].GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Ember x6", InventoryUI.Instance.itemTitle.text);
                Assert.Equal("Used to evolve cards in the Apothecary.", InventoryUI.Instance.itemDescription.text);

                // Escape closes the inventory, and its Instance goes back to null.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => InventoryUI.Instance == null, 5f));
            }
        }

        // ---- evolution ----

        [Fact]
        public void ACardIsEvolvedWithADuplicateAndMaterialsAfterAPreviewOfItsGains()
        {
            using (GameHost game = new GameHost())
            {
                // The Apothecary tests raise fame to 2 in the server's state before booting.
                game.Server.PlayerState["fameLevel"] = 2;
                game.BootToMap();
                // For c4 the screen previews a damage gain of 0% to 17%, takes 4 ember by default
                // and costs 140 gold.
                EvolutionUI evolution = OpenEvolution(game, "c4");
                Assert.Equal("Damage +0% to +17%", evolution.detailsGroup.GetComponentInChildren<EvolutionDetails>().result.text);
                EvolutionMaterialUI ember = evolution.detailsGroup.GetComponentInChildren<EvolutionMaterialUI>();
                Assert.Equal(4, ember.slider.value);
                Assert.Equal("140", evolution.goldCost.text);
                // The wildcard fills the duplicate's place first; the player swaps a duplicate in.
                GameObject dupes = evolution.dupesSection.GetComponent<EvolutionDetails>().dupesList;
                Assert.Equal("wildcard_common", dupes.GetComponentInChildren<WildcardButton>().Card.Id);
                // Tapping the wildcard opens the selection list, and its first card button, c5, is
                // chosen in the wildcard's place.
                dupes.GetComponentInChildren<WildcardButton>().GetComponent<Button>().onClick.Invoke();
                DupesSelectionUI selection = evolution.GetComponentInChildren<DupesSelectionUI>();
                selection.cardsList.GetComponentInChildren<CardButton>().GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.Equal("c5", dupes.GetComponentInChildren<CardButton>().Card.PersistenceId);
                // Evolving spends 4 of the 6 ember (2 left) and 140 of the 500 gold (360 left),
                // consumes c5 so the collection drops from 8 cards to 7, and leaves the common
                // wildcard unused.
                evolution.evolveButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => (int)Card(game.Server, "c4")["evolutionLevel"] == 1 && Card(game.Server, "c5") == null && Player.Collection.Count == 7, 5f));
                Assert.Equal("Results", evolution.SM.CurrentState);
                Card cleave = Player.Collection.Find(x => x.PersistenceId == "c4");
                Assert.Equal(1, cleave.EvolutionLevel);
                // Evolution leaves the card's level at 0; only its evolution level becomes 1.
                Assert.Equal(0, cleave.Level);
                Assert.Equal(360, Player.Gold);
                Assert.Equal(2, Player.GetCraftingMaterial("material_ember"));
                Assert.DoesNotContain(Player.Collection, x => x.PersistenceId == "c5");
                Assert.Single(Player.Wildcards);
                // The server records a result of 1 for cleave damage under the key "0".
                Assert.Equal(1f, (float)Card(game.Server, "c4")["evolutionResults"]["card_knight_cleave_damage"]["0"]);
                Assert.Equal(2, (int)game.Server.PlayerState["craftingMaterials"]["material_ember"]);
                Assert.Equal(1, (int)game.Server.PlayerState["wildcards"]["wildcard_common"]);
                Assert.Equal(360, (int)game.Server.PlayerState["gold"]);
            }
        }

        [Fact]
        public void TheEvolutionArtisanIsTrainedAtItsFameLevel()
        {
            using (GameHost game = new GameHost())
            {
                // Fame 4 and 1500 gold are set before boot; the training costs 1000, leaving 500.
                game.Server.PlayerState["fameLevel"] = 4;
                game.Server.PlayerState["gold"] = 1500;
                game.BootToMap();
                Tap(game, FrontEnd.MapLocation.Apothecary);
                Assert.True(game.RunUntil(() => EvolutionUI.Instance.SM.CurrentState == "Active", 5f));
                Assert.Equal("1000", EvolutionUI.Instance.trainingCost.text);
                EvolutionUI.Instance.trainButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => (int?)game.Server.PlayerState["evolutionArtisanLevel"] == 1, 5f));
                Assert.Equal(1, Player.EvolutionArtisanLevel);
                // The stored artisan level 1 is shown as "2", one above it, and the maximum
                // evolution level shows the same.
                Assert.Equal("2", EvolutionUI.Instance.artisanLevel.text);
                Assert.Equal("2", EvolutionUI.Instance.maxEvolutionLevel.text);
                Assert.Equal(500, Player.Gold);
                Assert.True(game.RunUntil(() => (int)game.Server.PlayerState["gold"] == 500, 5f));
                // Errors from BossLairManager.OnDestroy are left out of the check; any other error
                // fails it.
                Assert.Empty(game.Errors.Where(x => !x.Contains("BossLairManager.OnDestroy")));
            }
        }

        [Fact]
        public void AWildcardIsCraftedFromCardsAndAWildcardOfTheRarityBelow()
        {
            using (GameHost game = new GameHost())
            {
                game.Server.PlayerState["fameLevel"] = 2;
                game.BootToMap();
                Tap(game, FrontEnd.MapLocation.Apothecary);
                Assert.True(game.RunUntil(() => EvolutionUI.Instance.SM.CurrentState == "Active", 5f));
                // The craft wildcard button opens the crafting screen in WCSelection, and the
                // second owned wildcard entry picks Uncommon as the target.
                EvolutionUI.Instance.craftWCButton.onClick.Invoke();
                CraftingUI crafting = CraftingUI.Instance;
                Assert.True(game.RunUntil(() => crafting.SM.CurrentState == "WCSelection", 5f));
                crafting.OwnedWCList.GetComponentsInChildren<OwnedWC>()[1].GetComponentInChildren<Button>().onClick.Invoke();
                Assert.Equal("Use 3 Common cards or wildcards to craft a Uncommon wildcard.", crafting.OverviewText.text);
                crafting.SelectCardsButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                // Two taps on the first card button select the two cleave copies, c5 and c6, and
                // the wildcard button adds the common wildcard as the third item.
                Button cleave = crafting.CardsList.GetComponentInChildren<CardButton>().GetComponent<Button>();
                cleave.onClick.Invoke();
                cleave.onClick.Invoke();
                crafting.CardsList.GetComponentInChildren<WildcardButton>().GetComponent<Button>().onClick.Invoke();
                // Ready and then Craft commit the choice.
                crafting.ReadyButton.onClick.Invoke();
                crafting.CraftingButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => (int?)game.Server.PlayerState["wildcards"]["wildcard_uncommon"] == 1 && Player.Wildcards.Exists(x => x.Id == "wildcard_uncommon"), 5f));
                Assert.Equal(new[] { "wildcard_uncommon" }, Player.Wildcards.Select(x => x.Id));
                // The craft costs 100 gold (500 to 400) and consumes c5, c6 and the common
                // wildcard, leaving one uncommon wildcard.
                Assert.Equal(400, Player.Gold);
                Assert.DoesNotContain(Player.Collection, x => x.PersistenceId == "c5" || x.PersistenceId == "c6");
                Assert.Null(game.Server.PlayerState["wildcards"]["wildcard_common"]);
                Assert.Null(Card(game.Server, "c5"));
                Assert.Equal(400, (int)game.Server.PlayerState["gold"]);
            }
        }

        /// <summary>A card of which one usable copy is owned (its count badge hidden) is selected too.</summary>
        [Fact]
        public void ACardOwnedOnceIsSelectedForAWildcard()
        {
            using (GameHost game = new GameHost())
            {
                game.Server.PlayerState["fameLevel"] = 2;
                ((JArray)game.Server.PlayerState["cards"]).First(x => (string)x["id"] == "c6").Remove();
                game.BootToMap();
                Tap(game, FrontEnd.MapLocation.Apothecary);
                Assert.True(game.RunUntil(() => EvolutionUI.Instance.SM.CurrentState == "Active", 5f));
                EvolutionUI.Instance.craftWCButton.onClick.Invoke();
                CraftingUI crafting = CraftingUI.Instance;
                Assert.True(game.RunUntil(() => crafting.SM.CurrentState == "WCSelection", 5f));
                crafting.OwnedWCList.GetComponentsInChildren<OwnedWC>()[1].GetComponentInChildren<Button>().onClick.Invoke();
                crafting.SelectCardsButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                CardButton cleave = crafting.CardsList.GetComponentInChildren<CardButton>();
                // With a single copy the quantity badge is hidden, yet a tap still selects the
                // card and greys it out.
                Assert.False(cleave.quantity.activeSelf);
                cleave.GetComponent<Button>().onClick.Invoke();
                Assert.True(cleave.selected.activeSelf);
                Assert.True(cleave.Desaturate);
            }
        }

        [Fact]
        public void ASuperRareDuplicateIsMergedIntoItsLegendary()
        {
            using (GameHost game = Boot())
            {
                CardManagement cards = OpenCollection(game);
                // c8's details offer a merge; the merge screen is awaited in MergeOverview before
                // its own button is pressed.
                CardIn(cards.collectionScreenCollectionList, "c8").GetComponent<Button>().onClick.Invoke();
                CardDetails details = cards.cardDetails.GetComponentInChildren<CardDetails>(true);
                Assert.True(details.mergeButton.gameObject.activeSelf);
                details.mergeButton.onClick.Invoke();
                MergeLegendaryUI merge = MergeLegendaryUI.Instance;
                Assert.True(game.RunUntil(() => merge.SM.CurrentState == "MergeOverview", 5f));
                merge.mergeButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => merge.SM.CurrentState == "Result", 5f));
                // The merge consumes c7 and raises c8's evolution level to 1 on both sides.
                Card legendary = Player.Collection.Find(x => x.PersistenceId == "c8");
                Assert.Equal(1, legendary.EvolutionLevel);
                Assert.DoesNotContain(Player.Collection, x => x.PersistenceId == "c7");
                Assert.Null(Card(game.Server, "c7"));
                Assert.Equal(1, (int)Card(game.Server, "c8")["evolutionLevel"]);
            }
        }

        [Fact]
        public void GetMoreOfAMaterialTakesThePlayerToTheDungeonThatDropsIt()
        {
            using (GameHost game = new GameHost())
            {
                game.Server.PlayerState["fameLevel"] = 2;
                game.Server.PlayerState["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7, ["dungeon_meadow_2"] = 7 };
                game.BootToMap();
                EvolutionUI evolution = OpenEvolution(game, "c4");
                // The ember's go button leaves the Apothecary for the forest sequence's dungeon
                // list, opened on its first dungeon, and the evolution screen goes Inactive.
                evolution.detailsGroup.GetComponentInChildren<EvolutionMaterialUI>().goButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "DungeonList", 5f));
                Assert.Equal("sequence_forest", FrontEnd.Instance.DungeonSequence.Id);
                Assert.Equal("dungeon_forest_1", FrontEnd.Instance.dungeonsUI.Dungeon.Id);
                Assert.Equal("Inactive", evolution.SM.CurrentState);
            }
        }

        // ---- rules ----

        [Fact]
        public void AHireOrATrainIsRefusedWithoutTheFameOrTheGold()
        {
            using (GameHost game = new GameHost())
            {
                // The mage is added at level 4, the cap at fame 0, and gold is cut to 50, below
                // the knight's 100 training price.
                AddHero(game.Server, "hero_mage", 4, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                game.Server.PlayerState["gold"] = 50;
                game.BootToMap();

                // The third hero needs fame level 1 (shown as 2).
                Tap(game, FrontEnd.MapLocation.HeroHire);
                // Hiring a third hero is refused while fame is 0; the box shows the required level
                // 1 as 2.
                Dialog(game).trainButton.onClick.Invoke();
                Answer(game, "Reach fame level 2 to hire another hero.", "OK");
                TavernUI.Instance.backButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => TavernUI.Instance.SM.CurrentState == "Inactive", 2f));

                // The knight's training costs 100 gold.
                Press(FrontEnd.Instance.heroesSideButton);
                // The knight's training is refused for lack of gold, and No declines the offer to
                // convert gems.
                Dialog(game).trainButton.onClick.Invoke();
                Answer(game, "You don't have enough gold. Convert gems to gold?", "No");

                // The mage is at fame level 0's cap.
                HeroItems().First(x => x.Archetype.Id == "hero_mage").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                // The mage's training is refused at the fame cap.
                Dialog(game).trainButton.onClick.Invoke();
                Answer(game, "Your heroes need more fame to train further.", "OK");

                // A longer run lets any late packet reach the server before the checks: roster,
                // levels and gold are unchanged and no spend_gold command was received.
                game.RunUntil(() => false, 1.5f);
                Assert.Equal(2, Player.Archetypes.Count);
                Assert.Equal(new[] { 0, 4 }, Player.Archetypes.Select(x => x.Level));
                Assert.Equal(50, Player.Gold);
                Assert.DoesNotContain(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "spend_gold"));
            }
        }

        [Fact]
        public void ADeckRefusesACardPastItsDuplicateLimit()
        {
            using (GameHost game = new GameHost())
            {
                // Two more strike copies are added, c9 at level 0 and c10 at level 2, and the deck
                // becomes c1, c2, c9, which already holds two strikes (c1 and c9).
                AddCard(game.Server, "card_knight_strike", "c9", 0);
                AddCard(game.Server, "card_knight_strike", "c10", 2);
                Hero(game.Server, "hero_knight")["deck"] = new JArray("c1", "c2", "c9");
                game.BootToMap();
                Press(FrontEnd.Instance.cardManagementButton);
                CardManagement cards = CardManagement.Instance;
                cards.editDeckButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);

                // Dropping c10 on c2 would give the deck three strikes (c1, c10, c9); it is
                // refused, the deck stays as it was and no set_deck command is sent.
                DragCard(CardIn(cards.deckScreenCollectionList, "c10"), CardIn(cards.deckList, "c2"));

                Answer(game, "Your deck already holds as many copies of this card as it can.", "OK");
                Assert.Equal(new[] { "c1", "c2", "c9" }, Player.Archetypes[0].Deck.Select(x => x.PersistenceId));
                game.RunUntil(() => false, 1.5f);
                Assert.DoesNotContain(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "set_deck"));
            }
        }

        [Fact]
        public void AnUpgradesExperienceCarriesOverTheLevelItCrosses()
        {
            using (GameHost game = new GameHost())
            {
                // c1 starts with 60 experience; three feeders take it to level 1 with 110
                // experience kept rather than reset, and use every feeder held.
                Card(game.Server, "c1")["experience"] = 60;
                game.BootToMap();
                CardUpgradeUI upgrade = OpenUpgrade(game, "c1");
                Feed(upgrade, 3);
                upgrade.confirmButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => (int)Card(game.Server, "c1")["level"] == 1, 5f));
                Assert.Equal(110, Player.Collection.Find(x => x.PersistenceId == "c1").Experience);
                Assert.Equal(110, (int)Card(game.Server, "c1")["experience"]);
                Assert.Empty(Player.FeederCards);
            }
        }

        [Fact]
        public void AnEvolutionIsRefusedWithoutItsMaterials()
        {
            using (GameHost game = new GameHost())
            {
                game.Server.PlayerState["fameLevel"] = 2;
                // Ember is cut to 1, below the 4 this evolution takes, so the owned amount is
                // drawn in red (its text contains ff0000).
                game.Server.PlayerState["craftingMaterials"]["material_ember"] = 1;
                game.BootToMap();
                EvolutionUI evolution = OpenEvolution(game, "c4");
                Assert.Contains("ff0000", evolution.detailsGroup.GetComponentInChildren<EvolutionMaterialUI>().ownQuantity.text);
                // The evolve button then shows a refusal: gold stays 500, the evolution level
                // stays 0 and no evolve_card command is sent.
                evolution.evolveButton.onClick.Invoke();

                Answer(game, "You don't have enough materials to evolve this card.", "OK");
                game.RunUntil(() => false, 1.5f);
                Assert.Equal(0, Player.Collection.Find(x => x.PersistenceId == "c4").EvolutionLevel);
                Assert.Equal(500, Player.Gold);
                Assert.DoesNotContain(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "evolve_card"));
            }
        }

        // ---- taps ----

        static Player Player
        {
            // Read through the session on each access, so it reflects the host that is running
            // now.
            get { return Session.Instance.Player; }
        }

        static GameHost Boot()
        {
            GameHost game = new GameHost();
            // If BootToMap throws, the host is disposed before the exception goes on, so a failed
            // boot does not leave it running; throw; keeps the original stack trace.
            try
            {
                game.BootToMap();
            }
            catch
            {
                game.Dispose();
                throw;
            }
            return game;
        }

        /// <summary>A tap on a building of the map; the hero hire stands in the tavern's view.</summary>
        static void Tap(GameHost game, FrontEnd.MapLocation location)
        {
            // The hire location is tapped only after the tavern, so HeroHire first recurses with
            // Tavern.
            if (location == FrontEnd.MapLocation.HeroHire)
            {
                Tap(game, FrontEnd.MapLocation.Tavern);
            }
            // Sends OnMouseUp to the first MapLocation with this location, as a mouse release
            // would. DontRequireReceiver keeps the call quiet if nothing handles it, and First
            // throws if no such location exists.
            UnityEngine.Object.FindObjectsOfType<MapLocation>().First(x => x.location == location).SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            // The never-met condition makes this a half-second wait for the opened screen to come
            // up.
            game.RunUntil(() => false, 0.5f);
        }

        static void Press(GameObject sideButton)
        {
            // Invokes the button's click listeners directly, with no pointer event.
            sideButton.GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>Waits for the message box with this text and taps its button.</summary>
        static void Answer(GameHost game, string message, string button)
        {
            Button tap = null;
            // The condition both searches and stores: on each check it finds a message box with
            // exactly this text, takes the first of its buttons whose label matches, and assigns
            // it to tap. If none turns up, the failure message lists every message box on screen.
            Assert.True(game.RunUntil(() => (tap = UnityEngine.Object.FindObjectsOfType<MessageBox>().Where(x => x.BoxData != null && x.BoxData.message() == message)
                .SelectMany(x => x.buttons.GetComponentsInChildren<Button>()).FirstOrDefault(x => x.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == button)) != null, 5f),
                "no message \"" + message + "\" but " + string.Join(" | ", UnityEngine.Object.FindObjectsOfType<MessageBox>().Where(x => x.BoxData != null).Select(x => x.BoxData.message())));
            tap.onClick.Invoke();
            // A fifth of a second lets the box close and its answer take effect.
            game.RunUntil(() => false, 0.2f);
        }

        /// <summary>The tavern's hire or train dialog, once it is up.</summary>
        static TrainArchetypeDialog Dialog(GameHost game)
        {
            TrainArchetypeDialog dialog = null;
            // The short run first lets the tap that opened the tavern act, then the dialog is
            // searched for until it appears.
            game.RunUntil(() => false, 0.2f);
            Assert.True(game.RunUntil(() => (dialog = TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>()) != null, 5f));
            return dialog;
        }

        static HeroCollectionItem[] HeroItems()
        {
            return TavernUI.Instance.archetypesList.GetComponentsInChildren<HeroCollectionItem>();
        }

        static CardManagement OpenCollection(GameHost game)
        {
            // Opens card management, then its collection view, and waits for the list to fill.
            Press(FrontEnd.Instance.cardManagementButton);
            CardManagement.Instance.collectionButton.onClick.Invoke();
            game.RunUntil(() => false, 0.5f);
            return CardManagement.Instance;
        }

        static CardUpgradeUI OpenUpgrade(GameHost game, string card)
        {
            CardManagement cards = OpenCollection(game);
            // Opens the card's details, then its upgrade button, and lets the screen build.
            CardIn(cards.collectionScreenCollectionList, card).GetComponent<Button>().onClick.Invoke();
            cards.cardDetails.GetComponentInChildren<CardDetails>(true).upgradeButton.onClick.Invoke();
            game.RunUntil(() => false, 0.5f);
            // Fails the test at once if card management did not reach its Upgrade state.
            Assert.Equal("Upgrade", cards.SM.CurrentState);
            return cards.upgradeUI;
        }

        internal static void Feed(CardUpgradeUI upgrade, int count)
        {
            // Taps the first count feeder buttons in list order; Take stops early without error if
            // there are fewer.
            foreach (FeederCardButton feeder in upgrade.collection.GetComponentsInChildren<FeederCardButton>().Take(count))
            {
                feeder.GetComponent<Button>().onClick.Invoke();
            }
        }

        /// <summary>The persistence ids of the cards a list shows, in order.</summary>
        static string[] Shown(Transform list)
        {
            // Proxies with no content are skipped, so empty list slots do not show up as ids.
            return list.GetComponentsInChildren<CardButtonProxy>().Where(x => x.Content != null).Select(x => x.Content.PersistenceId).ToArray();
        }

        internal static GameObject CardIn(Transform list, string id)
        {
            // Finds the proxy showing this id and returns its CardButton's object; First throws if
            // the card is not listed.
            return list.GetComponentsInChildren<CardButtonProxy>().First(x => x.Content != null && x.Content.PersistenceId == id).GetComponentInChildren<CardButton>().gameObject;
        }

        static string[] Team(TeamOrderWindow team)
        {
            // Empty slots come out as null, so a two-slot party with one hero reads as { id, null
            // }.
            return team.SelectedTeam.Select(x => x == null ? null : x.Archetype.Id).ToArray();
        }

        /// <summary>
        /// A finger drags one card onto another, as the engine's input sends it: the drag on the
        /// card, and the drop on what is under the finger where it is let go.
        /// </summary>
        internal static void DragCard(GameObject from, GameObject to)
        {
            // The event starts at the card's position with the card set as the pointer's drag
            // object.
            PointerEventData data = new PointerEventData(EventSystem.current) { position = from.transform.position, pointerDrag = from };
            ExecuteEvents.Execute<IBeginDragHandler>(from, data, (h, d) => h.OnBeginDrag((PointerEventData)d));
            // The pointer moves to the target's Front, so the raycast below lands on that card's
            // face.
            data.position = to.GetComponent<CardButton>().Front.transform.position;
            data.delta = new Vector2(0f, 50f);
            ExecuteEvents.Execute<IDragHandler>(from, data, (h, d) => h.OnDrag((PointerEventData)d));
            List<RaycastResult> hits = new List<RaycastResult>();
            // Raycasts at the drop point; the first hit with an IDropHandler on itself or a parent
            // receives OnDrop, and First throws if none does.
            EventSystem.current.RaycastAll(data, hits);
            hits.Select(x => x.gameObject.GetComponentInParent<IDropHandler>()).First(x => x != null).OnDrop(data);
            // End drag is sent after the drop, in the order of a real drag.
            ExecuteEvents.Execute<IEndDragHandler>(from, data, (h, d) => h.OnEndDrag((PointerEventData)d));
        }

        /// <summary>A finger drags a hero up out of its place and lets it go over a team slot.</summary>
        /// <summary>Boots to the map and opens the forest's first dungeon: its team window.</summary>
        static TeamOrderWindow OpenForestTeamWindow(GameHost game)
        {
            // Boots here, so any server edits a test makes before calling this are loaded.
            game.BootToMap();
            Tap(game, FrontEnd.MapLocation.Campaign);
            game.RunUntil(() => false, 0.5f);
            // Opens the forest sequence by sending OnMouseUp to its location on the world map.
            WorldMap.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence.Id == "sequence_forest").SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeonsUI.dungeonList.GetComponentInChildren<CampaignNodeUI>() != null, 5f));
            // The first campaign node opens the team window; IsOpen is passed as the wait's
            // condition, and the half second after lets the window fill.
            FrontEnd.Instance.dungeonsUI.dungeonList.GetComponentInChildren<CampaignNodeUI>().GetComponent<Button>().onClick.Invoke();
            TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;
            Assert.True(game.RunUntil(team.IsOpen, 5f));
            game.RunUntil(() => false, 0.5f);
            return team;
        }

        static void DragHero(HeroCollectionItem from, NewHeroTeamItem to)
        {
            // Aims at the slot's empty placeholder when it is showing, otherwise at the icon of
            // the hero already in it.
            GameObject target = to.EmptyItems.activeInHierarchy ? to.EmptyItems : to.HeroDetails.Icon.gameObject;
            PointerEventData data = new PointerEventData(EventSystem.current) { position = from.transform.position, pointerDrag = from.gameObject };
            ExecuteEvents.Execute<IBeginDragHandler>(from.gameObject, data, (h, d) => h.OnBeginDrag((PointerEventData)d));
            // Only begin, drag and end events reach the hero item here; unlike DragCard, no drop
            // event is sent.
            data.position = target.transform.position;
            data.delta = new Vector2(0f, 10f);
            ExecuteEvents.Execute<IDragHandler>(from.gameObject, data, (h, d) => h.OnDrag((PointerEventData)d));
            ExecuteEvents.Execute<IEndDragHandler>(from.gameObject, data, (h, d) => h.OnEndDrag((PointerEventData)d));
        }

        // ---- the server's state ----

        static JObject Hero(GameServer.Server server, string id)
        {
            // Finds a hero in the server's archetypes array by id. OfType skips tokens that are
            // not objects, and FirstOrDefault returns null when none matches, which tests use to
            // wait for a hero to appear.
            return server.PlayerState["archetypes"].OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id);
        }

        static JObject Card(GameServer.Server server, string id)
        {
            // Finds a card the same way; a null result is how the tests see a card gone from the
            // server.
            return server.PlayerState["cards"].OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id);
        }
    }
}

// The host's part: the heroes, cards and evolution screens of the map, as the map scene and their
// prefab files would hold them: the tavern (hire, train, abilities), the team window, card
// management (collection, deck, details, upgrade), the Apothecary (evolution, duplicates, materials),
// wildcard crafting, the legendary merge, the inventory of the "ui" bundle, and the card, feeder
// card and wildcard prefabs every screen shares. Each screen has the states and transitions its own
// code implies; buttons whose handler nothing in src calls are wired as the scene wires them.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Start.Layout;

namespace Start
{
    public static class HeroScreens
    {
        /// <summary>The shared prefabs of cards, feeder cards and wildcards, and their details windows.</summary>
        public static void GlobalPrefabs(Globals globals)
        {
            globals.cardPrefab = Prefab("Card", typeof(Button), typeof(VerticalLayoutGroup), typeof(CardButton));
            CardButton card = globals.cardPrefab.GetComponent<CardButton>();
            card.Front.AddComponent<LayoutElement>();
            // The card's face is its first part, where the card is, and what a pointer hits.
            card.Front.transform.parent.SetAsFirstSibling();
            Add<Image>(card.Front, "Face");
            card.Particles["Tap"] = new CardParticleItem { ParticlePrefab = Prefab("TapParticles") };
            Add<TextMeshProUGUI>(card.quantity, "Count");
            globals.wildcardPrefab = Prefab("Wildcard", typeof(Button), typeof(WildcardButton));
            globals.feederCardPrefab = Prefab("FeederCard", typeof(Button), typeof(FeederCardButton));
            // A wildcard shown as a reward greys out once the crafting screen has used it up.
            WildcardButton wildcard = globals.wildcardRewardUIPrefab.GetComponentInChildren<WildcardButton>(true);
            wildcard.gameObject.AddComponent<UIDesaturate>();
            Add<TextMeshProUGUI>(wildcard.amountLeft, "Count");
            // The icons of rarities and rewards that the inventory and crafting screens show (blank art).
            Blanks(globals.cardRewardRarityIcons, System.Enum.GetValues(typeof(Card.ECardRarity)).Length);
            Blanks(globals.rewardSmallIcons, System.Enum.GetNames(typeof(Reward.RewardType)).Length - 1);
            Blanks(globals.rewardUISprites, 10);
            globals.cardDetailsWindow = Prefab("CardDetails", typeof(Button), typeof(CardDetails));
            globals.wildcardDetailsWindow = Prefab("WildcardDetails", typeof(Button), typeof(WildCardDetails));
        }

        static void Blanks(System.Collections.Generic.List<Sprite> sprites, int count)
        {
            while (sprites.Count < count)
            {
                sprites.Add(null);
            }
        }

        /// <summary>The team window of the game modes, which the front end holds.</summary>
        public static void TeamWindow(FrontEnd frontEnd)
        {
            // The team's slots in a row, the heroes to choose from in a row below; letting a
            // hero go over the collection's backdrop takes it out of the team.
            TeamOrderWindow team = Add<TeamOrderWindow>(frontEnd.gameModeWindows, "TeamOrderWindow");
            GameObject window = team.gameObject;
            frontEnd.teamOrderWindow = team;
            team.TeamScroll = Add<ScrollRect>(window, "TeamScroll");
            team.TeamRect = (RectTransform)Row(team.TeamScroll.gameObject, "TeamList", 200f);
            team.TeamList = team.TeamRect.gameObject;
            team.CollectionPanel = Child(window, "CollectionPanel");
            team.CollectionPanel.AddComponent<UIShowHide>();
            Add<Image>(team.CollectionPanel, "Backdrop");
            team.CollectionList = Row(team.CollectionPanel, "CollectionList", -200f).gameObject;
            team.elementWheel = Child(window, "ElementWheel");
            team.elementWheel.AddComponent<UIShowHide>();
            team.CollectionItemPrefab = HeroItemPrefab();
            team.TeamItemPrefab = TeamItemPrefab();
            team.toggleShowCollectionButton.onClick.AddListener(team.ToggleShowCollection);
        }

        /// <summary>A slot of the team: the hero in it with buttons to its deck and details, or the empty place a hero is dropped on.</summary>
        static GameObject TeamItemPrefab()
        {
            GameObject prefab = Prefab("TeamItem", typeof(Image), typeof(NewHeroTeamItem));
            NewHeroTeamItem item = prefab.GetComponent<NewHeroTeamItem>();
            item.EmptyItems.AddComponent<Image>();
            item.HeroDetails = Add<HeroCollectionItem>(item.HeroDetailContent, "Hero");
            item.HeroDetails.Icon.transform.parent.SetAsFirstSibling();
            item.HeroDetails.gameObject.AddComponent<Button>();
            item.HeroDetails.gameObject.AddComponent<UIDesaturate>();
            return prefab;
        }

        /// <summary>The tavern, card management, the Apothecary, crafting and the merge screen.</summary>
        public static void Build(FrontEnd frontEnd, GameObject parent)
        {
            TavernUI tavern = Add<TavernUI>(parent, "TavernUI",
                T("Inactive", "HireScreen", "HireScreen"), T("Inactive", "UpgradeScreen", "UpgradeScreen"),
                T("HireScreen", "HireScreen", "HireScreen"), T("HireScreen", "UpgradeScreen", "UpgradeScreen"),
                T("UpgradeScreen", "UpgradeScreen", "UpgradeScreen"), T("UpgradeScreen", "HireScreen", "HireScreen"),
                T("*", "Back", "Inactive"));
            tavern.backButton = BackButton(tavern.gameObject);
            tavern.archetypeItemPrefab = HeroItemPrefab();
            tavern.hireHeroPrefab = TrainPrefab("HireHero");
            tavern.trainHeroPrefab = TrainPrefab("TrainHero");
            tavern.abilityElementPrefab = Prefab("AbilityElement", typeof(AbilityUIElement), typeof(UIDesaturate));
            tavern.abilityElementPrefab.GetComponent<AbilityUIElement>().BG.gameObject.AddComponent<UIDesaturate>();

            CardManagement cards = Add<CardManagement>(parent, "CardManagement",
                T("Inactive", "Activate", "ChooseHero"),
                T("ChooseHero", "Deck", "Deck"), T("ChooseHero", "Collection", "Collection"),
                T("Deck", "ChooseHero", "ChooseHero"), T("Collection", "ChooseHero", "ChooseHero"),
                T("ChooseHero", "Details", "CardDetails"), T("Deck", "Details", "CardDetails"), T("Collection", "Details", "CardDetails"),
                T("CardDetails", "ChooseHero", "ChooseHero"), T("CardDetails", "CloseDetails", "Deck"), T("CardDetails", "Collection", "Collection"),
                T("CardDetails", "Upgrade", "Upgrade"), T("Upgrade", "Back", "CardDetails"),
                T("Deck", "Back", "ChooseHero"), T("Collection", "Back", "ChooseHero"), T("ChooseHero", "Back", "Inactive"),
                T("*", "Quit", "Inactive"));
            cards.storeButton.gameObject.AddComponent<UIDesaturate>();
            cards.heroPrefab = HeroItemPrefab().GetComponent<HeroCollectionItem>();
            cards.cardProxyPrefab = Prefab("CardProxy", typeof(CardButtonProxy));
            cards.cardProxyPrefab.GetComponent<CardButtonProxy>().prefab = Singleton<Globals>.Instance.cardPrefab;
            // The deck screen: the hero's deck in a row above, the cards it could take in a row below.
            cards.deckManagementUI = Child(cards.gameObject, "DeckManagementUI");
            cards.heroes = Row(cards.deckManagementUI, "Heroes", 0f);
            cards.deckList = Row(cards.deckManagementUI, "DeckList", 300f);
            cards.deckScreenCollectionScrollRect = Add<ScrollRect>(cards.deckManagementUI, "DeckScreenCollection");
            cards.deckScreenCollectionList = Row(cards.deckScreenCollectionScrollRect.gameObject, "List", 0f);
            Place(cards.deckScreenCollectionScrollRect.transform, -300f);
            cards.collectionUI = Child(cards.gameObject, "CollectionUI");
            cards.collectionScreenCollectionScrollRect = Add<ScrollRect>(cards.collectionUI, "CollectionScreenCollection");
            cards.collectionScreenCollectionList = Row(cards.collectionScreenCollectionScrollRect.gameObject, "List", 0f);
            Place(cards.collectionScreenCollectionScrollRect.transform, 0f);
            // The details panel is the CardDetails itself (the tutorial's upgrade step reads it there).
            CardDetails cardDetails = Add<CardDetails>(cards.gameObject, "CardDetails");
            cards.cardDetails = cardDetails.gameObject;
            DetailsWindow(cardDetails);
            // The deck and upgrade panels are buttons the tutorial makes inert while it guides.
            cards.deckManagementUI.AddComponent<Button>();
            cards.upgradeUI.gameObject.AddComponent<Button>();

            EvolutionUI evolution = Add<EvolutionUI>(parent, "EvolutionUI",
                T("Inactive", "Activate", "Active"), T("Active", "CardList", "CardList"), T("Active", "Dupes", "Dupes"),
                T("CardList", "Details", "Details"), T("Details", "Result", "Results"), T("Details", "Dupes", "Dupes"),
                T("Results", "Back", "CardList"), T("Details", "Back", "CardList"), T("Dupes", "Back", "Active"),
                T("CardList", "Back", "Active"), T("Active", "Back", "Inactive"), T("*", "Quit", "Inactive"));
            evolution.cardPrefab = Singleton<Globals>.Instance.cardPrefab;
            evolution.dupePrefab = Prefab("DupeSlot");
            evolution.dupesSection = Add<EvolutionDetails>(evolution.gameObject, "DupesSection").gameObject;
            evolution.evolutionDetailsPrefab = Prefab("EvolutionDetails", typeof(EvolutionDetails));
            evolution.materialPrefab = Prefab("EvolutionMaterial", typeof(EvolutionMaterialUI));
            EvolutionMaterialUI material = evolution.materialPrefab.GetComponent<EvolutionMaterialUI>();
            Wire(material.goButton, material, nameof(EvolutionMaterialUI.GetMore));
            evolution.dupesSelectionUI = Prefab("DupesSelection", typeof(Button), typeof(DupesSelectionUI));
            evolution.dupesSelectionUI.GetComponent<DupesSelectionUI>().cardsList.AddComponent<HorizontalLayoutGroup>();
            evolution.evolveButton = Add<Button>(evolution.gameObject, "EvolveButton");
            evolution.evolveButton.gameObject.AddComponent<UIDesaturate>();
            evolution.resultWindow = Add<CardDetails>(evolution.gameObject, "ResultWindow");
            evolution.resultWindow.detailsElements.mode = CardDetailsSharedElements.Mode.EvolutionResult;
            evolution.resultWindow.gameObject.SetActive(false);
            evolution.duplicateEvolutionUI = Add<DuplicateEvolutionUI>(evolution.gameObject, "DuplicateEvolutionUI",
                T("Inactive", "Activate", "Active"), T("*", "Deactivate", "Inactive")).gameObject;
            evolution.trainButton.onClick.AddListener(evolution.Train);
            evolution.evolveButton.onClick.AddListener(evolution.Evolve);
            evolution.backButton.onClick.AddListener(() => evolution.SM.SendEvent("Back"));
            Add<Button>(evolution.introPanel, "EvolveCardsButton").onClick.AddListener(evolution.GoToEvolutionMenu);

            CraftingUI crafting = Add<CraftingUI>(parent, "CraftingUI",
                T("Inactive", "Activate", "WCSelection"), T("WCSelection", "WCSelected", "CraftingOverview"),
                T("CraftingOverview", "SelectCards", "CardsSelection"), T("CardsSelection", "Back", "CraftingOverview"),
                T("CraftingOverview", "Back", "WCSelection"), T("*", "Deactivate", "Inactive"));
            crafting.OwnedWCPrefab = Prefab("OwnedWC", typeof(OwnedWC));
            crafting.cardProxyPrefab = cards.cardProxyPrefab;
            crafting.ReadyButton.gameObject.AddComponent<UIDesaturate>();
            crafting.CraftingButton.gameObject.AddComponent<UIDesaturate>();
            crafting.rewardsPopUpPrefab = QuestScreens.RewardsPrefab("CraftingRewards");
            crafting.CardsScrollRect = Add<ScrollRect>(crafting.gameObject, "CardsScroll");
            crafting.CardsList = Child(crafting.CardsScrollRect.gameObject, "List").transform;
            foreach (GameObject layout in new[] { crafting.UncommonOverviewLayout = Child(crafting.gameObject, "UncommonOverview"), crafting.RareOverviewLayout = Child(crafting.gameObject, "RareOverview"), crafting.SuperRareOverviewLayout = Child(crafting.gameObject, "SuperRareOverview") })
            {
                for (int i = 0; i < 4; i++)
                {
                    Child(layout, "Slot" + i);
                }
            }
            crafting.CardsSelectedList = Child(crafting.gameObject, "Selected").transform;
            for (int i = 0; i < 4; i++)
            {
                Add<Image>(crafting.CardsSelectedList.gameObject, "Pip" + i);
            }

            MergeLegendaryUI merge = Add<MergeLegendaryUI>(parent, "MergeLegendaryUI",
                T("Inactive", "Activate", "MergeOverview"), T("MergeOverview", "OpenCardsSelection", "CardsSelection"),
                T("CardsSelection", "Back", "MergeOverview"), T("MergeOverview", "ShowResult", "Result"), T("*", "Deactivate", "Inactive"));
            merge.mergeButton.gameObject.AddComponent<UIDesaturate>();
            merge.rewardPopUp = Add<RewardsReceivedUI>(merge.gameObject, "RewardPopUp");
            Show(merge.rewardPopUp);
        }

        /// <summary>The card details panel of card management: its buttons are wired as the scene wires them.</summary>
        static void DetailsWindow(CardDetails details)
        {
            details.mergeButton.gameObject.AddComponent<UIDesaturate>();
            details.sellButton.gameObject.AddComponent<UIDesaturate>();
            details.rewardsPrefab = QuestScreens.RewardsPrefab("SaleRewards");
            details.sellButton.onClick.AddListener(details.Sell);
            details.sellDupesButton.onClick.AddListener(details.SellDupes);
            details.dupesSlider.onValueChanged.AddListener(x => details.OnSliderValueChanged());
            Add<Button>(details.sellPreview, "CancelButton").onClick.AddListener(details.CancelSell);
            details.tapToContinue.onClick.AddListener(() => Singleton<CardManagement>.Instance.OnCloseDetails());
        }

        static void Show(RewardsReceivedUI rewards)
        {
            rewards.ownRewardCollection.gameObject.SetActive(true);
            rewards.rewardCollection.gameObject.SetActive(true);
        }

        /// <summary>A list laid out in a wide row at a height of the screen.</summary>
        static Transform Row(GameObject parent, string name, float y)
        {
            GameObject row = Child(parent, name);
            row.AddComponent<HorizontalLayoutGroup>();
            Place(row.transform, y);
            return row.transform;
        }

        static void Place(Transform transform, float y)
        {
            RectTransform rect = (RectTransform)transform;
            rect.sizeDelta = new Vector2(2000f, 150f);
            rect.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>The screens of the "ui" bundle.</summary>
        public static void RegisterPrefabs()
        {
            AssetBundles.AssetBundleManager.RegisterPrefab("InventoryUI", () =>
            {
                GameObject prefab = Prefab("InventoryUI", typeof(InventoryUI));
                Machine(prefab, T("Inactive", "Activate", "Active"), T("Active", "Back", "Inactive"));
                prefab.GetComponent<InventoryUI>().itemPrefab = Prefab("InventoryItem", typeof(Button), typeof(InventoryItemUI));
                return prefab;
            });
        }

        /// <summary>A hero of a list: its picture, level and alert, tapped as a button.</summary>
        internal static GameObject HeroItemPrefab()
        {
            return Prefab("HeroItem", typeof(Button), typeof(HeroCollectionItem), typeof(UIDesaturate));
        }

        /// <summary>A hire or train dialog of the tavern, with its hero.</summary>
        static GameObject TrainPrefab(string name)
        {
            GameObject prefab = Prefab(name, typeof(TrainArchetypeDialog));
            Add<HeroCollectionItem>(prefab, "Hero");
            return prefab;
        }

        /// <summary>A screen's back button (the scene wires it to the screen's "Back").</summary>
        static Button BackButton(GameObject screen)
        {
            Button back = Add<Button>(screen, "BackButton");
            StateMachine machine = screen.GetComponent<StateMachine>();
            back.onClick.AddListener(() => machine.SendEvent("Back"));
            return back;
        }

        /// <summary>A prefab's button wired to a handler of one of its components, as the prefab file wires it.</summary>
        static void Wire(Button button, MonoBehaviour target, string method)
        {
            PersistentListener listener = button.gameObject.AddComponent<PersistentListener>();
            listener.button = button;
            listener.target = target;
            listener.method = method;
        }
    }

    /// <summary>
    /// A listener saved with a prefab: the copy's button calls the copy's handler, as a persistent
    /// listener of a prefab does once it is instantiated.
    /// </summary>
    public class PersistentListener : MonoBehaviour
    {
        public Button button;
        public MonoBehaviour target;
        public string method;

        void Awake()
        {
            MethodInfo handler = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public);
            button.onClick.AddListener(() => handler.Invoke(target, null));
        }
    }
}

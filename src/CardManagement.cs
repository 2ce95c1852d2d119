/*
 * Runs the card management screens: picking a hero, editing that hero's deck, browsing the whole
 * collection, viewing card details and upgrading a card. Each screen is a string state of the
 * attached StateMachine, and OnStateMachineStateChange reacts to each transition by rebuilding or
 * refreshing the card lists. RefreshCollectionData splits the player's collection into
 * EquipableCards and Duplicates. Those two lists feed the CardButtonProxy objects in the deck and
 * collection lists, which are filled in lazily through OnButtonVisible, then shown or hidden by
 * FilterList and ordered by SortList through sibling order. Start must wire the activation rules
 * and button listeners before Open, which refuses to run while the screen is already open.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using Onboarding;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public partial class CardManagement : Singleton<CardManagement>
{
    /// <summary>
    /// Returns false for the base Singleton's Persistent flag.
    /// </summary>
    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Category filters picked by the toggles; FilterList applies them only to the collection
    /// screen list, while the deck screen list ignores them.
    /// </summary>
    public enum Filter
    {
        All,
        Magic,
        Might,
        Skill,
        Duplicates,
        Attack,
        Defence,
        Neutral,
        Elemental
    };

    /// <summary>
    /// SwitchSorting cycles through these in declaration order, so Element being last matters:
    /// skipping it wraps straight back to New.
    /// </summary>
    public enum Sorting
    {
        New,
        Rarity,
        Level,
        EvoLevel,
        Speed,
        Element
    };

    /// <summary>
    /// Set while a card list is being scrolled so that the click which ends the scroll does not
    /// open card details; SelectCard clears it after every click.
    /// </summary>
    public bool CardWasScrolled { get; set; }

    /// <summary>
    /// Drives the screens; its CurrentState strings ("Inactive", "ChooseHero", "Deck",
    /// "Collection", "CardDetails", "Upgrade") are compared directly all through this class.
    /// </summary>
    public StateMachine SM { get; private set; }

    private Sorting currentSorting = Sorting.New;
    /// <summary>
    /// The state that was left to open card details, recorded when CardDetails is entered and
    /// cleared on closing; while empty, the Should* checks treat CardDetails as belonging to every
    /// screen.
    /// </summary>
    private string stateBeforeDetails = string.Empty;
    /// <summary>
    /// Pairs each UI object with a visibility condition; the pairs are registered in Start, and
    /// activation.Update() runs every frame and on every state change.
    /// </summary>
    private ActivationController activation = new ActivationController();

    /// <summary>
    /// Counts LateUpdate calls since the state machine last moved to a different state.
    /// </summary>
    public long FramesInState { private set; get; }

    /// <summary>
    /// The hero whose deck is being looked at; null on the collection alone.
    /// </summary>
    public Archetype Archetype { get; private set; }

    /// <summary>
    /// Cards that can go into a hero's deck (one of each kind, at its best copy) and the spare
    /// copies left over.
    /// </summary>
    public List<Card> EquipableCards { get; private set; }
    public List<Card> Duplicates { get; private set; }

    /// <summary>
    /// True when the screen was opened to go straight to deck editing; Back then quits the whole
    /// screen from Deck instead of stepping back to the hero list.
    /// </summary>
    private bool ShortcutToDeck { get; set; }
    private Filter currentFilter = Filter.All;
    private Card selectedCard;
    /// <summary>
    /// True only while CardDetails is being left after an upgrade, so the target screen takes its
    /// full refresh path even though it is coming from CardDetails.
    /// </summary>
    private bool comingFromUpgrade;

    public GameObject deckManagementUI;
    public GameObject collectionUI;
    public CardUpgradeUI upgradeUI;
    public GameObject cardDetails;
    public GameObject iPhoneX;
    public GameObject info;
    public GameObject collectionAlert;
    public GameObject editDeckAlert;
    public GameObject cardProxyPrefab;
    public HeroCollectionItem heroPrefab;

    public Transform heroes;
    /// <summary>
    /// Holds one proxy per card in the selected hero's deck, rebuilt by PopulateDeckList whenever
    /// the hero changes.
    /// </summary>
    public Transform deckList;
    /// <summary>
    /// Spare cards shown beside the deck while editing; the deck and collection screens each keep
    /// their own list of proxies built from the same data.
    /// </summary>
    public Transform deckScreenCollectionList;
    public Transform collectionScreenCollectionList;
    public ScrollRect deckScreenCollectionScrollRect;
    public ScrollRect collectionScreenCollectionScrollRect;

    public HeroCollectionItem hero;
    public Image heroBanner;
    public Image heroPanel;
    public TextMeshProUGUI heroName;
    public TextMeshProUGUI title;
    public TextMeshProUGUI sortText;

    public Button backButton;
    public Button storeButton;
    public Button collectionBackButton;
    public Button collectionStoreButton;
    public Button doneButton;
    public Button sortButton;
    public Button collectionSortButton;
    public Button heroAbilitiesButton;
    public Button collectionButton;
    public Button editDeckButton;

    public Toggle sparesToggle;
    public Toggle mightToggle;
    public Toggle magicToggle;
    public Toggle skillToggle;
    public Toggle duplicatesToggle;

    /// <summary>
    /// Creates the card lists here so that RefreshCollectionData and the list-building methods
    /// never meet a null list, even before Start.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        SM = GetComponent<StateMachine>();
        EquipableCards = new List<Card>();
        Duplicates = new List<Card>();
        FramesInState = 0;
    }

    /// <summary>
    /// Counting in LateUpdate means a state entered during this frame's Update reads 1 by the next
    /// frame's Update.
    /// </summary>
    private void LateUpdate()
    {
        FramesInState++;
    }

    /// <summary>
    /// Deck-screen elements also stay up behind card details opened from the Deck screen, or while
    /// no previous state is recorded.
    /// </summary>
    private bool ShouldDisplayDeckScreenElements()
    {
        return SM.CurrentState == "Deck" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Deck" || stateBeforeDetails == string.Empty));
    }

    /// <summary>
    /// Same rule as the deck screen check, but for the hero list and its buttons.
    /// </summary>
    private bool ShouldDisplayHeroScreenElements()
    {
        return SM.CurrentState == "ChooseHero" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "ChooseHero" || stateBeforeDetails == string.Empty));
    }

    private bool SelectedArchetypeHasNewCards()
    {
        return HasNewCards(Archetype);
    }

    private bool HasNewCards(Archetype a)
    {
        return false;
    }

    private bool HasNewCards()
    {
        return false;
    }

    /// <summary>
    /// The collection panel is hidden while a card-opening animation or a gacha reward is on
    /// screen, even if the state is Collection.
    /// </summary>
    private bool ShouldDisplayCollection()
    {
        return IsOpen() && (SM.CurrentState == "Collection" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty))) && !CardOpeningUI.IsActive() && !(ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward());
    }

    /// <summary>
    /// The main back and shop buttons show on every open screen except the collection screen, which
    /// has its own pair; both pairs hide during card openings and gacha rewards.
    /// </summary>
    private bool ShouldDisplayBackShopButtons()
    {
        return IsOpen() && !CardOpeningUI.IsActive() && !(ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward()) && !(SM.CurrentState == "Collection" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty)));
    }

    /// <summary>
    /// Exact complement of the main back/shop buttons within an open screen, so exactly one pair is
    /// visible when neither overlay is active.
    /// </summary>
    private bool ShouldDisplayCollectionBackShopButtons()
    {
        return IsOpen() && !CardOpeningUI.IsActive() && !(ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward()) && (SM.CurrentState == "Collection" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty)));
    }

    /// <summary>
    /// Start adjusts the layout for notched screens, registers a visibility rule for every managed
    /// UI object, and wires every button and toggle; Open relies on all of this being done.
    /// </summary>
    private void Start()
    {
        CardWasScrolled = false;

        // On iPhone X layouts the back and store buttons shift right by the spacer, the three
        // panels are inset by the spacer on both sides, and the hero container's ancestor is
        // raised by 10 units.
        if (Session.Instance.iPhoneX)
        {
            backButton.GetComponent<RectTransform>().offsetMin = new Vector2(backButton.GetComponent<RectTransform>().offsetMin.x + Session.Instance.iPhoneXSpacer, backButton.GetComponent<RectTransform>().offsetMin.y);
            backButton.GetComponent<RectTransform>().offsetMax = new Vector2(backButton.GetComponent<RectTransform>().offsetMax.x + Session.Instance.iPhoneXSpacer, backButton.GetComponent<RectTransform>().offsetMax.y);
            storeButton.GetComponent<RectTransform>().offsetMin = new Vector2(storeButton.GetComponent<RectTransform>().offsetMin.x + Session.Instance.iPhoneXSpacer, storeButton.GetComponent<RectTransform>().offsetMin.y);
            storeButton.GetComponent<RectTransform>().offsetMax = new Vector2(storeButton.GetComponent<RectTransform>().offsetMax.x + Session.Instance.iPhoneXSpacer, storeButton.GetComponent<RectTransform>().offsetMax.y);
            deckManagementUI.GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0f);
            deckManagementUI.GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0f);
            collectionUI.GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0f);
            collectionUI.GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0f);
            upgradeUI.GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0f);
            upgradeUI.GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0f);
            heroes.transform.parent.parent.parent.position = new Vector3(heroes.transform.parent.parent.parent.position.x, heroes.transform.parent.parent.parent.position.y + 10, heroes.transform.parent.parent.parent.position.z);
        }

        // Each rule is a lambda that reads live state, so it is evaluated anew at every
        // activation.Update() call rather than once here.
        activation.Add(iPhoneX, () => IsOpen() && Session.Instance.iPhoneX);
        activation.Add(deckManagementUI, () => IsOpen() && SM.CurrentState != "Upgrade" && SM.CurrentState != "Collection" && !CardOpeningUI.IsActive() && !(ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward()));
        activation.Add(collectionUI, () => ShouldDisplayCollection());
        activation.Add(upgradeUI.gameObject, () => SM.CurrentState == "Upgrade" && !CardOpeningUI.IsActive() && !(ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward()));
        activation.Add(backButton.gameObject, () => ShouldDisplayBackShopButtons());
        activation.Add(storeButton.gameObject, () => ShouldDisplayBackShopButtons());
        activation.Add(collectionBackButton.gameObject, () => ShouldDisplayCollectionBackShopButtons());
        activation.Add(collectionStoreButton.gameObject, () => ShouldDisplayCollectionBackShopButtons());
        activation.Add(cardDetails, () => SM.CurrentState == "CardDetails" && !CardOpeningUI.IsActive() && !(ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward()));
        activation.Add(doneButton.gameObject, () => ShouldDisplayDeckScreenElements());
        activation.Add(sortButton.gameObject, () => ShouldDisplayDeckScreenElements());
        activation.Add(info, () => ShouldDisplayDeckScreenElements());
        activation.Add(sortText.gameObject, () => ShouldDisplayDeckScreenElements());
        activation.Add(heroAbilitiesButton.gameObject, () => ShouldDisplayHeroScreenElements());
        activation.Add(collectionButton.gameObject, () => ShouldDisplayHeroScreenElements());
        activation.Add(editDeckButton.gameObject, () => ShouldDisplayHeroScreenElements());
        activation.Add(editDeckAlert, () => SelectedArchetypeHasNewCards());
        activation.Add(collectionAlert, () => HasNewCards());
        activation.Add(heroes.gameObject, () => ShouldDisplayHeroScreenElements());
        activation.Add(deckScreenCollectionList.gameObject, () => ShouldDisplayDeckScreenElements());

        // Both sort buttons share one sorting state, so a change on either screen also applies to
        // the other.
        sortButton.onClick.AddListener(() => SwitchSorting());
        collectionSortButton.onClick.AddListener(() => SwitchSorting());
        heroAbilitiesButton.onClick.AddListener(() => TavernUI.Instance.OpenUpgradeScreen(Archetype));
        doneButton.onClick.AddListener(() => SM.SendEvent("ChooseHero"));
        collectionButton.onClick.AddListener(() => SM.SendEvent("Collection"));
        editDeckButton.onClick.AddListener(() => EditDeck());
        backButton.onClick.AddListener(() => Back());
        storeButton.onClick.AddListener(delegate { Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "decks"); });
        collectionBackButton.onClick.AddListener(() => Back());
        collectionStoreButton.onClick.AddListener(delegate { Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "decks"); });
        // Toggles report both on and off; only the toggle being switched on sets the filter, which
        // assumes the toggles sit in a group where turning one on turns another off.
        sparesToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.All); });
        mightToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Might); });
        magicToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Magic); });
        skillToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Skill); });
        duplicatesToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Duplicates); });
    }

    /// <summary>
    /// Moves to deck editing only when the hero has at least one spare card it can equip; otherwise
    /// a localised message explains how to get more cards and the state is left unchanged.
    /// </summary>
    private void EditDeck()
    {
        if (GetEquipableCardsCount(Archetype) <= 0)
        {
            MessageBoxManager.Instance.Enqueue(StringExtension.Localise("You don't have any extra cards to put in your deck. You can build up your collection by taking part in King's Arena and Gauntlet events, or buy buying packs in the Shop!", "CM_NO_SPARE_ACTION_CARDS_EDIT_DECK"), true, new List<MessageBox.ButtonData>(new MessageBox.ButtonData[] {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                }));
        }
        else
        {
            // Onboarding is told about the Deck state only at the end of the frame, after the
            // state change has updated the UI.
            SM.SendEvent("Deck");
            StartCoroutine(NotifyOnboardingNextFrame("Deck"));
        }
    }

    /// <summary>
    /// Every state other than "Inactive" counts as open, including the details and upgrade states.
    /// </summary>
    public bool IsOpen()
    {
        return SM.CurrentState != "Inactive";
    }

    public void Back()
    {
        // When the screen was opened straight into deck editing, Back from Deck closes everything
        // with "Quit" instead of returning to the hero list.
        if (SM.CurrentState == "Deck" && ShortcutToDeck)
        {
            SM.SendEvent("Quit");
        }
        else
        {
            SM.SendEvent("Back");
        }
    }

    private bool HasDoneNewCardTutorial()
    {
        return OnboardingManager.Instance.HasCompleted("NewCardsTutorial");
    }

    private bool HasDoneCardUpgradeCardTutorial()
    {
        return OnboardingManager.Instance.HasCompleted("CardUpgrade");
    }

    /// <summary>
    /// Sends the event that returns to the screen recorded in stateBeforeDetails; if nothing was
    /// recorded, no event is sent and only the record is cleared.
    /// </summary>
    public void OnCloseDetails()
    {
        if (stateBeforeDetails == "ChooseHero")
        {
            SM.SendEvent("ChooseHero");
        }
        else if (stateBeforeDetails == "Deck")
        {
            SM.SendEvent("CloseDetails");
        }
        else if (stateBeforeDetails == "Collection")
        {
            SM.SendEvent("Collection");
        }
        stateBeforeDetails = string.Empty;
    }

    /// <summary>
    /// Refreshes the look of every card button in all three lists, including inactive ones, for
    /// example after an upgrade has changed levels.
    /// </summary>
    public void RefreshCardButtons(bool particles)
    {
        foreach (CardButton c in deckList.GetComponentsInChildren<CardButton>(true))
        {
            c.UpdateAppearance(particles, true);
        }
        foreach (CardButton c in deckScreenCollectionList.GetComponentsInChildren<CardButton>(true))
        {
            c.UpdateAppearance(particles, true);
        }
        foreach (CardButton c in collectionScreenCollectionList.GetComponentsInChildren<CardButton>(true))
        {
            c.UpdateAppearance(particles, true);
        }
    }

    /// <summary>
    /// Handles a drag-and-drop between a deck card and a spare card: it decides which side is the
    /// deck card, checks the legendary level gate and the same-card cap, then asks the player model
    /// to swap the two and updates both buttons to match.
    /// </summary>
    public void SwapCards(GameObject dragged, GameObject dropped_on)
    {
        // Nothing can be swapped while no hero is selected.
        if (Archetype == null)
        {
            return;
        }

        Debug.Log("Trying to swap " + dragged + " and " + dropped_on);
        // Works in either drag direction: if the card dropped onto is in the deck, the dragged one
        // is the collection card, and otherwise the roles are reversed.
        CardButton deck_card_button = Archetype.Deck.Contains(dropped_on.GetComponent<CardButton>().Card) ? dropped_on.GetComponent<CardButton>() : dragged.GetComponent<CardButton>();
        CardButton collection_card_button = deck_card_button == dropped_on.GetComponent<CardButton>() ? dragged.GetComponent<CardButton>() : dropped_on.GetComponent<CardButton>();
        Card deck_card = deck_card_button.Card;
        Card collection_card = collection_card_button.Card;

        // A legendary card needs the hero to be above the configured level; the message shows the
        // threshold plus one, so a threshold of 4 tells the player level 5 is needed.
        if (collection_card.IsLegendary() && Archetype.Level < CardManager.Instance.archetypeLevelToEquipLegendary)
        {
            string s = string.Format(StringExtension.Localise("SSR_HERO_LEVEL"), CardManager.Instance.archetypeLevelToEquipLegendary + 1);
            MessageBoxManager.Instance.Enqueue(s, true, new List<MessageBox.ButtonData>(new MessageBox.ButtonData[] {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                }));
            return;
        }

        // The default message covers plain duplicates; it is replaced below when related SR/SSR
        // copies are counted in as well.
        string cards_in_deck_reason = StringExtension.Localise("CARD_DUPLICATE_CANNOT_PUT_IN_DECK");
        int cards_in_deck = Archetype.Deck.FindAll(x => x.Id == collection_card.Id).Count;
        // Related versions are counted only if the plain copies are still under the cap. Example
        // with a cap of 2: one copy of a legendary in the deck plus one copy of its SR version
        // gives 2, and the swap is refused with the SSR message.
        if (cards_in_deck < Session.Instance.Player.maxSameCardsInDeck)
        {
            if (collection_card.IsLegendary() && collection_card.RelevantSRConfigId != null && !collection_card.RelevantSRConfigId.Equals(string.Empty))
            {
                cards_in_deck += Archetype.Deck.FindAll(x => x.Id == collection_card.RelevantSRConfigId).Count;
                cards_in_deck_reason = StringExtension.Localise("CARD_SSR_DUPLICATE_CANNOT_PUT_IN_DECK");
            }
            else if (collection_card.IsSuperRare() && collection_card.RelevantSSRConfigId != null && !collection_card.RelevantSSRConfigId.Equals(string.Empty))
            {
                cards_in_deck += Archetype.Deck.FindAll(x => x.Id == collection_card.RelevantSSRConfigId).Count;
                cards_in_deck_reason = StringExtension.Localise("CARD_SSR_DUPLICATE_CANNOT_PUT_IN_DECK");
            }
        }

        // Refuses the swap once the deck already holds the maximum number of this card, counting
        // related versions where they apply.
        if (cards_in_deck >= Session.Instance.Player.maxSameCardsInDeck)
        {
            MessageBoxManager.Instance.Enqueue(cards_in_deck_reason, true, new List<MessageBox.ButtonData>() {
                new MessageBox.ButtonData(  StringExtension.Localise("FE_OK"),
                                            MessageBox.ButtonData.ButtonType.Generic)}
                                        );
            return;
        }

        // The player model receives the dropped-on card first and the dragged card second,
        // whatever their roles; the buttons change only if it reports success.
        bool success = Session.Instance.Player.SwapCards(Archetype, dropped_on.GetComponent<CardButton>().Card, dragged.GetComponent<CardButton>().Card);
        if (success)
        {
            Debug.Log("Swapping " + dragged + " and " + dropped_on);
            // The deck-side button now shows the incoming card, and its click handler is rebuilt
            // so details open for the new card rather than the one it used to hold.
            deck_card_button.SetCard(collection_card);
            deck_card_button.GetComponent<Button>().onClick.RemoveAllListeners();
            deck_card_button.GetComponent<Button>().onClick.AddListener(() => CardManagement.Instance.SelectCard(collection_card));
            deck_card_button.GetComponentInParent<CardButtonProxy>().Content = collection_card;

            // Replace card in other list
            foreach (CardButtonProxy old_proxy in deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true))
            {
                if (old_proxy.Content == deck_card)
                {
                    old_proxy.Content = collection_card;
                    break;
                }
            }

            // The collection-side button takes the card that left the deck, again with a fresh
            // click handler and proxy content.
            collection_card_button.SetCard(deck_card);
            collection_card_button.GetComponent<Button>().onClick.RemoveAllListeners();
            collection_card_button.GetComponent<Button>().onClick.AddListener(() => CardManagement.Instance.SelectCard(deck_card));
            collection_card_button.GetComponentInParent<CardButtonProxy>().Content = deck_card;

            StartCoroutine(NotifyOnboardingNextFrame("EditedDeck"));
        }
    }

    /// <summary>
    /// Waiting for the end of the frame lets state and UI changes from this frame settle before
    /// onboarding steps react to the event.
    /// </summary>
    IEnumerator NotifyOnboardingNextFrame(string s)
    {
        yield return new WaitForEndOfFrame();
        OnboardingManager.Instance.SendEvent(s);
    }

    /// <summary>
    /// Rebuilds EquipableCards and Duplicates from the player's collection. Every card with any
    /// progress (evolution, experience or level) is equipable; each untouched card is equipable if
    /// it is in some deck or is the best copy of its kind, and otherwise it is a duplicate.
    /// </summary>
    public void RefreshCollectionData()
    {
        EquipableCards.Clear();
        Duplicates.Clear();
        // Any progress at all puts a card in this group, and all of them are added to
        // EquipableCards at the end.
        List<Card> levelled = Session.Instance.Player.Collection.FindAll(x => x.EvolutionLevel > 0 || x.Experience > 0 || x.Level > 0);
        var remaining_cards = Session.Instance.Player.Collection.FindAll(x => !levelled.Contains(x));
        // An untouched card also becomes equipable when no equipable or levelled evo-0 copy of its
        // id exists, fewer levelled copies than the cap exist, and no deck holds an evo-0 copy.
        // Example: three untouched copies of one card, none levelled or in decks, give one
        // equipable card and two duplicates.
        foreach (Card card in remaining_cards)
        {
            // Deck membership wins first, so a card already in any hero's deck is never classed as
            // a duplicate.
            if (Session.Instance.Player.GetCardsInDecks().Contains(card))
            {
                EquipableCards.Add(card);
            }
            else if (EquipableCards.Find(x => x.Id == card.Id) == null && levelled.Find(x => x.Id == card.Id && x.EvolutionLevel == 0) == null && levelled.FindAll(x => x.Id == card.Id).Count < Session.Instance.Player.maxSameCardsInDeck && Session.Instance.Player.GetCardsInDecks().Find(x => x.Id == card.Id && x.EvolutionLevel == 0) == null)
            {
                EquipableCards.Add(card);
            }
            else
            {
                Duplicates.Add(card);
            }
        }
        // Levelled cards go at the end, after the untouched cards have been sorted, so they never
        // count against themselves in the checks above.
        EquipableCards.AddRange(levelled);
    }

    /// <summary>
    /// Removal is deferred to the end of the frame so the player's collection already reflects the
    /// removal when the lists are recomputed.
    /// </summary>
    public void OnRemoveCards(List<Card> cards)
    {
        StartCoroutine(OnRemoveCardsNextFrame(cards));
    }

    /// <summary>
    /// Destroys the buttons of removed equipable cards, then recomputes the data and, for each
    /// duplicate id hit by the removal, either deletes its stacked button or points it at a
    /// surviving copy with the new count.
    /// </summary>
    IEnumerator OnRemoveCardsNextFrame(List<Card> cards)
    {
        yield return new WaitForEndOfFrame();
        // The proxy lists are captured once, so later lookups do not see buttons created or
        // destroyed after this point.
        List<CardButtonProxy> deck_screen_buttons = deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        List<CardButtonProxy> collection_screen_buttons = collectionScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        foreach (Card card in cards)
        {
            // The check runs against the lists as they were before RefreshCollectionData below,
            // which is the classification the on-screen buttons were built from.
            if (EquipableCards.Contains(card))
            {
                CardButtonProxy button = deck_screen_buttons.Find(x => x.Content == card);
                if (button != null)
                {
                    button.Destroy();
                }
                button = collection_screen_buttons.Find(x => x.Content == card);
                if (button != null)
                {
                    button.Destroy();
                }
            }
        }

        // Deal with duplicates
        List<Card> duplicates = cards.FindAll(x => Duplicates.Contains(x));
        // Duplicate ids are collected before the refresh, because the removed cards will no longer
        // be in Duplicates afterwards.
        HashSet<string> duplicate_ids = new HashSet<string>();
        foreach (Card card in duplicates)
        {
            duplicate_ids.Add(card.Id);
        }

        RefreshCollectionData();
        foreach (string card_id in duplicate_ids)
        {
            // Counts the copies still left for this id after the refresh; one stacked button
            // represents all of them.
            int remaining = Duplicates.FindAll(x => x.Id == card_id).Count;
            CardButtonProxy deck_screen_button = deck_screen_buttons.Find(x => x != null && x.Content != null && x.Content.Id == card_id);
            CardButtonProxy collection_screen_button = collection_screen_buttons.Find(x => x != null && x.Content != null && x.Content.Id == card_id);

            // With no copies left, both screens' stacked buttons for this id are destroyed.
            if (remaining <= 0)
            {
                if (deck_screen_button != null)
                {
                    deck_screen_button.Destroy();
                }
                if (collection_screen_button != null)
                {
                    collection_screen_button.Destroy();
                }
            }
            else
            {
                // The stacked button may have been pointing at a removed copy, so it is pointed at
                // the first surviving copy and its click handler is rebuilt to open that card.
                Card new_dupe = Duplicates.Find(x => x.Id == card_id);

                if (deck_screen_button != null)
                {
                    deck_screen_button.Content = new_dupe;

                    CardButton cb = deck_screen_button.GetComponentInChildren<CardButton>();
                    if (cb != null)
                    {
                        TextMeshProUGUI tmp = cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (tmp != null)
                        {
                            tmp.text = remaining.ToString();
                        }

                        cb.GetComponent<Button>().onClick.RemoveAllListeners();
                        cb.GetComponent<Button>().onClick.AddListener(() => SelectCard(new_dupe));
                    }
                }

                if (collection_screen_button != null)
                {
                    collection_screen_button.Content = new_dupe;

                    CardButton cb = collection_screen_button.GetComponent<CardButton>();
                    if (cb != null)
                    {
                        TextMeshProUGUI tmp = cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (tmp != null)
                        {
                            tmp.text = remaining.ToString();
                        }

                        cb.GetComponent<Button>().onClick.RemoveAllListeners();
                        cb.GetComponent<Button>().onClick.AddListener(() => SelectCard(new_dupe));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Coroutine form of OnAddCards that waits for the end of the frame, for callers that add cards
    /// and want the refresh to happen after the frame's changes.
    /// </summary>
    public IEnumerator OnAddCardsNextFrame(List<Card> cards, List<FeederCard> feeder_cards)
    {
        yield return new WaitForEndOfFrame();
        OnAddCards(cards, feeder_cards);
    }

    /// <summary>
    /// Updates the open screens for newly added cards: new duplicates raise the count on an
    /// existing stacked button or get a new one, other cards get their own buttons, and then
    /// filtering and sorting are reapplied. Nothing happens while the screen is closed.
    /// </summary>
    public void OnAddCards(List<Card> cards, List<FeederCard> feeder_cards)
    {
        if (IsOpen())
        {
            // The data is refreshed first so the Duplicates check below sees the new cards.
            RefreshCollectionData();

            List<CardButtonProxy> deck_screen_buttons = deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
            List<CardButtonProxy> collection_screen_buttons = collectionScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
            foreach (Card card in cards)
            {
                if (Duplicates.Contains(card))
                {
                    // The stacked button might be holding any copy of this id, so every copy is
                    // tried when looking for it.
                    List<Card> other_dupes = Duplicates.FindAll(x => x.Id == card.Id);
                    CardButtonProxy proxy = null;
                    foreach (Card other_dupe in other_dupes)
                    {
                        proxy = deck_screen_buttons.Find(x => x.Content == other_dupe);
                        if (proxy != null)
                        {
                            break;
                        }
                    }

                    if (proxy != null)
                    {
                        CardButton cb = proxy.GetComponentInChildren<CardButton>();
                        if (cb)
                        {
                            TextMeshProUGUI tmp = cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                            if (tmp != null)
                            {
                                // The count covers all duplicates of this id, including the card
                                // just added.
                                tmp.text = Duplicates.FindAll(x => x.Id == card.Id).Count.ToString();
                            }
                        }
                    }
                    else
                    {
                        GameObject temp = CreateDuplicateButton(card, deckScreenCollectionList);
                        deck_screen_buttons.Add(temp.GetComponent<CardButtonProxy>());
                    }


                    proxy = null;
                    foreach (Card other_dupe in other_dupes)
                    {
                        proxy = collection_screen_buttons.Find(x => x.Content == other_dupe);
                        if (proxy != null)
                        {
                            break;
                        }
                    }

                    if (proxy != null)
                    {
                        CardButton cb = proxy.GetComponentInChildren<CardButton>();
                        if (cb)
                        {
                            TextMeshProUGUI tmp = cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                            if (tmp != null)
                            {
                                tmp.text = Duplicates.FindAll(x => x.Id == card.Id).Count.ToString();
                            }
                        }
                    }
                    else
                    {
                        // New buttons go into the collection screen only if it already holds some;
                        // PopulateCollectionList skips any list that already has a proxy, so a
                        // single button in an empty list would stop it from being filled later.
                        if (collection_screen_buttons.Count > 0)
                        {
                            GameObject temp = CreateDuplicateButton(card, collectionScreenCollectionList);
                            collection_screen_buttons.Add(temp.GetComponent<CardButtonProxy>());
                        }
                    }
                }
                else
                {
                    // Non-duplicates always get a deck-screen button; the collection-screen one
                    // follows the same populated-only rule as above.
                    GameObject temp = CreateNonDuplicateButton(card, deckScreenCollectionList);
                    if (collection_screen_buttons.Count > 0)
                    {
                        temp = CreateNonDuplicateButton(card, collectionScreenCollectionList);
                    }
                }
            }
            // Newly created buttons are not yet filtered or ordered, so this pass hides and orders
            // them along with the rest.
            RefreshFilteringAndSorting();

            if (SM.CurrentState == "Upgrade")
            {
                upgradeUI.OnAddCards(cards, feeder_cards);
            }
        }
    }

    /// <summary>
    /// Called lazily when a proxy scrolls into view. It sets up the card button for the proxy's
    /// current card: the quantity badge and no dragging for duplicates, level/XP and drag-and-drop
    /// swapping for other cards.
    /// </summary>
    private void OnButtonVisible(GameObject proxy, bool collection, bool deck_screen)
    {
        // Proxies without a card are left untouched.
        if (proxy.GetComponent<CardButtonProxy>().Content == null)
        {
            return;
        }

        bool duplicate = Duplicates.Contains(proxy.GetComponent<CardButtonProxy>().Content);
        GameObject card_button = proxy.GetComponentInChildren<CardButton>().gameObject;
        if (deck_screen)
        {
            // Only deck-screen buttons stop forcing their children to full width.
            card_button.GetComponent<VerticalLayoutGroup>().childForceExpandWidth = false;
        }
        card_button.GetComponent<CardButton>().SetCard(proxy.GetComponent<CardButtonProxy>().Content);
        card_button.GetComponent<Button>().onClick.RemoveAllListeners();
        // The handler reads the proxy's content at click time, so it opens whatever card the proxy
        // holds when clicked, even after its content has been replaced.
        card_button.GetComponent<Button>().onClick.AddListener(() => SelectCard(proxy.GetComponent<CardButtonProxy>().Content));
        // Duplicates show a quantity badge in place of level and XP.
        card_button.GetComponent<CardButton>().quantity.SetActive(duplicate);
        card_button.GetComponent<CardButton>().levelAndXP.SetActive(!duplicate);
        card_button.GetComponent<CardButton>().Desaturate = false;
        card_button.GetComponent<CardButton>().removeButton.gameObject.SetActive(false);
        if (duplicate)
        {
            TextMeshProUGUI tmp = card_button.GetComponent<CardButton>().quantity.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null)
            {
                tmp.text = Duplicates.FindAll(x => x.Id == proxy.GetComponent<CardButtonProxy>().Content.Id).Count.ToString();
            }

            // A duplicate stack can never be dragged into a deck.
            CardButtonDragAndDrop dd = card_button.GetComponent<CardButtonDragAndDrop>();
            if (dd != null)
            {
                dd.enabled = false;
            }
        }
        else
        {
            // The drag component is added on first need and reused afterwards; dropping calls
            // SwapCards, and dragging is enabled only on the deck screen.
            CardButtonDragAndDrop dd = card_button.GetComponent<CardButtonDragAndDrop>();
            if (dd == null)
            {
                dd = card_button.AddComponent<CardButtonDragAndDrop>();
            }
            dd.DropAction = SwapCards;
            dd.enabled = deck_screen;
        }
        // Deck list buttons (collection false) drop the minimum width of the card front.
        if (!collection)
        {
            card_button.GetComponent<CardButton>().Front.GetComponent<LayoutElement>().minWidth = 0;
        }
        Button b = card_button.GetComponent<Button>();
        if (b != null)
        {
            b.interactable = true;
        }
    }

    /// <summary>
    /// Creates a proxy for a duplicate stack in the given list, scaled to 0.7 in the deck screen
    /// list; the button itself is set up only when the proxy becomes visible.
    /// </summary>
    GameObject CreateDuplicateButton(Card card, Transform collection_list)
    {
        GameObject proxy = Instantiate(cardProxyPrefab);
        // The proxy is tied to the scroll rect of whichever list it goes into, presumably for its
        // visibility checks.
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = collection_list != deckScreenCollectionList ? collectionScreenCollectionScrollRect.GetComponent<RectTransform>() : deckScreenCollectionScrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(collection_list, false);
        if (collection_list == deckScreenCollectionList)
        {
            proxy.GetComponent<RectTransform>().localScale = new Vector3(0.7f, 0.7f, 1f);
        }
        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => OnButtonVisible(proxy, true, collection_list == deckScreenCollectionList);
        return proxy;
    }

    /// <summary>
    /// Builds a proxy for a single card the same way as CreateDuplicateButton; duplicate handling
    /// is decided later in OnButtonVisible from the Duplicates list.
    /// </summary>
    GameObject CreateNonDuplicateButton(Card card, Transform collection_list)
    {
        GameObject proxy = Instantiate(cardProxyPrefab);
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = collection_list != deckScreenCollectionList ? collectionScreenCollectionScrollRect.GetComponent<RectTransform>() : deckScreenCollectionScrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(collection_list, false);
        if (collection_list == deckScreenCollectionList)
        {
            proxy.GetComponent<RectTransform>().localScale = new Vector3(0.7f, 0.7f, 1f);
        }
        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => OnButtonVisible(proxy, true, collection_list == deckScreenCollectionList);
        return proxy;
    }

    /// <summary>
    /// Fills a collection list once, with one button per equipable card and one per duplicate id,
    /// then applies the initial sort. It does nothing if the list already has any proxy.
    /// </summary>
    private void PopulateCollectionList(Transform collection_list)
    {
        if (collection_list.GetComponentInChildren<CardButtonProxy>(true) != null)
        {
            return;
        }

        foreach (Card card in EquipableCards)
        {
            CreateNonDuplicateButton(card, collection_list);
        }
        // Only the first copy of each duplicate id gets a button; the others are represented by
        // its count.
        HashSet<string> dupe_ids = new HashSet<string>();
        foreach (Card card in Duplicates)
        {
            if (dupe_ids.Contains(card.Id))
            {
                continue;
            }
            dupe_ids.Add(card.Id);
            CreateDuplicateButton(card, collection_list);
        }

        // The initial sort puts the list in title order first, so cards that tie under the current
        // sorting stay alphabetical.
        SortList(collection_list, true);
    }

    /// <summary>
    /// Builds one proxy per card in the selected hero's deck; SetArchetype clears the old ones
    /// first and ensures Archetype is not null here.
    /// </summary>
    private void PopulateDeckList()
    {
        foreach (Card card in Archetype.Deck)
        {
            GameObject proxy = Instantiate(cardProxyPrefab);
            proxy.GetComponent<CardButtonProxy>().ParentRectTransform = deckList.GetComponent<RectTransform>();
            proxy.transform.SetParent(deckList, false);
            proxy.GetComponent<CardButtonProxy>().Content = card;
            proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => OnButtonVisible(proxy, false, true);
        }

        SortList(deckList, true);
    }

    /// <summary>
    /// Opens card details for the clicked card and clears its new flag, unless the click ended a
    /// scroll.
    /// </summary>
    public void SelectCard(Card card)
    {
        if (!CardWasScrolled)
        {
            selectedCard = card;
            SM.SendEvent("Details");
            card.IsNew = false;
            if (SoundManager.Instance)
            {
                SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
            }
        }
        // Cleared in both cases, so only the one click right after a scroll is swallowed.
        CardWasScrolled = false;
    }

    /// <summary>
    /// Opens on the player's first hero without going into deck editing, so the Archetypes list
    /// must have at least one entry.
    /// </summary>
    public void Open()
    {
        Open(Session.Instance.Player.Archetypes[0], false);
    }

    /// <summary>
    /// Activates the state machine, rebuilds data and the hero list, clears old card buttons, and
    /// finally selects the given hero. If deck editing was asked for and the hero has spare cards,
    /// it moves to the Deck state one frame later unless the EquipCards onboarding step is active.
    /// </summary>
    void DoOpen(Archetype a, bool edit_deck = true)
    {
        ShortcutToDeck = edit_deck;

        // This is sent first so that IsOpen is true for everything that follows.
        SM.SendEvent("Activate");

        RefreshCollectionData();

        Analytics.OnNavAction("decks", "main_area", "enter");

        if (MusicManager.Instance)
        {
            MusicManager.Instance.PlayMusic(MusicManager.MusicType.Crafting, true, 0.0f);
        }

        // The selection is cleared first so that SetArchetype(a) below counts as a change; with
        // the same id still selected it would skip the rebuild.
        SetArchetype(null, true);
        ResetToggles();

        foreach (Transform t in heroes)
        {
            Destroy(t.gameObject);
        }
        foreach (Archetype a2 in Session.Instance.Player.Archetypes)
        {
            GameObject go = Instantiate(heroPrefab.gameObject);
            HeroCollectionItem hci = go.GetComponent<HeroCollectionItem>();
            hci.Archetype = a2;
            // Each hero button gets its own copy of the archetype to capture in its lambdas.
            Archetype copy = a2;
            hci.alertActivator = () => HasNewCards(copy);
            // Clicking a hero selects it; clicking the already selected hero calls EditDeck
            // through SetArchetype's same-id path.
            go.GetComponent<Button>().onClick.AddListener(() => { SetArchetype(copy, true); if (SoundManager.Instance) { SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC); } });
            go.transform.SetParent(heroes, false);
        }

        // Proxies left in either list from a previous opening are destroyed so the lists are
        // rebuilt from fresh data.
        foreach (Transform t in deckScreenCollectionList)
        {
            t.GetComponent<CardButtonProxy>().Destroy();
        }
        foreach (Transform t in collectionScreenCollectionList)
        {
            t.GetComponent<CardButtonProxy>().Destroy();
        }

        RefreshFilteringAndSorting();

        if (a != null)
        {
            SetArchetype(a, true);
            // Going straight to the Deck state is skipped while the EquipCards onboarding step
            // exists, leaving that step to guide the player.
            if (edit_deck && GetEquipableCardsCount(a) > 0)
            {
                if (OnboardingManager.Instance.GetStep<EquipCards>() == null)
                {
                    StartCoroutine(GoToDeckNextFrame());
                }
            }
        }
        StartCoroutine(NotifyOnboardingNextFrame("OpenCardManagement"));
    }

    /// <summary>
    /// Guards against a second open: while not "Inactive" it only logs an error.
    /// </summary>
    public void Open(Archetype a, bool edit_deck = true)
    {
        if (IsOpen())
        {
            Debug.LogError("Trying to open card management when already open");
            return;
        }
        DoOpen(a, edit_deck);
    }

    /// <summary>
    /// Sends the Deck event one frame after opening, with the onboarding notice another frame
    /// later.
    /// </summary>
    IEnumerator GoToDeckNextFrame()
    {
        // >= 1 frame is necessary to ensure appropriate state for onboarding step to initialise itself.
        yield return new WaitForEndOfFrame();
        SM.SendEvent("Deck");
        StartCoroutine(NotifyOnboardingNextFrame("Deck"));
    }

    /// <summary>
    /// Called on each state machine transition. It updates visibility, restarts the frame counter
    /// on a real change, and runs the setup for the state being entered. Returns from CardDetails
    /// skip the list rebuild, unless coming out of an upgrade.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        // A self-transition leaves FramesInState counting.
        if (change.To != change.From)
        {
            FramesInState = 0;
        }

        if (change.To == "ChooseHero")
        {
            if (change.From == "Inactive")
            {
                // The store button is enabled and shown in colour only after the ShopUnlocked
                // onboarding step; this is checked only when opening from Inactive.
                if (OnboardingManager.Instance.HasCompleted("ShopUnlocked"))
                {
                    storeButton.interactable = true;
                    storeButton.GetComponent<UIDesaturate>().SetDesaturation(0f);
                }
                else
                {
                    storeButton.interactable = false;
                    storeButton.GetComponent<UIDesaturate>().SetDesaturation(1f);
                }
            }
            else if (change.From != "CardDetails" || comingFromUpgrade)
            {
                // Leaving details normally keeps the lists as they were; any other arrival, or a
                // return after an upgrade, recomputes them.
                RefreshCollectionData();
                RefreshFilteringAndSorting();
            }
            // Dragging is turned off for spare cards when leaving deck editing, after the frame
            // has finished.
            if (change.From == "Deck")
            {
                StartCoroutine(AllowDragAndDropNextFrame(false));
            }
            // Both strips scroll back to their start on every arrival at the hero list.
            deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;

            StartCoroutine(NotifyOnboardingNextFrame("ChooseHero"));
        }
        else if (change.To == "Deck")
        {
            // The deck screen list is filled on first use, then the data is refreshed and drag is
            // enabled when arriving from the hero list.
            if (change.From != "CardDetails" || comingFromUpgrade)
            {
                PopulateCollectionList(deckScreenCollectionList);
                RefreshCollectionData();
                if (change.From == "ChooseHero")
                {
                    StartCoroutine(AllowDragAndDropNextFrame(true));
                }
                RefreshFilteringAndSorting();
                deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
                collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            }
        }
        else if (change.To == "Collection")
        {
            // The collection list is filled on first visit; later visits only refilter and resort.
            if (change.From != "CardDetails" || comingFromUpgrade)
            {
                PopulateCollectionList(collectionScreenCollectionList);
                RefreshFilteringAndSorting();
            }
        }
        else if (change.To == "CardDetails")
        {
            // From Upgrade, CardDetails is passed straight through: the upgrade UI closes and the
            // event for the earlier screen is sent with comingFromUpgrade set, then buttons are
            // redrawn with particles.
            if (change.From == "Upgrade")
            {
                upgradeUI.Close();
                // comingFromUpgrade is true only while these events are sent, so the screen being
                // returned to takes its full refresh path.
                comingFromUpgrade = true;
                if (stateBeforeDetails == "ChooseHero")
                {
                    SM.SendEvent("ChooseHero");
                }
                else if (stateBeforeDetails == "Deck")
                {
                    SM.SendEvent("CloseDetails");
                }
                else if (stateBeforeDetails == "Collection")
                {
                    SM.SendEvent("Collection");
                }
                comingFromUpgrade = false;
                RefreshCardButtons(true);
                stateBeforeDetails = string.Empty;
            }
            else
            {
                // Entering details normally shows the selected card and records where to return.
                cardDetails.GetComponentInChildren<CardDetails>().Card = selectedCard;
                stateBeforeDetails = change.From;
            }
        }
        else if (change.To == "Upgrade")
        {
            // Opens the upgrade screen for the card last chosen through SelectCard.
            upgradeUI.Open(selectedCard);
        }
        else if (change.To == "Inactive" && change.From != string.Empty)
        {
            // Closing restores map music, closes any open upgrade and destroys every card proxy;
            // an empty From is skipped so the first entry into Inactive does nothing.
            if (MusicManager.Instance)
            {
                MusicManager.Instance.PlayMusic(MusicManager.MusicType.Map, true, 0.0f);
            }
            if (change.From == "Upgrade")
            {
                upgradeUI.Close();
            }
            foreach (Transform t in deckList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            foreach (Transform t in deckScreenCollectionList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            foreach (Transform t in collectionScreenCollectionList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            // Pooled visibility proxies are released along with the destroyed buttons.
            UIVisibilityProxy<Card>.ClearPool();
            UIVisibilityProxy<FeederCard>.ClearPool();
        }
    }

    /// <summary>
    /// Enables or disables dragging for every spare card in the deck screen list, including
    /// inactive ones, after the current frame ends.
    /// </summary>
    IEnumerator AllowDragAndDropNextFrame(bool b)
    {
        yield return new WaitForEndOfFrame();

        foreach (CardButtonDragAndDrop cbdd in deckScreenCollectionList.GetComponentsInChildren<CardButtonDragAndDrop>(true))
        {
            cbdd.enabled = b;
        }
    }

    /// <summary>
    /// Each frame the activation rules are applied and every hero item is refreshed.
    /// </summary>
    void Update()
    {
        // Captured before the update so the frame in which the upgrade UI becomes active can be
        // spotted and its particle effects turned off.
        bool was_upgrade_ui_active = upgradeUI.gameObject.activeInHierarchy;

        activation.Update();

        if (!was_upgrade_ui_active && upgradeUI.gameObject.activeInHierarchy)
        {
            upgradeUI.TurnOffParticleEffects();
        }

        foreach (HeroCollectionItem hci in heroes.GetComponentsInChildren<HeroCollectionItem>())
        {
            hci.Refresh();
        }
    }

    /// <summary>
    /// Counts equipable cards this hero can use that are not already in its deck. Example: 10
    /// equipable cards, 6 the hero can equip, 4 of those in its deck: the result is 2.
    /// </summary>
    private int GetEquipableCardsCount(Archetype a)
    {
        List<Card> equipable_cards = EquipableCards.FindAll(x => a.CanEquip(x));
        equipable_cards = equipable_cards.FindAll(x => !a.Deck.Contains(x));
        return equipable_cards.Count;
    }

    /// <summary>
    /// Greys out every hero except the selected one and makes all hero buttons, the selected one
    /// included, non-interactable. Requires a selected hero.
    /// </summary>
    public void DisableChangingArchetype()
    {
        foreach (HeroCollectionItem hci in heroes.GetComponentsInChildren<HeroCollectionItem>())
        {
            // The UIDesaturate component is added on demand if a hero item lacks one.
            if (hci.Archetype.Id != Archetype.Id)
            {
                UIDesaturate ud = hci.GetComponent<UIDesaturate>();
                if (ud == null)
                {
                    ud = hci.gameObject.AddComponent<UIDesaturate>();
                }
                ud.SetDesaturation(1f);
            }
            hci.GetComponent<Button>().interactable = false;
        }
    }

    /// <summary>
    /// Undoes DisableChangingArchetype: other heroes get full colour and every hero button works
    /// again.
    /// </summary>
    public void EnableChangingArchetype()
    {
        foreach (HeroCollectionItem hci in heroes.GetComponentsInChildren<HeroCollectionItem>())
        {
            if (hci.Archetype.Id != Archetype.Id)
            {
                UIDesaturate ud = hci.GetComponent<UIDesaturate>();
                if (ud == null)
                {
                    ud = hci.gameObject.AddComponent<UIDesaturate>();
                }
                ud.SetDesaturation(0f);
            }
            hci.GetComponent<Button>().interactable = true;
        }
    }

    /// <summary>
    /// Selects a hero, or none with null: it rebuilds the deck list, updates the banner, panel
    /// colour, name and title, then resets the toggles and refreshes the lists. Selecting the hero
    /// already selected only opens deck editing when edit_deck is set.
    /// </summary>
    public void SetArchetype(Archetype a, bool edit_deck = true)
    {
        // Ids are compared with null mapped to an empty string, so null against null counts as the
        // same selection and does nothing.
        string this_id = Archetype != null ? Archetype.Id : string.Empty;
        string arche_id = a != null ? a.Id : string.Empty;
        if (this_id == arche_id)
        {
            if (Archetype != null)
            {
                if (edit_deck)
                {
                    EditDeck();
                }
            }
            return;
        }

        // Set the current archetype to the one in the player's list (since this instance might not be the same instance - e.g. it might have
        // come directly from the config rather than from the player
        Archetype = a != null ? Session.Instance.Player.Archetypes.Find(x => x.Id == a.Id) : null;
        // The old deck proxies are destroyed before PopulateDeckList adds the new hero's cards.
        if (Archetype != null)
        {
            foreach (Transform t in deckList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            PopulateDeckList();
        }

        if (Archetype != null)
        {
            hero.Archetype = Archetype;
            heroBanner.sprite = Archetype.achetypeBanner;
            // The panel takes the colour of the hero's first element, so elements must not be
            // empty.
            heroPanel.color = CardManager.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;
            heroName.text = StringExtension.Localise(Archetype.archetypeName);
            heroName.color = Archetype.textColor;
            title.text = string.Format(StringExtension.Localise("{0}'s Cards", "CM_HEROES_CARDS"), StringExtension.Localise(Archetype.archetypeName));
        }
        else
        {
            title.text = StringExtension.Localise("CM_TITLE");
        }
        ResetToggles();
        RefreshFilteringAndSorting();
    }

    /// <summary>
    /// Puts the filter back to All: only the spares toggle is on, and SetFilter is called directly
    /// as well, since setting a toggle that is already on reports no change.
    /// </summary>
    void ResetToggles()
    {
        sparesToggle.isOn = true;
        duplicatesToggle.isOn = false;
        magicToggle.isOn = false;
        mightToggle.isOn = false;
        skillToggle.isOn = false;
        SetFilter(Filter.All);
    }

    /// <summary>
    /// Moves to the next Sorting value, wrapping after the last. Element sorting is only offered on
    /// the hero list; elsewhere it is skipped by recursing once. Example: from Speed on the Deck
    /// screen, Element is reached, skipped, and the index wraps to New.
    /// </summary>
    public void SwitchSorting()
    {
        int i = Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().IndexOf(currentSorting);
        i++;
        if (i >= Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().Count)
        {
            i = 0;
        }
        currentSorting = Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList()[i];
        if (currentSorting == Sorting.Element && SM.CurrentState != "ChooseHero")
        {
            SwitchSorting();
        }
        else
        {
            RefreshFilteringAndSorting();
        }
        // Both strips scroll back to the start after any sort change.
        deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
    }

    /// <summary>
    /// Refilters and scrolls both lists back to the start, but only when the filter actually
    /// changes.
    /// </summary>
    public void SetFilter(Filter filter)
    {
        if (filter != currentFilter)
        {
            currentFilter = filter;
            RefreshFilteringAndSorting();
            deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        }
    }

    /// <summary>
    /// Orders a list's proxies by the current sorting by setting sibling indexes. Ties keep the
    /// order they had before this sort, so an initial title sort makes tied cards alphabetical.
    /// </summary>
    void SortList(Transform card_list, bool initial_sort)
    {
        List<CardButtonProxy> cbpList = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        cbpList.RemoveAll(x => x.Content == null);
        if (initial_sort)
        {
            cbpList.Sort((x, y) => string.Compare(x.Content.Title, y.Content.Title));
        }

        // List.Sort is not stable, so ties are broken by each proxy's position in this snapshot to
        // keep the previous order.
        List<CardButtonProxy> copy = new List<CardButtonProxy>(cbpList);
        // Most keys put higher values first; Speed sorts by fewer charge notches first.
        cbpList.Sort((x, y) =>
        {
            switch (currentSorting)
            {
                case Sorting.New:
                    if (y.Content.AddedTime != x.Content.AddedTime)
                    {
                        // Newer cards come first: the later AddedTime gives a negative result for
                        // x.
                        return (int)(y.Content.AddedTime - x.Content.AddedTime);
                    }
                    else
                    {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                    }
                case Sorting.Rarity:
                    if (y.Content.CardRarity != x.Content.CardRarity)
                    {
                        return (int)y.Content.CardRarity - (int)x.Content.CardRarity;
                    }
                    else
                    {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                    }
                case Sorting.Level:
                    if (y.Content.Level != x.Content.Level)
                    {
                        return y.Content.Level - x.Content.Level;
                    }
                    else
                    {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                    }
                case Sorting.EvoLevel:
                    if (y.Content.EvolutionLevel != x.Content.EvolutionLevel)
                    {
                        return y.Content.EvolutionLevel - x.Content.EvolutionLevel;
                    }
                    else
                    {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                    }
                case Sorting.Speed:
                    if (x.Content.GetChargeNotches() != y.Content.GetChargeNotches())
                    {
                        return x.Content.GetChargeNotches() - y.Content.GetChargeNotches();
                    }
                    else
                    {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                    }
                // Element sorting puts higher element values first.
                case Sorting.Element:
                    if (x.Content.CardElement != y.Content.CardElement)
                    {
                        return (int)y.Content.CardElement - (int)x.Content.CardElement;
                    }
                    else
                    {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                    }
                default:
                    return copy.IndexOf(x) - copy.IndexOf(y);
            }
        });

        // Sibling order is the on-screen order in the layout, so this applies the sort to the UI.
        for (int i = 0; i < cbpList.Count; i++)
        {
            cbpList[i].transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// Shows or hides each proxy. The category filter applies only to the collection screen. The
    /// deck screen hides cards the hero cannot equip or already holds, and duplicate stacks show
    /// only on the collection screen under the Duplicates filter.
    /// </summary>
    void FilterList(Transform card_list)
    {
        List<CardButtonProxy> cbpList = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        cbpList.RemoveAll(x => x.Content == null);

        // in the deck screen, this still needs to be done
        if (card_list == deckScreenCollectionList)
        {
            // The deck screen starts from all visible each time, so the rules below only ever
            // hide.
            cbpList.ForEach(x => x.gameObject.SetActive(true));
        }

        if (card_list == collectionScreenCollectionList)
        {
            switch (currentFilter)
            {
                case Filter.All:
                    cbpList.ForEach(x => x.gameObject.SetActive(true));
                    break;
                case Filter.Might:
                    cbpList.ForEach(x =>
                    {
                        if (x.Content.archetypeClass == Archetype.Class.Might)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Magic:
                    cbpList.ForEach(x =>
                    {
                        if (x.Content.archetypeClass == Archetype.Class.Magic)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Skill:
                    cbpList.ForEach(x =>
                    {
                        // The Skill filter matches the Ranged class.
                        if (x.Content.archetypeClass == Archetype.Class.Ranged)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Duplicates:
                    cbpList.ForEach(x =>
                    {
                        if (Duplicates.Contains(x.Content))
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Attack:
                    cbpList.ForEach(x =>
                    {
                        if (x.Content.CardType == Card.ECardType.Attack)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Defence:
                    cbpList.ForEach(x =>
                    {
                        if (x.Content.CardType == Card.ECardType.Defense)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Neutral:
                    cbpList.ForEach(x =>
                    {
                        if (x.Content.CardElement == Archetype.Element.Generic)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Elemental:
                    cbpList.ForEach(x =>
                    {
                        // The Elemental filter matches cards sharing an element with the selected
                        // hero.
                        if (Archetype.elements.Contains(x.Content.CardElement))
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
            }
        }

        // Hiding cards already in the deck keeps each deck card from also showing as a spare.
        if (Archetype != null && card_list == deckScreenCollectionList)
        {
            cbpList.ForEach(x =>
            {
                if (!Archetype.CanEquip(x.Content))
                {
                    x.gameObject.SetActive(false);
                }
                else if (Archetype.Deck.Contains(x.Content))
                {
                    x.gameObject.SetActive(false);
                }
            });
        }

        // Applied last so duplicates stay hidden whatever the category filter showed.
        cbpList.ForEach(x =>
        {
            if (Duplicates.Contains(x.Content))
            {
                if (currentFilter != Filter.Duplicates || card_list == deckScreenCollectionList)
                {
                    x.gameObject.SetActive(false);
                }
            }
        });
    }

    /// <summary>
    /// Removes any non-proxy child from both collection lists, filters both, sorts all three lists
    /// and updates both sort labels.
    /// </summary>
    private void RefreshFilteringAndSorting()
    {
        foreach (Transform t in deckScreenCollectionList)
        {
            if (t.GetComponent<CardButtonProxy>() == null)
            {
                Destroy(t.gameObject);
            }
        }

        foreach (Transform t in collectionScreenCollectionList)
        {
            if (t.GetComponent<CardButtonProxy>() == null)
            {
                Destroy(t.gameObject);
            }
        }

        FilterList(collectionScreenCollectionList);
        FilterList(deckScreenCollectionList);
        SortList(deckScreenCollectionList, false);
        SortList(collectionScreenCollectionList, false);
        SortList(deckList, false);

        TextMeshProUGUI tmp = sortButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (tmp != null)
        {
            // The label key is built from the sorting name; for example EvoLevel gives
            // "CM_SORTING_EVOLEVEL".
            tmp.text = StringExtension.Localise(string.Format("CM_SORTING_{0}", currentSorting.ToString().ToUpper()));
        }
        tmp = collectionSortButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (tmp != null)
        {
            tmp.text = StringExtension.Localise(string.Format("CM_SORTING_{0}", currentSorting.ToString().ToUpper()));
        }
    }

    /// <summary>
    /// Gathers copies that can feed an evolution of this card: duplicates of the same id, for a
    /// legendary also its SR version's copies not in decks, and equipable copies of the same id not
    /// in decks other than the card itself. The result is ordered by evolution level, lowest first.
    /// </summary>
    public List<Card> GetDuplicatesForEvolution(Card card)
    {
        List<Card> evolvable_dupes = Duplicates.FindAll(x => x.Id == card.Id);
        List<Card> decks = Session.Instance.Player.GetCardsInDecks();
        if (card.IsLegendary() && card.RelevantSRConfigId != null && !card.RelevantSRConfigId.Equals(string.Empty))
        {
            evolvable_dupes.AddRange(Session.Instance.Player.Collection.FindAll(x => x.Id == card.RelevantSRConfigId && !decks.Contains(x)));
        }
        
        // The card being evolved is left out so it cannot be used to feed itself.
        evolvable_dupes.AddRange(EquipableCards.FindAll(x => x.Id == card.Id && !decks.Contains(x) && x != card));
        evolvable_dupes = evolvable_dupes.OrderBy(x => x.EvolutionLevel).ToList();
        return evolvable_dupes;
    }

    /// <summary>
    /// Lists cards of one rarity that can go into crafting: equipable cards with no progress that
    /// are in no deck, plus one duplicate per id not already listed. Example: an untouched spare
    /// and two duplicates of one id give a single entry.
    /// </summary>
    public List<Card> GetCardsForCrafting(Card.ECardRarity rarity)
    {
        List<Card> decks = Session.Instance.Player.GetCardsInDecks();
        List<Card> ret = EquipableCards.FindAll(x => x.CardRarity == rarity && x.EvolutionLevel == 0 && x.Level == 0 && x.Experience == 0 && !decks.Contains(x));
        foreach (Card c in Duplicates)
        {
            if (c.CardRarity == rarity && ret.FindIndex(x => x.Id == c.Id) == -1)
            {
                ret.Add(c);
            }
        }

        return ret;
    }

    /// <summary>
    /// Counts copies of a card free to use: 1 if this very card is equipable and in no deck, plus
    /// all duplicates of its id. Example: a spare with two duplicates gives 3.
    /// </summary>
    public int GetNumOwnedAndUsable(Card card)
    {
        List<Card> decks = Session.Instance.Player.GetCardsInDecks();
        return EquipableCards.FindAll(x => x == card && !decks.Contains(x)).Count + Duplicates.FindAll(x => x.Id == card.Id).Count;
    }

    /// <summary>
    /// Returns the first collection card of the given config id with no progress, in no deck and
    /// whose PersistenceId is not in added_cards, or null. Adding each returned card's
    /// PersistenceId to added_cards makes repeated calls give different cards.
    /// </summary>
    public Card GetCardForCrafting(string configId, HashSet<string> added_cards)
    {
        List<Card> decks = Session.Instance.Player.GetCardsInDecks();
        int index = Session.Instance.Player.Collection.FindIndex(x => x.Id == configId && x.Level == 0 && x.Experience == 0 && x.EvolutionLevel == 0 && !decks.Contains(x) && !added_cards.Contains(x.PersistenceId));
        if (index > -1)
        {
            return Session.Instance.Player.Collection[index];
        }

        return null;
    }
}

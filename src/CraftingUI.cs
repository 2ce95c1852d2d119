/*
 * Drives a screen for crafting a wildcard out of lower-tier cards. A state machine on the same
 * GameObject switches it between three steps: picking a wildcard tier, an overview of cost and
 * chosen cards, and a card-picking list. Each entry into a state rebuilds that step's panel from
 * session data, while Update keeps cost colouring and scrollbar visibility current every frame.
 * Picks live in selectedCards as counts per id, capped by allCards. Their total, numCardsSelected,
 * must equal craftingRequirement.numCardsRequired before the Ready and Craft buttons enable.
 * Crafting turns the counts into concrete cards and wildcards, checks currency and hands them to
 * the Crafting singleton, which calls back to show a rewards pop-up.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

public partial class CraftingUI : Singleton<CraftingUI>
{
    /// <summary>
    /// Fetched from the same GameObject in Awake. Its state strings "Inactive", "WCSelection",
    /// "CraftingOverview" and "CardsSelection" decide which panel is shown and built.
    /// </summary>
    private StateMachine _SM;

    /// <summary>
    /// Read-only access to the cached state machine; it is null until Awake has run.
    /// </summary>
    public StateMachine SM
    {
        get { return _SM; }
    }

    /// <summary>
    /// The base Awake runs before the StateMachine is cached, so SM is set before Start and Update.
    /// If no StateMachine component is present, GetComponent leaves it null.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        _SM = GetComponent<StateMachine>();
    }

	/// <summary>
	/// Gives the Singleton base false for its Persistent flag.
	/// </summary>
	protected override bool Persistent {
		get {
            return false;
        }
    }

    /// <summary>
    /// Pick count per card config id or, for the shared wildcard button, per the Id of the first
    /// owned wildcard of the needed tier. It survives trips between the overview and card selection
    /// and is cleared only when the wildcard list is rebuilt.
    /// </summary>
    private Dictionary<string, int> selectedCards = new Dictionary<string, int>();
    /// <summary>
    /// Upper bound per id: the owned usable copies of a card, or the number of owned wildcards of
    /// the tier. Select never lets a selectedCards value exceed it.
    /// </summary>
    private Dictionary<string, int> allCards = new Dictionary<string, int>();

    /// <summary>
    /// Shows or hides each registered GameObject by its predicate. Both Update and state changes
    /// call it.
    /// </summary>
    private ActivationController activation = new ActivationController();

    /// <summary>
    /// The wildcard being crafted, what it takes, and how many cards are picked for it so far.
    /// </summary>
    private Wildcard SelectedWildcard { get; set; }
    /// <summary>
    /// Cost and card count for SelectedWildcard's rarity, loaded in SetUpCraftingOverview. Update,
    /// UpdateCraftingStatus, Select and CraftWildcard all read it, so the overview must be entered
    /// before card selection.
    /// </summary>
    private Crafting.RarityRequirement craftingRequirement;
    /// <summary>
    /// Sum of all values in selectedCards; Select and Unselect always change it together with the
    /// per-id count.
    /// </summary>
    private int numCardsSelected;

    public GameObject ui;
    public GameObject WCSelection;
    public GameObject CraftingOverview;
    public GameObject CardsSelection;

    public Button backButton;
    public Button shopButton;
    public Button ReadyButton;
    public Button CraftingButton;
    public Button SelectCardsButton;

    public GameObject OwnedWCList;
    public GameObject OwnedWCPrefab;

    public Transform WCOverviewPosition;
    public TextMeshProUGUI OverviewText;
    public GameObject UncommonOverviewLayout;
    public GameObject RareOverviewLayout;
    public GameObject SuperRareOverviewLayout;
    public TextMeshProUGUI BaseCostText;
    public Image BaseCurrencyIcon;
    public GameObject ExtraCurrencyGO;
    public TextMeshProUGUI ExtraCostText;
    public Image ExtraCurrencyIcon;

    public Transform WCCardsSelectionPosition;
    public TextMeshProUGUI CardsSelectionText;
    public Transform CardsList;
    public ScrollRect CardsScrollRect;
    public GameObject CardsScrollbar;
    /// <summary>
    /// One pip per card needed, showing SelectedImage or NotSelectedImage.
    /// </summary>
    public Transform CardsSelectedList;
    public Sprite SelectedImage;
    public Sprite NotSelectedImage;
    /// <summary>
    /// Lightweight placeholder per craftable card; its real CardButton is filled in only when it
    /// scrolls into view.
    /// </summary>
    public GameObject cardProxyPrefab;

    public GameObject rewardsPopUpPrefab;

    /// <summary>
    /// Registers the visibility rules and button handlers. Each button's listeners are cleared
    /// before adding, so one click runs one handler.
    /// </summary>
    private void Start()
    {
        // The root ui shows in every state except Inactive, but hides while the shop is in
        // ShopOpen or gold conversion is open. This lets those screens take over without leaving
        // the current crafting state.
        activation.Add(
            ui,
            () => _SM.CurrentState != "Inactive"
                && (Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen")
                && (Singleton<GoldConversion>.Instance == null || !Singleton<GoldConversion>.Instance.IsOpen())
    	);

        // Each sub-panel is visible only in its matching state.
        activation.Add(WCSelection, () => _SM.CurrentState == "WCSelection");
        activation.Add(CraftingOverview, () => _SM.CurrentState == "CraftingOverview");
        activation.Add(CardsSelection, () => _SM.CurrentState == "CardsSelection");

		this.backButton.onClick.RemoveAllListeners();
        // From the first step, Back leaves the screen; from any later step it sends Back to the
        // state machine.
        this.backButton.onClick.AddListener(() =>
        {
            if (_SM.CurrentState == "WCSelection")
            {
                _SM.SendEvent("Deactivate");
            }
            else
            {
                _SM.SendEvent("Back");
            }
        });

	    this.shopButton.onClick.RemoveAllListeners();
	    this.shopButton.onClick.AddListener(() => 
	    {
	    	// Opens the shop filtered to cards; the root ui hides itself while the shop is open.
	    	Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "crafting");
	    });

	    this.ReadyButton.onClick.RemoveAllListeners();
	    this.ReadyButton.onClick.AddListener(() => 
	    {
	    	_SM.SendEvent("Back");
	    });

	    this.CraftingButton.onClick.RemoveAllListeners();
	    this.CraftingButton.onClick.AddListener(() => 
	    {
	    	CraftWildcard();
	    });

	    // Refreshes collection data only when a CardManagement instance exists.
	    if (Singleton<CardManagement>.Instance)
	    {
	    	Singleton<CardManagement>.Instance.RefreshCollectionData();
	    }
    }

    /// <summary>
    /// Sends "Activate" to the state machine, which moves the screen out of Inactive.
    /// </summary>
    public void Activate()
    {
		_SM.SendEvent("Activate");
    }

    /// <summary>
    /// Any state other than "Inactive" counts as active.
    /// </summary>
    public bool IsActive()
    {
		return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Each frame, syncs panel visibility, then either recolours costs on the overview or toggles
    /// the scrollbar in card selection.
    /// </summary>
    private void Update()
    {
		activation.Update();

        if (_SM.CurrentState == "CraftingOverview")
        {
			// A cost turns red only when the picks are complete and the matching balance is short.
			// For example, a base cost of 500 gold with 300 gold owned and 3 of 3 cards picked
			// shows a red 500; with 2 of 3 picked it stays plain.
			var currency = 0;
			switch (craftingRequirement.baseCurrency)
			{
				case Globals.ECurrency.Gold:
					currency = Singleton<Session>.Instance.Player.Gold;
					break;
				case Globals.ECurrency.Gems:
					currency = Singleton<Session>.Instance.Player.Gems;
					break;
			}

        	if (currency < craftingRequirement.baseCost && numCardsSelected == craftingRequirement.numCardsRequired)
			{
				BaseCostText.text = string.Format("<color=#ff0000>{0}</color>", craftingRequirement.baseCost);
			}
			else
			{
				BaseCostText.text = string.Format("{0}", craftingRequirement.baseCost);
			}

			// The extra cost is compared against the balance of its own currency, reloaded into
			// currency first.
			if (craftingRequirement.extraCost > 0)
			{
				switch (craftingRequirement.extraCurrency)
				{
					case Globals.ECurrency.Gold:
						currency = Singleton<Session>.Instance.Player.Gold;
						break;
					case Globals.ECurrency.Gems:
						currency = Singleton<Session>.Instance.Player.Gems;
						break;
				}

				if (currency < craftingRequirement.extraCost && numCardsSelected == craftingRequirement.numCardsRequired)
				{
					ExtraCostText.text = string.Format("<color=#ff0000>{0}</color>", craftingRequirement.extraCost);
				}
				else
				{
					ExtraCostText.text = string.Format("{0}", craftingRequirement.extraCost);
				}
			}
        }
        else if (_SM.CurrentState == "CardsSelection")
        {
            // The scrollbar shows only when the card list's preferred width is greater than the
            // visible scroll area's width.
            var preferedWidth = LayoutUtility.GetPreferredWidth(CardsList.transform as RectTransform);
            CardsScrollbar.gameObject.SetActive(preferedWidth > CardsScrollRect.GetComponent<RectTransform>().rect.width);
        }
    }
    
    /// <summary>
    /// Rebuilds the panel for the state just entered. Visibility is updated first, so the new panel
    /// is active in the same frame rather than on the next Update.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

    	if (change.To == "WCSelection")
    	{
            SetUpWCSelection();
    	}
    	else if (change.To == "CraftingOverview")
    	{
            SetUpCraftingOverview();
    	}
    	else if (change.To == "CardsSelection")
    	{
            // Collection data is refreshed before the list is built, so owned and usable counts
            // are current.
            if (Singleton<CardManagement>.Instance)
            {
                Singleton<CardManagement>.Instance.RefreshCollectionData();
            }
            
            SetUpCardsSelection();
    	}
    }

    /// <summary>
    /// Builds one button per wildcard config, each showing how many wildcards of that rarity the
    /// player owns, then resets all selection state.
    /// </summary>
    private void SetUpWCSelection()
    {
        foreach (Transform child in OwnedWCList.transform)
        {
            Destroy(child.gameObject);
        }

        var wildcardConfigs = Singleton<ConfigResourceManager>.Instance.GetResources<Wildcard>();
    	// Orders wildcards by ascending rarity.
    	wildcardConfigs.Sort((Wildcard x, Wildcard y) => { return x.rarity >= y.rarity ? 1 : -1; });

    	foreach(var card in wildcardConfigs)
    	{
    		var wildcard = card;
			GameObject wildcardButton = Instantiate(OwnedWCPrefab);
            wildcardButton.transform.SetParent(OwnedWCList.transform, false);

			var wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll( x => { return x.rarity == wildcard.rarity; } );

            var ownedWc = wildcardButton.GetComponent<OwnedWC>();
			ownedWc.numOwnedCards = wildcards.Count;
			ownedWc.card = wildcard;
			ownedWc.Setup();

            // Captured per iteration, so each button's handler remembers its own wildcard.
            var card_copy = wildcard;
            ownedWc
                .GetComponentInChildren<Button>()
                .onClick
                .RemoveAllListeners();
			ownedWc
                .GetComponentInChildren<Button>()
                .onClick
                .AddListener(
                    () =>
                    {
                        SelectedWildcard = card_copy;
                        // A Common wildcard click stores the selection but only shows an alert; it
                        // never moves on to the overview.
                        if (card_copy.rarity == Card.ECardRarity.Common)
                        {
                            Singleton<MessageBoxManager>.Instance.Enqueue("CRAFTING_COMMON_WC_ALERT".Localise(), true, new List<MessageBox.ButtonData>
                            {
                                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                            });
                        }
                        else
                        {
                            _SM.SendEvent("WCSelected");
                        }
                    }
                );
    	}

        // Reset after the list is built, so any earlier pick, requirement or counts are dropped
        // every time this step is entered.
        SelectedWildcard = null;
        craftingRequirement = null;
        numCardsSelected = 0;
        selectedCards.Clear();
        allCards.Clear();
    }

	/// <summary>
	/// Builds the overview for SelectedWildcard: picks the layout for its rarity, loads the
	/// requirement, writes the explanation and fills the slots with the current picks. Crafting is
	/// enabled only when the pick count is complete. With nothing selected, it returns without
	/// changes.
	/// </summary>
	private void SetUpCraftingOverview()
	{
		if (SelectedWildcard == null)
		{
			return;
		}

		// show correct layout
		GameObject layout = null;
		// SuperRare and SSRare share one layout.
		switch (SelectedWildcard.rarity)
		{
			case Card.ECardRarity.Uncommon:
                UncommonOverviewLayout.SetActive(true);
                RareOverviewLayout.SetActive(false);
                SuperRareOverviewLayout.SetActive(false);
                
                layout = UncommonOverviewLayout;
				break;
			case Card.ECardRarity.Rare:
                UncommonOverviewLayout.SetActive(false);
                RareOverviewLayout.SetActive(true);
                SuperRareOverviewLayout.SetActive(false);
                
                layout = RareOverviewLayout;
				break;
			case Card.ECardRarity.SuperRare:
            case Card.ECardRarity.SSRare:
                UncommonOverviewLayout.SetActive(false);
                RareOverviewLayout.SetActive(false);
                SuperRareOverviewLayout.SetActive(true);
                
                layout = SuperRareOverviewLayout;
				break;
		}

		// Loaded here and reused by Update, selection and crafting until the overview is entered
		// again.
		craftingRequirement = Singleton<Crafting>.Instance.GetRequirement(SelectedWildcard.rarity);

		SetUpWildcardPreview(WCOverviewPosition);
        var wildcardTierString = string.Format("CARD_RARITY_{0}", SelectedWildcard.rarity.ToString().ToUpper()).Localise();
		// Consumed cards are one rarity below the wildcard, found by enum arithmetic. For a Rare
		// wildcard, for example, the text names the tier just below Rare.
		var cardsTierString = string.Format("CARD_RARITY_{0}", (SelectedWildcard.rarity - 1).ToString().ToUpper()).Localise();
        OverviewText.text = string.Format("CRAFTING_WC_EXPLAIN".Localise(), craftingRequirement.numCardsRequired, cardsTierString, wildcardTierString);

        List<Card> cardsUsed = new List<Card>();
        List<Wildcard> wildcardsUsed = new List<Wildcard>();
        // Resolves the current picks to concrete objects, so the slots show exactly what
        // CraftWildcard would consume.
        GetCardsUsed(cardsUsed, wildcardsUsed);

        // Each child of the layout is one slot. Wildcards fill the first slots and cards the next;
        // leftover slots are emptied. For example, 1 wildcard and 2 cards in 4 slots fill slots 0
        // to 2 and clear slot 3.
        int wildcardIndex = 0; int cardIndex = 0;
        foreach (Transform card_container in layout.transform)
        {
            foreach (Transform child in card_container)
            {
                Destroy(child.gameObject);
            }

            if (wildcardIndex < wildcardsUsed.Count)
            {
                var wildcard = wildcardsUsed[wildcardIndex];
                // Scaled to 0.65 to fit the slot; clicking it opens the wildcard detail window.
                var wildcardPrefab = Instantiate(Globals.Instance.wildcardRewardUIPrefab);
                wildcardPrefab.transform.localScale = new Vector3(0.65f, 0.65f, 1);
                wildcardPrefab.transform.SetParent(card_container, false);
                wildcardPrefab.GetComponentInChildren<WildcardButton>().Card = wildcard;

                wildcardPrefab
                    .GetComponentInChildren<Button>()
                    .onClick
                    .RemoveAllListeners();

				wildcardPrefab
                    .GetComponentInChildren<Button>()
                    .onClick
                    .AddListener(() => 
    	    	    {
                        ShowWildCardDetails(wildcard);
    	    	    });

                var wildcardReward = wildcardPrefab.GetComponent<RewardUI>();
                if (wildcardReward)
                {
                    wildcardReward.SetQuantityActive(false);
                }

                wildcardIndex++;
            }
            else if (cardIndex < cardsUsed.Count)
            {
                var card = cardsUsed[cardIndex];
                var cardPrefab = Instantiate(Globals.Instance.cardRewardUIPrefab);
                cardPrefab.transform.localScale = new Vector3(0.65f, 0.65f, 1);
                cardPrefab.transform.SetParent(card_container, false);
                cardPrefab.GetComponentInChildren<CardButton>().SetCard(card);

                cardPrefab
                    .GetComponentInChildren<Button>()
                    .onClick
                    .RemoveAllListeners();
                
                cardPrefab
                    .GetComponentInChildren<Button>()
                    .onClick
                    .AddListener(() => 
    	    	    {
                        ShowCardDetails(card);
    	    	    });

                var cardReward = cardPrefab.GetComponent<RewardUI>();
                if (cardReward)
                {
                    cardReward.SetQuantityActive(false);
                }

                cardIndex++;
            }
        }

        // Registered again on every visit; listeners are cleared first, so one click sends one
        // event.
        SelectCardsButton.onClick.RemoveAllListeners();
        SelectCardsButton.onClick.AddListener(() =>
        {
			_SM.SendEvent("SelectCards");
        });

		// Update currency icons
		var rewardType = craftingRequirement.baseCurrency == Globals.ECurrency.Gems ? Reward.RewardType.Gem : Reward.RewardType.Gold;
		BaseCurrencyIcon.sprite = Globals.Instance.rewardSmallIcons[(int)rewardType];

		if (craftingRequirement.extraCost > 0)
		{
            ExtraCurrencyGO.SetActive(true);
			rewardType = craftingRequirement.extraCurrency == Globals.ECurrency.Gems ? Reward.RewardType.Gem : Reward.RewardType.Gold;
			ExtraCurrencyIcon.sprite = Globals.Instance.rewardSmallIcons[(int)rewardType];
		}
		else
		{
			ExtraCurrencyGO.SetActive(false);
		}
        
        // Crafting is allowed only with exactly the required number of picks; otherwise the button
        // is disabled and fully desaturated.
        if(numCardsSelected == craftingRequirement.numCardsRequired)
        {
            CraftingButton.enabled = true;
            CraftingButton.GetComponent<UIDesaturate>().SetDesaturation(0);
        }
        else
        {
            CraftingButton.enabled = false;
            CraftingButton.GetComponent<UIDesaturate>().SetDesaturation(1);
        }
	}

	/// <summary>
	/// Lists the lower-tier wildcards and cards that can be consumed, keeping picks made on earlier
	/// visits. It then shows the wildcard preview and the pip status.
	/// </summary>
	private void SetUpCardsSelection()
	{
        foreach (Transform child in CardsList)
        {
            Destroy(child.gameObject);
        }

        // Owned wildcards one rarity below the target can stand in for cards.
        var wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll( x => { return x.rarity == SelectedWildcard.rarity - 1; } );

        // All such wildcards share one button keyed by the first one's Id, and up to the number
        // owned can be picked through it.
        if (wildcards.Count > 0)
        {
            GameObject wcGo = Instantiate(Globals.Instance.wildcardRewardUIPrefab);
            var wildcardButton = wcGo.GetComponentInChildren<WildcardButton>();
			wildcardButton.Card = wildcards[0];

            wcGo.transform.SetParent(CardsList, false);

    		var reward = wcGo.GetComponent<RewardUI>();
if (reward) reward.SetQuantityActive(false);
            // The count badge shows only when more than one is owned. Once any are picked it reads
            // picked/owned, such as 1/3; otherwise it reads just 3.
            wildcardButton.amountLeft.SetActive(wildcards.Count > 1);
            var amountText = wildcardButton.amountLeft.GetComponentInChildren<TextMeshProUGUI>(true);
            if (amountText != null && wildcards.Count > 1)
            {
                if (selectedCards.ContainsKey(wildcards[0].Id) && selectedCards[wildcards[0].Id] > 0)
                {
                    amountText.text = string.Format("{0}/{1}", selectedCards[wildcards[0].Id], wildcards.Count);
                }
                else
                {
                    amountText.text = string.Format("{0}", wildcards.Count);
                }
            }

            wildcardButton
                .GetComponent<Button>()
                .onClick
                .RemoveAllListeners();

            wildcardButton
                .GetComponent<Button>()
                .onClick
                .AddListener(() => 
    		    {
                    Select(wcGo);
    		    });

            wildcardButton.removeButton.gameObject.SetActive(selectedCards.ContainsKey(wildcards[0].Id) && selectedCards[wildcards[0].Id] > 0);
            wildcardButton.removeButton.onClick.RemoveAllListeners();
            wildcardButton.removeButton.onClick.AddListener(() => 
    		{
                Unselect(wcGo);
    		});

            wildcardButton.selected.SetActive(selectedCards.ContainsKey(wildcardButton.Card.Id) && selectedCards[wildcardButton.Card.Id] > 0);

            // The button is desaturated once every owned wildcard has been picked.
            if (selectedCards.ContainsKey(wildcards[0].Id) && selectedCards[wildcards[0].Id] >= allCards[wildcards[0].Id])
            {
                wildcardButton.GetComponent<UIDesaturate>().SetDesaturation(1);
            }
            else
            {
                wildcardButton.GetComponent<UIDesaturate>().SetDesaturation(0);
            }

            // Stores the owned count, so Select can cap picks for this key.
            allCards[wildcards[0].Id] = wildcards.Count;
        }

        // One proxy per craftable card of the lower rarity; allCards records how many copies are
        // owned and usable.
        var craftableCards = Singleton<CardManagement>.Instance.GetCardsForCrafting(SelectedWildcard.rarity - 1);
    	foreach(var card in craftableCards)
    	{
            allCards[card.Id] = Singleton<CardManagement>.Instance.GetNumOwnedAndUsable(card);

            GameObject proxy = Instantiate(cardProxyPrefab);
            proxy.GetComponent<CardButtonProxy>().ParentRectTransform = CardsList.GetComponent<RectTransform>();
            proxy.transform.SetParent(CardsList, false);
            proxy.GetComponent<CardButtonProxy>().Content = card;
            // The inner CardButton is set up only when the proxy reports that it is visible.
            proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => 
            {
                OnButtonVisible(proxy);
            };
    	}

        // Scrolls back to the start each time this step is entered.
        CardsScrollRect.horizontalNormalizedPosition = 0f;

        SetUpWildcardPreview(WCCardsSelectionPosition);
        var wcTier = string.Format("CARD_RARITY_{0}", SelectedWildcard.rarity.ToString().ToUpper()).Localise();
        CardsSelectionText.text = string.Format("CRAFTING_SELECT_CARDS".Localise(), wcTier);

        UpdateCraftingStatus();
	}

    /// <summary>
    /// Replaces everything under parent with a single preview of SelectedWildcard, with its
    /// quantity hidden.
    /// </summary>
    private void SetUpWildcardPreview(Transform parent)
    {
        foreach (Transform child in parent)
        {
            Destroy(child.gameObject);
        }

        GameObject wcGo = Instantiate(Globals.Instance.wildcardRewardUIPrefab);
        WildcardButton wcButton = wcGo.GetComponentInChildren<WildcardButton>();
        wcButton.Card = SelectedWildcard;
        wcGo.transform.SetParent(parent, false);
        var reward = wcGo.GetComponent<RewardUI>();
        if (reward) reward.SetQuantityActive(false);
    }

    /// <summary>
    /// Sets one pip per required card and toggles the Ready button. For example, with 3 required, 1
    /// picked and 5 pips: pip 0 shows selected, pips 1 and 2 show unselected, and pips 3 and 4 are
    /// hidden.
    /// </summary>
    private void UpdateCraftingStatus()
    {
        var counter = 0;
        foreach(Transform status in CardsSelectedList)
        {
            if (counter < numCardsSelected)
            {
                status.gameObject.SetActive(true);
                var image = status.GetComponent<Image>();
                if (image)
                {
                    image.sprite = SelectedImage;
                }
            }
            else if (counter < craftingRequirement.numCardsRequired)
            {
                status.gameObject.SetActive(true);
                var image = status.GetComponent<Image>();
                if (image)
                {
                    image.sprite = NotSelectedImage;
                }
            }
            else
            {
                status.gameObject.SetActive(false);
            }

            counter++;
        }

        // When the picks are complete, Ready enables and gets a pulse effect, added only if not
        // already present. Otherwise Ready is disabled, greyed out and loses the pulse.
        if (numCardsSelected == craftingRequirement.numCardsRequired)
        {
            ReadyButton.enabled = true;
            ReadyButton.GetComponent<UIDesaturate>().SetDesaturation(0);
            if (ReadyButton.gameObject.GetComponent<UIPulse>() == null)
            {
                ReadyButton.gameObject.AddComponent<UIPulse>();
            }
        }
        else
        {
            ReadyButton.enabled = false;
            ReadyButton.GetComponent<UIDesaturate>().SetDesaturation(1);
            Destroy(ReadyButton.gameObject.GetComponent<UIPulse>());
        }
    }

    /// <summary>
    /// Runs when a proxy becomes visible. It fills its CardButton from the content and the current
    /// picks and wires the select and remove handlers. A proxy without content is skipped.
    /// </summary>
    private void OnButtonVisible(GameObject proxy)
    {
        CardButtonProxy cardButton = proxy.GetComponent<CardButtonProxy>();
        
        if (cardButton.Content == null)
        {
            return;
        }

        var cb = proxy.GetComponentInChildren<CardButton>();
        cb.SetCard(cardButton.Content);
        cb.levelAndXP.SetActive(true);

        // allCards is filled for every craftable card before its proxy is created, so this lookup
        // has an entry.
        int numCards = allCards[cardButton.Content.Id];

        cb.quantity.SetActive(numCards > 1);
        var quantityText = cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
        if (quantityText != null && numCards > 1)
        {
            if (selectedCards.ContainsKey(cardButton.Content.Id) && selectedCards[cardButton.Content.Id] > 0)
            {
                quantityText.text = string.Format("{0}/{1}", selectedCards[cardButton.Content.Id], numCards);
            }
            else
            {
                quantityText.text = string.Format("{0}", numCards);
            }
        }

        cb.removeButton.gameObject.SetActive(selectedCards.ContainsKey(cardButton.Content.Id) && selectedCards[cardButton.Content.Id] > 0);
        cb.removeButton.onClick.RemoveAllListeners();
        cb.removeButton.onClick.AddListener(() => 
		{
            Unselect(proxy);
		});

        cb.selected.SetActive(selectedCards.ContainsKey(cardButton.Content.Id) && selectedCards[cardButton.Content.Id] > 0);
        // The card greys out once every owned copy is picked.
        if (selectedCards.ContainsKey(cardButton.Content.Id) && selectedCards[cardButton.Content.Id] >= allCards[cardButton.Content.Id])
        {
            cb.Desaturate = true;
        }
        else
        {
            cb.Desaturate = false;
        }

        var button = cb.GetComponent<Button>();
        if (button != null)
        {
            // Re-registered on each visibility, so a click always selects this proxy.
            button.interactable = true;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => 
            {
                Select(proxy);
            });
        }
    }

    /// <summary>
    /// Adds one pick for the card or wildcard behind go. It does nothing once the total requirement
    /// is met, or once that id's picks reach its owned count. For example, with 3 required and a
    /// card owned twice, two clicks give 2/2 and a third does nothing for that card.
    /// </summary>
    private void Select(GameObject go)
    {
        if (numCardsSelected == craftingRequirement.numCardsRequired) return;

        string key = "";
        // A CardButtonProxy means a card keyed by its content Id; otherwise go is the shared
        // wildcard button.
        if (go.GetComponent<CardButtonProxy>() != null)
        {
            key = go.GetComponent<CardButtonProxy>().Content.Id;
        }
        else
        {
            key = go.GetComponentInChildren<WildcardButton>().Card.Id;
        }

        if (!selectedCards.ContainsKey(key))
        {
            selectedCards[key] = 0;
        }

        if (selectedCards[key] >= allCards[key]) return;

        selectedCards[key]++;
        numCardsSelected++;
        OnSelectionUpdated(go);
    }

    /// <summary>
    /// Removes one pick. It does nothing for an id never picked or already at zero, so counts never
    /// go below zero.
    /// </summary>
    private void Unselect(GameObject go)
    {
        string key = "";
        if (go.GetComponent<CardButtonProxy>() != null)
        {
            key = go.GetComponent<CardButtonProxy>().Content.Id;
        }
        else
        {
            key = go.GetComponentInChildren<WildcardButton>().Card.Id;
        }

        if (!selectedCards.ContainsKey(key)) return;

        if (selectedCards[key] == 0) return;

        selectedCards[key]--;
        numCardsSelected--;
        OnSelectionUpdated(go);
    }

    /// <summary>
    /// Refreshes the badge, remove button, selected mark and desaturation of the one changed
    /// button, then the pips, without rebuilding the list.
    /// </summary>
    private void OnSelectionUpdated(GameObject go)
    {
        if (go.GetComponent<CardButtonProxy>())
        {
            var cardButtonProxy = go.GetComponent<CardButtonProxy>();
            var cb = go.GetComponentInChildren<CardButton>();

            if (selectedCards[cardButtonProxy.Content.Id] > 0)
            {
                cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true).text = string.Format("{0}/{1}", selectedCards[cardButtonProxy.Content.Id], allCards[cardButtonProxy.Content.Id]);
            }
            else
            {
                cb.quantity.GetComponentInChildren<TextMeshProUGUI>(true).text = string.Format("{0}", allCards[cardButtonProxy.Content.Id]);
            }

            cb.removeButton.gameObject.SetActive(selectedCards.ContainsKey(cardButtonProxy.Content.Id) && selectedCards[cardButtonProxy.Content.Id] > 0);
            cb.selected.SetActive(selectedCards.ContainsKey(cardButtonProxy.Content.Id) && selectedCards[cardButtonProxy.Content.Id] > 0);

            if (selectedCards.ContainsKey(cardButtonProxy.Content.Id) && selectedCards[cardButtonProxy.Content.Id] >= allCards[cardButtonProxy.Content.Id])
            {
                cb.Desaturate = true;
            }
            else
            {
                cb.Desaturate = false;
            }
        }
        else
        {
            var wildcardButton = go.GetComponentInChildren<WildcardButton>();

            var amountText = wildcardButton.amountLeft.GetComponentInChildren<TextMeshProUGUI>(true);
            if (selectedCards.ContainsKey(wildcardButton.Card.Id) && selectedCards[wildcardButton.Card.Id] > 0)
            {
                amountText.text = string.Format("{0}/{1}", selectedCards[wildcardButton.Card.Id], allCards[wildcardButton.Card.Id]);
            }
            else
            {
                amountText.text = string.Format("{0}", allCards[wildcardButton.Card.Id]);
            }

            wildcardButton.removeButton.gameObject.SetActive(selectedCards.ContainsKey(wildcardButton.Card.Id) && selectedCards[wildcardButton.Card.Id] > 0);
            wildcardButton.selected.SetActive(selectedCards.ContainsKey(wildcardButton.Card.Id) && selectedCards[wildcardButton.Card.Id] > 0);

            if (selectedCards.ContainsKey(wildcardButton.Card.Id) && selectedCards[wildcardButton.Card.Id] >= allCards[wildcardButton.Card.Id])
            {
                wildcardButton.GetComponent<UIDesaturate>().SetDesaturation(1);
            }
            else
            {
                wildcardButton.GetComponent<UIDesaturate>().SetDesaturation(0);
            }
        }
        
        UpdateCraftingStatus();
    }

    /// <summary>
    /// Converts pick counts into the objects CraftWildcard consumes, filling the two lists passed
    /// in. A key that matches an owned wildcard's Id counts as wildcard picks; any other key is a
    /// card config id.
    /// </summary>
    private void GetCardsUsed(List<Card> cards, List<Wildcard> wildcards)
    {
        var usedIds = new HashSet<string>();

        foreach (var selectedCard in selectedCards)
        {
            var wildcardIndex = Singleton<Session>.Instance.Player.Wildcards.FindIndex( x => { return x.Id == selectedCard.Key; });
            if (wildcardIndex > -1)
            {
                // Takes up to Value wildcards of the matched wildcard's rarity in list order,
                // capped by how many exist.
                var sameTier = Singleton<Session>.Instance.Player.Wildcards.FindAll( x => { return x.rarity == Singleton<Session>.Instance.Player.Wildcards[wildcardIndex].rarity; });
                for (int i = 0; i < selectedCard.Value && i < sameTier.Count; i++)
                {
                    // A distinct owned Wildcard of the same tier is added per selection. Picking 3
                    // through the single wildcard button adds three different wildcards.
                    wildcards.Add(sameTier[i]);
                }
            }
            else
            {
                for (int i = 0; i < selectedCard.Value; i++)
                {
                    // usedIds collects the persistence ids already taken and is passed on each
                    // call, so earlier choices can be excluded. If no card is returned, the error
                    // is logged and the list ends up short.
                    var card = Singleton<CardManagement>.Instance.GetCardForCrafting(selectedCard.Key, usedIds);
                    if (card) 
                    {
                        cards.Add(card);
                        usedIds.Add(card.PersistenceId);
                    }
                    else
                    {
                        Debug.LogError("Crafting - Couldn't find more cards with config id: " + selectedCard.Key);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks both costs against the player's balance, offering gold conversion or the gems shop
    /// when a balance is short. It then recomputes the picks and, if their count matches the
    /// requirement, asks the Crafting singleton to craft. The rewards pop-up opens from its
    /// callback.
    /// </summary>
    private void CraftWildcard ()
    {
    	// Check if we have enough currency to craft
		bool sufficientCurrency = true;
		var msg = string.Empty;
		Action button1Callback = null;

		switch (craftingRequirement.baseCurrency)
		{
			case Globals.ECurrency.Gold:
                if (Singleton<Session>.Instance.Player.Gold < craftingRequirement.baseCost)
				{
					sufficientCurrency = false;
					msg = "NOT_ENOUGH_GOLD_USE_CONVERSION".Localise();
                    button1Callback = () => 
                        {
                            Singleton<GoldConversion>.Instance.Open();
                        };
				}
				break;
			case Globals.ECurrency.Gems:
                if (Singleton<Session>.Instance.Player.Gems < craftingRequirement.baseCost)
				{
					sufficientCurrency = false;
					msg = "NOT_ENOUGH_GEMS_USE_SHOP".Localise();
                    button1Callback = () => 
                    {
                        Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting");
                    };
				}
				break;
		}

		// A gold shortfall on the extra cost sets the message only if the base cost passed, while
		// a gems shortfall replaces any message already set.
		if (craftingRequirement.extraCost > 0)
		{
			switch (craftingRequirement.extraCurrency)
			{
				case Globals.ECurrency.Gold:
                    if (Singleton<Session>.Instance.Player.Gold < craftingRequirement.extraCost)
					{
						if (sufficientCurrency)
						{
							sufficientCurrency = false;
							msg = "NOT_ENOUGH_GOLD_USE_CONVERSION".Localise();
                            button1Callback = () => 
                            {
                                Singleton<GoldConversion>.Instance.Open();
                            };
						}
					}
					break;
				case Globals.ECurrency.Gems:
                    if (Singleton<Session>.Instance.Player.Gems < craftingRequirement.extraCost)
					{
						sufficientCurrency = false;
						msg = "NOT_ENOUGH_GEMS_USE_SHOP".Localise();
                        button1Callback = () => 
                        {
                            Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting");
                        };
					}
				break;
			}
		}

        // Yes runs the stored callback; No only closes the box.
        if (!sufficientCurrency)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(msg, false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), (o) => { button1Callback(); }, MessageBox.ButtonData.ButtonType.Generic),
                new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
            });
            return;
        }

        var cardsUsed = new List<Card>();
        var wildcardsUsed = new List<Wildcard>();
        GetCardsUsed(cardsUsed, wildcardsUsed);

        // Stops if the resolved cards and wildcards don't add up to the requirement, for example
        // when too few owned copies could be found.
        if (cardsUsed.Count + wildcardsUsed.Count != craftingRequirement.numCardsRequired)
        {
            Debug.LogError("Trying to craft a wildcard when not all cards required have been selected");
            return;
        }

        Singleton<Crafting>.Instance.CraftWildcard(SelectedWildcard, cardsUsed, wildcardsUsed, () => 
        {
            ShowRewardsPopUp();
        });
    }

    /// <summary>
    /// Steps the state machine back, then shows the crafting rewards under ui. The reward category
    /// is cleared from ReceivedRewardsManager only after the pop-up has built its UI from it.
    /// </summary>
    private void ShowRewardsPopUp ()
	{
        _SM.SendEvent("Back");

		GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
		RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
		if (rewards_ui)
		{
			rewards_ui.transform.SetParent(ui.transform, false);
			rewards_ui.GenerateUI(Singleton<Crafting>.Instance.rewardCategory);
			rewards_ui.SetupDismissButtons(() =>
			{
				Destroy(rewards_ui_go);
			});
		}

        Singleton<ReceivedRewardsManager>.Instance.Clear(Singleton<Crafting>.Instance.rewardCategory);
	}

    /// <summary>
    /// Opens a card detail window in pack-opening mode. The background button, tap-to-continue and
    /// onClose each destroy it; onClose is tied to the window's registration with
    /// ButtonInputManager.
    /// </summary>
    private void ShowCardDetails (Card card)
    {
        var go = Instantiate(Globals.GetGlobals().cardDetailsWindow);
        go.transform.SetParent(this.transform, false);
        go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;

		var cd = go.GetComponent<CardDetails>();
		cd.Card = card;		

        go.GetComponent<Button>().onClick.AddListener(() =>
    	{
            Destroy(go);
		});

        cd.tapToContinue.onClick.AddListener(() =>
    	{
            Destroy(go);
		});

        Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<CardDetails>());
        cd.onClose = () => 
        {
            Destroy(go);
        };
    }

    /// <summary>
    /// Opens a wildcard detail window, closed by its background button or tap-to-continue.
    /// </summary>
    private void ShowWildCardDetails ( Wildcard card )
    {
        var go = Instantiate(Singleton<Globals>.Instance.wildcardDetailsWindow);
        go.transform.SetParent(this.transform, false);

        var wc = go.GetComponent<WildCardDetails>();
        wc.Card = card;
        
        go.GetComponent<Button>().onClick.AddListener(() =>
        {
            Destroy(go);
        });

        wc.tapToContinue.onClick.AddListener(() =>
        {
            Destroy(go);
        });
    }
}

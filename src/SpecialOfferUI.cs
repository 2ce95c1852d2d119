/*
 * Drives the full-screen special offer panel through a StateMachine on the same object. Activate
 * stores the offer, sets up the optional hero-reward section, and starts a coroutine that preloads
 * the offer's flavour archetype before sending the "Activate" event. Entering "Active" fills the
 * price, titles, badge, buy button and content, either through an OfferContentUI or by
 * instantiating card, wildcard, feeder and material widgets into fixed slots. Leaving "Active" for
 * "Inactive" unloads card icons, destroys spawned cards and tells SpecialOfferController to
 * deactivate. Each frame, Update re-checks the visibility rules from Awake, fades in streamed
 * material images, refreshes the countdown, and deactivates once the shop stops listing the offer.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public partial class SpecialOfferUI : MonoBehaviour
{
	public GameObject ui;
	public Text title;
	public Text subTitle;
	public Text price;
	public Button buyButton;
	public GameObject badge;
	public Text badgeText;
	public GameObject offerEnds;
	public Text timeLeft;
	public GameObject detailsWindow;

	// Heroes and class
	public Image hero1;
	public Image hero2;
	public Image classIconLeft;
	public Image classIconRight;

	// Hero reward (offers with an ArchetypeReward)
	public GameObject archetypeContainer;
	public Image archetypeRewardImage;
	public Text archetypeRewardTitle;
	public Text archetypeRewardSpeech;
	public GameObject whenInTavernContainer;
	public Text whenInTavernTime;

	// Content
	public GameObject cardPrefab;
	public List<GameObject> cardContainers = new List<GameObject>();
	public Text cardsText;
	public GameObject wildcardPrefab;
	public GameObject firstWildcardContainer;
	public GameObject secondWildcardContainer;
	public Text wildcardText;
	public GameObject feederCardPrefab;
	public List<GameObject> feederCardContainers = new List<GameObject>();
	public Text feederCardsText;
	public List<Image> materialImages = new List<Image>();
	public Text materialsText;
	public Text goldText;
	public Text gemsText;

	/// <summary>
	/// Pairs of an object and a condition, registered in Awake; Update and state changes call
	/// activation.Update so the conditions are re-checked.
	/// </summary>
	private ActivationController activation = new ActivationController();
	/// <summary>
	/// Set by Activate when the offer carries an ArchetypeReward; the hero1 and hero2 rules read it
	/// to hide the plain hero images while the reward section is used.
	/// </summary>
	private bool isArchetypeOffer;
	/// <summary>Material images still waiting for their sprite to stream in.</summary>
	private List<SpriteStreamer> streamers = new List<SpriteStreamer>();

	SpecialOffer SpecialOffer { get; set; }

	void Awake()
	{
		SpecialOffer = null;

		// The ui root is tied to any state other than "Inactive".
		activation.Add(ui, delegate { return GetComponent<StateMachine>().CurrentState != "Inactive"; });

		// Hero images show only for non-reward offers: hero1 needs at least one archetype, hero2
		// at least two.
		if(hero2 != null)
			activation.Add(hero2.gameObject, delegate { return SpecialOffer != null && SpecialOffer.archetypes.Count > 1 && !isArchetypeOffer; }); 
		
		if(hero1 != null)
			activation.Add(hero1.gameObject, delegate { return SpecialOffer != null && SpecialOffer.archetypes.Count > 0 && !isArchetypeOffer; }); 
		
		if(offerEnds != null)
			activation.Add(offerEnds, delegate { return SpecialOffer != null && SpecialOffer.Expires; });

		if(classIconLeft != null)
			activation.Add(classIconLeft.gameObject, delegate { return SpecialOffer != null && SpecialOffer.classOffer; });

		if(classIconRight != null)
			activation.Add(classIconRight.gameObject, delegate { return SpecialOffer != null && SpecialOffer.classOffer; });
	}

	#region Event Methods
	public void Activate(SpecialOffer o)
	{
		SpecialOffer = o;

		// A null offer is stored but nothing else runs, so no preload starts and no activation
		// event is sent.
		if (SpecialOffer == null)
			return;

		// Preload the offer's archetypes since these UI's need to wait for them
		StartCoroutine(PreloadAndActivate());

		// The coroutine runs only up to its first yield before this line, so the reward section
		// below is set before the "Activate" event is sent on a later frame.
		isArchetypeOffer = false;
		ArchetypeReward r = o.GetComponent<ArchetypeReward>();
		if(r)
		{
			if(archetypeContainer != null)
				archetypeContainer.SetActive(true);

			// The tavern-arrival line appears only when the reward archetype has a start date,
			// which is formatted as MM/dd/yyyy into the localised template.
			if(r.archetype && r.archetype.hasStartDate)
			{
				if(whenInTavernContainer != null)
					whenInTavernContainer.SetActive(true);
				
				if(whenInTavernTime != null)
					whenInTavernTime.text = string.Format(SpecialOffer.whenInTavernTime.Localise(), r.archetype.startDate.ToString("MM/dd/yyyy"));
			}
			else if(whenInTavernContainer != null)
				whenInTavernContainer.SetActive(false);

			if(archetypeRewardImage != null)
				archetypeRewardImage.sprite = r.archetype.archetypeBodyIcon;

			if(archetypeRewardTitle != null)
				archetypeRewardTitle.text = SpecialOffer.archetypeRewardTitle.Localise();

			if(archetypeRewardSpeech != null)
				archetypeRewardSpeech.text = SpecialOffer.archetypeRewardSpeech.Localise();

			isArchetypeOffer = true;
		}
		else
		{
			if(archetypeContainer != null)
				archetypeContainer.SetActive(false);

			if(whenInTavernContainer != null)
				whenInTavernContainer.SetActive(false);
		}
	}

	/// <summary>
	/// Uses the same state test as the ui activation rule.
	/// </summary>
	public bool IsActive()
	{
		return GetComponent<StateMachine>().CurrentState != "Inactive";
	}

	#endregion

    IEnumerator PreloadAndActivate()
    {
        // Waits for the flavour archetype to preload and then one more frame before the state
        // machine moves to "Active" and OnStateMachineStateChange builds the content.
        yield return Singleton<MonsterBrewTavern>.Instance.PreloadForArchetypes(new List<string>{SpecialOffer.GetFlavourArchetypeId()});   
        yield return null;
        GetComponent<StateMachine>().SendEvent("Activate");
    }
	public void Deactivate()
	{
		GetComponent<StateMachine>().SendEvent("Deactivate");
	}

	/// <summary>
	/// Opens a card details window as a child of the panel; clicking the window, its
	/// tap-to-continue button, or its onClose callback all destroy that same instance.
	/// </summary>
	void ShowCardDetails(Card card)
	{
		GameObject go = Instantiate(detailsWindow) as GameObject;
		go.transform.SetParent(ui.transform, false);
		go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
		go.GetComponent<CardDetails> ().Card = card;
		go.GetComponent<Button>().onClick.AddListener(() => {
			Destroy(go);
		});
		go.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() => {
			Destroy(go);
		});

		Singleton<ButtonInputManager>.Instance.AddUIToClose (go.GetComponent<CardDetails>());

		go.GetComponent<CardDetails>().onClose = new System.Action(()=>{
			Destroy(go);
		});

	}

	#region State Machine
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Visibility rules are re-checked first so the panel and its optional parts match the new
		// state before they are filled.
		activation.Update();

		if(change.To == "Active")
		{
			if(SpecialOffer.classOffer)
			{
				if(classIconLeft != null)
					classIconLeft.sprite = Shop.Instance.specialOfferClassBadges [(int)SpecialOffer.archetypeClass];
				if(classIconRight != null)
					classIconRight.sprite = Shop.Instance.specialOfferClassBadges [(int)SpecialOffer.archetypeClass];
			}

			// With an OfferContentUI on the object, content comes from GetContent and none of the
			// slot widgets below are built.
			if(GetComponent<OfferContentUI>() != null)
			{
				// Just show our content here.
				Dictionary<Card,int> cards;
				Dictionary<FeederCard,int> feeders;
				Dictionary<CraftingMaterial,int> materials;
				Dictionary<Wildcard,int> wildcards;
				int tickets;

				SpecialOffer.GetContent(out cards, out feeders, out wildcards, out materials, out tickets);

				GetComponent<OfferContentUI>().SetContent(cards, feeders, wildcards, materials, tickets);
			}
			else
			{
				// Cards fill slots in order and stop when either list runs out; for example, five
				// cards and three containers give three buttons.
				for (int i = 0; i < SpecialOffer.Cards.Count && i < cardContainers.Count; ++i)
				{
					// Each slot holds two copies of the offer card with their effect objects
					// disabled: the button shows the maxed-out comparison copy, and the details
					// window opens the plain copy.
					GameObject card = Instantiate(cardPrefab.gameObject) as GameObject;
					GameObject card_instance = Instantiate(SpecialOffer.Cards[i].gameObject) as GameObject;
					GameObject card_comparison = Instantiate(SpecialOffer.Cards[i].gameObject) as GameObject;
					CardEffectBase[] effects = card_instance.GetComponentsInChildren<CardEffectBase>();

					foreach (CardEffectBase effect in effects)
					{
						effect.gameObject.SetActive(false);
					}

					effects = card_comparison.GetComponentsInChildren<CardEffectBase>();
					
					foreach (CardEffectBase effect in effects)
					{
						effect.gameObject.SetActive(false);
					}
					
					
					card_comparison.GetComponent<Card>().SetAllMaxedOut();
					
					card_instance.transform.SetParent (card.transform);
					card_comparison.transform.SetParent(card.transform);
					
					card.transform.SetParent(cardContainers[i].transform, false);
					
					card.GetComponent<CardButton>().SetCard(card_comparison.GetComponent<Card>());
					// Existing listeners are removed so a click only opens the details window for
					// the plain copy.
					card.GetComponent<Button> ().onClick.RemoveAllListeners ();
					card.GetComponent<Button> ().onClick.AddListener (() => {
						ShowCardDetails(card_instance.GetComponent<Card>());
					});
				}
				
				// Wildcards
				int w = 0;
				foreach(Wildcard c in SpecialOffer.Wildcards.Keys)
				{
					GameObject wildcard = Instantiate(wildcardPrefab ) as GameObject;
					wildcard.GetComponent<RewardUI>().SetQuantityActive(false);
					wildcard.GetComponentInChildren<WildcardButton>().Card = c;
					
					// The counter picks the container: index 0 goes to the first wildcard
					// container, index 1 to the second.
					if(w == 0)
						wildcard.transform.SetParent(firstWildcardContainer.transform, false);
					else if(w == 1)
						wildcard.transform.SetParent(secondWildcardContainer.transform, false);
					
					++w;
				}
				
				// Feeder cards
				w = 0;
				foreach(FeederCard c in SpecialOffer.FeederCards.Keys)
				{
					if(w >= feederCardContainers.Count)	
						break;
					
					// Each feeder card is repeated by its quantity, one slot per copy, with w
					// shared across cards; for example, {A:2, B:3} with four slots gives A, A, B,
					// B.
					for(int i = 0; i < SpecialOffer.FeederCards[c] && w < feederCardContainers.Count; ++w, ++i)
					{					
						GameObject feederCard = Instantiate(feederCardPrefab ) as GameObject;
						feederCard.GetComponent<FeederCardButton>().Card = c;
						feederCard.transform.SetParent(feederCardContainers[w].transform, false);
					}
				}
				
				// Materials
				w = 0;

				foreach(CraftingMaterial m in SpecialOffer.Materials.Keys)
				{
					if(w >= materialImages.Count)	
						break;
			
					SpriteStreamer ss = materialImages[w].GetComponent<SpriteStreamer>();
					// Each material image starts fully transparent and is queued in streamers;
					// UpdateMaterialImages raises its alpha to 1 once its SpriteStreamer reports
					// ready.
					materialImages[w].color = new Color(materialImages[w].color.r,
					                                    materialImages[w].color.g,
					                                    materialImages[w].color.b,
					                                    0.0f); // Start invisible.
				
					if(ss == null)
					{
						ss = materialImages[w].gameObject.AddComponent<SpriteStreamer>();
					}
					
					ss.Sprite = m.onDemandUISprite;
			
						streamers.Add(ss);
						++w;
					}

				UpdateMaterialImages();
					
				if(cardsText != null)
				{
					// With two archetypes the cards text is a template filled with the card count;
					// otherwise the localised text is used as is.
					if (SpecialOffer.archetypes.Count == 2) //we are in a 2 archetype offer - so count the cards instead
						cardsText.text = string.Format (SpecialOffer.actionCardsText.Localise(), SpecialOffer.Cards.Count);
					else
						cardsText.text = SpecialOffer.actionCardsText.Localise();
				}
				if(SpecialOffer.Wildcards.Count > 0 && wildcardText != null)
					wildcardText.text = SpecialOffer.wildcardsText.Localise();

				if(feederCardsText != null)
					feederCardsText.text = string.Format(SpecialOffer.feederCardsText.Localise(), SpecialOffer.TotalFeederCards);

				materialsText.text = string.Format(SpecialOffer.materialsText.Localise(), SpecialOffer.TotalMaterials);
					
				// Gold and gems
				goldText.text = string.Format("SHOP_SPECIAL_OFFER_GOLD".Localise(), SpecialOffer.Gold);
				gemsText.text = string.Format("SHOP_SPECIAL_OFFER_GEMS".Localise(), SpecialOffer.Gems);

			}
			// Inits
			price.text 		= SpecialOffer.Price;
			subTitle.text 	= SpecialOffer.Name;
			// The last-chance title is used only for a discounted offer with no follow-up offer;
			// any other offer gets the normal title.
			title.text = (!SpecialOffer.isDiscountedOffer || SpecialOffer.notConvertedFollowUpOffer != null) ? "SHOP_SPECIAL_OFFER".Localise() : "SHOP_SPECIAL_OFFER_LAST_CHANCE".Localise();
			
			// Clearing listeners keeps repeated activations from stacking purchase calls; a click
			// shows the connecting overlay and then starts the in-app purchase for the current
			// offer.
			buyButton.onClick.RemoveAllListeners();
			buyButton.onClick.AddListener(() => {
				Singleton<ConnectingUI>.Instance.Push();
				Singleton<Shop>.Instance.BuyIAP(this.SpecialOffer);
			});
			
			if(SpecialOffer.archetypes.Count > 0 && hero1 != null)
			{
				hero1.sprite = SpecialOffer.archetypes[0].archetypeBodyIcon;
			}

			if(SpecialOffer.archetypes.Count > 1 && hero2 != null)
			{
				hero2.sprite = SpecialOffer.archetypes[1].archetypeBodyIcon;
			}


			if(SpecialOffer.isDiscountedOffer)
			{
				if(badge != null)
					badge.SetActive(true);

				if(badgeText != null)
					badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), SpecialOffer.discountPercentage);
			}
			else
			{
				if(badge != null)
					badge.SetActive(false);
			}
		}
		else if(change.To == "Inactive" && change.From == "Active")
		{
			// Cleanup any on demand images we didn't free
			if(SpecialOffer != null)
			{
				// Only a move from "Active" to "Inactive" cleans up: each card's on-demand icon is
				// unloaded and every child in the card and feeder slots is destroyed before the
				// controller is told to deactivate.
				foreach(var card in SpecialOffer.Cards)
				{
					card.OnDemandIconImage.Unload(true);
				}
			}

			// Cleanup memory here once we disappear
			foreach(var c in cardContainers)
			{
				foreach(Transform child in c.transform)
				{
					Destroy(child.gameObject);
				}
			}
			
			foreach(var c in feederCardContainers)
			{
				foreach(Transform child in c.transform)
				{
					Destroy(child.gameObject);
				}
			}
		Singleton<SpecialOfferController>.Instance.Deactivate();
	}
}
#endregion

	/// <summary>
	/// Loops over a copy of streamers so ready entries can be removed during the loop; each ready
	/// image is made opaque and dropped, and the rest wait for a later call.
	/// </summary>
	void UpdateMaterialImages()
	{
		if(streamers.Count == 0)
			return;

		List<SpriteStreamer> list = new List<SpriteStreamer>(streamers);
		foreach(SpriteStreamer ss in list)
		{
			if(ss.isReadyToDisplay)
			{
				ss.GetComponent<Image>().color = new Color(ss.GetComponent<Image>().color.r,
				                                           ss.GetComponent<Image>().color.g,
				                                           ss.GetComponent<Image>().color.b,
				                                           1.0f);
				streamers.Remove(ss);
			}
		}
	}

	void Update()
	{
		if(SpecialOffer == null)
		{
			return;
		}
        
		activation.Update();

		// Visibility rules keep updating while inactive, but the offer check, material fade and
		// timer run only while the panel is shown.
		if(GetComponent<StateMachine>().CurrentState == "Inactive")
		{
			return;
		}

		// Once the shop stops listing the offer, the panel sends itself "Deactivate" and skips the
		// rest of the frame.
		if(SpecialOffer == null || !Shop.Instance.ActiveSpecialOffers.ContainsKey(SpecialOffer.Id))
		{
			GetComponent<StateMachine>().SendEvent("Deactivate");

			return;
		}
		
		UpdateMaterialImages();

		// Remaining time is read as whole seconds and shown in the "c" format, so 90 seconds reads
		// 00:01:30.
		TimeSpan timeSpan = new TimeSpan(0, 0, (int)Shop.Instance.ActiveSpecialOffers[SpecialOffer.Id]);
		timeLeft.text = string.Format("{0:c}", timeSpan);
	}
}

/*
 * Drives the apothecary screen, where the player trains the evolution artisan and evolves a card
 * by spending crafting materials, gold and duplicate cards or wildcards. A StateMachine on the
 * same object moves between Inactive, Active, CardList, Details, Results and Dupes;
 * OnStateMachineStateChange rebuilds the matching UI, and an ActivationController shows or hides
 * panels from the current state on every frame. While the player moves material sliders, the
 * selected card is changed in place to preview the evolved card, and ResetCard restores it from
 * the values CacheCardEvo saved. Evolve runs a chain of confirmation boxes before DoEvolve spends
 * gold, applies the evolution locally and queues an evolve_card command for the server.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using static FrontEnd;

public partial class EvolutionUI : Singleton<EvolutionUI>
{
	public StateMachine SM { get; private set; }

	/// <summary>
	/// Holds each registered GameObject with a predicate; calling its Update re-evaluates the
	/// predicates to show or hide those objects.
	/// </summary>
	private ActivationController activation;

	/// <summary>
	/// The card being evolved, and its state from before any preview so it can be put back.
	/// </summary>
	private Card SelectedCard { get; set; }
	private int evolutionLevelCached;
	private int levelCached;
	private int experienceCached;
	private List<Card.EvolutionResult> evolutionResultsCached = new List<Card.EvolutionResult>();

	/// <summary>
	/// Set by RefreshUI from EvoDupesRequirement for the selected card's rarity and evolution
	/// level. While it is null, GoldCost returns zero and RefreshUI does not rebuild the dupe
	/// slots.
	/// </summary>
	private EvoDupesRequirement.DupesRequirement dupesRequirement;
	/// <summary>
	/// Whether the player owns enough duplicates and wildcards for the selected card, as last
	/// computed by RefreshUI. It gates previewing, the material sliders, the evolve button and the
	/// dupes check in CanEvolve.
	/// </summary>
	private bool canEvolve;
	/// <summary>
	/// Per evolution target, the amount of each material (by id) the player has put on its
	/// sliders; and the total of each material put on any slider.
	/// </summary>
	private Dictionary<EvolutionTarget, Dictionary<string, int>> materialQuantities;
	private Dictionary<string, int> materialQuantitiesUsed;
	/// <summary>
	/// Large card shown in the details panel; RefreshUI creates it once and then only swaps its
	/// Card. It is also handed to the duplicate-evolution UI when the Dupes state opens.
	/// </summary>
	private CardButton cardButton;

	/// <summary>
	/// The card's top value and perk chance from before the last evolution, for comparison with
	/// the evolved card.
	/// </summary>
	public int PreviousMaxValue { get; private set; }
	public int PreviousPerkTriggerChance { get; private set; }
	/// <summary>
	/// Upgrade effect placed on the result window; only one is kept, and it is destroyed on
	/// re-entering Results or on returning from Results to Active.
	/// </summary>
	private GameObject instancedUpgradeFX;

	public GameObject ui;
	public GameObject introPanel;
	public GameObject artisanInfo;
	public GameObject evolutionInfo;
	public GameObject cardListContainer;
	public Transform cardContainer;
	public GameObject detailsPanel;
	public GameObject detailsGroup;
	public GameObject cardButtonPosition;
	public GameObject dupesSection;
	public GameObject dupeRequiredText;
	public GameObject bonusEffect;
	public TextMeshProUGUI bonusEffectText;
	public GameObject perkEffect;
	public TextMeshProUGUI perkEffectText;
	public GameObject duplicateEvolutionUI;
	/// <summary>
	/// The evolution result window: a card details window in EvolutionResult mode.
	/// </summary>
	public CardDetails resultWindow;

	public TextMeshProUGUI artisanLevel;
	public TextMeshProUGUI maxEvolutionLevel;
	public TextMeshProUGUI trainingCost;
	public TextMeshProUGUI goldCost;
	public TextMeshProUGUI evolveButtonText;
	public TextMeshProUGUI evolveShortcutText;

	public Button backButton;
	public Button dimmer;
	public Button trainButton;
	public Button evolveButton;
	public Button craftWCButton;

	public GameObject cardPrefab;
	public GameObject dupePrefab;
	public GameObject evolutionDetailsPrefab;
	public GameObject materialPrefab;
	public GameObject dupesSelectionUI;
	public GameObject upgradeFX;

	/// <summary>
	/// canEvolve starts true so that Open's CanEvolve check is not blocked by the dupes test before
	/// any RefreshUI has run.
	/// </summary>
	public EvolutionUI()
	{
		this.activation = new ActivationController();
		this.canEvolve = true;
		this.materialQuantities = new Dictionary<EvolutionTarget, Dictionary<string, int>>();
		this.materialQuantitiesUsed = new Dictionary<string, int>();
	}

	protected override void Awake()
	{
		base.Awake();

		// Every state query and event in this class goes through this StateMachine, so it must sit
		// on the same GameObject.
		this.SM = base.GetComponent<StateMachine>();
	}

	protected override bool Persistent
	{
		get { return false; }
	}
	
	/// <summary>
	/// Registers a visibility predicate per panel; activation.Update in Update and on each state
	/// change applies them.
	/// </summary>
	void Start()
	{
		activation.Add(ui, () =>
		{
			// The whole UI stays hidden while a card-opening sequence or the crafting UI is
			// active, even if this state machine is not Inactive.
			return !(SM.CurrentState == "Inactive" ||
			         CardOpeningUI.IsActive() ||
			         (Singleton<CraftingUI>.Instance != null &&
			          Singleton<CraftingUI>.Instance.IsActive()));
		}, true);
		// The train button and its cost show only while a next artisan level exists; with 5 levels
		// (indices 0 to 4) they show at levels 0 to 3.
		activation.Add(this.trainButton.gameObject, () => { return Singleton<Session>.Instance.Player.EvolutionArtisanLevel < Singleton<Session>.Instance.Player.evolutionArtisanLevels.Count - 1; }, false);
		activation.Add(this.trainingCost.gameObject, () => { return Singleton<Session>.Instance.Player.EvolutionArtisanLevel < Singleton<Session>.Instance.Player.evolutionArtisanLevels.Count - 1; }, false);
		activation.Add(this.evolveButton.gameObject, () => { return this.SM.CurrentState == "Details"; }, false);
		activation.Add(this.goldCost.gameObject, () => { return this.SM.CurrentState == "Details"; }, false);
		activation.Add(this.resultWindow.gameObject, () => { return this.SM.CurrentState == "Results"; }, false);
		activation.Add(this.detailsPanel, () => { return this.SM.CurrentState == "Details"; }, false);
		// The intro panel shows in every active state except Details, where the details panel
		// takes its place.
		activation.Add(this.introPanel, () => { return SM.CurrentState != "Inactive" && this.SM.CurrentState != "Details"; }, false);
		activation.Add(this.artisanInfo, () => { return this.SM.CurrentState == "Active"; }, false);
		activation.Add(this.evolutionInfo, () => { return this.SM.CurrentState == "CardList" || this.SM.CurrentState == "Details" || this.SM.CurrentState == "Results"; }, false);
		activation.Add(this.cardListContainer, () => { return this.SM.CurrentState == "CardList" || this.SM.CurrentState == "Details" || this.SM.CurrentState == "Results"; }, false);
		// The bonus effect panel also needs a second evolution recipe target on the selected card.
		activation.Add(this.bonusEffect, () => { return this.SM.CurrentState == "Details" && this.CardHasBonusEffect(); }, false);
		activation.Add(this.duplicateEvolutionUI, () => {
			return this.SM.CurrentState == "Dupes" && !CardOpeningUI.IsActive();
		}, true);

		dimmer.onClick.AddListener(() =>
		{
			this.SM.SendEvent("Quit");
		});

		craftWCButton.onClick.AddListener(() =>
		{
			if (Singleton<CraftingUI>.Instance != null)
			{
				Singleton<CraftingUI>.Instance.Activate();
			}
		});
	}

	public bool IsActive()
	{
		return this.SM.CurrentState != "Inactive";
	}

	public void Deactivate()
	{
		this.SM.SendEvent("Quit");
	}
	
	/// <summary>
	/// Turns the back button, every go button in the dupes section and the target details on or off
	/// together.
	/// </summary>
	public void SetButtonsActive(bool active)
	{
		this.backButton.enabled = active;

		if (this.dupesSection && this.dupesSection.GetComponent<EvolutionDetails>())
		{
			// Enable go buttons in cards
			this.dupesSection.GetComponent<EvolutionDetails>().EnableGoButtons(active);
		}

		if (this.detailsGroup)
		{
			foreach (Transform child_transform in this.detailsGroup.transform)
			{
				if (child_transform.gameObject.GetComponent<EvolutionDetails>())
				{
					// Enable go buttons in cards
					child_transform.gameObject.GetComponent<EvolutionDetails>().EnableGoButtons(active);
				}
			}
		}

		// Listeners are always cleared first, so the dimmer can only quit the screen while buttons
		// are active and never holds more than one quit listener.
		this.dimmer.onClick.RemoveAllListeners();
		if (active)
		{
			this.dimmer.onClick.AddListener(() =>
			{
				this.SM.SendEvent("Quit");
			});
		}
	}

	void Update()
	{
		activation.Update();
	}

    /// <summary>
    /// Always activates the screen. Only when a card is given and CanEvolve reports NoError does it
    /// go to CardList and then, through SelectCard, to Details for that card.
    /// </summary>
    public void Open(Card card = null)
    {
        EvolutionUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");

		if (card && CanEvolve(card) == EvolveErrorCode.NoError)
		{
	        SM.SendEvent("CardList");
			this.SelectCard(card);
	    }
    }

	public void OpenDuplicateEvolution()
	{
		this.SM.SendEvent("Dupes");
	}

	/// <summary>
	/// Back is sent only when a DuplicateEvolutionUI is found above duplicateEvolutionUI, so the
	/// state is left unchanged otherwise.
	/// </summary>
	public void CloseDuplicateEvolution()
	{
		DuplicateEvolutionUI duf = this.duplicateEvolutionUI.GetComponentInParent<DuplicateEvolutionUI>();
		if (duf)
		{
			duf.Close();
			this.SM.SendEvent("Back");
		}
	}

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
		// Panels are re-evaluated at once so they match the new state in this frame rather than
		// the next.
		this.activation.Update();

		if (change.EventTrigger == "Back" ||
		    change.EventTrigger == "Quit")
		{
			// Leaving by Back or Quit undoes any evolution preview, so the card in the collection
			// keeps its real level, experience and results.
			if (this.SelectedCard)
			{
				this.ResetCard();
			}
		}

        if (change.To == "Active")
        {
			if (change.From == "Inactive")
			{
				// A fresh entry forgets the previous card, so a later Back or Quit has nothing to
				// reset.
				this.SelectedCard = null;

			// Analytics
				Analytics.OnNavAction("apothecary", "main_area", "enter");
			}

			this.RefreshArtisanInfo();

			List<Card> readyCards = Singleton<Session>.Instance.Player.Collection.FindAll(x => x.IsReadyToEvolve);
			// The shortcut label is formatted with the count of collection cards that are ready to
			// evolve.
			evolveShortcutText.text = string.Format("APOTHECARY_EVOLVE_CARDS".Localise(), readyCards.Count);

			if (change.From == "Results")
			{
				if (this.instancedUpgradeFX != null) { GameObject.Destroy(this.instancedUpgradeFX); }
			}

			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenApothecary");

			if(Singleton<CardManagement>.Instance)
			{
				Singleton<CardManagement>.Instance.RefreshCollectionData(); // get data for extra cards
			}
        }
        else if (change.To == "CardList")
        {
	  		// The list is rebuilt from scratch on each entry, so cards that evolved or stopped
	  		// being ready since the last visit drop out.
	  		foreach (Transform child_transform in this.cardContainer)
			{
				Destroy(child_transform.gameObject);
			}
			
			List<Card> readyCards = Singleton<Session>.Instance.Player.Collection.FindAll(x => x.IsReadyToEvolve);

			foreach (Card card in readyCards)
			{
				GameObject new_card = Instantiate(this.cardPrefab) as GameObject;
				((VerticalLayoutGroup)new_card.GetComponent<VerticalLayoutGroup>()).childForceExpandWidth = false;
				new_card.GetComponent<CardButton>().SetCard(card);

				new_card.GetComponent<Button>().onClick.RemoveAllListeners();
				// A loop-local copy is captured so each button's listener selects its own card.
				Card card_copy = card;
				new_card.GetComponent<Button>().onClick.AddListener(() =>
				{
					this.SelectedCard = card_copy;
					// The card's current state is cached before any preview, since Details calls
					// RefreshUI, which starts with ResetCard.
					this.CacheCardEvo();

					// A card past the artisan's maximum evolution level gets a message box instead
					// of opening Details; any other error code still opens Details.
					if (this.CanEvolve(card_copy) == EvolveErrorCode.ArtisanNeedsTraining)
					{
						Singleton<MessageBoxManager>.Instance.Enqueue("APOTHECARY_NEEDS_LEVELLING_UP".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
					}
					else
					{
						this.SM.SendEvent("Details");
					}
				});

				new_card.transform.SetParent(this.cardContainer, false);
			}
        }
		else if (change.To == "Details")
		{
			this.RefreshUI();
      	}
        else if (change.To == "Results")
		{
			// SelectedCard already holds the evolved state here, since DoEvolve applied it and
			// re-cached it before sending Result.
			resultWindow.Card = this.SelectedCard;

			if (this.instancedUpgradeFX != null) { GameObject.Destroy(this.instancedUpgradeFX); }

			this.instancedUpgradeFX = GameObject.Instantiate(this.upgradeFX) as GameObject;
			this.instancedUpgradeFX.transform.SetParent(resultWindow.detailsElements.CardPrefabPosition.transform, false);

			resultWindow.evolveMoreButton.onClick.RemoveAllListeners();
			resultWindow.evolveMoreButton.onClick.AddListener(() =>
			{
				SM.SendEvent("Back");
			});

			resultWindow.toCardManagementButton.onClick.RemoveAllListeners();
			resultWindow.toCardManagementButton.onClick.AddListener(() =>
			{
				// Quit resets the card to its cached state, which after DoEvolve is the evolved
				// state, before card management opens on it.
				SM.SendEvent("Quit");
				Singleton<CardManagement>.Instance.Open();
				Singleton<CardManagement>.Instance.SelectCard(this.SelectedCard);

				if (this.SelectedCard.CanLevelUp)
				{
					// Open in level up mode directly
					Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Upgrade");
				}
			});
		}
		else if (change.To == "Dupes")
		{
			DuplicateEvolutionUI duf = this.duplicateEvolutionUI.GetComponentInParent<DuplicateEvolutionUI>();
			if (duf)
			{
				duf.Open(this.cardButton);
			}
		}

		if (change.From == "Inactive")
		{
			MapLocation apo = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
			if (apo)
			{
				apo.ZoomIn();
			}
		}

        // Zooming out needs a real previous state; an empty From means the machine is entering
        // Inactive for the first time and there is nothing to zoom out from.
        if (change.To == "Inactive" && change.From != string.Empty)
        {
			MapLocation apo = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
			if (apo)
			{
				apo.ZoomOut(false);
			}
        }
    }

	/// <summary>
	/// Rebuilds the whole details panel for SelectedCard: the dupe slots, one details block per
	/// evolution target with a slider per material, and the preview or the greyed-out card. Call
	/// order matters: ResetCard must run first so the card's EvolutionLevel is its real one and not
	/// a preview.
	/// </summary>
	public void RefreshUI()
	{
		this.ResetCard();

		if (Singleton<EvoDupesRequirement>.Instance)
		{
			dupesRequirement = Singleton<EvoDupesRequirement>.Instance.getDupes(this.SelectedCard.CardRarity, this.SelectedCard.EvolutionLevel);
			// canEvolve is only recomputed when an EvoDupesRequirement exists; otherwise it keeps
			// its previous value.
			canEvolve = PlayerHasEnoughDuplicates();
		}

		// Both tallies are cleared so the sliders built below start from the player's full stock
		// and don't count amounts from a previous card.
		this.materialQuantities.Clear();
		this.materialQuantitiesUsed.Clear();

		foreach (Transform child_transform in this.detailsGroup.transform)
		{
			GameObject.Destroy(child_transform.gameObject);
		}

		// The card button is made once and kept, with its click opening the maxed-out preview
		// window.
		if (this.cardButton == null)
		{
			GameObject new_card = GameObject.Instantiate(this.cardPrefab) as GameObject;
			this.cardButton = new_card.GetComponent<CardButton>();
			this.cardButton.transform.SetParent(cardButtonPosition.transform, false);

			if (this.cardButton.GetComponent<Button>())
			{
				this.cardButton.GetComponent<Button>().onClick.RemoveAllListeners();
				this.cardButton.GetComponent<Button>().onClick.AddListener(() =>
				{
					this.ShowCardPreviewDetails();
				});
			}
		}

		this.cardButton.Card = this.SelectedCard;

		// Refresh dupes info
		if (dupesRequirement != null)
		{
			foreach (Transform child_transform in dupesSection.GetComponent<EvolutionDetails>().dupesList.transform)
			{
				GameObject.Destroy(child_transform.gameObject);
			}

			string result_rarity_string = string.Empty;
			if (this.SelectedCard.evolutionRecipeTargets.Count > 0)
			{
				result_rarity_string = this.SelectedCard.evolutionRecipeTargets[0].GetEffectName();
				// With a bonus effect the two target names are joined by "_AND_", giving one
				// string for the dupes description.
				if (CardHasBonusEffect() && this.SelectedCard.evolutionRecipeTargets.Count > 1)
				{
					result_rarity_string += "_AND_" + this.SelectedCard.evolutionRecipeTargets[1].GetEffectName();
				}
			}

			dupesSection.GetComponent<EvolutionDetails>().result.text = dupesRequirement.GetEvolveUpDescription(GetBaseStatIncrease(), result_rarity_string);
			dupesSection.GetComponent<EvolutionDetails>().ShowDupes();

			List<Card> cards = Singleton<CardManagement>.Instance.GetDuplicatesForEvolution(this.SelectedCard);
			List<Wildcard> wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == this.SelectedCard.CardRarity);
			// i walks the duplicate cards separately from j, since wildcards fill slots first. For
			// example, with 3 slots, 1 matching wildcard and 5 duplicates, slot 1 holds the
			// wildcard and slots 2 and 3 hold cards[0] and cards[1]; if both lists run out, the
			// remaining slots stay empty.
			int i = 0;
            for (int j = 0; j < dupesRequirement.numDupesRequired; ++j)
            {
				GameObject slot = GameObject.Instantiate(dupePrefab) as GameObject;
				slot.transform.SetParent(dupesSection.GetComponent<EvolutionDetails>().dupesList.transform, false);

				if (wildcards.Count > 0)
				{
					GameObject wildcard = GameObject.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab) as GameObject;
					// The id is captured per slot so its click opens the selection UI to replace
					// this exact wildcard.
					string card_id = wildcards[0].Id;
					wildcard.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
					wildcard.GetComponentInChildren<Button>().onClick.AddListener(() => { this.ShowDupesSelectionUI(card_id); });
					wildcard.GetComponentInChildren<WildcardButton>().Card = wildcards[0];
					wildcard.transform.SetParent(slot.transform, false);

					wildcard.transform.localPosition = new Vector3(0f, - 8f, 0f);
      				// Taking the wildcard out of the local list makes the next slot use the next
      				// wildcard of the same rarity.
      				wildcards.RemoveAt(0);

					RewardUI reward_ui = wildcard.GetComponent<RewardUI>();
					if (reward_ui)
					{
						reward_ui.SetQuantityActive(false);
					}
				}
				else if (i < cards.Count)
				{
					GameObject new_card = GameObject.Instantiate(this.cardPrefab) as GameObject;
					((VerticalLayoutGroup)new_card.GetComponent<VerticalLayoutGroup>()).childForceExpandWidth = false;
					new_card.GetComponent<CardButton>().SetCard(cards[i]);
					string card_id = cards[i].PersistenceId;

					new_card.GetComponent<Button>().onClick.RemoveAllListeners();
					new_card.GetComponent<Button>().onClick.AddListener(() => { this.ShowDupesSelectionUI(card_id); });

					new_card.transform.SetParent(slot.transform, false);

					new_card.transform.localPosition = new Vector3(0f, - 8f, 0f);
					++i;
				}
			}

			// The "duplicates required" text is shown exactly when the player lacks enough
			// duplicates and wildcards.
			if (!canEvolve)
			{
				dupeRequiredText.SetActive(true);
			}
			else
			{
				dupeRequiredText.SetActive(false);
			}
		}

		// Each material on each target is first set to its minimum, so GoldCost and CanEvolve have
		// a value for every material even before its slider is read.
		foreach (EvolutionLevel.TargetData target_data in this.SelectedCard.evolutionLevels[this.SelectedCard.EvolutionLevel].targets)
		{
			foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
			{
				if (!this.materialQuantities.ContainsKey(target_data.target))
				{
					this.materialQuantities[target_data.target] = new Dictionary<string, int>();
				}

				this.materialQuantities[target_data.target][mr.material.Id] = mr.min;
			}
		}

		foreach (EvolutionLevel.TargetData target_data in this.SelectedCard.evolutionLevels[this.SelectedCard.EvolutionLevel].targets)
		{
			GameObject evolutionDetails = GameObject.Instantiate(this.evolutionDetailsPrefab) as GameObject;
			evolutionDetails.transform.SetParent(this.detailsGroup.transform, false);

			int min_statIncrease = target_data.MinStatIncrease;
			int max_statIncrease = target_data.MaxStatIncrease;

			// The dupes stat bonus is added only to the target whose stat increase category
			// matches the requirement's.
			if (dupesRequirement != null && target_data.evolutionStatIncreaseCategory.Equals(dupesRequirement.evolutionStatIncreaseCategory))
			{
				min_statIncrease += dupesRequirement.statIncrease;
				max_statIncrease += dupesRequirement.statIncrease;
			}

			evolutionDetails.GetComponent<EvolutionDetails>().result.text = target_data.target.GetEvolveUpDescription(min_statIncrease, max_statIncrease);

			foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
			{
				GameObject material_go = GameObject.Instantiate(this.materialPrefab) as GameObject;
				material_go.GetComponent<EvolutionMaterialUI>().material = mr.material;
				material_go.GetComponent<EvolutionMaterialUI>().materialName.text = string.Format("{0}: {1}", mr.material.materialName.Localise(), mr.min);
				material_go.transform.SetParent(evolutionDetails.GetComponent<EvolutionDetails>().materials.transform, false);
				// Copies for the slider listener below, so each listener updates its own material
				// and target.
				EvolutionLevel.MaterialRequirement material_copy = mr;
				
				// Setup slider etc.
				material_go.GetComponent<EvolutionMaterialUI>().slider.minValue = mr.min;
				// Min and max are set before the value, since a Unity Slider clamps its value to
				// the current range.
				material_go.GetComponent<EvolutionMaterialUI>().slider.maxValue = mr.max;

				// Has more materials than presented in this, set to max
				int crafting_material = Singleton<Session>.Instance.Player.GetCraftingMaterial(mr.material);
				int material_used = this.materialQuantitiesUsed.ContainsKey(mr.materialId) ? this.materialQuantitiesUsed[mr.materialId] : 0;

				// Slider goes to full min/max meanwhile we are using this material in another slot
				int slider_initial_value = ((crafting_material - material_used) <= mr.max) ? (crafting_material - material_used) : mr.max;

				material_go.GetComponent<EvolutionMaterialUI>().slider.value = slider_initial_value;

				// Update the material quantities used
				if (this.materialQuantitiesUsed.ContainsKey(mr.materialId))
				{
					this.materialQuantitiesUsed[mr.materialId] += slider_initial_value;
				}
				else
				{
					this.materialQuantitiesUsed[mr.materialId] = slider_initial_value;
				}

				EvolutionTarget target_copy = target_data.target;
				// The listener is added after the initial value is set, so that assignment does
				// not fire it; UpdateMaterialUI is then called directly once.
				material_go.GetComponent<EvolutionMaterialUI>().slider.onValueChanged.AddListener((float f) =>
				{
					this.UpdateMaterialUI(target_copy, material_copy, material_go);
					this.PreviewEvo();
				});

				this.UpdateMaterialUI(target_copy, material_copy, material_go);

				if (!canEvolve)
				{
					material_go.GetComponent<EvolutionMaterialUI>().slider.enabled = false;
				}

				// Display material icon
				SpriteStreamer sprite_streamer = material_go.GetComponent<EvolutionMaterialUI>().materialIcon.GetComponent<SpriteStreamer>();
				if (sprite_streamer == null)
				{
					sprite_streamer = material_go.GetComponent<EvolutionMaterialUI>().materialIcon.gameObject.AddComponent<SpriteStreamer>();
				}

				// The material icon is streamed on demand; a SpriteStreamer is added to the icon
				// when it has none.
				sprite_streamer.Sprite = mr.material.onDemandUISprite;
			}
		}

		if (canEvolve)
		{
			this.cardButton.Desaturate = false;
			this.PreviewEvo();
		}
		else
		{
			// Desaturate card?
			this.cardButton.Desaturate = true;
			// Without enough dupes no preview runs; the card shows its values maxed out for the
			// next evolution level instead, greyed out with the evolve button disabled.
			this.SelectedCard.SetAllMaxedOutForNextEvoLevel();
			this.cardButton.UpdateAppearance(true, false);
			this.SetEffectsText();
		}

		float desaturation = 0.0f;
		bool evolve_enabled = true;

		if (!canEvolve)
		{
			desaturation = 1.0f;
			evolve_enabled = false;
		}

		this.evolveButton.GetComponent<UIDesaturate>().SetDesaturation(desaturation);
		this.evolveButton.enabled = evolve_enabled;
	}

	/// <summary>
	/// The duplicate requirement's base gold cost plus each placed material amount times that
	/// material's per-use cost. For example, 100 base, 3 of a material costing 10 and 2 of one
	/// costing 5 gives 100 + 30 + 10 = 140. It is zero whenever dupesRequirement is null.
	/// </summary>
	private int GoldCost
	{
		get
		{
			if (dupesRequirement == null)
			{
				return 0;
			}

			int gold_cost = dupesRequirement.goldCostToEvo;

			foreach (EvolutionTarget target in this.materialQuantities.Keys)
			{
				if (this.materialQuantities[target] != null)
				{
					foreach (string material_id in this.materialQuantities[target].Keys)
					{
						// Material ids that the config resource manager cannot resolve add no
						// gold.
						CraftingMaterial cm = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(material_id);
						if (cm != null)
						{
							gold_cost += this.materialQuantities[target][material_id] * cm.goldCostToUse;
						}
					}
				}
			}

			return gold_cost;
		}
	}

	/// <summary>
	/// Stores the slider's value for this material on this target, then refreshes its labels, the
	/// owned count, the gold cost and the evolve button text. It is called for each material as
	/// RefreshUI builds it and again on every slider change.
	/// </summary>
	private void UpdateMaterialUI(EvolutionTarget target, EvolutionLevel.MaterialRequirement material, GameObject material_go)
	{
		int value = (int)material_go.GetComponent<EvolutionMaterialUI>().slider.value;

		if (!this.materialQuantities.ContainsKey(target))
		{
			this.materialQuantities[target] = new Dictionary<string, int>();
		}

		this.materialQuantities[target][material.material.Id] = value;

		material_go.GetComponent<EvolutionMaterialUI>().minQuantity.text = string.Format("{0}", material.min);
		material_go.GetComponent<EvolutionMaterialUI>().maxQuantity.text = string.Format("{0}", material.max);

		// Totals per material id across all targets, since the same material can be placed on more
		// than one target.
		Dictionary<string, int> totalQuantities = new Dictionary<string, int>();

		foreach (EvolutionTarget each_target in this.materialQuantities.Keys)
		{
			if (this.materialQuantities[each_target] != null)
			{
				foreach (string material_id in this.materialQuantities[each_target].Keys)
				{
					if (!totalQuantities.ContainsKey(material_id))
					{
						totalQuantities[material_id] = 0;
					}

					totalQuantities[material_id] += this.materialQuantities[each_target][material_id];
				}
			}
		}

		// When another target uses the same material, the label shows this slider's amount
		// together with the overall total instead of the amount alone.
		if (value == totalQuantities[material.material.Id])
		{
			material_go.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}: {1}", material.material.materialName.Localise(), value);
		}
		else
		{
			material_go.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("APOTHECARY_MATERIAL_COST".Localise(), material.material.materialName.Localise(), value, totalQuantities[material.material.Id]);
		}
		
		string playerCraftingMaterialString = string.Empty;
		{	
			// The owned count turns red when the player owns less than the total placed across all
			// targets.
			if (Singleton<Session>.Instance.Player.GetCraftingMaterial(material.material) >= totalQuantities[material.material.Id])
			{
				playerCraftingMaterialString = string.Format("{0}", Singleton<Session>.Instance.Player.GetCraftingMaterial(material.material));
			}
			else
			{
				playerCraftingMaterialString = string.Format("<color=#ff0000>{0}</color>", Singleton<Session>.Instance.Player.GetCraftingMaterial(material.material));
			}
		}
		
		material_go.GetComponent<EvolutionMaterialUI>().ownQuantity.text = string.Format(("You own: {0}").Localise("APOTHECARY_NUM_OWNED"), playerCraftingMaterialString);

		{
			if (Singleton<Session>.Instance.Player.Gold >= this.GoldCost)
			{
				this.goldCost.text = string.Format("{0}", this.GoldCost);
			}
			else
			{
				this.goldCost.text = string.Format(": <color=#ff0000>{0}</color>", this.GoldCost);
			}
			// The button reads as a max evolve only while every slider sits at its maximum.
			if (IsUsingMaxMaterials())
			{
				this.evolveButtonText.text = "EVO_DUPES_MAX_EVOLVE".Localise();
			}
			else
			{
				this.evolveButtonText.text = "APOTHECARY_EVOLVE".Localise();
			}
		}
	}

	/// <summary>
	/// The card's state is cached before moving to Details, so the ResetCard at the start of
	/// RefreshUI restores this card and not one selected earlier.
	/// </summary>
	public void SelectCard(Card card)
	{
		this.SelectedCard = card;

		this.CacheCardEvo();

		this.SM.SendEvent("Details");
	}

	/// <summary>
	/// Returns the stat increase shown in the dupes description. It starts from the dupes bonus
	/// alone; when the card's primary effect is one of this level's evolution targets, it adds that
	/// target's minimum and maximum and lets the effect adjust the pair, then returns the adjusted
	/// minimum. dupesRequirement must not be null.
	/// </summary>
	private int GetBaseStatIncrease()
	{
		CardEffectBase primaryEffect = (SelectedCard.GetPrimaryEffect() ? SelectedCard.GetPrimaryEffect().GetComponent<CardEffectBase>() : null);
		EvolutionLevel.TargetData target_data = null;
		int base_increase = dupesRequirement.statIncrease;

		if (primaryEffect)
		{
			CardEffectBase cb = primaryEffect;

			foreach (EvolutionLevel.TargetData data in SelectedCard.evolutionLevels[SelectedCard.EvolutionLevel].targets)
			{
				if (data.target == cb)
				{
					target_data = data;
					break;
				}
			}

			// If the card stat increase type matches dupe stat increase type, we should take it into account
			if (target_data != null)
			{
				int full_increase = base_increase + target_data.MinStatIncrease;
				int full_max_increase = base_increase + target_data.MaxStatIncrease;
				cb.GetMinAndMaxEvoIncrease(ref full_increase, ref full_max_increase);
				base_increase = full_increase;
			}
		}

		return base_increase;
	}

	public void GoToEvolutionMenu()
	{
		// CardList is only entered when at least one collection card is ready to evolve; otherwise
		// a message box explains why not.
		if (Singleton<Session>.Instance.Player.Collection.FindAll(x => x.IsReadyToEvolve).Count > 0)
		{
			this.SM.SendEvent("CardList");
		}
		else
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("APOTHECARY_NO_CARDS_READY".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		}
	}

	private void RefreshArtisanInfo()
	{
		// The training cost is shown only while a next level exists; at the top level the label
		// keeps its last text.
		if (Singleton<Session>.Instance.Player.evolutionArtisanLevels.Count > Singleton<Session>.Instance.Player.EvolutionArtisanLevel + 1)
		{
			trainingCost.text = string.Format("{0}", Singleton<Session>.Instance.Player.evolutionArtisanLevels[Singleton<Session>.Instance.Player.EvolutionArtisanLevel + 1].goldCost);
		}

		// The stored artisan level is shown one higher than its value.
		artisanLevel.text = string.Format("{0}", Singleton<Session>.Instance.Player.EvolutionArtisanLevel + 1);
		maxEvolutionLevel.text = string.Format("{0}", Singleton<Session>.Instance.Player.evolutionArtisanLevels[Singleton<Session>.Instance.Player.EvolutionArtisanLevel].maxEvolutionLevel);
	}

	/// <summary>
	/// Checks fame against the next artisan level before spending gold. The level is raised locally
	/// as soon as the command is queued, without waiting for the server's response.
	/// </summary>
	public void Train()
	{
		// Indexes the next artisan level; the train button is visible only when that level exists.
		int gold_cost = Singleton<Session>.Instance.Player.evolutionArtisanLevels[Singleton<Session>.Instance.Player.EvolutionArtisanLevel + 1].goldCost;

		if (Singleton<Session>.Instance.Player.FameLevel < Singleton<Session>.Instance.Player.evolutionArtisanLevels[Singleton<Session>.Instance.Player.EvolutionArtisanLevel + 1].fameLevelRequirement)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("APOTHECARY_NEED_MORE_FAME".Localise(), Singleton<Session>.Instance.Player.evolutionArtisanLevels[Singleton<Session>.Instance.Player.EvolutionArtisanLevel + 1].fameLevelRequirement + 1), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
			return;
		}

		Singleton<Session>.Instance.Player.SpendGold(gold_cost, () => {

			// Dispatch server command
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "train_evolution_artisan";

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			// The response is valid only when the server's gold cost for training matches the cost
			// read locally before spending.
			packet.validate = (response) =>
			{
				Debug.Log("Server  response: " + response);
				
				JArray responses = response as JArray;
				JObject resp = responses[0]["resp"] as JObject;

				int server_gold = (int)resp["gold_cost"];

				if(server_gold != gold_cost)
				{
					Debug.Log("Expected: " + gold_cost + ", Server: " + server_gold);
				}
				
				return server_gold == gold_cost;
			};

			Singleton<CommandManager>.Instance.AddPacket(packet);

			Singleton<Session>.Instance.Player.EvolutionArtisanLevel += 1;
			this.RefreshArtisanInfo();

			Singleton<QuestManager>.Instance.OnTrainEvolutionArtisan();

			Analytics.OnTrainEvolutionArtisan(gold_cost);
		});
	}

	/// <summary>
	/// Checks in order: the artisan's maximum evolution level against the card's, the dupes flag,
	/// then material stock, and returns the first failure. The dupes test uses the canEvolve field
	/// RefreshUI set for the selected card. Materials with no placed amount count at their minimum,
	/// and amounts of one material across targets are summed before being compared with what the
	/// player owns.
	/// </summary>
	private EvolveErrorCode CanEvolve(Card card)
	{
		if (Singleton<Session>.Instance.Player.evolutionArtisanLevels[Singleton<Session>.Instance.Player.EvolutionArtisanLevel].maxEvolutionLevel <= card.EvolutionLevel)
		{
			return EvolveErrorCode.ArtisanNeedsTraining;
		}

		if (!canEvolve)
		{
			return EvolveErrorCode.NotEnoughDupes;
		}

		Dictionary<string, int> total_crafting_materials_required = new Dictionary<string, int>();

		foreach (EvolutionLevel.TargetData target_data in card.evolutionLevels[card.EvolutionLevel].targets)
		{
			foreach (EvolutionLevel.MaterialRequirement material_data in target_data.materialRequirements)
			{
				int value = material_data.min;

				if (this.materialQuantities.ContainsKey(target_data.target))
				{
					if (this.materialQuantities[target_data.target] != null)
					{
						if (this.materialQuantities[target_data.target].ContainsKey(material_data.material.Id))
						{
							value = this.materialQuantities[target_data.target][material_data.material.Id];
						}
					}
				}

				if (!total_crafting_materials_required.ContainsKey(material_data.material.Id))
				{
					total_crafting_materials_required[material_data.material.Id] = 0;
				}

				total_crafting_materials_required[material_data.material.Id] += value;
			}
		}

		foreach (string material_id in total_crafting_materials_required.Keys)
		{
			if (Singleton<Session>.Instance.Player.GetCraftingMaterial(material_id) < total_crafting_materials_required[material_id])
			{
				return EvolveErrorCode.NotEnoughMaterials;
			}
		}

		return EvolveErrorCode.NoError;
	}

	/// <summary>
	/// Reads targets from the cached evolution level, since during a preview the card's
	/// EvolutionLevel is raised by one and would index the next level's targets. Targets with no
	/// placed amounts are skipped, so with none at all it returns true.
	/// </summary>
	private bool IsUsingMaxMaterials()
	{
		foreach (EvolutionLevel.TargetData target_data in this.SelectedCard.evolutionLevels[this.evolutionLevelCached].targets)
		{
			if (this.materialQuantities.ContainsKey(target_data.target))
			{
				foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
				{
					if (this.materialQuantities[target_data.target][mr.material.Id] < mr.max)
					{
						return false;
					}
				}
			}
		}

		return true;
	}
	
	/// <summary>
	/// ResetCard runs first so CanEvolve sees the real evolution level and not the preview's. With
	/// no errors, up to three confirmation boxes run in order before DoEvolve: the legendary
	/// first-evolution warning, the warning about dupes that have progress, then the warning about
	/// using less than the maximum materials.
	/// </summary>
	public void Evolve()
	{
		this.ResetCard();

		switch(CanEvolve(this.SelectedCard))
		{
			case EvolveErrorCode.NotEnoughMaterials:
				Singleton<MessageBoxManager>.Instance.Enqueue("APOTHECARY_NOT_ENOUGH_MATERIALS".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		    break;
			case EvolveErrorCode.NotEnoughDupes:
				Singleton<MessageBoxManager>.Instance.Enqueue("APOTHECARY_NOT_ENOUGH_DUPES".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		    break;
	    	case EvolveErrorCode.NoError:
                Action warn_materials_and_evolve = null;
                Action warn_dupes_and_materials_and_evolve = null;

                // Evolves at once when every slider is at its maximum; otherwise it asks for
                // confirmation first.
                warn_materials_and_evolve = () =>
                {
                    if (IsUsingMaxMaterials())
					{
						this.DoEvolve();
					}
					else
					{
						Singleton<MessageBoxManager>.Instance.Enqueue("FE_EVOLUTION_CONFIRM".Localise(), false, new List<MessageBox.ButtonData>()
						{
							new MessageBox.ButtonDataAction("FE_YES".Localise(), (x) => { this.DoEvolve();}, MessageBox.ButtonData.ButtonType.Generic),
							new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
						});
					}
                };

                warn_dupes_and_materials_and_evolve = () =>
                {
                    // Check the dupes/cards being used now, not when the UI was made.
                    List<Card> cards = new List<Card>();
                    List<Wildcard> wildcards = new List<Wildcard>();
                    this.GetCardsUsed(cards, wildcards);

					// A dupe that has any level, evolution level or experience triggers an extra
					// warning before it is consumed.
					if (cards.Find(x => x.Level != 0 || x.EvolutionLevel != 0 || x.Experience != 0) != null)
					{
						// Extra warning about currently using higher level cards
						string MESSAGE_1 = "EVO_DUPES_CARD_WARNING_01".Localise();
						string MESSAGE_2 = "EVO_DUPES_CARD_WARNING_02".Localise();
						string MESSAGE_3 = "EVO_DUPES_CARD_WARNING_03".Localise();

						Singleton<MessageBoxManager>.Instance.Enqueue(
							MESSAGE_1 + "\n" + MESSAGE_2 + "\n\n" + MESSAGE_3,
							false,
							new List<MessageBox.ButtonData>()
							{
								new MessageBox.ButtonDataAction("FE_YES".Localise(), (o) => { warn_materials_and_evolve(); }, MessageBox.ButtonData.ButtonType.Generic),
								new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
							}
						);
					}
					else
					{
						warn_materials_and_evolve();
					}
                };

                // Legendary cards have a warning on first evolution because it will be completely randomised
                if (this.SelectedCard.IsLegendary() && this.SelectedCard.EvolutionLevel == 0)
				{
					Singleton<MessageBoxManager>.Instance.Enqueue("SSR_FIRST_EVO".Localise(), false, new List<MessageBox.ButtonData>()
					{
						new MessageBox.ButtonDataAction("FE_YES".Localise(), (x) =>
						{
							warn_dupes_and_materials_and_evolve();
						}, MessageBox.ButtonData.ButtonType.Generic),
						new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
					});
				}
				else
				{
					warn_dupes_and_materials_and_evolve();
				}

		    break;
		}
	}

	/// <summary>
	/// Runs only inside SpendGold's callback. It records the card's top value and perk chance for
	/// the result screen, computes and stores each target's result, removes the materials, raises
	/// the evolution level and queues the evolve_card command. Used cards and wildcards leave the
	/// player's collection only when the server response is validated.
	/// </summary>
	private void DoEvolve()
	{
		Singleton<Session>.Instance.Player.SpendGold(this.GoldCost, () => {

			int gold_cost = this.GoldCost;

			int max_value = 0;
            int modifier_index = 0;
            bool isPerkDescription = false;
            // The top value is read at the last level index for the card's rarity, taken before
            // the evolution is applied.
            this.SelectedCard.GetValue(Singleton<CardManager>.Instance.GetTotalLevels(this.SelectedCard.CardRarity) - 1, ref max_value, ref modifier_index, ref isPerkDescription);
			this.PreviousMaxValue = max_value;

			if (this.SelectedCard.GetComponent<PerkActivator>() != null)
			{
                this.PreviousPerkTriggerChance = this.SelectedCard.GetComponent<PerkActivator>().GetProbability(this.SelectedCard.Level);
			}

			Dictionary<string, float> evolution_results = new Dictionary<string, float>();

			foreach (EvolutionLevel.TargetData target_data in this.SelectedCard.evolutionLevels[this.SelectedCard.EvolutionLevel].targets)
			{
				// Calc total weight
				float total_weighting = 0f;

				foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
				{
					// Calc total weight for this target
					total_weighting += mr.material.EvolutionWeight;
				}

				float evolution_result = target_data.MinStatIncrease;

				if (this.materialQuantities.ContainsKey(target_data.target))
				{
					foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
					{
						// Each material adds its share of the target's stat range, scaled by how
						// far its slider sits between min and max and by its weight among the
						// target's materials. With min 2, max 6 and weights 1 and 3, material one
						// at its minimum and material two halfway: 2 + 4 × 0.5 × 3/4 = 3.5.
						evolution_result += (target_data.MaxStatIncrease - target_data.MinStatIncrease)
													  * (((float)(this.materialQuantities[target_data.target][mr.material.Id] - mr.min)) / ((float)(mr.max - mr.min)))
													  * mr.material.EvolutionWeight
													  / total_weighting;
					}
				}

				Debug.Log("Evolution result for " + target_data.target + ": " + evolution_result);

				//Convert to what the server expects:
				float normalisedResult = (evolution_result - target_data.MinStatIncrease) / (target_data.MaxStatIncrease - target_data.MinStatIncrease);
				Debug.Log("Normalised result: " + normalisedResult);

				string target_id = (target_data.target as IConfigResource).Id;

				this.SelectedCard.AddEvolutionResult(target_id, this.SelectedCard.EvolutionLevel, normalisedResult);

				float test_value = normalisedResult;
				// The value sent to the server is what the card reports after storing the result,
				// read back through GetEvolutionResult.
				this.SelectedCard.GetEvolutionResult(target_id, this.SelectedCard.EvolutionLevel, out test_value);

				evolution_results.Add(target_id, test_value);
			}

			foreach (EvolutionTarget target in this.materialQuantities.Keys)
			{
				if (this.materialQuantities[target] != null)
				{
					foreach (string material_id in this.materialQuantities[target].Keys)
					{
						// Each placed amount is removed from the player's stock, per target and
						// material.
						Singleton<Session>.Instance.Player.AddCraftingMaterials(material_id, -this.materialQuantities[target][material_id]);
					}
				}
			}

			this.SelectedCard.EvolutionLevel += 1;
			this.SelectedCard.Level = 0;
			this.SelectedCard.Experience = 0;
			this.cardButton.UpdateAppearance(true, false);

			// Dispatch server command
				CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "evolve_card";

			cmd.args.Add("card", this.SelectedCard.GetPersistentData().id);

			// The server receives one total per material id, summed over all targets.
			Dictionary<string, int> material_mapping = new Dictionary<string, int>();
			foreach (EvolutionTarget target in this.materialQuantities.Keys)
			{
				if (this.materialQuantities[target] != null)
				{
					foreach (string material_id in this.materialQuantities[target].Keys)
					{
						if (!material_mapping.ContainsKey(material_id))
						{
							material_mapping[material_id] = 0;
						}

						material_mapping[material_id] += this.materialQuantities[target][material_id];
					}
				}
			}
			
			List<Card.CardPersistence> card_ids = new List<Card.CardPersistence>();
			List<Card> cards = new List<Card>();
			List<string> wildcard_ids = new List<string>();
			List<Wildcard> wildcards = new List<Wildcard>();

			// The dupes to consume are read from what the slots show now, which may differ from
			// the initial fill after swaps.
			this.GetCardsUsed(cards, wildcards);

			foreach (Card each_card in cards)
			{
				card_ids.Add(each_card.GetPersistentData());
			}

			foreach (Wildcard each_wildcard in wildcards)
			{
				wildcard_ids.Add(each_wildcard.Id);
			}

			// Re-caching after the evolution is applied makes the evolved state the new baseline,
			// so later ResetCard calls from Back or Quit keep it.
			this.CacheCardEvo();

			cmd.args.Add("materials", material_mapping);
			cmd.args.Add("dupes", card_ids);
			cmd.args.Add("wildcards", wildcard_ids);
			cmd.args.Add("results", evolution_results);
			
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			packet.validate = (response) =>
			{
				Debug.Log("Server  response: " + response);

				JArray responses = response as JArray;
				JObject resp = responses[0]["resp"] as JObject;

				// Remove the used cards from the collection, since multiple UIs may be open.
				foreach (Card each_card in cards)
				{
					Singleton<Session>.Instance.Player.RemoveCard(each_card);
				}

				foreach (Wildcard each_wildcard in wildcards)
				{
					Singleton<Session>.Instance.Player.RemoveWildcard(each_wildcard);
				}

				return (true);
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);

			Singleton<QuestManager>.Instance.OnEvolveCard(this.SelectedCard);
			Singleton<CardManagement>.Instance.OnRemoveCards(cards);
			this.SM.SendEvent("Result");

			Analytics.OnEvolveCard(this.SelectedCard, gold_cost, this.materialQuantities);
		});
	}

	private void GetCardsUsed(List<Card> cards, List<Wildcard> wildcards)
	{
		// Get cards that are actually in use (that user has changed values to)
		foreach (Transform child in dupesSection.GetComponent<EvolutionDetails>().dupesList.transform)
		{
			CardButton card_button = child.GetComponentInChildren<CardButton>();
			if (card_button != null && card_button.Card != null)
			{
				cards.Add(card_button.Card);	
			}
			else
			{
				WildcardButton wildcard_button = child.GetComponentInChildren<WildcardButton>();
				if (wildcard_button != null && wildcard_button.Card != null)
				{
					wildcards.Add(wildcard_button.Card);	
				}
			}
		}
	}

	/// <summary>
	/// Starts from ResetCard so repeated slider changes do not pile up results or raise the level
	/// twice; then stores each target's normalised result using the same formula as DoEvolve and
	/// shows the card one evolution level up with level and experience at zero. Nothing is
	/// previewed while canEvolve is false.
	/// </summary>
	private void PreviewEvo()
	{
		if (!canEvolve) {
			return;
		}

		this.ResetCard();

		foreach (EvolutionLevel.TargetData target_data in this.SelectedCard.evolutionLevels[this.SelectedCard.EvolutionLevel].targets)
		{
			// Calc total weight
			float total_weighting = 0f;

			foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
			{
				// Calc total weight for this target
				total_weighting += mr.material.EvolutionWeight;
			}

			float evolution_result = target_data.MinStatIncrease;

			if (this.materialQuantities.ContainsKey(target_data.target))
			{
				foreach (EvolutionLevel.MaterialRequirement mr in target_data.materialRequirements)
				{
					evolution_result += (target_data.MaxStatIncrease - target_data.MinStatIncrease)
						* (((float)(this.materialQuantities[target_data.target][mr.material.Id] - mr.min)) / ((float)(mr.max - mr.min)))
							* mr.material.EvolutionWeight
								/ total_weighting;
				}
			}

			Debug.Log("Preview - Evolution result for " + target_data.target + ": " + evolution_result);

			//Convert to what the server expects:
			float normalisedResult = (evolution_result - target_data.MinStatIncrease) / (target_data.MaxStatIncrease - target_data.MinStatIncrease);
			Debug.Log("Preview - Normalised result: " + normalisedResult);

			this.SelectedCard.AddEvolutionResult((target_data.target as IConfigResource).Id, this.SelectedCard.EvolutionLevel, normalisedResult);
		}

		this.SelectedCard.EvolutionLevel += 1;
		this.SelectedCard.Level = 0;
		this.SelectedCard.Experience = 0;
		this.cardButton.UpdateAppearance(true, false);
		this.cardButton.ShowMaxValueForCurrentEvoLevel();

		this.SetEffectsText();
	}

	/// <summary>
	/// Shows the perk panel only when the card has a perk info item. The bonus text is built from
	/// the second recipe target's info items, one per line; with no items, the text keeps whatever
	/// it held before.
	/// </summary>
	private void SetEffectsText()
	{
		Card.InfoItem perk_info_item = this.SelectedCard.GetInfoItemPerk(true);

		if (perk_info_item != null)
		{
			perkEffect.SetActive(true);
			perkEffectText.text = perk_info_item.Description;
		}
		else
		{
			perkEffect.SetActive(false);
		}

		// Bonus effect text
		if (this.CardHasBonusEffect() && this.SelectedCard.evolutionRecipeTargets.Count > 1)
		{
			List<Card.InfoItem> info_item_list = new List<Card.InfoItem>();
			this.SelectedCard.GetInfoItemCardEffect(ref info_item_list, this.SelectedCard.evolutionRecipeTargets[1], true);

			for (int i = 0; i < info_item_list.Count; i++)
			{
				if (i == 0)
				{
					bonusEffectText.text = info_item_list[i].Description;
				}
				else
				{
					bonusEffectText.text += "\n" + info_item_list[i].Description;
				}
			}
		}
	}

	/// <summary>
	/// Restores the card to the values saved by CacheCardEvo; SelectedCard must not be null.
	/// </summary>
	private void ResetCard()
	{
		this.SelectedCard.EvolutionLevel = this.evolutionLevelCached;
		this.SelectedCard.Level = this.levelCached;
		this.SelectedCard.Experience = this.experienceCached;

		// A new list is built so that later additions to the card's results do not alter the
		// cached list.
		this.SelectedCard.evolutionResults = new List<Card.EvolutionResult>();

		foreach (Card.EvolutionResult each_result in this.evolutionResultsCached)
		{
			this.SelectedCard.evolutionResults.Add(each_result);
		}
	}

	/// <summary>
	/// Must be called whenever a new card is selected or after an evolution is applied, before any
	/// preview changes the card.
	/// </summary>
	private void CacheCardEvo()
	{
		this.evolutionLevelCached = this.SelectedCard.EvolutionLevel;
		this.levelCached = this.SelectedCard.Level;
		this.experienceCached = this.SelectedCard.Experience;

		this.evolutionResultsCached = new List<Card.EvolutionResult>();

		foreach (Card.EvolutionResult evolution_results in this.SelectedCard.evolutionResults)
		{
			this.evolutionResultsCached.Add(evolution_results);
		}
	}
	
	/// <summary>
	/// Opens a separate card details window in MaxedOut mode; a click on it, its tap-to-continue
	/// button or its onClose destroys it.
	/// </summary>
	public void ShowCardPreviewDetails()
	{
		GameObject cardDetailsWindow = GameObject.Instantiate(Globals.GetGlobals().cardDetailsWindow) as GameObject;
		cardDetailsWindow.transform.SetParent(this.transform, false);
		cardDetailsWindow.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.MaxedOut;
		cardDetailsWindow.GetComponent<CardDetails>().Card = this.SelectedCard;
		cardDetailsWindow.GetComponent<Button>().onClick.AddListener(() =>
		{
			GameObject.Destroy(cardDetailsWindow);
		});
		
		cardDetailsWindow.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
		{
			GameObject.Destroy(cardDetailsWindow);
		});	
		
		Singleton<ButtonInputManager>.Instance.AddUIToClose(cardDetailsWindow.GetComponent<CardDetails>());
		
		cardDetailsWindow.GetComponent<CardDetails>().onClose = () => {
			GameObject.Destroy(cardDetailsWindow);
		};
	}

	/// <summary>
	/// card_id is the id of the card or wildcard in the slot that was clicked; the selection UI is
	/// offered only candidates not already in a slot.
	/// </summary>
	void ShowDupesSelectionUI(string card_id)
	{
		GameObject dupesSelectionUI = GameObject.Instantiate(this.dupesSelectionUI) as GameObject;
		dupesSelectionUI.transform.SetParent(this.transform, false);

		List<Card> cards = new List<Card>();
		List<Wildcard> wildcards = new List<Wildcard>();
		this.GetCardsUnused(cards, wildcards);

		dupesSelectionUI.GetComponent<Button>().onClick.AddListener(() => { GameObject.Destroy(dupesSelectionUI); });

		DupesSelectionUI script = dupesSelectionUI.GetComponent<DupesSelectionUI>();

		if (script != null)
		{
			script.SetAvailableCards(cards, wildcards, card_id);

			script.tapToContinue.onClick.RemoveAllListeners();
			script.tapToContinue.onClick.AddListener(() =>
			{
				GameObject.Destroy(dupesSelectionUI);
			});
		}
	}

	/// <summary>
	/// Offers duplicates that are in no slot. Wildcards are counted rather than matched: with 4 of
	/// the card's rarity and 1 in a slot, the first 3 in the player's list are offered.
	/// </summary>
	private void GetCardsUnused(List<Card> cards, List<Wildcard> wildcards)
	{
		// Get a list of all cards player could use for this base
		List<Card> available_cards = Singleton<CardManagement>.Instance.GetDuplicatesForEvolution(this.SelectedCard);

		List<Wildcard> available_wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == this.SelectedCard.CardRarity);

		// Remove cards already used
		List<Card> cards_being_used = new List<Card>();
		List<Wildcard> wildcards_being_used = new List<Wildcard>();
		this.GetCardsUsed(cards_being_used, wildcards_being_used);

		foreach (Card card_being_used in available_cards.Except(cards_being_used).ToList())
		{
			cards.Add(card_being_used);
		}

		int unused_wildcards = available_wildcards.Count - wildcards_being_used.Count;
		for (int i = 0; i < unused_wildcards; ++i)
		{
			wildcards.Add(available_wildcards[i]);
		}
	}

	/// <summary>
	/// Replaces the card or wildcard whose id is card_id in its dupe slot with the card or wildcard
	/// whose id is new_card_id. The unused lists are taken before the slot is emptied, so the
	/// outgoing card is not offered as its own replacement.
	/// </summary>
	public void SwapCards(string card_id, string new_card_id)
	{
		List<Card> cards = new List<Card>();
		List<Wildcard> wildcards = new List<Wildcard>();
		this.GetCardsUnused(cards, wildcards);

		GameObject swap_card = null;

		foreach (Transform child in dupesSection.GetComponent<EvolutionDetails>().dupesList.transform)
		{
			CardButton card_button = child.GetComponentInChildren<CardButton>();
			if (card_button != null && card_button.Card != null)
			{
				if (card_button.Card.PersistenceId.Equals(card_id))
				{
					// The old occupant is removed only when it is the slot's single child;
					// otherwise the slot is not used for the swap.
					if (child.childCount == 1)
					{
						swap_card = child.gameObject;
						GameObject.Destroy(child.GetChild(0).gameObject);
					}

					break;
				}
			}
			else
			{
				WildcardButton wildcard_button = child.GetComponentInChildren<WildcardButton>();
				if (wildcard_button != null && wildcard_button.Card != null && wildcard_button.Card.Id.Equals(card_id))
				{
					if (child.childCount == 1)
					{
						swap_card = child.gameObject;
						GameObject.Destroy(child.GetChild(0).gameObject);
					}

					break;
				}
			}
		}
		if (swap_card == null)
		{
			// Error, swapping a card that isn't selected right now
			Debug.LogError("Evolution UI: Error swapping card " + card_id + " and card " + new_card_id);
			return;
		}

		// Find appropriate card
		GameObject new_card_to_select = null;
		foreach (Card each_card in cards)
		{
			if (each_card.PersistenceId.Equals(new_card_id))
			{
				new_card_to_select = (GameObject.Instantiate(this.cardPrefab) as GameObject);

				((VerticalLayoutGroup)new_card_to_select.GetComponent<VerticalLayoutGroup>()).childForceExpandWidth = false;
				new_card_to_select.GetComponent<CardButton>().SetCard(each_card);

				string cardid = each_card.PersistenceId;
				new_card_to_select.GetComponent<Button>().onClick.RemoveAllListeners();
				new_card_to_select.GetComponent<Button>().onClick.AddListener(() => { this.ShowDupesSelectionUI(cardid); });

				new_card_to_select.transform.SetParent(swap_card.transform, false);
				new_card_to_select.transform.localPosition = new Vector3(0f, -8f, 0f);
				return;
			}
		}

		// Wildcards are only searched when no card has the new id.
		foreach (Wildcard each_wildcard in wildcards)
		{
			if (each_wildcard.Id.Equals(new_card_id))
			{
				new_card_to_select = GameObject.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab) as GameObject;
				string cardid = each_wildcard.Id;
				new_card_to_select.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
				new_card_to_select.GetComponentInChildren<Button>().onClick.AddListener(() => { this.ShowDupesSelectionUI(cardid); });
				new_card_to_select.GetComponentInChildren<WildcardButton>().Card = each_wildcard;
				new_card_to_select.transform.SetParent(swap_card.transform, false);

				new_card_to_select.transform.localPosition = new Vector3(0f, -8f, 0f);

				RewardUI reward_ui = new_card_to_select.GetComponent<RewardUI>();
				if (reward_ui)
				{
					reward_ui.SetQuantityActive(false);
				}
				return;
			}
		}
	}

	/// <summary>
	/// True when matching duplicates plus wildcards of the card's rarity meet the required count,
	/// for example 1 duplicate and 2 wildcards for 3 required. False when there is no selected card
	/// or no requirement.
	/// </summary>
	bool PlayerHasEnoughDuplicates()
	{
		if (this.SelectedCard != null && dupesRequirement != null)
		{
			int cardsAvailable = Singleton<CardManagement>.Instance.GetDuplicatesForEvolution(this.SelectedCard).Count;

			List<Wildcard> available_wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == this.SelectedCard.CardRarity);

			if (cardsAvailable + available_wildcards.Count >= dupesRequirement.numDupesRequired)
			{
				return true;
			}
			else
			{
				Debug.Log("Player doesn't have enough duplicates and wild cards to evolve this card: " + (cardsAvailable + available_wildcards.Count));
			}
		}

		return false;
	}

	/// <summary>
	/// A bonus effect means the card has a second evolution recipe target.
	/// </summary>
	bool CardHasBonusEffect()
	{
		return this.SelectedCard != null && this.SelectedCard.evolutionRecipeTargets.Count > 1;
	}
}

/*
 * Drives a card details window: it shows one card, picks which upgrade, merge, sell and
 * duplicate-sell controls apply, and runs the sale of that card or its duplicates. Setting Card
 * passes the card to the shared elements and rebuilds the controls, and Update fades the window in
 * once the card button is ready. Selling starts a coroutine that computes a preview of gems,
 * fragments, gold, feeder cards, crafting materials and returned cards, then opens a confirmation
 * panel. Confirming sends a "sell_card" command, and its response handler applies rewards and
 * removes the cards locally only after the server's gems and fragments match the preview.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using AdvancedInspector;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Onboarding;

public partial class CardDetails : MonoBehaviour, IBackButtonClosable
{
	/// <summary>
	/// Receives the card from the Card setter; Update reads its card button's readiness, and
	/// Refresh reads its mode to choose which controls apply.
	/// </summary>
	public CardDetailsSharedElements detailsElements;

	public Button upgradeButton;
	public Button mergeButton;
	public Button sellButton;
	public Button sellDupesButton;
	public Button confirmSellButton;
	public Button tapToContinue;
	/// <summary>
	/// Shown only on the evolution result window.
	/// </summary>
	public Button evolveMoreButton;
	public Button toCardManagementButton;

	public GameObject dupesSection;
	public TextMeshProUGUI dupesMessage;
	public GameObject sliderSection;
	public Slider dupesSlider;
	public TextMeshProUGUI maxDupes;

	/// <summary>
	/// The confirmation panel listing what a sale gives back.
	/// </summary>
	public GameObject sellPreview;
	public TextMeshProUGUI sellTitle;
	public RewardCollection rewardCollection;
	public GameObject rewardsPrefab;

	/// <summary>
	/// Called when the window is closed, by whoever opened it.
	/// </summary>
	public System.Action onClose;

	private Card card;
	private CanvasGroup mainCanvas;

	/// <summary>
	/// Only invokes the callback, so with no subscriber closing does nothing.
	/// </summary>
	public void Close() {
		if (onClose != null) {
			onClose.Invoke();
		}
	}
	
	/// <summary>
	/// The card goes into the shared elements before Refresh, so Refresh reads the new card's mode.
	/// Setting null, as ConfirmSell does, still runs Refresh, which then only zeroes the canvas
	/// alpha.
	/// </summary>
	[Inspect]
	public Card Card {
		set {
			card = value;
			detailsElements.Card = value;
			Refresh();
		}
		get {
			return card;
		}
	}

	private void Awake () {
		// Makes sure a CanvasGroup exists before Update and Refresh write mainCanvas.alpha.
		mainCanvas = gameObject.GetComponent<CanvasGroup>();
		if (mainCanvas == null) {
			mainCanvas = gameObject.AddComponent<CanvasGroup>();
		}
	}

	void Start() {
		upgradeButton.onClick.AddListener(() => {
			Upgrade();
		});

		if (mergeButton) {
			mergeButton.onClick.RemoveAllListeners();
			mergeButton.onClick.AddListener(() => {
				// Only unevolved cards may merge; evolved ones get a message instead. This matches
				// the desaturated merge button that Refresh shows for evolved cards.
				if (this.Card.EvolutionLevel == 0) {
					OpenMergeScreen();
				} else {
					Singleton<MessageBoxManager>.Instance.Enqueue("MERGING_NOT_AVAILABLE".Localise(), true, new List<MessageBox.ButtonData>()
						{
							new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
						}, null);
				}
			});
		}
	}

	void Update() {
		float targetAlpha = 0f;
		if (detailsElements != null && detailsElements.cardButton && detailsElements.cardButton.isReadyToDisplay) {
			targetAlpha = 1f;
		}
		// Mathf.Lerp clamps its factor to 0..1. At 60 fps the factor is about 0.33, so each frame
		// closes a third of the remaining gap; below 20 fps the factor reaches 1 and the alpha
		// snaps to its target.
		mainCanvas.alpha = Mathf.Lerp(mainCanvas.alpha, targetAlpha, Time.deltaTime * 20f);
	}

	public void Refresh() {
		// Hides the window so it fades back in through Update once the new card button is ready.
		mainCanvas.alpha = 0f;
		if (this.Card != null) {
			Singleton<CardManagement>.Instance.RefreshCardButtons(false);
			detailsElements.Refresh(false);

			// In these three modes the action controls are hidden and the method returns early.
			// The merge button, the sell preview and the onboarding check below are left
			// untouched.
			if (detailsElements.mode == CardDetailsSharedElements.Mode.CardPackOpening ||
			    detailsElements.mode == CardDetailsSharedElements.Mode.EvolutionResult ||
			    detailsElements.mode == CardDetailsSharedElements.Mode.MaxedOut) {
				dupesSection.SetActive(false);
				dupesMessage.gameObject.SetActive(false);
				upgradeButton.gameObject.SetActive(false);
				sellButton.gameObject.SetActive(false);
				return;
			} else {
				sellPreview.SetActive(false);
				sellButton.gameObject.SetActive(true);
			}

			if (mergeButton) {
				// The merge button is shown only for legendary cards in EquipableCards, and it is
				// greyed out once the card has evolved.
				if (this.Card.IsLegendary() && Singleton<CardManagement>.Instance.EquipableCards.Contains(this.Card)) {
					mergeButton.gameObject.SetActive(true);
					if (this.Card.EvolutionLevel == 0) {
						mergeButton.GetComponent<UIDesaturate>().SetDesaturation(0f);
					} else {
						mergeButton.GetComponent<UIDesaturate>().SetDesaturation(1f);
					}
				} else {
					mergeButton.gameObject.SetActive(false);
				}
			}

			// There are three cases. A card in a deck or an evolved card gets the single-card sell
			// label and an upgrade button if it can still level or evolve. An equipable card
			// always gets an upgrade button. Any other card counts as a duplicate, and the dupes
			// section replaces the sell and upgrade buttons.
			if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(this.Card) || this.Card.EvolutionLevel > 0) {
				dupesSection.SetActive(false);
				dupesMessage.gameObject.SetActive(false);
				sellButton.GetComponentInChildren<TextMeshProUGUI>().text = "INVENTORY_SELL".Localise();
				upgradeButton.gameObject.SetActive(this.Card.CanLevelUp || !this.Card.IsMaxEvolutionLevel);
			} else if (Singleton<CardManagement>.Instance.EquipableCards.Contains(this.Card)) {
				dupesSection.SetActive(false);
				dupesMessage.gameObject.SetActive(false);
				upgradeButton.gameObject.SetActive(true);
				sellButton.GetComponentInChildren<TextMeshProUGUI>().text = "INVENTORY_SELL".Localise();
			} else {
				dupesSection.SetActive(true);
				dupesMessage.gameObject.SetActive(true);
				upgradeButton.gameObject.SetActive(false);
				sellButton.gameObject.SetActive(false);

				// The slider runs from 1 to the number of duplicates with the same Id and starts
				// at the maximum. For example, 3 duplicates give a range of 1–3 starting at 3, and
				// the button label is formatted with 3.
				int count = Singleton<CardManagement>.Instance.Duplicates.FindAll(x => x.Id == this.Card.Id).Count;
				if (count > 1) {
					sliderSection.SetActive(true);
					dupesSlider.minValue = 1;
					dupesSlider.maxValue = count;
					dupesSlider.value = count;
					sellDupesButton.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("CM_SELL_DUPES".Localise(), (int)dupesSlider.value);
					maxDupes.text = ((int)dupesSlider.maxValue).ToString();
				} else {
					// With one duplicate, the slider is pinned to 1 and its section hidden, so
					// SellDupes sells one card either way.
					dupesSlider.minValue = 1;
					dupesSlider.maxValue = 1;
					dupesSlider.value = 1;
					sellDupesButton.GetComponentInChildren<TextMeshProUGUI>().text = "CM_SELL_DUPE".Localise();
					sliderSection.SetActive(false);
				}
			}

			if (upgradeButton.gameObject.activeSelf) {
				// The label follows the same CanLevelUp test that Upgrade branches on.
				upgradeButton.GetComponentInChildren<TextMeshProUGUI>().text = this.Card.CanLevelUp ? "CM_UPGRADE".Localise() : "CM_EVOLVE".Localise();
			}

			// A card in a deck keeps a visible but greyed sell button; pressing it makes Sell show
			// the in-deck message.
			if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(this.Card)) {
				sellButton.GetComponent<UIDesaturate>().SetDesaturation(1f);
			} else {
				sellButton.GetComponent<UIDesaturate>().SetDesaturation(0f);
			}

			// Runs last so that, until the "CanSellCards" onboarding step is done, it overrides
			// every earlier choice and hides the sell controls.
			if (!Singleton<OnboardingManager>.Instance.HasCompleted("CanSellCards")) {
				dupesSection.SetActive(false);
				sellButton.gameObject.SetActive(false);
			}
		}
	}

	public void OnSliderValueChanged() {
		// Values above 1 use the plural label key; 1 uses the singular key, still formatted with
		// the value.
		int value = (int)dupesSlider.value;
		if (value > 1) {
			sellDupesButton.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("CM_SELL_DUPES".Localise(), value);
		} else {
			sellDupesButton.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("CM_SELL_DUPE".Localise(), value);
		}
	}

	void Upgrade() {
		if (this.Card.CanLevelUp) {
			// Levelling up goes through the card management state machine. The pulse component is
			// then removed from the upgrade button.
			Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Upgrade");
			UIPulse uiPulse = upgradeButton.GetComponent<UIPulse>();
			if (uiPulse != null) {
				GameObject.Destroy(uiPulse);
			}
		} else {
			// Evolution is gated by the fame requirement of the first artisan level; the message
			// shows that requirement plus one, e.g. a requirement of 4 is shown as 5.
			if (Singleton<Session>.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement > Singleton<Session>.Instance.Player.FameLevel) {
				Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("CM_INCREASE_FAME".Localise(),(Singleton<Session>.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement + 1)), true, new List<MessageBox.ButtonData>()
				{
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}, null);
			} else {
				// Closes the details and sends two "Back" events before opening the evolution UI
				// with this card.
				Singleton<CardManagement>.Instance.OnCloseDetails();
				
				Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");
				Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");
				
				Singleton<EvolutionUI>.Instance.Open(this.Card);
			}
		}
	}

	public void SellDupes() {
		// Sells one card when the slider object is inactive, otherwise the slider value. It takes
		// the first matching duplicates and does nothing if fewer than that many exist.
		int count = !dupesSlider.gameObject.activeSelf ? 1 : (int)dupesSlider.value;
		List<Card> cards = Singleton<CardManagement>.Instance.Duplicates.FindAll(x => x.Id == this.Card.Id);

		if (cards.Count >= count) {
			cards = cards.GetRange(0, count);
			StartCoroutine(Sell(cards));
		}
	}

	public void Sell() {
		if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(this.Card)) {
			Archetype inDeck = null;
			// Finds the first archetype whose deck holds the card, so the message can name it; the
			// card is not sold.
			foreach (Archetype archetype in Singleton<Session>.Instance.Player.Archetypes) {
				if (archetype.Deck.Contains(this.Card)) {
					inDeck = archetype;
					break;
				}
			}

			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("CM_CARD_IN_DECK".Localise(), this.Card.Title.Localise(), inDeck.archetypeName.Localise()), true, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
			});
		} else {
			// A single card not in any deck is sold through the same preview coroutine as
			// duplicates.
			List<Card> cards = new List<Card>();
			cards.Add(this.Card);
			
			StartCoroutine(Sell(cards));
		}
	}
	
	IEnumerator Sell(List<Card> cards) {
		sellPreview.SetActive(true);
		// The evolved warning checks the displayed card, while the levelled warning checks every
		// card in the list for Level > 0.
		if (this.Card.EvolutionLevel > 0) {
			sellTitle.text = "CM_EVOLVED_WARNING".Localise();
		} else if (cards.Find(x => x.Level > 0) != null) {
			sellTitle.text = "CM_LEVELED_UP_WARNING".Localise();
		} else {
			sellTitle.text = "FE_CONFIRM_SALE".Localise();
		}

		// Gems must come first: GetResultingFeeders adds the Gold entry into this same dictionary.
		var rewards = GetGemsForSale(cards);
		var crafting_material_rewards = GetEvoMaterials(cards);
		var feeder_rewards = GetResultingFeeders(cards, rewards);

		var resulting_cards = new Dictionary<Card, int>();
		// Waits for GetResultingCards, which may load card resources on demand before the preview
		// can list them.
		yield return GetResultingCards(cards, resulting_cards);
		
		rewardCollection.Clear();
		rewardCollection.Initialise(rewards, null, feeder_rewards, null, null, crafting_material_rewards, resulting_cards);
		rewardCollection.Layout();

		// Reward types absent from the dictionary count as 0.
		int gems = 0;
		if (rewards.ContainsKey(Reward.RewardType.Gems))
		{
			gems = rewards[Reward.RewardType.Gems];
		}
		
		int gold = 0;
		if (rewards.ContainsKey(Reward.RewardType.Gold))
		{
			gold = rewards[Reward.RewardType.Gold];
		}
		
		int fragments = 0;
		if (rewards.ContainsKey(Reward.RewardType.Fragments))
		{
			fragments = rewards[Reward.RewardType.Fragments];
		}

		// Replacing the listener stops earlier previews from stacking confirm actions. The lambda
		// captures this preview's cards and amounts.
		confirmSellButton.onClick.RemoveAllListeners();
		confirmSellButton.onClick.AddListener(() => {
			ConfirmSell(cards, gems, gold, fragments, resulting_cards);
		});
	}

	public void CancelSell() {
		rewardCollection.Clear();
		sellPreview.SetActive(false);
	}

	/// <summary>
	/// Sends the sale to the server with the client-computed gold. All local changes happen inside
	/// the validate callback, after the response arrives.
	/// </summary>
	void ConfirmSell(List<Card> cards, int gems, int gold, int fragments, Dictionary<Card, int> added_card_prefabs) {
		List<Card.CardPersistence> cards_to_sell_persistent_data = new List<Card.CardPersistence>();
		foreach (Card card_to_sell in cards) {
			cards_to_sell_persistent_data.Add(card_to_sell.GetPersistentData());
		}
		
		Singleton<ConnectingUI>.Instance.Push();
		{
			CommandManager.Command commandSellCards = new CommandManager.Command();
			commandSellCards.cmd = "sell_card";
			commandSellCards.args.Add("cards", cards_to_sell_persistent_data);
			commandSellCards.args.Add("gold", gold);
		
			CommandManager.Packet packetSellCards = new CommandManager.Packet();
			packetSellCards.commands.Add(commandSellCards);
			packetSellCards.validate = (response) => {
				JArray array = response as JArray;
				JObject obj = array[0]["resp"] as JObject;
				
				int respo_gems = (int)obj["gems"];
				// A mismatch with the preview logs an error and returns false before any local
				// state changes.
				if (respo_gems != gems) {
					Debug.LogError("Expected: " + gems + ", Server: " + respo_gems);
					return false;
				}
			
				int respo_fragments = (int)obj["fragments"];
				if (respo_fragments != fragments) {
					Debug.LogError("Expected: " + fragments + ", Server: " + respo_fragments);
					return false;
				}

				JArray added_cards = obj["added_cards"] as JArray;
				List<Card.CardPersistence> resulting_cards = new List<Card.CardPersistence>();
				foreach (var added in added_cards) {
					// Each added card is round-tripped through JSON into CardPersistence.
					resulting_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(added)));
				}

				var added_prefabs = new List<Card>(added_card_prefabs.Keys);

				List<Card> resulting_cards_components = new List<Card>();
				foreach (var card_persistence in resulting_cards) {
					// Server cards are matched to the preview's prefabs by configId. Unmatched
					// ones are logged and skipped.
					Card card = added_prefabs.Find(x => x.Id == card_persistence.configId);
					if (card != null) {
						resulting_cards_components.Add(Singleton<Session>.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card, card_persistence).GetComponent<Card>());
						Singleton<ReceivedRewardsManager>.Instance.AddCardReward("card_sale", card);
						Analytics.OnGiveCardReward(card, 1, "card_sale");
					} else {
						Debug.LogError("Card hasn't been added server side - aborting!");
					}
				}
				
				rewardCollection.Clear();
				// Materials and feeders are recomputed locally from the sold cards with the same
				// functions as the preview; they are not read from the response.
				AddResultingMaterials(cards);
				List<FeederCard> feederCards = AddResultingFeeders(cards);

				foreach (Card card in cards) {
					// Quests see each sold card before it is removed from the player.
					Singleton<QuestManager>.Instance.OnSellCard(card);
				}

				foreach (Card card in cards) {
					Singleton<Session>.Instance.Player.RemoveCard(card);
				}
				
				Analytics.OnSellCards(cards);
				Singleton<CardManagement>.Instance.OnRemoveCards(cards);
				StartCoroutine(Singleton<CardManagement>.Instance.OnAddCardsNextFrame(resulting_cards_components, feederCards));
				
				GameObject go = GameObject.Instantiate(rewardsPrefab);
				go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
				RewardCollection created_rewards = go.GetComponentInChildren<RewardCollection>();
				Singleton<FrontEnd>.Instance.activeRewardsReceivedUI = go;
				
				// add the rewards to current count :)
				Singleton<ReceivedRewardsManager>.Instance.AddReward("card_sale", Reward.RewardType.Gems, respo_gems);
				// Gold uses the client amount, while gems and fragments use server values, which
				// equal the preview after the checks above.
				Singleton<ReceivedRewardsManager>.Instance.AddReward("card_sale", Reward.RewardType.Gold, gold);
				Singleton<ReceivedRewardsManager>.Instance.AddReward("card_sale", Reward.RewardType.Fragments, respo_fragments);
				
				Singleton<Session>.Instance.Player.Gold += gold;
				Singleton<Session>.Instance.Player.TotalGoldEarned += gold;
				
				Singleton<Session>.Instance.Player.Gems += respo_gems;
				Singleton<Session>.Instance.Player.TotalGemsEarned += respo_gems;
				
				Singleton<Session>.Instance.Player.Fragments += respo_fragments;
				
				// Reads back everything recorded under "card_sale" in this handler, then clears
				// that tag so the next sale starts empty.
				var rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string>(){"card_sale"});
				var feeder_rewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string>(){"card_sale"});
				var cards_to_add = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string>(){"card_sale"});
				var crafting_materials = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string>(){"card_sale"});
				
				created_rewards.Clear();
				created_rewards.Initialise(rewards, null, feeder_rewards, null, null, crafting_materials, added_card_prefabs);
				created_rewards.Layout();
				created_rewards.Reveal(0.2f, 0.4f, created_rewards.rewardAudio, null, () => {
				});
				
				Singleton<ReceivedRewardsManager>.Instance.Clear("card_sale");
				
				go.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() => {
					GameObject.Destroy(go);
					sellPreview.SetActive(false);
					Singleton<CardManagement>.Instance.OnCloseDetails();
				});
				// Clears the card, which runs Refresh with no card.
				Card = null;
			
				Singleton<ConnectingUI>.Instance.Pop();

				if (fragments > 0) {
					Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro1");
				}
			
				return true;
			};
		
			Singleton<CommandManager>.Instance.AddPacket(packetSellCards);
		}
	}
	
	/// <summary>
	/// Only untouched cards (level, experience and evolution all 0) return gems and fragments,
	/// looked up by rarity. Rarities past the gem table are skipped. For example, two cards of
	/// rarity 1 with resaleGemAmount[1] = 5 give 10 gems. Only positive totals become keys.
	/// </summary>
	Dictionary<Reward.RewardType, int> GetGemsForSale(List<Card> cards) {
		Dictionary <Reward.RewardType, int> result = new Dictionary<Reward.RewardType, int>();
		
		int totalGems = 0;
		int totalFragments = 0;
		foreach (Card card in cards) {
			if (card.Level == 0 && card.Experience == 0 && card.EvolutionLevel == 0 && (int)card.CardRarity < Singleton<CardManager>.Instance.resaleGemAmount.Count) {
				totalGems += Singleton<CardManager>.Instance.resaleGemAmount[ (int)card.CardRarity];
				totalFragments += Singleton<CardManager>.Instance.resaleFragmentAmount[ (int)card.CardRarity];
			}
		}
		
		if (totalGems > 0) {
			result.Add(Reward.RewardType.Gems, totalGems);
		}
		
		if (totalFragments > 0) {
			result.Add(Reward.RewardType.Fragments, totalFragments);
		}
		
		return result;
	}
	
	/// <summary>
	/// Untouched cards are skipped. Every other card returns one copy of its base card plus half
	/// the sum 1..EvolutionLevel, rounded down. For example, evolution 3 gives 6/2 = 3 extra, so 4
	/// copies; evolution 1 gives 1 copy.
	/// </summary>
	IEnumerator GetResultingCards(List<Card> cards, Dictionary<Card, int> resulting_cards) {
		foreach (Card card in cards) {
			if (card.Level == 0 && card.Experience == 0 && card.EvolutionLevel == 0) {
				continue;
			}
			
			Card card_component = null;
			
			Card card_prefab = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(card.Id);
			if (card_prefab != null) {
				card_component = card_prefab.GetComponent<Card>();
			} else {
				var on_demand_card = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(card.Id);
				// When the card is not already loaded, it is fetched on demand and the loop waits
				// for it.
				yield return on_demand_card.Load(this);
				card_component = on_demand_card.GetReference().GetComponent<Card>();
			}
			
			if (!resulting_cards.ContainsKey(card_component)) {
				resulting_cards[card_component] = 0;
			}
			resulting_cards[card_component]++;

			int total = 0;
			for (int i = 0; i < card.EvolutionLevel; i++) {
				total += (i+1);
			}
			
			resulting_cards[card_component] += (int)(total/2);
		}	
	}
	
	/// <summary>
	/// Turns each card's total experience into feeder cards of its element, walking greedily from
	/// the rarest feeder down. For example, 1000 experience with a feeder worth 100 needs 10; at a
	/// resaleXPCardPercentage of 20, 2 are awarded.
	/// </summary>
	Dictionary<FeederCard, int> GetResultingFeeders(List<Card> cards, Dictionary<Reward.RewardType, int> gold_and_gems = null) {
		int goldReward = 0;
		List<FeederCard> feeders = Singleton<ConfigResourceManager>.Instance.GetResources<FeederCard>();
		feeders.RemoveAll(x => {
			return Singleton<Shop>.Instance.feederCardsToExclude.Contains(x);
		});
		
		List<List<FeederCard>> feederCardElements = new List<List<FeederCard>>();
		// Builds one list for each element index 0 to 5, sorted by ascending rarity, so
		// CardElement indexes it directly.
		for (int i = 0; i <= 5; i++) {
			List<FeederCard> currElement = feeders.FindAll(x => (int)x.Element == i);
			currElement.Sort((x, y) => { return (int)x.rarity - (int)y.rarity; });
			feederCardElements.Add(currElement);
		}
		
		Dictionary<FeederCard, int> newFeedersAwarded = new Dictionary<FeederCard, int>();
		foreach (Card card in cards) {
			
			int totalExpBeingSold = card.GetTotalExperience();
			
			List<FeederCard> currElementFeeders = feederCardElements[(int)card.CardElement];
			bool hasGivenRewardAlready = false;
			for (int i = currElementFeeders.Count - 1; i >= 0; i--) {
				FeederCard feederCard = currElementFeeders[i];
				int numberOfFeedersRequired = totalExpBeingSold / feederCard.GetExperienceFeedValue(card);
				int feederCardRewarded = (int)Mathf.Floor(numberOfFeedersRequired * Singleton<CardManager>.Instance.resaleXPCardPercentage * 0.01f);
				
				// if 1% rounds down to 0, and we are dealing with the smallest feeder, and we don't have a reward yet, give 1
				if (feederCardRewarded == 0 && i == 0 && !hasGivenRewardAlready) {
					feederCardRewarded = 1;
				}
				
				if (feederCardRewarded > 0) {
					// Gold grows by the feeding cost of every required feeder, not just the
					// awarded ones, and is scaled once at the end.
					goldReward += feederCard.GetFeedingCost() * numberOfFeedersRequired;
					hasGivenRewardAlready = true;
					
					// Removes the experience of the full required count, so smaller feeders only
					// cover the remainder.
					totalExpBeingSold -= feederCard.GetExperienceFeedValue(card) * numberOfFeedersRequired;
					
					if (newFeedersAwarded.ContainsKey(feederCard)) {
						newFeedersAwarded[feederCard] += feederCardRewarded;
					} else {
						newFeedersAwarded.Add(feederCard, feederCardRewarded);
					}
					
					if (feederCard.rarity == Card.ECardRarity.Common) { // no more exp needed
						break;
					}
				}
				
				// skip the full range of duplicates
				while (i > 1 && currElementFeeders[i - 1].FeederRarity == currElementFeeders[i].FeederRarity) {
					i--;
				}
				
			}
		}
		
		// award the gold
		int total_gold_awarded = (int)Mathf.Floor(goldReward * Singleton<CardManager>.Instance.resaleXPCardPercentage * 0.01f);
		if (total_gold_awarded > 0 && gold_and_gems != null) {
			gold_and_gems.Add(Reward.RewardType.Gold, total_gold_awarded);
		}
		return newFeedersAwarded;
	}
	
	/// <summary>
	/// Covers every completed evolution level of every card. Each material amount is lerped from
	/// min to max by the evolution outcome, then scaled by resaleEvoMaterialPercentage with a floor
	/// of 1. For example, min 2, max 10 and outcome 0.5 give 6, which becomes 3 at 50%; at 10% the
	/// 0.6 becomes 1.
	/// </summary>
	Dictionary<CraftingMaterial, int> GetEvoMaterials(List<Card> cards) {
		Dictionary<CraftingMaterial, int> materials = new Dictionary<CraftingMaterial, int>();
		foreach (Card card in cards) {
			for (int i = 0; i < card.EvolutionLevel; i++) {
				EvolutionLevel evolutionLevel = card.evolutionLevels[i];

				foreach (EvolutionLevel.TargetData target in  evolutionLevel.targets) {	
					float outcome = 0f;
					card.GetEvolutionResult((target.target as IConfigResource).Id, i, out outcome);
					foreach (var req in target.materialRequirements) {
						int amount = (int)Mathf.Lerp(req.min, req.max, outcome);
						if (amount > 0) {
							amount = (int)Mathf.Max(1, amount * Singleton<CardManager>.Instance.resaleEvoMaterialPercentage * 0.01f);
							if (!materials.ContainsKey(req.material)) {
								materials[req.material] = amount;
							} else {
								materials[req.material] += amount;
							}
						}
					}
				}
			}
		}
		return materials;
	}
	
	/// <summary>
	/// Uses the displayed card's evolution level, or the last level when maxed, to index each
	/// card's levels. It takes the min requirement, or the max at max level, scaled by the resale
	/// percentage, with at least 1 per requirement.
	/// </summary>
	Dictionary<CraftingMaterial, int> GetResultingMaterials(List<Card> cards) {
		Dictionary<CraftingMaterial, int> materials = new Dictionary<CraftingMaterial, int>();
		foreach (Card card in cards) {
			if (card.evolutionLevels.Count > 0) {
				EvolutionLevel evolutionLevel = null;
				if (!this.Card.IsMaxEvolutionLevel) {
					evolutionLevel = card.evolutionLevels[this.Card.EvolutionLevel];
				} else {
					evolutionLevel = card.evolutionLevels.Last();
				}
				foreach (EvolutionLevel.TargetData target in  evolutionLevel.targets) {	
					foreach (var req in target.materialRequirements) {
						if (!materials.ContainsKey(req.material)) {
							materials[req.material] = 0;
						}
						
						int resultAmount = 0;
						if (this.Card.IsMaxEvolutionLevel) {
							resultAmount = (int)(req.max * this.Card.GetMaterialResalePercentage()/100f);
						} else {
							resultAmount = (int)(req.min * this.Card.GetMaterialResalePercentage()/100f);
						}
						
						materials[req.material] += Mathf.Max(1, resultAmount);
					}
				}
			}
		}
		return materials;
	}
	
	/// <summary>
	/// Recomputes the preview's material amounts and applies each material locally: reward record,
	/// player inventory and quests. It sends one "add_crafting_materials" packet per material, and
	/// each packet's validate always returns true.
	/// </summary>
	void AddResultingMaterials(List<Card> cards) {
		Dictionary<CraftingMaterial, int> materials = GetEvoMaterials(cards);
		
		foreach (CraftingMaterial material in materials.Keys) {
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("card_sale", material, materials[material]);
			
			Singleton<Session>.Instance.Player.AddCraftingMaterials(material, materials[material]);
			Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(material, materials[material]);
			
			CommandManager.Command addMaterialCommand = new CommandManager.Command();
			addMaterialCommand.cmd = "add_crafting_materials";
			addMaterialCommand.args.Add("material", material.Id);
			addMaterialCommand.args.Add("quantity", materials[material]);
			
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(addMaterialCommand);
			packet.validate = (response) => {
				return true;
			};
			
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}
	
	/// <summary>
	/// Passes no reward dictionary, so no gold is added here. It gives the feeders to the player
	/// and returns the created objects for CardManagement.
	/// </summary>
	List<FeederCard> AddResultingFeeders(List<Card> cards) {
		List<FeederCard> feederCards = new List<FeederCard>();
		var feeders = GetResultingFeeders(cards);
		foreach (var feeder in feeders.Keys) {
			Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward("card_sale", feeder, feeders[feeder]);
			
			FeederCard newFeeder = Singleton<Session>.Instance.Player.AddFeederCard(feeder, true, feeders[feeder]);
			feederCards.Add(newFeeder);
		}
		
		return feederCards;
	}
	
	void OpenMergeScreen() {
		if (Singleton<MergeLegendaryUI>.Instance != null) {
			// Passes Refresh so this window rebuilds when the merge screen reports back.
			Singleton<MergeLegendaryUI>.Instance.Activate(this.Card, Refresh);
		}
	}
}

/*
 * Builds a panel that shows where more copies of a card can be obtained and offers buttons to
 * other screens. Open sends "Activate" to the StateMachine on the same GameObject and destroys
 * whatever the last opening left behind. It then adds a shop tab and a wishing-well tab when they
 * apply, four navigation buttons and a copy of the chosen card. The UI object is shown through an
 * ActivationController only while the state is not "Inactive" and CardOpeningUI is not active.
 * Update and state-change callbacks re-check that condition, and Close sends "Deactivate".
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public partial class DuplicateEvolutionUI : MonoBehaviour
{
	/// <summary>
	/// Root object whose visibility the ActivationController sets; it is never toggled directly.
	/// </summary>
	public GameObject UI;
	/// <summary>
	/// Where to get more copies of the card: one tab per source, and buttons to the other
	/// screens that give cards or wildcards.
	/// </summary>
	public GameObject AvailabilityContainer;
	public GameObject AvailabilityTabPrefab;
	public GameObject ButtonContainer;
	public GameObject WildcardButtonPrefab;
	public GameObject CardPosition;

	/// <summary>
	/// Fetched in Awake so that Open and Close can send events even if they run before Start; Start
	/// fetches it again.
	/// </summary>
	private StateMachine StateMachine { get; set; }
	private ActivationController ActivationController = new ActivationController();

	protected void Awake()
	{
		Debug.Log("Awake called for DuplicateEvolutionUI");
		StateMachine = GetComponent<StateMachine>();
	}

	private void Start()
	{
		Debug.Log("Start called for DuplicateEvolutionUI");
		StateMachine = GetComponent<StateMachine>();
		// The panel stays hidden while CardOpeningUI is active, even when the state machine is in
		// an active state.
		ActivationController.Add(UI, () => StateMachine.CurrentState != "Inactive" && !CardOpeningUI.IsActive(), true);
	}

	public void Close()
	{
		StateMachine.SendEvent("Deactivate");
	}

	private void Update()
	{
		ActivationController.Update();
	}

	/// <summary>
	/// Re-evaluates visibility as soon as the state changes, so Activate or Deactivate takes effect
	/// without waiting for the next Update.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		ActivationController.Update();
	}

	/// <summary>
	/// Checks run from the largest combination of flags down to single Gold, and the first match
	/// wins. For example, Bronze|Gold|Diamond fails the first three checks and matches
	/// Gold+Diamond, giving _07. Bronze alone, Diamond alone or Silver|Diamond match nothing and
	/// give an empty tag.
	/// </summary>
	private string ConvertAvailabilityToLocalisedString(Shop.AvailableInPacks availability)
	{
		if ((availability & Shop.AvailableInPacks.Bronze) != 0 && 
		    (availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0 && 
		    (availability & Shop.AvailableInPacks.Diamond) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_05";
		
		if ((availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0 && 
		    (availability & Shop.AvailableInPacks.Diamond) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_06";
		
		if ((availability & Shop.AvailableInPacks.Bronze) != 0 && 
		    (availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_03";
		
		if ((availability & Shop.AvailableInPacks.Gold) != 0 && 
		    (availability & Shop.AvailableInPacks.Diamond) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_07";
		
		if ((availability & Shop.AvailableInPacks.Bronze) != 0 && 
		    (availability & Shop.AvailableInPacks.Silver) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_01";
		
		if ((availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_02";
		
		if ((availability & Shop.AvailableInPacks.Gold) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_04";
		
		// If no supported packs are found, return empty
		return string.Empty;
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame, so removing children while iterating the
	/// transform is fine, but the old children stay in the hierarchy until then.
	/// </summary>
	private void ClearUI()
	{
		foreach (Transform child in AvailabilityContainer.transform)
		{
			Destroy(child.gameObject);
		}
		foreach (Transform child in ButtonContainer.transform)
		{
			Destroy(child.gameObject);
		}
		foreach (Transform child in CardPosition.transform)
		{
			Destroy(child.gameObject);
		}
	}

	/// <summary>
	/// Called by each navigation button before it leaves this panel, so the PitUI is not left open
	/// underneath.
	/// </summary>
	private void CloseArena()
	{
		if (PitUI.IsActive())
		{
			Singleton<PitUI>.Instance.Deactivate();
		}
	}

	public void Open(CardButton cardButton)
	{
		StateMachine.SendEvent("Activate");
		// Clearing first keeps repeated opens from stacking tabs, buttons and card copies.
		ClearUI();
		// Each section is skipped when its container reference is unassigned in the Inspector.
		if (AvailabilityContainer)
		{
			// Stays None when the card is not flagged availableInShop, so the Shop is not queried
			// and no shop tab is made.
			Shop.AvailableInPacks availability = Shop.AvailableInPacks.None;
			if (cardButton.Card.availableInShop)
			{
				availability = Singleton<Shop>.Instance.GetCardAvailabilityInPacks(cardButton.Card);
			}
			if (availability != 0)
			{
				GameObject shopTabObject = Instantiate(AvailabilityTabPrefab);
				shopTabObject.transform.SetParent(AvailabilityContainer.transform, false);
				DuplicateAvailabilityTabUI shopTab = shopTabObject.GetComponent<DuplicateAvailabilityTabUI>();
				if (shopTab && shopTab.AvailabilityText)
				{
					shopTab.AvailabilityText.GetComponent<TextTag>().Tag = ConvertAvailabilityToLocalisedString(availability);
					shopTab.AvailabilityText.GetComponent<TextTag>().SetText();
				}
				Button availabilityButton = shopTab.AvailabilityButton;
				if (availabilityButton)
				{
					availabilityButton.onClick.RemoveAllListeners();
					availabilityButton.onClick.AddListener(delegate
					{
						// Both tabs open the shop with the same "evolution" argument; only the
						// content filter differs.
						Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "evolution");
					});
				}
				shopTab.ButtonText.GetComponent<TextTag>().Tag = "SHOP_TITLE";
				shopTab.ButtonText.GetComponent<TextTag>().SetText();
			}
			// Checked independently of availableInShop, so a card can show the shop tab, the
			// wishing-well tab, both or neither.
			bool availableInWishingWell = Singleton<Shop>.Instance.IsCardAvailableInWishingWell(cardButton.Card);
			if (availableInWishingWell)
			{
				GameObject wishingWellTabObject = Instantiate(AvailabilityTabPrefab);
				wishingWellTabObject.transform.SetParent(AvailabilityContainer.transform, false);
				DuplicateAvailabilityTabUI wishingWellTab = wishingWellTabObject.GetComponent<DuplicateAvailabilityTabUI>();
				if (wishingWellTab && wishingWellTab.AvailabilityText)
				{
					wishingWellTab.AvailabilityText.GetComponent<TextTag>().Tag = "EVO_DUPES_WISHING_WELL";
					wishingWellTab.AvailabilityText.GetComponent<TextTag>().SetText();
				}
				Button wishingWellButton = wishingWellTab.AvailabilityButton;
				if (wishingWellButton)
				{
					wishingWellButton.onClick.RemoveAllListeners();
					wishingWellButton.onClick.AddListener(delegate
					{
						Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.GachaBox, "evolution");
					});
				}
				wishingWellTab.ButtonText.GetComponent<TextTag>().Tag = "FEATURE_NAME_GACHA_BOX01";
				wishingWellTab.ButtonText.GetComponent<TextTag>().SetText();
			}
		}
		if (ButtonContainer)
		{
			// Buttons are created in a fixed order (wildcards, daily login, arena, survival), and
			// that order becomes their sibling order in the container; passing false to SetParent
			// keeps the prefab's local layout.
			GameObject craftingButtonObject = Instantiate(WildcardButtonPrefab);
			craftingButtonObject.transform.SetParent(ButtonContainer.transform, false);
			craftingButtonObject.GetComponent<Button>().onClick.RemoveAllListeners();
			craftingButtonObject.GetComponent<Button>().onClick.AddListener(delegate
			{
				// Crafting and daily login open on top of this panel without closing it, while
				// arena and survival close it and EvolutionUI first.
				CloseArena();
				if (Singleton<CraftingUI>.Instance != null)
				{
					Singleton<CraftingUI>.Instance.Activate();
				}
			});
			TextTag craftingLabel = craftingButtonObject.GetComponentInChildren<TextTag>();
			if (craftingLabel)
			{
				craftingLabel.Tag = "CRAFTING_BUTTON_WILDCARDS";
				craftingLabel.SetText();
			}
			GameObject dailyLoginButtonObject = Instantiate(WildcardButtonPrefab);
			dailyLoginButtonObject.transform.SetParent(ButtonContainer.transform, false);
			dailyLoginButtonObject.GetComponent<Button>().onClick.RemoveAllListeners();
			dailyLoginButtonObject.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				Singleton<DailyLoginUI>.Instance.Activate();
			});
			TextTag dailyLoginLabel = dailyLoginButtonObject.GetComponentInChildren<TextTag>();
			if (dailyLoginLabel)
			{
				dailyLoginLabel.Tag = "DAILY_LOGIN_BUTTON";
				dailyLoginLabel.SetText();
			}
			GameObject arenaButtonObject = Instantiate(WildcardButtonPrefab);
			arenaButtonObject.transform.SetParent(ButtonContainer.transform, false);
			arenaButtonObject.GetComponent<Button>().onClick.RemoveAllListeners();
			arenaButtonObject.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				// This panel and EvolutionUI are closed before the Pit UI is shown.
				Close();
				Singleton<EvolutionUI>.Instance.Deactivate();
				Singleton<Pit>.Instance.ShowUI();
			});
			TextTag arenaLabel = arenaButtonObject.GetComponentInChildren<TextTag>();
			if (arenaLabel)
			{
				arenaLabel.Tag = "MS_ARENA";
				arenaLabel.SetText();
			}
			GameObject survivalButtonObject = Instantiate(WildcardButtonPrefab);
			survivalButtonObject.transform.SetParent(ButtonContainer.transform, false);
			survivalButtonObject.GetComponent<Button>().onClick.RemoveAllListeners();
			survivalButtonObject.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				Close();
				Singleton<EvolutionUI>.Instance.Deactivate();
				Singleton<Catacombs>.Instance.ActivateUI(-1);
			});
			TextTag survivalLabel = survivalButtonObject.GetComponentInChildren<TextTag>();
			if (survivalLabel)
			{
				survivalLabel.Tag = "MS_SURVIVAL";
				survivalLabel.SetText();
			}
		}
		if (CardPosition)
		{
			// Clones the whole card GameObject, leaving the original button in place; the next
			// Open's ClearUI destroys this copy.
			CardButton cardCopy = Instantiate(cardButton);
			cardCopy.gameObject.transform.SetParent(CardPosition.transform, false);
		}
	}
}

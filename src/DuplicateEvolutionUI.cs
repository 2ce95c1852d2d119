using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public partial class DuplicateEvolutionUI : MonoBehaviour
{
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
		// The UI stays shown only while the state machine is not "Inactive" and no card opening is
		// on screen.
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

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		ActivationController.Update();
	}

	private string ConvertAvailabilityToLocalisedString(Shop.AvailableInPacks availability)
	{
		// Checks run from the widest pack combination to the narrowest, so each mask matches the
		// first set it fully contains. Bronze|Silver|Gold|Diamond gives _05, not _06 or _03.
		if ((availability & Shop.AvailableInPacks.Bronze) != 0 && 
		    (availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0 && 
		    (availability & Shop.AvailableInPacks.Diamond) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_05";
		
		// Reached only without Bronze when Diamond is present, because the full set returned
		// above.
		if ((availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0 && 
		    (availability & Shop.AvailableInPacks.Diamond) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_06";
		
		if ((availability & Shop.AvailableInPacks.Bronze) != 0 && 
		    (availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_03";
		
		// Gold with Diamond, but missing Silver.
		if ((availability & Shop.AvailableInPacks.Gold) != 0 && 
		    (availability & Shop.AvailableInPacks.Diamond) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_07";
		
		if ((availability & Shop.AvailableInPacks.Bronze) != 0 && 
		    (availability & Shop.AvailableInPacks.Silver) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_01";
		
		if ((availability & Shop.AvailableInPacks.Silver) != 0 && 
		    (availability & Shop.AvailableInPacks.Gold) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_02";
		
		// Gold alone, or Gold combined with Bronze but not Silver.
		if ((availability & Shop.AvailableInPacks.Gold) != 0)
			return "EVO_DUPES_CARD_IN_SHOP_04";
		
		// If no supported packs are found, return empty
		return string.Empty;
	}

	/// <summary>
	/// Children are removed with Destroy, which takes effect at the end of the frame. This means
	/// freshly built tabs sit beside the old ones until then.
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

	private void CloseArena()
	{
		// Every shortcut calls this first, so the arena screen does not stay open under the screen
		// being opened.
		if (PitUI.IsActive())
		{
			Singleton<PitUI>.Instance.Deactivate();
		}
	}

	public void Open(CardButton cardButton)
	{
		// Activate runs before rebuilding, so each call replaces the previous contents instead of
		// adding to them.
		StateMachine.SendEvent("Activate");
		ClearUI();
		if (AvailabilityContainer)
		{
			Shop.AvailableInPacks availability = Shop.AvailableInPacks.None;
			// Cards not sold in the shop skip the lookup and keep None, so no shop tab is made.
			if (cardButton.Card.availableInShop)
			{
				availability = Singleton<Shop>.Instance.GetCardAvailabilityInPacks(cardButton.Card);
			}
			if (availability != 0)
			{
				GameObject gameObject = Instantiate(AvailabilityTabPrefab);
				gameObject.transform.SetParent(AvailabilityContainer.transform, false);
				DuplicateAvailabilityTabUI component = gameObject.GetComponent<DuplicateAvailabilityTabUI>();
				// Only the text is guarded. A prefab without the component would still fail at the
				// button lines below.
				if ((bool)component && (bool)component.AvailabilityText)
				{
					component.AvailabilityText.GetComponent<TextTag>().Tag = ConvertAvailabilityToLocalisedString(availability);
					component.AvailabilityText.GetComponent<TextTag>().SetText();
				}
				Button availabilityButton = component.AvailabilityButton;
				if ((bool)availabilityButton)
				{
					// Listeners are cleared so a prefab with clicks already wired only opens the
					// shop.
					availabilityButton.onClick.RemoveAllListeners();
					availabilityButton.onClick.AddListener(delegate
					{
						Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "evolution");
					});
				}
				component.ButtonText.GetComponent<TextTag>().Tag = "SHOP_TITLE";
				component.ButtonText.GetComponent<TextTag>().SetText();
			}
			bool flag = Singleton<Shop>.Instance.IsCardAvailableInWishingWell(cardButton.Card);
			if (flag)
			{
				GameObject gameObject2 = Instantiate(AvailabilityTabPrefab);
				gameObject2.transform.SetParent(AvailabilityContainer.transform, false);
				DuplicateAvailabilityTabUI component2 = gameObject2.GetComponent<DuplicateAvailabilityTabUI>();
				if ((bool)component2 && (bool)component2.AvailabilityText)
				{
					component2.AvailabilityText.GetComponent<TextTag>().Tag = "EVO_DUPES_WISHING_WELL";
					component2.AvailabilityText.GetComponent<TextTag>().SetText();
				}
				Button availabilityButton2 = component2.AvailabilityButton;
				if ((bool)availabilityButton2)
				{
					availabilityButton2.onClick.RemoveAllListeners();
					availabilityButton2.onClick.AddListener(delegate
					{
						Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.GachaBox, "evolution");
					});
				}
				component2.ButtonText.GetComponent<TextTag>().Tag = "FEATURE_NAME_GACHA_BOX01";
				component2.ButtonText.GetComponent<TextTag>().SetText();
			}
		}
		if ((bool)ButtonContainer)
		{
			GameObject gameObject3 = Instantiate(WildcardButtonPrefab);
			gameObject3.transform.SetParent(ButtonContainer.transform, false);
			gameObject3.GetComponent<Button>().onClick.RemoveAllListeners();
			gameObject3.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				// Crafting is opened only when its singleton exists. The other shortcuts assume
				// theirs do.
				if (Singleton<CraftingUI>.Instance != null)
				{
					Singleton<CraftingUI>.Instance.Activate();
				}
			});
			TextTag componentInChildren = gameObject3.GetComponentInChildren<TextTag>();
			if ((bool)componentInChildren)
			{
				componentInChildren.Tag = "CRAFTING_BUTTON_WILDCARDS";
				componentInChildren.SetText();
			}
			GameObject gameObject4 = Instantiate(WildcardButtonPrefab);
			gameObject4.transform.SetParent(ButtonContainer.transform, false);
			gameObject4.GetComponent<Button>().onClick.RemoveAllListeners();
			gameObject4.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				Singleton<DailyLoginUI>.Instance.Activate();
			});
			TextTag componentInChildren2 = gameObject4.GetComponentInChildren<TextTag>();
			if ((bool)componentInChildren2)
			{
				componentInChildren2.Tag = "DAILY_LOGIN_BUTTON";
				componentInChildren2.SetText();
			}
			GameObject gameObject5 = Instantiate(WildcardButtonPrefab);
			gameObject5.transform.SetParent(ButtonContainer.transform, false);
			gameObject5.GetComponent<Button>().onClick.RemoveAllListeners();
			gameObject5.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				// Arena and survival also close this screen and the evolution screen, so they are
				// not left above the mode being entered.
				Close();
				Singleton<EvolutionUI>.Instance.Deactivate();
				Singleton<Pit>.Instance.ShowUI();
			});
			TextTag componentInChildren3 = gameObject5.GetComponentInChildren<TextTag>();
			if ((bool)componentInChildren3)
			{
				componentInChildren3.Tag = "MS_ARENA";
				componentInChildren3.SetText();
			}
			GameObject gameObject6 = Instantiate(WildcardButtonPrefab);
			gameObject6.transform.SetParent(ButtonContainer.transform, false);
			gameObject6.GetComponent<Button>().onClick.RemoveAllListeners();
			gameObject6.GetComponent<Button>().onClick.AddListener(delegate
			{
				CloseArena();
				Close();
				Singleton<EvolutionUI>.Instance.Deactivate();
				Singleton<Catacombs>.Instance.ActivateUI(-1);
			});
			TextTag componentInChildren4 = gameObject6.GetComponentInChildren<TextTag>();
			if ((bool)componentInChildren4)
			{
				componentInChildren4.Tag = "MS_SURVIVAL";
				componentInChildren4.SetText();
			}
		}
		if ((bool)CardPosition)
		{
			// A copy of the clicked card is shown, so the caller's button keeps its own place and
			// parent.
			CardButton cardButton2 = Instantiate(cardButton);
			cardButton2.gameObject.transform.SetParent(CardPosition.transform, false);
		}
	}
}

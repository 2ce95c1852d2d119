using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The shop screen, made by Shop.OpenShop and destroyed when the shop closes. A row of tab
/// buttons picks what the item list shows (ContentFilter): store items with cards, with materials
/// or with premium time, gem offers, running special offers, or one of the gacha boxes, which
/// open in gachaBoxUI.
/// </summary>
public class ShopUI : Singleton<ShopUI>
{
	/// <summary>What the shop shows (the order is a guess).</summary>
	public enum ShopContentFilter
	{
		Cards,
		Materials,
		Gems,
		SpecialOffers,
		PremiumTime,
		GachaBox,
		WarBox
	}

	public Button backButton;
	public Button dimmerButton;

	// Tabs
	public Button cardPacksButton;
	public Button materialsButton;
	public Button gemOffersButton;
	public Button premiumTimeButton;
	public Button specialOffersButton;
	public Button gachaBoxButton;

	// Price currency of card packs
	public Button gemsPricesButton;
	public Button fragmentsPricesButton;

	/// <summary>Parent of the listed items.</summary>
	public GameObject itemsList;
	public GameObject packButtonPrefab;
	public GameObject gemOfferButtonPrefab;
	public GameObject specialOfferButtonPrefab;

	public GachaBoxUI gachaBoxUI;

	/// <summary>Stock images of card packs, indexed by BaseShopPack.PackSpriteType.</summary>
	public List<Sprite> PackSprites = new List<Sprite>();

	/// <summary>Images of gem offers, indexed by GemOffer.GemOfferSpriteType.</summary>
	public List<Sprite> GemOfferSprites = new List<Sprite>();

	public ShopContentFilter ContentFilter { get; set; }

	/// <summary>Hides the special offers tab (during onboarding).</summary>
	public bool DisableSpecialOffersButton { get; set; }

	private Globals.ECurrency currency = Globals.ECurrency.Gems;

	protected override bool Persistent
	{
		get { return false; }
	}

	private void Start()
	{
		AddTab(cardPacksButton, ShopContentFilter.Cards);
		AddTab(materialsButton, ShopContentFilter.Materials);
		AddTab(gemOffersButton, ShopContentFilter.Gems);
		AddTab(premiumTimeButton, ShopContentFilter.PremiumTime);
		AddTab(specialOffersButton, ShopContentFilter.SpecialOffers);
		AddTab(gachaBoxButton, ShopContentFilter.GachaBox);

		if (backButton)
		{
			backButton.onClick.AddListener(Back);
		}
		if (dimmerButton)
		{
			dimmerButton.onClick.AddListener(Back);
		}
		if (gemsPricesButton)
		{
			gemsPricesButton.onClick.AddListener(() => SelectCurrency(Globals.ECurrency.Gems));
		}
		if (fragmentsPricesButton)
		{
			fragmentsPricesButton.onClick.AddListener(() => SelectCurrency(Globals.ECurrency.Fragments));
		}
	}

	private void AddTab(Button button, ShopContentFilter filter)
	{
		if (button)
		{
			button.onClick.AddListener(() =>
			{
				// A box opened from its tab goes back to the shop when left.
				if (gachaBoxUI != null)
				{
					gachaBoxUI.CanReturnToShop = true;
				}
				ContentFilter = filter;
				Refresh();
			});
		}
	}

	private void Update()
	{
		if (specialOffersButton)
		{
			bool show = !DisableSpecialOffersButton && Singleton<Shop>.Instance.ShouldShowSideButton();
			if (specialOffersButton.gameObject.activeSelf != show)
			{
				specialOffersButton.gameObject.SetActive(show);
			}
		}
	}

	/// <summary>Closes the gacha box when it is open, otherwise the shop.</summary>
	public void Back()
	{
		if (gachaBoxUI != null && gachaBoxUI.IsOpen())
		{
			gachaBoxUI.SM.SendEvent("Back");
			return;
		}

		Singleton<Shop>.Instance.SM.SendEvent("Close");
	}

	/// <summary>Shows card pack prices in gems or in fragments.</summary>
	public void SelectCurrency(Globals.ECurrency new_currency)
	{
		currency = new_currency;

		foreach (ShopPackButton button in itemsList.GetComponentsInChildren<ShopPackButton>())
		{
			button.ShowPrice(currency);
		}

		if (gemsPricesButton)
		{
			gemsPricesButton.interactable = currency != Globals.ECurrency.Gems;
		}
		if (fragmentsPricesButton)
		{
			fragmentsPricesButton.interactable = currency != Globals.ECurrency.Fragments;
		}
	}

	/// <summary>Rebuilds the item list for the current ContentFilter.</summary>
	public void Refresh()
	{
		foreach (Transform child in itemsList.transform)
		{
			Destroy(child.gameObject);
		}
		itemsList.transform.DetachChildren();

		switch (ContentFilter)
		{
			case ShopContentFilter.GachaBox:
			case ShopContentFilter.WarBox:
				OpenGachaBox(ContentFilter == ShopContentFilter.WarBox);
				return;

			case ShopContentFilter.Gems:
				AddGemOffers();
				break;

			case ShopContentFilter.SpecialOffers:
				AddSpecialOffers();
				break;

			case ShopContentFilter.Cards:
				AddPacks();
				AddStoreItems(ContentFilter);
				break;

			default:
				AddStoreItems(ContentFilter);
				break;
		}
	}

	private void OpenGachaBox(bool war_box)
	{
		Shop shop = Singleton<Shop>.Instance;
		GachaBox box = Singleton<ConfigResourceManager>.Instance.GetResources<GachaBox>()
			.Find(x => x.warBox == war_box && x.IsAvailable(shop.ServerTimeSeconds));

		if (box == null || gachaBoxUI == null)
		{
			// Nothing to open: the shop falls back to its card packs.
			ContentFilter = ShopContentFilter.Cards;
			Refresh();
			return;
		}

		gachaBoxUI.previewGachaBox = box;
		if (!gachaBoxUI.IsOpen())
		{
			gachaBoxUI.SM.SendEvent("Activate");
		}
	}

	private void AddGemOffers()
	{
		Shop shop = Singleton<Shop>.Instance;
		// A one-off offer is no longer sold once bought.
		Player player = Singleton<Session>.Instance.Player;
		List<GemOffer> offers = Singleton<ConfigResourceManager>.Instance.GetResources<GemOffer>()
			.FindAll(x => x.IsAvailable(shop.ServerTimeSeconds) && !(x.oneOff && player.HasPurchasedOffer(x.Id)));

		// An offer on sale hides the offers it replaces.
		List<string> hidden = offers.SelectMany(x => x.hidesOffers).Where(x => x != null).Select(x => x.Id).ToList();

		foreach (GemOffer offer in offers.Where(x => !hidden.Contains(x.Id)).OrderBy(x => x.order))
		{
			GameObject go = Instantiate(gemOfferButtonPrefab);
			go.transform.SetParent(itemsList.transform, false);
			go.GetComponent<GemOfferButton>().Offer = offer;

			GemOffer offer_copy = offer;
			Button button = go.GetComponentInChildren<Button>();
			if (button)
			{
				button.onClick.AddListener(() =>
				{
					// A subscription is bought from its own window, which tells its terms.
					if (offer_copy is GemSubscriptionOffer)
					{
						Singleton<SubscriptionUI>.Instance.ShowPurchaseUI((GemSubscriptionOffer)offer_copy);
						return;
					}
					Singleton<ConnectingUI>.Instance.Push();
					Singleton<Shop>.Instance.BuyIAP(offer_copy);
				});
			}
		}
	}

	private void AddSpecialOffers()
	{
		foreach (KeyValuePair<string, long> pair in Singleton<Shop>.Instance.ActiveSpecialOffers.OrderBy(x => x.Value))
		{
			SpecialOffer offer = Singleton<ConfigResourceManager>.Instance.GetResource<SpecialOffer>(pair.Key);
			if (offer == null)
			{
				continue;
			}

			GameObject go = Instantiate(specialOfferButtonPrefab);
			go.transform.SetParent(itemsList.transform, false);
			SpecialOfferButton offer_button = go.GetComponent<SpecialOfferButton>();
			offer_button.Offer = offer;

			Button button = go.GetComponentInChildren<Button>();
			if (button)
			{
				button.onClick.AddListener(offer_button.ShowDetails);
			}
		}
	}

	private void AddPacks()
	{
		Shop shop = Singleton<Shop>.Instance;
		foreach (BaseShopPack pack in Singleton<ConfigResourceManager>.Instance.GetResources<BaseShopPack>().OrderBy(x => x.order))
		{
			int seconds_left;
			// A limited pack whose time is up is no longer sold.
			if (shop.ServerCardPacksSecondsLeft.TryGetValue(pack.Id, out seconds_left) && seconds_left <= 0)
			{
				continue;
			}

			GameObject go = Instantiate(packButtonPrefab);
			go.transform.SetParent(itemsList.transform, false);
			ShopPackButton pack_button = go.GetComponent<ShopPackButton>();
			pack_button.Pack = pack;
			pack_button.ShowPrice(currency);

			// A tap on the pack buys it (its details open from its own info button).
			BaseShopPack pack_copy = pack;
			Button button = go.GetComponent<Button>();
			if (button)
			{
				button.onClick.AddListener(() => Singleton<Shop>.Instance.BuyPack(pack_copy, currency));
			}
		}
	}

	/// <summary>
	/// Store items on sale now, by what they hold: cards (or feeders, wildcards) go under Cards,
	/// materials or gold under Materials, and the rest (premium time) under PremiumTime.
	/// </summary>
	private void AddStoreItems(ShopContentFilter filter)
	{
		Shop shop = Singleton<Shop>.Instance;
		foreach (StoreItem item in Singleton<ConfigResourceManager>.Instance.GetResources<StoreItem>().OrderBy(x => x.Order))
		{
			DateAvailability availability = item.GetComponent<DateAvailability>();
			if (availability != null && !availability.IsAvailable(shop.ServerTimeSeconds))
			{
				continue;
			}

			if (StoreItemFilter(item) == filter)
			{
				StartCoroutine(item.InstantiateListItemUI(itemsList.transform));
			}
		}
	}

	private static ShopContentFilter StoreItemFilter(StoreItem item)
	{
		Dictionary<Card, int> cards;
		Dictionary<FeederCard, int> feeders;
		Dictionary<Wildcard, int> wildcards;
		Dictionary<CraftingMaterial, int> materials;
		int gold;
		item.GetContent(out cards, out feeders, out wildcards, out materials, out gold);

		if (cards.Count > 0 || feeders.Count > 0 || wildcards.Count > 0)
		{
			return ShopContentFilter.Cards;
		}
		if (materials.Count > 0 || gold > 0)
		{
			return ShopContentFilter.Materials;
		}
		return ShopContentFilter.PremiumTime;
	}
}

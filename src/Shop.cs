using System;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;

/// <summary>
/// The shop's state and purchases: special offers and their timers, card pack timers, store item
/// time stamps, the gacha boxes (wishing well and guild-war box), and real-money offers (IAP).
/// The shop screen (ShopUI) exists while the shop is open; the Shop's StateMachine is in
/// "ShopOpen" then ("Open" and "Close" move it in and out). State comes from v1/player/shop.
/// Real-money offers go to Google Play billing (GoogleIAB), whose answers come back through
/// GoogleIABManager's events: a completed purchase is validated with the server by its offer.
/// </summary>
public class Shop : Singleton<Shop>
{
	/// <summary>The pack tiers a card can be found in (flags).</summary>
	[Flags]
	public enum AvailableInPacks
	{
		None = 0,
		Bronze = 1,
		Silver = 2,
		Gold = 4,
		Diamond = 8
	}

	/// <summary>A store product and its display price.</summary>
	public class Product
	{
		public string productId;
		public string price;
	}

	/// <summary>The store's products, once known (they come with the shop state); null before.</summary>
	public static List<Product> Products { get; private set; }

	/// <summary>No real-money purchase is in progress.</summary>
	public static bool Ready = true;

	/// <summary>The shop screen, made when the shop opens.</summary>
	public GameObject shopUIPrefab;

	/// <summary>Feeder cards that random feeder rewards never give.</summary>
	public List<FeederCard> feederCardsToExclude = new List<FeederCard>();

	/// <summary>Fame level from which cards in asset bundles may be downloaded for display.</summary>
	public int requiredFameLevelForCardsDownload;

	/// <summary>The guild-war box is offered on every Nth session.</summary>
	public int showGachaEveryNSessions = 1;

	/// <summary>Badge per hero class for class offers, indexed by Archetype.Class.</summary>
	public List<Sprite> specialOfferClassBadges = new List<Sprite>();

	/// <summary>The special-offer side button's image for offers without their own.</summary>
	public Sprite defaultSpecialOfferSideButton;

	/// <summary>Where the shop was opened from, for analytics.</summary>
	public string NavActionOrigin { get; private set; }

	public StateMachine SM { get; private set; }

	/// <summary>The server's clock, in seconds, kept running between pulls.</summary>
	public long ServerTimeSeconds { get; private set; }

	/// <summary>Seconds left on each running special offer, by offer id.</summary>
	public Dictionary<string, long> ActiveSpecialOffers { get; private set; }

	/// <summary>Seconds left on each limited card pack, by pack id.</summary>
	public Dictionary<string, int> ServerCardPacksSecondsLeft { get; private set; }

	/// <summary>Seconds until each free pack can be claimed again, by pack id.</summary>
	public Dictionary<string, long> ServerSecondsToNextFreePacks { get; private set; }

	/// <summary>When each timed store item started, in server milliseconds, by item id.</summary>
	public Dictionary<string, long> StoreItemTimeStamps { get; private set; }

	private List<Card> cards;
	private IAPOffer pendingOffer;
	private readonly HashSet<string> presentedOffers = new HashSet<string>();

	public Shop()
	{
		ActiveSpecialOffers = new Dictionary<string, long>();
		ServerCardPacksSecondsLeft = new Dictionary<string, int>();
		ServerSecondsToNextFreePacks = new Dictionary<string, long>();
		StoreItemTimeStamps = new Dictionary<string, long>();
		NavActionOrigin = string.Empty;
	}

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
		GoogleIABManager.purchaseSucceededEvent += OnPurchaseSucceeded;
		GoogleIABManager.purchaseFailedEvent += OnBillingFailed;
	}

	protected override void OnDestroy()
	{
		GoogleIABManager.purchaseSucceededEvent -= OnPurchaseSucceeded;
		GoogleIABManager.purchaseFailedEvent -= OnBillingFailed;
		base.OnDestroy();
	}

	private void Start()
	{
		RealtimeManager realtime = gameObject.AddComponent<RealtimeManager>();
		realtime.Add(OnSecondsElapsed);
	}

	/// <summary>All timers run down with the clock; an offer whose time is up is dropped.</summary>
	private void OnSecondsElapsed(int seconds)
	{
		ServerTimeSeconds += seconds;

		foreach (string id in ActiveSpecialOffers.Keys.ToList())
		{
			ActiveSpecialOffers[id] -= seconds;
			if (ActiveSpecialOffers[id] <= 0)
			{
				ActiveSpecialOffers.Remove(id);
			}
		}

		foreach (string id in ServerCardPacksSecondsLeft.Keys.ToList())
		{
			ServerCardPacksSecondsLeft[id] = Mathf.Max(0, ServerCardPacksSecondsLeft[id] - seconds);
		}

		foreach (string id in ServerSecondsToNextFreePacks.Keys.ToList())
		{
			ServerSecondsToNextFreePacks[id] = Math.Max(0, ServerSecondsToNextFreePacks[id] - seconds);
		}
	}

	#region State

	/// <summary>
	/// Fetches the shop state: { serverTimeSeconds, specialOffers: {id: seconds},
	/// cardPacksSecondsLeft: {id: seconds}, secondsToNextFreePacks: {id: seconds},
	/// storeItemTimeStamps: {id: ms}, gachaBoxes: {id: GachaBoxData}, products: [{productId, price}] }.
	/// With show_connecting the connecting overlay covers the wait. on_pulled runs after.
	/// </summary>
	public void Pull(Action on_pulled = null, bool show_connecting = false)
	{
		if (show_connecting)
		{
			Singleton<ConnectingUI>.Instance.Push();
		}

		string uri = string.Format("v1/player/shop?player={0}&sessionKey={1}",
			Session.Instance.PlayerId,
			Session.Instance.SessionKey);

		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (HTTPRequest req, HTTPResponse response) =>
		{
			if (show_connecting)
			{
				Singleton<ConnectingUI>.Instance.Pop();
			}

			if (response == null || !response.IsSuccess)
			{
				return;
			}

			Debug.Log("Pull shop results:");
			Debug.Log(response.DataAsText);

			JObject data = JObject.Parse(response.DataAsText);
			if (data["serverTimeSeconds"] != null)
			{
				ServerTimeSeconds = (long)data["serverTimeSeconds"];
			}
			if (data["specialOffers"] != null)
			{
				ActiveSpecialOffers = data["specialOffers"].ToObject<Dictionary<string, long>>();
			}
			if (data["cardPacksSecondsLeft"] != null)
			{
				ServerCardPacksSecondsLeft = data["cardPacksSecondsLeft"].ToObject<Dictionary<string, int>>();
			}
			if (data["secondsToNextFreePacks"] != null)
			{
				ServerSecondsToNextFreePacks = data["secondsToNextFreePacks"].ToObject<Dictionary<string, long>>();
			}
			if (data["storeItemTimeStamps"] != null)
			{
				StoreItemTimeStamps = data["storeItemTimeStamps"].ToObject<Dictionary<string, long>>();
			}
			if (data["products"] != null)
			{
				Products = data["products"].ToObject<List<Product>>();
			}

			// Every box is refilled when the server has no state for it.
			JObject boxes = data["gachaBoxes"] as JObject;
			foreach (GachaBox box in Singleton<ConfigResourceManager>.Instance.GetResources<GachaBox>())
			{
				JToken box_data = boxes != null ? boxes[box.Id] : null;
				box.SetItems(box_data != null ? box_data.ToObject<GachaBox.GachaBoxData>() : new GachaBox.GachaBoxData());
			}

			if (on_pulled != null)
			{
				on_pulled();
			}
		});
		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	/// <summary>The cards that card packs can give.</summary>
	public List<Card> Cards
	{
		get
		{
			if (cards == null)
			{
				cards = Singleton<ConfigResourceManager>.Instance.GetResources<Card>().FindAll(x => x.availableInShop);
			}
			return cards;
		}
	}

	/// <summary>The pack tiers whose hero card packs can give the card.</summary>
	public AvailableInPacks GetCardAvailabilityInPacks(Card card)
	{
		AvailableInPacks availability = AvailableInPacks.None;
		if (card == null || !card.availableInShop)
		{
			return availability;
		}

		foreach (ShopHeroCardPack pack in Singleton<ConfigResourceManager>.Instance.GetResources<ShopHeroCardPack>())
		{
			if (pack.lootTable != null && pack.lootTable.CanDropCard(card.CardRarity, card.CardType))
			{
				availability |= (AvailableInPacks)(1 << (int)pack.SpriteType);
			}
		}
		return availability;
	}

	/// <summary>Whether some free pack can be claimed now.</summary>
	public bool FreeCardPackAvailableToClaim()
	{
		foreach (BaseShopPack pack in Singleton<ConfigResourceManager>.Instance.GetResources<BaseShopPack>())
		{
			long seconds;
			if (pack.isFreePack && ServerSecondsToNextFreePacks.TryGetValue(pack.Id, out seconds) && seconds <= 0)
			{
				return true;
			}
		}
		return false;
	}

	private IEnumerable<GachaBox> AvailableGachaBoxes
	{
		get
		{
			return Singleton<ConfigResourceManager>.Instance.GetResources<GachaBox>().Where(x => x.IsAvailable(ServerTimeSeconds));
		}
	}

	/// <summary>Whether a wishing well (not the war box) on now still holds the card.</summary>
	public bool IsCardAvailableInWishingWell(Card card)
	{
		return card != null && AvailableGachaBoxes.Any(box => !box.warBox
			&& box.cardItems.Any(item => item.card != null && item.card.Id == card.Id && item.quantityRemaining > 0));
	}

	/// <summary>Time left on a gacha box as hh:mm:ss (days first past a day); empty when it does not end.</summary>
	public string GetGachaBoxTimeRemaining(string box_id)
	{
		GachaBox box = Singleton<ConfigResourceManager>.Instance.GetResource<GachaBox>(box_id);
		if (box == null || !box.hasEndDate)
		{
			return string.Empty;
		}
		return string.Format("{0:c}", new TimeSpan(0, 0, Mathf.Max(0, box.GetSecondsToEndDate(ServerTimeSeconds))));
	}

	#endregion

	#region Special offers

	private List<SpecialOffer> RunningSpecialOffers
	{
		get
		{
			List<SpecialOffer> offers = new List<SpecialOffer>();
			foreach (KeyValuePair<string, long> pair in ActiveSpecialOffers.OrderBy(x => x.Value))
			{
				SpecialOffer offer = Singleton<ConfigResourceManager>.Instance.GetResource<SpecialOffer>(pair.Key);
				if (offer != null && pair.Value > 0)
				{
					offers.Add(offer);
				}
			}
			return offers;
		}
	}

	/// <summary>The special-offer side button shows while an offer runs.</summary>
	public bool ShouldShowSideButton()
	{
		return RunningSpecialOffers.Count > 0;
	}

	/// <summary>The image of the soonest-ending offer.</summary>
	public Sprite GetSpecialOfferSideButton()
	{
		List<SpecialOffer> offers = RunningSpecialOffers;
		if (offers.Count > 0 && offers[0].buttonSprite != null)
		{
			return offers[0].buttonSprite;
		}
		return defaultSpecialOfferSideButton;
	}

	/// <summary>Time left on the soonest-ending offer, as hh:mm:ss.</summary>
	public string GetTimedSpecialOfferRemainingTime()
	{
		List<SpecialOffer> offers = RunningSpecialOffers;
		if (offers.Count == 0)
		{
			return string.Empty;
		}
		return string.Format("{0:c}", new TimeSpan(0, 0, (int)ActiveSpecialOffers[offers[0].Id]));
	}

	/// <summary>Opens the shop on its special offers.</summary>
	public void ShowSpecialOffersTab()
	{
		OpenShop(ShopUI.ShopContentFilter.SpecialOffers, "main_area");
	}

	/// <summary>
	/// Shows, once per session, the soonest-ending running offer not shown yet (after a pull on
	/// entering the map).
	/// </summary>
	public void PresentPeriodicOffer()
	{
		if (Singleton<FrontEnd>.Instance == null || Singleton<SpecialOfferController>.Instance == null || Singleton<SpecialOfferController>.Instance.IsActive())
		{
			return;
		}

		SpecialOffer offer = RunningSpecialOffers.Find(x => !presentedOffers.Contains(x.Id));
		if (offer != null)
		{
			presentedOffers.Add(offer.Id);
			Singleton<SpecialOfferController>.Instance.Activate(offer);
		}
	}

	#endregion

	#region Opening

	/// <summary>Opens the shop screen on the content, noting where it was opened from.</summary>
	public void OpenShop(ShopUI.ShopContentFilter filter, string origin)
	{
		NavActionOrigin = origin;

		if (Singleton<ShopUI>.Instance == null)
		{
			GameObject ui = Instantiate(shopUIPrefab);
			FrontEnd front_end = Singleton<FrontEnd>.Instance;
			if (front_end != null)
			{
				ui.transform.SetParent(front_end.ShopUILayer != null ? front_end.ShopUILayer : front_end.FrontEndCanvas.transform, false);
			}
			// The card opening screen stays loaded while the shop is open: packs open in it, and
			// its backdrop and rarity glows serve the gacha box's prizes. A shop closed before it
			// is loaded lets it go again.
			Singleton<CardOpeningUILoader>.Instance.Load(opening =>
			{
				if (SM.CurrentState != "ShopOpen")
				{
					Singleton<CardOpeningUILoader>.Instance.Unload();
				}
			});
		}

		Singleton<ShopUI>.Instance.ContentFilter = filter;
		if (SM.CurrentState != "ShopOpen")
		{
			SM.SendEvent("Open");
		}
		Singleton<ShopUI>.Instance.Refresh();
		Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CardShop");

		Analytics.OnNavAction("store", filter.ToString().ToLower(), origin, "enter");
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// The screen goes with the open state, and the card opening screen with it.
		if (change.From == "ShopOpen" && change.To != "ShopOpen" && Singleton<ShopUI>.Instance != null)
		{
			Singleton<CardOpeningUILoader>.Instance.Unload();
			Destroy(Singleton<ShopUI>.Instance.gameObject);
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ShopClosed");
		}
	}

	#endregion

	#region Purchases

	/// <summary>
	/// Pulls once from the box for its dip price. on_opened gets the prize ids the server drew and
	/// the cards it added; without enough gems the player is offered the gem shop and
	/// on_not_enough_gems runs instead. Command
	/// open_gacha_box { box } answers { prizes: [item ids], added_cards, gems (spent), box: GachaBoxData }.
	/// </summary>
	public void OpenGachaBox(GachaBox box, Action<List<string>, List<Card.CardPersistence>> on_opened, Action on_not_enough_gems)
	{
		if (Singleton<Session>.Instance.Player.Gems < box.dipPrice)
		{
			OfferGems();
			if (on_not_enough_gems != null)
			{
				on_not_enough_gems();
			}
			return;
		}

		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "open_gacha_box";
		command.args.Add("box", box.Id);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			Singleton<ConnectingUI>.Instance.Pop();
			Debug.Log("Server  response: " + response);

			JObject resp = (response as JArray)[0]["resp"] as JObject;
			List<string> prizes = resp["prizes"].ToObject<List<string>>();
			List<Card.CardPersistence> added_cards = new List<Card.CardPersistence>();
			JArray added = resp["added_cards"] as JArray;
			if (added != null)
			{
				foreach (JToken card in added)
				{
					added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(card)));
				}
			}

			// The server says what was spent, so a patched price cannot change it.
			int spent = (int)resp["gems"];
			Singleton<Session>.Instance.Player.Gems -= spent;
			Singleton<Session>.Instance.Player.TotalGemsSpent += spent;

			if (resp["box"] != null)
			{
				box.SetItems(resp["box"].ToObject<GachaBox.GachaBoxData>());
			}

			if (on_opened != null)
			{
				on_opened(prizes, added_cards);
			}
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Buys a card pack for its gem or fragment price, or claims a free pack once its timer has
	/// run out; without the price the player is told so (and offered the gem shop). Command
	/// buy_pack { pack, currency } answers { gems, fragments (spent), added_cards (the cards the
	/// server drew from the pack's loot table), extra_rewards: [{ type, item, amount }] (the bonus
	/// items it drew), seconds_to_next_free_pack, premiumTimeEnd, premiumTimeRemaining }. The
	/// cards are revealed in the card opening screen, the bonus items after them.
	/// </summary>
	public void BuyPack(BaseShopPack pack, Globals.ECurrency currency)
	{
		Player player = Singleton<Session>.Instance.Player;
		long seconds_to_free_pack;
		if (pack.isFreePack)
		{
			if (ServerSecondsToNextFreePacks.TryGetValue(pack.Id, out seconds_to_free_pack) && seconds_to_free_pack > 0)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("FREE_PACK_NOT_READY".Localise(), new TimeSpan(0, 0, (int)seconds_to_free_pack)), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
				return;
			}
		}
		else if (currency == Globals.ECurrency.Fragments)
		{
			if (player.Fragments < pack.FragmentsPrice)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_FRAGMENTS".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
				return;
			}
		}
		else if (player.Gems < pack.Price && !ShopPackButton.IsOnboardingPack(pack))
		{
			OfferGems();
			return;
		}

		Singleton<ConnectingUI>.Instance.Push();
		Analytics.OnNavAction("store", "pack", NavActionOrigin, "start_purchase " + pack.Id);

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "buy_pack";
		command.args.Add("pack", pack.Id);
		command.args.Add("currency", currency.ToString());

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			Singleton<ConnectingUI>.Instance.Pop();
			Debug.Log("Server  response: " + response);

			JObject resp = (response as JArray)[0]["resp"] as JObject;
			int gems = (int)resp["gems"];
			player.Gems -= gems;
			player.TotalGemsSpent += gems;
			player.Fragments -= (int)resp["fragments"];
			if (resp["seconds_to_next_free_pack"] != null)
			{
				ServerSecondsToNextFreePacks[pack.Id] = (long)resp["seconds_to_next_free_pack"];
			}

			List<Card> cards = new List<Card>();
			foreach (JToken added in resp["added_cards"] as JArray ?? new JArray())
			{
				Card.CardPersistence persistence = JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(added));
				Card card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(persistence.configId);
				if (card == null)
				{
					Debug.LogError("No card " + persistence.configId + " for pack " + pack.Id);
					continue;
				}
				player.AddCardToCollectionWithoutNotifyingServer(card, persistence);
				cards.Add(card);
			}

			bool fragments_received;
			bool bonus = GiveExtraRewards(resp["extra_rewards"] as JArray, out fragments_received);
			if (resp["premiumTimeEnd"] != null)
			{
				player.PremiumTimeEnd = (long)resp["premiumTimeEnd"];
				player.PremiumTimeRemaining = (long)resp["premiumTimeRemaining"];
			}

			if (pack.isFreePack)
			{
				Singleton<QuestManager>.Instance.OnFreePackOpened();
			}
			else
			{
				Singleton<QuestManager>.Instance.OnBuyCardPack();
			}
			Singleton<QuestManager>.Instance.OnRefreshCardCount();
			Analytics.OnNavAction("store", "pack", NavActionOrigin, "complete_purchase " + pack.Id);

			Action<CardOpeningUI> open = ui =>
			{
				ui.OpenCards(pack, cards, new List<KeyValuePair<FeederCard, int>>(), new List<Wildcard>());
				ui.RewardsToShow = bonus;
				ui.FragmentsReceived = fragments_received;
			};
			if (Singleton<CardOpeningUI>.Instance != null)
			{
				open(Singleton<CardOpeningUI>.Instance);
			}
			else
			{
				Singleton<CardOpeningUILoader>.Instance.Load(open);
			}
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Gives a pack's bonus items as the server drew them, filed under "pack_purchase" for the
	/// card opening screen; false when there were none.
	/// </summary>
	private bool GiveExtraRewards(JArray rewards, out bool fragments_received)
	{
		const string giver = "pack_purchase";
		Player player = Singleton<Session>.Instance.Player;
		ReceivedRewardsManager received = Singleton<ReceivedRewardsManager>.Instance;
		received.Clear(giver);
		fragments_received = false;
		if (rewards == null || rewards.Count == 0)
		{
			return false;
		}

		foreach (JToken reward in rewards)
		{
			Reward.RewardType type = (Reward.RewardType)Enum.Parse(typeof(Reward.RewardType), (string)reward["type"]);
			int amount = (int)reward["amount"];
			switch (type)
			{
				case Reward.RewardType.CraftingMaterial:
					CraftingMaterial material = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>((string)reward["item"]);
					player.AddCraftingMaterials(material, amount);
					received.AddCraftingMaterialReward(giver, material, amount);
					continue;
				case Reward.RewardType.PremiumTimeItem:
					PremiumTimeItem item = Singleton<ConfigResourceManager>.Instance.GetResource<PremiumTimeItem>((string)reward["item"]);
					player.TotalPremiumTimeGifted += item.GetDurationInSeconds() * amount;
					received.AddPremiumTimeReward(giver, item, amount);
					continue;
				case Reward.RewardType.Gold:
					player.Gold += amount;
					player.TotalGoldEarned += amount;
					break;
				case Reward.RewardType.Gems:
					player.Gems += amount;
					player.TotalGemsEarned += amount;
					break;
				case Reward.RewardType.Fragments:
					player.Fragments += amount;
					fragments_received = true;
					break;
				default:
					Debug.LogError("Pack bonus of type " + type + " is not given");
					continue;
			}
			received.AddReward(giver, type, amount);
		}
		return true;
	}

	/// <summary>Too few gems: the player is offered the gem shop.</summary>
	private void OfferGems()
	{
		Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonDataAction("FE_YES".Localise(), o => OpenShop(ShopUI.ShopContentFilter.Gems, NavActionOrigin), MessageBox.ButtonData.ButtonType.Generic),
			new MessageBox.ButtonDataAction("FE_NO".Localise(), o => { }, MessageBox.ButtonData.ButtonType.Cancel)
		});
	}

	/// <summary>
	/// Asks the store to sell the offer. Only one purchase runs at a time; the store answers
	/// through OnPurchaseSucceeded or OnPurchaseFailed.
	/// </summary>
	public void BuyIAP(IAPOffer offer)
	{
		if (offer == null || !Ready)
		{
			// The caller's connecting overlay is taken down; a purchase already running keeps its own.
			Singleton<ConnectingUI>.Instance.Pop();
			return;
		}

		Ready = false;
		pendingOffer = offer;
		Analytics.OnNavAction("store", "iap", NavActionOrigin, "start_purchase " + offer.iap);

		GoogleIAB.purchaseProduct(offer.iap);
	}

	private void OnBillingFailed(string error, int response)
	{
		OnPurchaseFailed(error);
	}

	/// <summary>
	/// The store reports a completed purchase: the offer with that product (the one being bought,
	/// or else any offer of that product) has the server validate the receipt and credit the
	/// player.
	/// </summary>
	public void OnPurchaseSucceeded(GooglePurchase purchase)
	{
		IAPOffer offer = pendingOffer != null && pendingOffer.iap == purchase.productId
			? pendingOffer
			: Singleton<ConfigResourceManager>.Instance.GetResources<IAPOffer>().Find(x => x.iap == purchase.productId);
		pendingOffer = null;

		if (offer == null)
		{
			Debug.LogError("No offer for purchased product " + purchase.productId);
			Ready = true;
			return;
		}

		// Ready is set again once the server has answered.
		Ready = false;
		offer.OnPurchase(purchase);
	}

	/// <summary>The store reports that nothing was bought.</summary>
	public void OnPurchaseFailed(string error)
	{
		Debug.Log("Purchase not completed: " + error);
		Ready = true;
		pendingOffer = null;
		Singleton<ConnectingUI>.Instance.Pop();
		Singleton<MessageBoxManager>.Instance.Enqueue("SHOP_PURCHASE_FAILED".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
	}

	#endregion
}

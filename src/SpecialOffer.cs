using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;

/// <summary>
/// A time-limited bundle bought with real money: its RewardContainer components hold the content
/// (cards, feeder cards, wildcards, materials, gold, gems, raid tickets) and an ArchetypeReward
/// beside them may give a hero. The shop runs an offer while the server lists it; buying sends
/// buy_special_offer with the store receipt.
/// </summary>
public class SpecialOffer : IAPOffer
{
	/// <summary>Heroes shown on the offer (one or two).</summary>
	public List<Archetype> archetypes = new List<Archetype>();

	/// <summary>An offer for one hero class, shown with the class badge.</summary>
	public bool classOffer;
	public Archetype.Class archetypeClass;

	/// <summary>Own button image, overriding the class or hero art.</summary>
	public Sprite buttonSprite;

	/// <summary>Own offer screen, instead of the standard layouts.</summary>
	public GameObject ui;

	/// <summary>The offer that follows when this one is not bought; none marks a last chance.</summary>
	public SpecialOffer notConvertedFollowUpOffer;

	// Localisation keys of the texts on the offer screen
	public string actionCardsText;
	public string wildcardsText;
	public string feederCardsText;
	public string materialsText;
	public string whenInTavernTime;
	public string archetypeRewardTitle;
	public string archetypeRewardSpeech;

	private const string RewardCategory = "special_offer";

	protected class SpecialOfferConfig : IAPOfferConfig
	{
		public List<string> archetypes;
		public bool classOffer;
		public Archetype.Class archetypeClass;
		public string notConvertedFollowUpOffer;
		public string actionCardsText;
		public string wildcardsText;
		public string feederCardsText;
		public string materialsText;
		public string whenInTavernTime;
		public string archetypeRewardTitle;
		public string archetypeRewardSpeech;

		public SpecialOfferConfig()
		{
			archetypes = new List<string>();
			notConvertedFollowUpOffer = string.Empty;
		}
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new SpecialOfferConfig();
		}

		base.GetConfig(ref o);

		var config = o as SpecialOfferConfig;
		config.archetypes = ConfigBase.Save<Archetype>(archetypes);
		config.classOffer = classOffer;
		config.archetypeClass = archetypeClass;
		config.notConvertedFollowUpOffer = ConfigBase.Save(notConvertedFollowUpOffer);
		config.actionCardsText = actionCardsText;
		config.wildcardsText = wildcardsText;
		config.feederCardsText = feederCardsText;
		config.materialsText = materialsText;
		config.whenInTavernTime = whenInTavernTime;
		config.archetypeRewardTitle = archetypeRewardTitle;
		config.archetypeRewardSpeech = archetypeRewardSpeech;
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);

		var config = o as SpecialOfferConfig;
		archetypes = ConfigBase.Load<Archetype>(config.archetypes);
		classOffer = config.classOffer;
		archetypeClass = config.archetypeClass;
		notConvertedFollowUpOffer = ConfigBase.Load<SpecialOffer>(config.notConvertedFollowUpOffer);
		actionCardsText = config.actionCardsText;
		wildcardsText = config.wildcardsText;
		feederCardsText = config.feederCardsText;
		materialsText = config.materialsText;
		whenInTavernTime = config.whenInTavernTime;
		archetypeRewardTitle = config.archetypeRewardTitle;
		archetypeRewardSpeech = config.archetypeRewardSpeech;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<SpecialOfferConfig>(this, false);
		}
	}

	#region Content

	/// <summary>Whether the offer runs out (the shop counts its time down).</summary>
	public bool Expires
	{
		get
		{
			long seconds;
			return Singleton<Shop>.Instance != null && Singleton<Shop>.Instance.ActiveSpecialOffers.TryGetValue(Id, out seconds) && seconds > 0;
		}
	}

	/// <summary>The offer's card content, one entry per copy.</summary>
	public List<Card> Cards
	{
		get
		{
			List<Card> result = new List<Card>();
			foreach (RewardContainer c in GetComponents<RewardContainer>())
			{
				if (c.IsCard() && c.card != null)
				{
					for (int i = 0; i < c.quantity; i++)
					{
						result.Add(c.card);
					}
				}
			}
			return result;
		}
	}

	public Dictionary<FeederCard, int> FeederCards
	{
		get
		{
			GetContent(out _, out Dictionary<FeederCard, int> feeders, out _, out _, out _);
			return feeders;
		}
	}

	public Dictionary<Wildcard, int> Wildcards
	{
		get
		{
			GetContent(out _, out _, out Dictionary<Wildcard, int> wildcards, out _, out _);
			return wildcards;
		}
	}

	public Dictionary<CraftingMaterial, int> Materials
	{
		get
		{
			GetContent(out _, out _, out _, out Dictionary<CraftingMaterial, int> materials, out _);
			return materials;
		}
	}

	public int TotalFeederCards
	{
		get { return FeederCards.Values.Sum(); }
	}

	public int TotalMaterials
	{
		get { return Materials.Values.Sum(); }
	}

	public int Gold
	{
		get { return BasicRewardAmount(Reward.RewardType.Gold); }
	}

	public int Gems
	{
		get { return BasicRewardAmount(Reward.RewardType.Gems); }
	}

	private int BasicRewardAmount(Reward.RewardType type)
	{
		int amount = 0;
		foreach (RewardContainer c in GetComponents<RewardContainer>())
		{
			if (c.IsBasicReward() && c.basicReward != null && c.basicReward.rewardType == type)
			{
				amount += c.basicReward.GetReward() * c.quantity;
			}
		}
		return amount;
	}

	/// <summary>
	/// The content, merged by item: two containers of 2 and 3 of one card give 5. Tickets are the
	/// raid keys given.
	/// </summary>
	public void GetContent(out Dictionary<Card, int> cards, out Dictionary<FeederCard, int> feeders, out Dictionary<Wildcard, int> wildcards, out Dictionary<CraftingMaterial, int> materials, out int tickets)
	{
		cards = new Dictionary<Card, int>();
		feeders = new Dictionary<FeederCard, int>();
		wildcards = new Dictionary<Wildcard, int>();
		materials = new Dictionary<CraftingMaterial, int>();
		tickets = 0;

		foreach (RewardContainer c in GetComponents<RewardContainer>())
		{
			if (c.IsCard() && c.card != null)
			{
				Add(cards, c.card, c.quantity);
			}
			else if (c.IsFeederCard() && c.feederCard != null)
			{
				Add(feeders, c.feederCard, c.quantity);
			}
			else if (c.IsWildcard() && c.wildcard != null)
			{
				Add(wildcards, c.wildcard, c.quantity);
			}
			else if (c.IsBasicReward() && c.basicReward != null)
			{
				if (c.basicReward.IsCraftingMaterialReward() && c.basicReward.craftingMaterial != null)
				{
					Add(materials, c.basicReward.craftingMaterial, c.basicReward.GetReward() * c.quantity);
				}
				else if (c.basicReward.rewardType == Reward.RewardType.RaidKey)
				{
					tickets += c.basicReward.GetReward() * c.quantity;
				}
			}
		}
	}

	private static void Add<T>(Dictionary<T, int> dictionary, T key, int amount)
	{
		int current;
		dictionary.TryGetValue(key, out current);
		dictionary[key] = current + amount;
	}

	/// <summary>
	/// The hero the offer is about: the one it gives, else the first one shown; null for none.
	/// </summary>
	public string GetFlavourArchetypeId()
	{
		ArchetypeReward reward = GetComponent<ArchetypeReward>();
		if (reward != null && reward.archetype != null)
		{
			return reward.archetype.Id;
		}
		return archetypes.Count > 0 && archetypes[0] != null ? archetypes[0].Id : null;
	}

	#endregion

	/// <summary>
	/// The server validates the receipt (buy_special_offer) and answers { added_cards }; the
	/// content is then given under "special_offer" and shown.
	/// </summary>
	public override void OnPurchase(GooglePurchase transaction)
	{
		Analytics.OnNavAction("store", "special_offer", Singleton<Shop>.Instance.NavActionOrigin, "start_purchase " + name.Replace("(Clone)", string.Empty));

		var command = BuildCommand("buy_special_offer", transaction);

		var packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			// Closes the connecting overlay opened for the purchase.
			Singleton<ConnectingUI>.Instance.Pop();
			Debug.Log("Server  response: " + response);

			JObject resp = (response as JArray)[0]["resp"] as JObject;
			List<Card.CardPersistence> added_cards = new List<Card.CardPersistence>();
			JArray added = resp["added_cards"] as JArray;
			if (added != null)
			{
				foreach (JToken card in added)
				{
					added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(card)));
				}
			}

			Singleton<ReceivedRewardsManager>.Instance.Clear(RewardCategory);
			foreach (RewardContainer c in GetComponents<RewardContainer>())
			{
				c.GiveReward(RewardCategory, true, added_cards);
			}

			ArchetypeReward archetype_reward = GetComponent<ArchetypeReward>();
			if (archetype_reward != null)
			{
				archetype_reward.GiveReward();
			}

			Singleton<Session>.Instance.Player.AddPurchasedOffer(Id);

			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict.Add("type", name.Replace("(Clone)", string.Empty));
			dict.Add("discount_percent", isDiscountedOffer ? discountPercentage : 0);
			dict.Add("promotion_percent", isPromotion ? promotionPercentage : 0);
			dict.Add("context_of_offer", "special_offer");
			dict.Add("hard_currency_change", Gems);
			dict.Add("soft_currency_change", Gold);
			KongregateAPI.GetAPI().Analytics.FinishPurchase("SUCCESS", transaction.originalJson, dict, transaction.signature);
			Analytics.PurchaseSuccess(transaction.originalJson, iap);

			GoogleIAB.consumeProduct(transaction.productId);

			Analytics.OnNavAction("store", "special_offer", Singleton<Shop>.Instance.NavActionOrigin, "complete_purchase " + name.Replace("(Clone)", string.Empty));

			// A bought offer stops running.
			Singleton<Shop>.Instance.ActiveSpecialOffers.Remove(Id);
			Shop.Ready = true;

			if (Singleton<SpecialOfferController>.Instance != null && Singleton<SpecialOfferController>.Instance.IsActive())
			{
				Singleton<SpecialOfferController>.Instance.Deactivate();
			}

			ShowRewards();
			Singleton<Shop>.Instance.Pull();
			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	private void ShowRewards()
	{
		if (Singleton<Globals>.Instance.specialOfferRewardsUIPrefab == null || Singleton<FrontEnd>.Instance == null)
		{
			Singleton<ReceivedRewardsManager>.Instance.Clear(RewardCategory);
			return;
		}

		GameObject go = Instantiate(Singleton<Globals>.Instance.specialOfferRewardsUIPrefab);
		RewardsReceivedUI rewards_ui = go.GetComponent<RewardsReceivedUI>();
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
		if (rewards_ui)
		{
			rewards_ui.GenerateUI(RewardCategory);
			rewards_ui.SetupDismissButtons(() => Destroy(go));
		}
		Singleton<ReceivedRewardsManager>.Instance.Clear(RewardCategory);
	}
}

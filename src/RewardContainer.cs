using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One prize of a reward table (daily login days, bounties, store items, onboarding, guild-war
/// wheels): a quantity of a plain reward, a card (loaded or on demand), a feeder card, a wildcard,
/// or a random reward set that the server resolves. The server decides which container is won and
/// grants it on its side; the client then gives the same prize locally.
/// </summary>
public class RewardContainer : MonoBehaviour, IConfigResource
{
	[SerializeField] private ConfigId configId;

	public RewardContainerType type;

	/// <summary>How many times the content is given.</summary>
	public int quantity = 1;

	public Reward basicReward;
	public Card card;
	public OnDemandCard onDemandCard;
	public FeederCard feederCard;
	public Wildcard wildcard;
	public RandomRewardSet randomRewardSet;

	private class RewardContainerConfig : ConfigBase
	{
		public RewardContainerType type;
		public int quantity;
		public string basicReward;
		public string card;
		public OnDemandConfigResource.OnDemandConfigResourceConfig onDemandCard;
		public string feederCard;
		public string wildcard;
		public string randomRewardSet;

		public RewardContainerConfig()
		{
			basicReward = string.Empty;
			card = string.Empty;
			feederCard = string.Empty;
			wildcard = string.Empty;
			randomRewardSet = string.Empty;
		}
	}

	#region IConfigResource
	public string Id
	{
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	/// <summary>Only the reference that matches the type is saved.</summary>
	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new RewardContainerConfig();
		}

		RewardContainerConfig config = o as RewardContainerConfig;
		config.type = type;
		config.quantity = quantity;
		switch (type)
		{
			case RewardContainerType.Reward:
				config.basicReward = ConfigBase.Save(basicReward);
				break;
			case RewardContainerType.Card:
				config.card = ConfigBase.Save(card);
				break;
			case RewardContainerType.OnDemandCard:
				config.onDemandCard = onDemandCard != null ? onDemandCard.GetConfig() : null;
				break;
			case RewardContainerType.FeederCard:
				config.feederCard = ConfigBase.Save(feederCard);
				break;
			case RewardContainerType.Wildcard:
				config.wildcard = ConfigBase.Save(wildcard);
				break;
			case RewardContainerType.RandomRewardSet:
				config.randomRewardSet = ConfigBase.Save(randomRewardSet);
				break;
		}
	}

	public void LoadConfig(object o)
	{
		RewardContainerConfig config = o as RewardContainerConfig;
		type = config.type;
		quantity = config.quantity;
		switch (type)
		{
			case RewardContainerType.Reward:
				basicReward = ConfigBase.Load<Reward>(config.basicReward);
				break;
			case RewardContainerType.Card:
				card = ConfigBase.Load<Card>(config.card);
				break;
			case RewardContainerType.OnDemandCard:
				if (config.onDemandCard != null)
				{
					onDemandCard = new OnDemandCard();
					onDemandCard.Initialise(config.onDemandCard);
				}
				break;
			case RewardContainerType.FeederCard:
				feederCard = ConfigBase.Load<FeederCard>(config.feederCard);
				break;
			case RewardContainerType.Wildcard:
				wildcard = ConfigBase.Load<Wildcard>(config.wildcard);
				break;
			case RewardContainerType.RandomRewardSet:
				randomRewardSet = ConfigBase.Load<RandomRewardSet>(config.randomRewardSet);
				break;
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<RewardContainerConfig>(this, false);
		}
	}
	#endregion

	public bool IsBasicReward() { return type == RewardContainerType.Reward; }

	public bool IsCard() { return type == RewardContainerType.Card; }

	public bool IsOnDemandCard() { return type == RewardContainerType.OnDemandCard; }

	public bool IsFeederCard() { return type == RewardContainerType.FeederCard; }

	public bool IsWildcard() { return type == RewardContainerType.Wildcard; }

	public bool IsRandomRewardSet() { return type == RewardContainerType.RandomRewardSet; }

	/// <summary>
	/// Gives the content quantity times. Cards use the server's records in added_cards (one per
	/// copy, consumed as used); without records they are added as new collection cards. An
	/// on-demand card that is not loaded yet is given once it has loaded. Random reward sets are
	/// resolved by the server and given by the caller, so they give nothing here. on_given runs
	/// once everything is given.
	/// </summary>
	public void GiveReward(string giver, bool countTowardsQuests, List<Card.CardPersistence> added_cards, Action on_given = null)
	{
		switch (type)
		{
			case RewardContainerType.Reward:
				if (basicReward)
				{
					// The server granted the container, so the reward is only credited locally.
					basicReward.Give(giver, basicReward.GetReward() * quantity, countTowardsQuests);
				}
				break;

			case RewardContainerType.Card:
				GiveRewardCard(card, giver, quantity, added_cards);
				break;

			case RewardContainerType.OnDemandCard:
				if (onDemandCard == null)
				{
					Debug.LogError("Reward container " + name + " has no on-demand card");
					break;
				}
				if (!onDemandCard.IsLoaded)
				{
					StartCoroutine(GiveOnDemandCardWhenLoaded(giver, countTowardsQuests, added_cards, on_given));
					return;
				}
				GiveRewardCard(onDemandCard.GetReference().GetComponent<Card>(), giver, quantity, added_cards);
				break;

			case RewardContainerType.FeederCard:
				if (feederCard)
				{
					Singleton<Session>.Instance.Player.AddFeederCard(feederCard, false, quantity, false);
					Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward(giver, feederCard, quantity);
					Analytics.OnGiveFeederCardReward(feederCard, quantity, giver);
				}
				break;

			case RewardContainerType.Wildcard:
				if (wildcard)
				{
					Singleton<Session>.Instance.Player.AddWildcard(wildcard, false, quantity);
					Singleton<ReceivedRewardsManager>.Instance.AddWildcardReward(giver, wildcard, quantity);
				}
				break;

			case RewardContainerType.RandomRewardSet:
				Debug.LogWarning("Random reward set " + name + " is resolved by the server; nothing given here");
				break;
		}

		if (countTowardsQuests && (IsCard() || IsOnDemandCard()))
		{
			Singleton<QuestManager>.Instance.OnRefreshCardCount();
		}

		if (on_given != null)
		{
			on_given();
		}
	}

	private IEnumerator GiveOnDemandCardWhenLoaded(string giver, bool countTowardsQuests, List<Card.CardPersistence> added_cards, Action on_given)
	{
		yield return onDemandCard.Load(this);
		GiveReward(giver, countTowardsQuests, added_cards, on_given);
	}

	/// <summary>
	/// Adds quantity copies of a card to the collection and files them under the giver. Each copy
	/// takes the first server record for this card from added_cards (and removes it); a copy the
	/// server has no record for is logged and skipped. With no record list at all, the copies are
	/// added as new cards.
	/// </summary>
	public static void GiveRewardCard(Card card, string giver, int quantity, List<Card.CardPersistence> added_cards)
	{
		if (card == null)
		{
			Debug.LogError("No card to give to " + giver);
			return;
		}

		int given = 0;
		for (int i = 0; i < quantity; i++)
		{
			if (added_cards != null)
			{
				Card.CardPersistence p = added_cards.Find(x => x.configId == card.Id);
				if (p == null)
				{
					Debug.LogError("Card " + card.Id + " hasn't been added server side - skipping");
					continue;
				}
				Singleton<Session>.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card, p);
				added_cards.Remove(p);
			}
			else
			{
				Singleton<Session>.Instance.Player.AddCardToCollection(card, false);
			}

			Singleton<ReceivedRewardsManager>.Instance.AddCardReward(giver, card);
			given++;
		}

		if (given > 0)
		{
			Analytics.OnGiveCardReward(card, given, giver);
		}
	}

	/// <summary>
	/// A view of the prize for reward lists (small icon, or card sized when large), showing the
	/// quantity when asked. Returns null when the prize cannot be shown yet (an on-demand card not
	/// loaded).
	/// </summary>
	public GameObject CreateRewardGO(bool showQuantity = true, bool large = false)
	{
		switch (type)
		{
			case RewardContainerType.Reward:
				if (basicReward == null)
				{
					return null;
				}
				if (basicReward.IsCraftingMaterialReward() && basicReward.craftingMaterial != null)
				{
					return RewardCollection.CreateMaterialGO(basicReward.craftingMaterial, showQuantity, large, basicReward.GetReward() * quantity);
				}
				return RewardCollection.CreateGenericRewardGO(basicReward.rewardType, showQuantity, large, basicReward.GetReward() * quantity);

			case RewardContainerType.Card:
				return card ? RewardCollection.CreateCardGO(card, card.CardRarity, showQuantity, large, quantity) : null;

			case RewardContainerType.OnDemandCard:
				if (onDemandCard == null || !onDemandCard.IsLoaded)
				{
					Debug.LogWarning("On-demand card of " + name + " is not loaded; it cannot be shown yet");
					return null;
				}
				Card loaded = onDemandCard.GetReference().GetComponent<Card>();
				return RewardCollection.CreateCardGO(loaded, loaded.CardRarity, showQuantity, large, quantity);

			case RewardContainerType.FeederCard:
				return feederCard ? RewardCollection.CreateFeederCardGO(feederCard, showQuantity, large, quantity) : null;

			case RewardContainerType.Wildcard:
				return wildcard ? RewardCollection.CreateWildcardGO(wildcard, showQuantity, large, quantity) : null;

			case RewardContainerType.RandomRewardSet:
				if (randomRewardSet == null)
				{
					return null;
				}
				int amount = randomRewardSet.Quantity * quantity;
				switch (randomRewardSet.RewardSet)
				{
					case RandomRewardSet.RewardSetType.BattleCard:
						// The card is unknown until won, so its rarity is shown.
						return RewardCollection.CreateCardGO(null, randomRewardSet.Rarity, showQuantity, large, amount);
					case RandomRewardSet.RewardSetType.BoosterCard:
						return RewardCollection.CreateRarityRewardGO(randomRewardSet.Rarity, showQuantity, amount);
					default:
						return RewardCollection.CreateGenericRewardGO(Reward.RewardType.CraftingMaterial, showQuantity, large, amount);
				}
		}

		return null;
	}
}

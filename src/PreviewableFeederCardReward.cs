using UnityEngine;
using Rand = System.Random;       //Avoids the ambiguity with UnityEngine.Random
using System.Linq;
using System.Collections.Generic;

public partial class PreviewableFeederCardReward : MonoBehaviour, IConfigResource
{
	//============For Editor Only==============
	//For (!hidden)
	bool IsNotSpecific()
	{
		return !giveSpecificCard;
	}

	bool IsSpecific()
	{
		return giveSpecificCard;
	}
	//=========================================

	[SerializeField] private ConfigId configId;

	/// <summary>Give this exact feeder card rather than a random one of the rarity.</summary>
	public bool giveSpecificCard;

	public FeederCard card;

	public Card.ECardRarity rarity;

	public int quantity = 1;

	[System.Serializable]
	private class PreviewableFeederCardRewardConfig : ConfigBase
	{
		public Card.ECardRarity rarity;
		public string card;
		public int quantity;
		public bool giveSpecificCard;

		public PreviewableFeederCardRewardConfig() 
		{ 
			card = string.Empty; 
		}
	}

	/// <summary>
	/// IConfigResource interface
	/// Creates a config of this PreviewableFeederCardReward item.
	/// </summary>
	/// <param name="o">O.</param>
	public void GetConfig(ref ConfigBase o)
	{
		o = new PreviewableFeederCardRewardConfig();

		PreviewableFeederCardRewardConfig config = o as PreviewableFeederCardRewardConfig;

		config.rarity = rarity;

		if (card != null)
		{
			config.card = card.Id;
		}
		config.quantity = quantity;
		config.giveSpecificCard = giveSpecificCard;

	}

	public void LoadConfig(object o)
	{
		PreviewableFeederCardRewardConfig config = o as PreviewableFeederCardRewardConfig;

		rarity = config.rarity;
		quantity = config.quantity;
		giveSpecificCard = config.giveSpecificCard;


		// The lookup uses only the loaded resources. There is no on-demand load, so a missing card
		// just logs an error and card stays null.
		if (config.card != string.Empty)
		{
			card = ConfigResourceManager.Instance.GetResource<FeederCard>(config.card);

			if (card == null)
			{
				Debug.LogError("Unable to find feeder card with id " + config.card);
			}
		}
	}
	//========================================

	public string Id { get { return configId != null ? configId.Value : null; } }

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<PreviewableFeederCardRewardConfig>(this, false);
		}
	}
	//==========================================

	public void GiveReward(string giver)
	{
		//This is the selected Card to be given.
		FeederCard card_to_give = null;
		//A specific card is set
		if (giveSpecificCard)
		{
			card_to_give = card;
		}
		else //When no specific cards are selected (Default == None)
		{
			//Global random, for some more randomness
			Rand rnd = new Rand();
			//All available feeder cards in CM-ResourceManager
			List<FeederCard> available_cards = ConfigResourceManager.Instance.GetResources<FeederCard>();
			//In FeederCards list in Shop, which cards are excluded from Random Rewards (Contains function), removes all cards in feederCardsToExclude list, from the main feeder cards list
			available_cards.RemoveAll(delegate (FeederCard x) { return Singleton<Shop>.Instance.feederCardsToExclude.Contains(x); });
			//Orders everything randomly
			available_cards = available_cards.OrderBy(x => rnd.Next()).ToList();

			//Picks the first card of the requested rarity
			card_to_give = available_cards.Find(delegate (FeederCard x) { return x.rarity == rarity; });
		}

		if (card_to_give == null)
		{
			Debug.LogError("No feeder card available to give for rarity " + rarity.ToString());
			return;
		}

			// The random path drops the Shop's excluded feeder cards, shuffles the rest and takes
			// the first of the rarity. Each copy is recorded and added one at a time with a count
			// of 1.
			for (int i = 0; i < quantity; ++i)
			{
				Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward(giver, card_to_give, 1);
				Singleton<Session>.Instance.Player.AddFeederCard(card_to_give, true, 1, false);
			}

		// Reported once with the full quantity rather than once per copy.
		Analytics.OnGiveFeederCardReward(card_to_give, quantity, giver);
	}

	//For Debug Log.
	public string GetInfoString()
	{
		if (IsSpecific())
		{
			// This branch reads card directly, so it needs a card to be set.
			return string.Format("{1} = {0}", quantity, card.cardName.Localise());
		}
		else 
		return string.Format("{1} Feeder Cards = {0}", quantity, rarity.ToString());
	}
}

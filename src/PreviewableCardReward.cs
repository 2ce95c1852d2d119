using UnityEngine;
using Rand = System.Random;       //Avoids the ambiguity with UnityEngine.Random
using System.Linq;
using System.Collections;
using System.Collections.Generic;

public partial class PreviewableCardReward : MonoBehaviour, IConfigResource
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

	/// <summary>Give this exact card rather than a random shop card of the rarity.</summary>
	public bool giveSpecificCard;

	public Card card;

	public Card.ECardRarity rarity;

	public int quantity = 1;

	[System.Serializable]
	private class PreviewableCardRewardConfig : ConfigBase
	{
		public Card.ECardRarity rarity;
		public string card;
		public int quantity;
		public bool giveSpecificCard;

		public PreviewableCardRewardConfig() 
		{ 
			card = string.Empty; 
		}
	}

	/// <summary>
	/// IConfigResource interface
	/// Creates a config of this PreviewableCardReward item.
	/// </summary>
	/// <param name="o">O.</param>
	public void GetConfig(ref ConfigBase o)
	{
		o = new PreviewableCardRewardConfig();

		PreviewableCardRewardConfig config = o as PreviewableCardRewardConfig;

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
		PreviewableCardRewardConfig config = o as PreviewableCardRewardConfig;

		rarity = config.rarity;
		quantity = config.quantity;
		giveSpecificCard = config.giveSpecificCard;


		// An empty id means no specific card is configured, and the current card field is left as
		// it is.
		if (config.card != string.Empty)
		{
			card = ConfigResourceManager.Instance.GetResource<Card>(config.card);

			// The card is not among the loaded resources. It is loaded on demand, and card stays
			// null until that coroutine finishes.
			if (card == null)
			{
				OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<Card>(config.card);

				if (ocr != null)
				{
					StartCoroutine(LoadAndSetCard(ocr));
				}
			}
		}
	}

	System.Collections.IEnumerator LoadAndSetCard(OnDemandConfigResource ocr)
	{
		yield return ocr.Load(this);
		card = ocr.GetReference().GetComponent<Card>();
	}
	//========================================

	public string Id { get { return configId != null ? configId.Value : null; } }

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new component
	/// gets a fresh config id.
	/// </summary>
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
			ConfigPatchManager.Instance.ApplyConfigPatches<PreviewableCardRewardConfig>(this, false);
		}
	}
	//==========================================

	public void GiveReward(string giver)
	{
		//This is the selected Card to be given.
		Card card_to_give = null;
		//A specific card is set
		if (giveSpecificCard)
		{
			card_to_give = card;
		}
		else //When no specific cards are selected (Default == None)
		{
			//Global random, for some more randomness
			Rand rnd = new Rand();
			//All availableInShop hero deck cards, in random order
			List<Card> available_cards = CardManager.Instance.HeroDeckCards.FindAll(
					delegate (Card x) { return x.availableInShop; }).
					OrderBy(x => rnd.Next()).ToList();

			//Picks the first available card of the requested rarity
				card_to_give = available_cards.Find(delegate (Card x) { return x.CardRarity == rarity; });
		}

		// The random path shuffles the shop-available hero deck cards and takes the first one of
		// the rarity. It gets null when none has that rarity, and then no cards are added and no
		// analytics are sent.
		if (card_to_give != null)
		{
				// Each copy is added and recorded on its own. A quantity of 0 adds nothing but
				// still refreshes the card count and reports analytics.
				for (int i = 0; i < quantity; ++i)
				{
					Singleton<Session>.Instance.Player.AddCardToCollection(card_to_give, false);
					Singleton<ReceivedRewardsManager>.Instance.AddCardReward(giver, card_to_give);
				}
			Singleton<MissionManager>.Instance.OnRefreshCardCount();
			Analytics.OnGiveCardReward(card_to_give, quantity, giver);
		}
	}

	//For Debug Log.
	public string GetInfoString()
	{
		if (IsSpecific())
		{
			if (card)
			{
				return string.Format("{1} = {0}", quantity, card.Title.Localise());
			}
			else
			{
				return "Reward card not set!";
			}
		}
		else 
			return string.Format("{1} Cards = {0}", quantity, rarity.ToString());
	}
}

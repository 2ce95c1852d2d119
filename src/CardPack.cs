/*
 * A shop pack that vends cards. On top of ShopPack's settings it keeps the chance that a slot is
 * an action card and a minimum action card count, and it saves both in a CardPackConfig.
 * GetContent rolls how many action cards to aim for, takes shuffled rarities from GetRarities, and
 * fills each slot with either an equippable shop card or a feeder card of that rarity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class CardPack : ShopPack, IConfigResource
{

	/// <summary>
	/// The CardPackConfig is created before the base call so that ShopPack fills this derived
	/// object; if ShopPack made the config, the cast below would give null.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
        if (o == null)
        {
            o = new CardPackConfig();
        }

		base.GetConfig (ref o);

		CardPackConfig c = o as CardPackConfig;
		c.actionCardProbability = actionCardProbability;
		c.minimumActionCards = minimumActionCards;
	}

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CardPackConfig c = o as CardPackConfig;
        this.actionCardProbability = c.actionCardProbability;
        this.minimumActionCards = c.minimumActionCards;
    }

    private partial class CardPackConfig : ShopPackConfig
	{
		public float actionCardProbability;
		public int minimumActionCards;
    }

	/// <summary>Chance that each slot past the minimum is an action card rather than a feeder card.</summary>
	public float actionCardProbability;

	/// <summary>How many action cards the pack always holds.</summary>
	public int minimumActionCards;

    private void Awake()
    {
        this.ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardPackConfig>(this);
        }
    }

    /// <summary>
    /// Appends to the caller's lists, and any cards already in result_cards count toward the action
    /// card limit.
    /// </summary>
    public void GetContent (List<Card> result_cards, List<FeederCard> result_feeder_cards)
	{
		// The minimum counts up front and only the later slots are rolled: with quantity 5,
		// minimum 1 and probability 0.2, four rolls follow and the count ends between 1 and 5.
		int action_card_count = minimumActionCards;
		for (int i = minimumActionCards; i < this.quantity; ++i)
		{
			if (UnityEngine.Random.value < this.actionCardProbability)
			{
				++action_card_count;
			}
		}

		int minion_card_count = quantity - action_card_count;

		List<Card.ECardRarity> random_rarities = GetRarities ();
		System.Random r = new System.Random();

		// only vend cards the player doesn't have fully equipped for each hero
		List<Card> cards = Singleton<Shop>.Instance.Cards.FindAll( x => Singleton<Session>.Instance.Player.CanEquip(x) );
		List<FeederCard> feeder_cards = new List<FeederCard> (Singleton<ConfigResourceManager>.Instance.GetResources<FeederCard> ());

		foreach (Card.ECardRarity rarity in random_rarities)
		{
			// action_card_count caps the action cards, and a slot whose rarity has no equippable
			// card takes a feeder card instead. Picked cards stay in the list, so the same card
			// can be vended twice.
			if (result_cards.Count < action_card_count 
				&& cards.Find( x => x.CardRarity == rarity ) != null)
			{
				cards = cards.OrderBy (x => r.Next ()).ToList ();
				result_cards.Add (cards.Find( x => x.CardRarity == rarity ));
			}
			else
			{
				// Shuffling before Find picks a random feeder card of the rarity rather than the
				// first one listed.
				feeder_cards = feeder_cards.OrderBy (x => r.Next ()).ToList ();
				FeederCard feeder_card = feeder_cards.Find( x => x.rarity == rarity );
				// A null entry is still added when no feeder card has the rarity.
				result_feeder_cards.Add (feeder_card);
				if (feeder_card == null)
				{
					Debug.LogError ("Cannot find card of rarity " + rarity + " for pack " + this.name);
				}
			}

		}
	}

	public override string Description
	{
		get
		{
			string text = string.Format ( "SHOP_X_CARDS".Localise(), quantity );
			text += "\n" + GetRaritiesDescription ("card");
			if (minimumActionCards == 1)
			{
				text += "\n" + "Min 1 action card".Localise("SHOP_MIN_ONE_ACTION_CARD");
			}
			else if (minimumActionCards > 1)
			{
				text += "\n" + string.Format ("Min {0} action cards".Localise("SHOP_MIN_X_ACTION_CARDS"), minimumActionCards);
			}
			return text;
		}
	}
}

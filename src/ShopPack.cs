/*
 * The shared base for card and crafting material packs. It holds the price, quantity, per-rarity
 * chances and minimums, and the chance and range of raid tickets, dungeon keys and pit keys, and
 * copies them to and from a ShopPackConfig. GetRarities turns the minimums and chances into a
 * shuffled list with one rarity per slot, which subclasses use to fill packs.
 * GetRaritiesDescription turns the same lists into shop text.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract partial class ShopPack : MonoBehaviour, IConfigResource
{
	 protected partial class ShopPackConfig : ConfigBase
	 {
		 public string packName;
		 public int price;
		 public List<float> probabilities;
		 public int quantity;
		 public List<int> minimumOfRarity;
		 public float raidTicketsPercentageChance;
		 public int minRaidTickets;
		 public int maxRaidTickets;
		 public float dungeonKeysPercentageChance;
		 public int minDungeonKeys;
		 public int maxDungeonKeys;
		 public float pitKeysPercentageChance;
		 public int minPitKeys;
		 public int maxPitKeys;
     }

	[SerializeField]
	private ConfigId configId;

	public string packName;

	public int price;

	/// <summary>Chance of each rarity per random slot, indexed by (int)Card.ECardRarity.</summary>
	public List<float> probabilities = new List<float>();

	/// <summary>How many items the pack holds.</summary>
	public int quantity;

	/// <summary>Guaranteed count of each rarity, indexed by (int)Card.ECardRarity.</summary>
	public List<int> minimumOfRarity = new List<int>();

	public float raidTicketsPercentageChance;

	public int minRaidTickets;

	public int maxRaidTickets;

	public float dungeonKeysPercentageChance;

	public int minDungeonKeys;

	public int maxDungeonKeys;

	public float pitKeysPercentageChance;

	public int minPitKeys;

	public int maxPitKeys;

	/// <summary>
	/// The text shown under the pack's name: its contents and the chances of each rarity.
	/// </summary>
	public abstract string Description { get; }

	 /// <summary>
	 /// Lists are copied into the config, so later changes to the pack leave a saved config as it
	 /// was. A plain ShopPackConfig is made only when handed null; the subclasses pass their own
	 /// type in.
	 /// </summary>
	 public virtual void GetConfig(ref ConfigBase o)
	 {
         if (o == null)
         {
             o = new ShopPackConfig();
         }

		 ShopPackConfig c = o as ShopPackConfig;
		 c.packName = this.packName;
		 c.price = this.price;
		 c.probabilities = new List<float>(this.probabilities);
		 c.quantity = this.quantity;
		 c.minimumOfRarity = new List<int>(this.minimumOfRarity);
		 c.raidTicketsPercentageChance = this.raidTicketsPercentageChance;
		 c.minRaidTickets = this.minRaidTickets;
		 c.maxRaidTickets = this.maxRaidTickets;
		 c.dungeonKeysPercentageChance = this.dungeonKeysPercentageChance;
		 c.minDungeonKeys = this.minDungeonKeys;
		 c.maxDungeonKeys = this.maxDungeonKeys;
		 c.pitKeysPercentageChance = this.pitKeysPercentageChance;
		 c.minPitKeys = this.minPitKeys;
		 c.maxPitKeys = this.maxPitKeys;
	 }

    /// <summary>
    /// Both lists in the config must be non-null, because the List copy constructor throws on null.
    /// </summary>
    public virtual void LoadConfig(object o)
    {
        ShopPackConfig c = o as ShopPackConfig;
        this.packName = c.packName;
        this.price = c.price;
        this.probabilities = new List<float>(c.probabilities);
        this.minimumOfRarity = new List<int>(c.minimumOfRarity);
        this.quantity = c.quantity;
        this.raidTicketsPercentageChance = c.raidTicketsPercentageChance;
        this.minRaidTickets = c.minRaidTickets;
        this.maxRaidTickets = c.maxRaidTickets;
        this.dungeonKeysPercentageChance = c.dungeonKeysPercentageChance;
        this.minDungeonKeys = c.minDungeonKeys;
        this.maxDungeonKeys = c.maxDungeonKeys;
        this.pitKeysPercentageChance = c.pitKeysPercentageChance;
        this.minPitKeys = c.minPitKeys;
        this.maxPitKeys = c.maxPitKeys;
    }

    public string Id
    {
        get { return this.configId != null ? this.configId.Value : null; }
    }

	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	private void Reset()
	{
        this.ResetId();
	}

	// ----------------------------------------
	// Shared Code
	// ----------------------------------------

	protected List<Card.ECardRarity> GetRarities ()
	{
		List<Card.ECardRarity> random_rarities = new List<Card.ECardRarity>();

		// add the minimum rarities
		for (int i = minimumOfRarity.Count - 1; i >= 0; --i)
		{
			for (int j = 0; j < minimumOfRarity [i]; ++j)
			{
				random_rarities.Add ((Card.ECardRarity)i);
			}
		}

		// add all the random values
		for (int i = random_rarities.Count; i < quantity; ++i)
		{
			bool has_added = false;
			for (int j = probabilities.Count - 1; j >= 0; --j)
			{
				if (Random.value < probabilities[j])
				{
					random_rarities.Add ((Card.ECardRarity)j);
					has_added = true;
					break;
				}
			}
			// if none matched with their probabilities just add an uncommon
			if (!has_added)
			{
				random_rarities.Add (Card.ECardRarity.Uncommon);
			}
		}

		// scramble the rarities into shuffled_rarities
		List<Card.ECardRarity> shuffled_rarities = new List<Card.ECardRarity>();
		// Each pass draws a uniformly random remaining entry, so the guaranteed rarities end up
		// spread across the pack instead of sitting at the front.
		while (random_rarities.Count > 0)
		{
			int x = Random.Range (0, random_rarities.Count);
			shuffled_rarities.Add (random_rarities [x]);
			random_rarities.RemoveAt (x);
		}

		return shuffled_rarities;
	}

	protected string GetRaritiesDescription(string pack_type)
	{
		string description = string.Empty;
		bool has_minimum = false;
		bool need_to_add_new_line = false;
		// Walks from Mythic down to the rarity above Common, so both lists need an entry at each
		// of those indexes.
		for (int i = (int)Card.ECardRarity.Mythic; i > (int)Card.ECardRarity.Common; --i)
		{
			// need_to_add_new_line turns true after the first chance line, so only the rarest
			// non-zero chance is shown, as a truncated percent: 0.255 gives 25.
			if (probabilities[i] > 0f && !need_to_add_new_line)
			{
				description += string.Format(string.Format("SHOP_CHANCE_OF_{0}", ((Card.ECardRarity)i).ToString().ToUpper()).Localise(), (int)(probabilities[i] * 100));
				description += "\n";
				need_to_add_new_line = true;
			}
			// Likewise only the rarest non-zero minimum is shown. Its key joins rarity and pack
			// type, such as SHOP_MIN_ONE_<RARITY>_CARD for pack_type card, and no newline follows
			// it.
			if (minimumOfRarity[i] > 0 && !has_minimum)
			{
				if (minimumOfRarity[i] == 1)
				{
					description += string.Format("SHOP_MIN_ONE_{0}_{1}", ((Card.ECardRarity)i).ToString().ToUpper(), pack_type.ToUpper()).Localise();
				}
				else
				{
					description += string.Format(string.Format("SHOP_MIN_X_{0}_{1}", ((Card.ECardRarity)i).ToString().ToUpper(), pack_type.ToUpper()).Localise(), minimumOfRarity[i]);
				}
				has_minimum = true;
			}
		}

		return description;
	}
}

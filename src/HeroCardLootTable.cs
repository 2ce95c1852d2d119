/*
 * Holds the weighted card and wildcard entries that a hero card drop is picked from. It gives
 * their combined weight and whether a given rarity and card type can drop. The table's own config
 * carries no values; its entries save and patch themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public partial class HeroCardLootTable : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	/// <summary>The weighted card entries; each is a config resource of its own and saves its own values.</summary>
	public List<HeroCardLootTableItem> LootTableItems = new List<HeroCardLootTableItem>();

	/// <summary>The weighted wildcard entries, rolled against the same total as the card entries.</summary>
	public List<WildcardLootTableItem> WildcardTableItems = new List<WildcardLootTableItem>();

	public int CalculateTotalWeighting()
	{
		// For example, card weights 10 and 30 with a wildcard weight of 20 give 60; empty lists
		// give 0.
		return LootTableItems.Sum(x => x.Weight) + WildcardTableItems.Sum(x => x.Weight);
	}

	public bool CanDropCard(Card.ECardRarity rarity, Card.ECardType cardType)
	{
		// Looks only at card entries and ignores wildcards, weight and element, so an entry with
		// weight 0 still counts.
		return LootTableItems.Any(x => x.Rarity == rarity && x.CardType == cardType);
	}

	void Reset()
	{
		ResetId();
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	public void GetConfig(ref ConfigBase configBase)
	{ 
		// Creates a config object when none is passed in; the table writes nothing into it.
		if (configBase == null)
			configBase = new HeroCardLootTableConfig();

		var heroCardLootTableConfig = configBase as HeroCardLootTableConfig;
	}

	public void LoadConfig(System.Object configBase)
	{ 
		var heroCardLootTableConfig = configBase as HeroCardLootTableConfig;
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null;}
	}

	public void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HeroCardLootTableConfig>(this);
		}		
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}


	public class HeroCardLootTableConfig : ConfigBase
	{ 
		public HeroCardLootTableConfig()
		{

		}
	}
}

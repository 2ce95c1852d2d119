/*
 * Describes one weighted entry of a hero card loot table: the card type, rarity, weight and an
 * optional required element. GetConfig and LoadConfig copy the same five fields in each direction.
 * Awake applies any config patches, so patched values replace those set on the object.
 */
using System;
using UnityEngine;

public partial class HeroCardLootTableItem : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	public Card.ECardType CardType;

	public Card.ECardRarity Rarity;

	/// <summary>Relative chance of this entry against the table's total weighting.</summary>
	public int Weight;

	/// <summary>The element the card must have; only used when specificElement is set.</summary>
	public Card.ECardElement element;

	public bool specificElement;

	bool HasSpecificElement()
	{
		return specificElement;
	}
		
	/// <summary>
	/// Makes a new config when passed null, and otherwise fills the one given.
	/// </summary>
	public virtual void GetConfig(ref ConfigBase configBase)
	{ 
		if (configBase == null)
			configBase = new HeroCardLootTableItemConfig();

		var heroCardLootTableItemConfig = configBase as HeroCardLootTableItemConfig;

		heroCardLootTableItemConfig.cardType = CardType;
		heroCardLootTableItemConfig.rarity = Rarity;
		heroCardLootTableItemConfig.weight = Weight;
		heroCardLootTableItemConfig.element = element;
		heroCardLootTableItemConfig.specificElement = specificElement;
	}

	public virtual void LoadConfig(System.Object configBase)
	{ 
		var heroCardLootTableItemConfig = configBase as HeroCardLootTableItemConfig;

		CardType = heroCardLootTableItemConfig.cardType;
		Rarity = heroCardLootTableItemConfig.rarity;
		// A weight of 15 against a table total of 60 is one chance in four.
		Weight = heroCardLootTableItemConfig.weight;
		element = heroCardLootTableItemConfig.element;
		// element is loaded even when specificElement is false, where it has no effect.
		specificElement = heroCardLootTableItemConfig.specificElement;
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null;}
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset()
	{
		ResetId();
	}

	public void ApplyConfigPatches()
	{
		// Does nothing when no ConfigPatchManager instance exists, so the object keeps its own
		// values.
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HeroCardLootTableItemConfig>(this);
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public partial class HeroCardLootTableItemConfig : ConfigBase
	{ 
		public Card.ECardType cardType;
		public Card.ECardRarity rarity;
		public int weight;
		public Card.ECardElement element;
		public bool specificElement;

		public HeroCardLootTableItemConfig()
		{
			
		}
	}
}

using UnityEngine;

public partial class CraftingMaterial : MonoBehaviour, IConfigResource
{
	/// <summary>
	/// Evolution materials are spent evolving cards; hero crystals and hero runes (one kind per
	/// hero) unlock and upgrade hero abilities. HeroCrystal and HeroRune are the names the UI
	/// code uses. Packs index per-type tables by this order, which is a guess.
	/// </summary>
	public enum MaterialType
	{
		EvolutionMaterial,
		HeroMaterial,
		UniqueHeroMaterial,
		HeroCrystal = HeroMaterial,
		HeroRune = UniqueHeroMaterial
	}

	[SerializeField]
	private ConfigId configId;

	public string materialName;
	public Card.ECardRarity rarity;
	public MaterialType materialType;
	public Card.ECardElement element;
	/// <summary>
	/// Gold paid for each one used in an evolution.
	/// </summary>
	public int goldCostToUse;
	public int goldSalePrice;
	[SerializeField]
	private bool availableInShop;
	[SerializeField]
	private bool availableInRandomRewards;
	public OnDemandSprite onDemandUISprite;

	public bool AvailableInShop()
	{
		return availableInShop;
	}

	/// <summary>
	/// Random rewards also require shop availability. A material not in the shop never shows up in
	/// rewards, whatever its rewards flag says.
	/// </summary>
	public bool AvailableInRandomRewards()
	{
		return availableInRandomRewards && availableInShop;
	}

	// IConfigResource
	public void GetConfig(ref ConfigBase o)
	{
		// Any passed-in object is always replaced, unlike the GetConfig overrides that reuse a
		// non-null o.
		o = new CraftingMaterialConfig();
		var c = o as CraftingMaterialConfig;
		c.materialName = materialName;
		c.rarity = rarity;
		c.goldCostToUse = goldCostToUse;
		c.goldSalePrice = goldSalePrice;
		c.materialType = materialType;
		c.element = element;		
		c.availableInShop = availableInShop;
		c.availableInRandomRewards = availableInRandomRewards;
	}

	public void LoadConfig(object o)
	{
		var c = o as CraftingMaterialConfig;
		materialName = c.materialName;
		rarity = c.rarity;
		goldCostToUse = c.goldCostToUse;
		goldSalePrice = c.goldSalePrice;
		materialType = c.materialType;
		element = c.element;
		availableInShop = c.availableInShop;
		availableInRandomRewards = c.availableInRandomRewards;
	}

	public string Id
	{
		get
		{
			return configId != null ? configId.Value : null;
		}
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

	void Awake()
	{
	    ApplyConfigPatches();
	}

    public void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)            
            ConfigPatchManager.Instance.ApplyConfigPatches<CraftingMaterialConfig>(this);
    }	

	private partial class CraftingMaterialConfig : ConfigBase
	{
		public string materialName;
		public Card.ECardRarity rarity;
		public int goldCostToUse;
		public int goldSalePrice;
		public MaterialType materialType;
		public Card.ECardElement element;
		public bool availableInShop;
		public bool availableInRandomRewards;
	}

	public float EvolutionWeight
	{
		get 
		{
			// The rarity's int value indexes the weight array, so the array needs an entry for
			// every rarity.
			return CardManager.Instance.evolutionMaterialStatIncreaseWeights[(int)rarity];
		}
	}

	public override string ToString ()
	{
		return string.Format ("{0} : {1}", rarity, materialName.Localise ());		
	}
}

using UnityEngine;

/// <summary>
/// A pack of hero (action) cards drawn from a loot table. Opening one shows "open cards" rather
/// than the materials text.
/// </summary>
public class ShopHeroCardPack : BaseShopPack
{
	/// <summary>The cards the pack can give, with their weights.</summary>
	public HeroCardLootTable lootTable;

	/// <summary>Cards in one pack.</summary>
	public int cardsPerPack = 1;

	protected class ShopHeroCardPackConfig : BaseShopPackConfig
	{
		public string lootTable;
		public int cardsPerPack;
	}

	public override void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new ShopHeroCardPackConfig();
		}

		base.GetConfig(ref configBase);

		ShopHeroCardPackConfig config = configBase as ShopHeroCardPackConfig;
		config.lootTable = ConfigBase.Save(lootTable);
		config.cardsPerPack = cardsPerPack;
	}

	public override void LoadConfig(object configBase)
	{
		base.LoadConfig(configBase);

		ShopHeroCardPackConfig config = configBase as ShopHeroCardPackConfig;
		lootTable = ConfigBase.Load<HeroCardLootTable>(config.lootTable);
		cardsPerPack = config.cardsPerPack;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ShopHeroCardPackConfig>(this, false);
		}
	}

	public override string Description
	{
		get { return string.Format("SHOP_X_CARDS".Localise(), cardsPerPack); }
	}
}

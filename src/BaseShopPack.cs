using System.Collections.Generic;
using UnityEngine;

public abstract partial class BaseShopPack : MonoBehaviour, IConfigResource
{
	public bool IsFreePack()
	{
		return this.isFreePack;
	}

    /// <summary>
    /// Fills configBase when given; when null, a new BaseShopPackConfig is created and handed back
    /// through the ref.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BaseShopPackConfig();
        }

        BaseShopPackConfig config = configBase as BaseShopPackConfig;
        config.packName = PackName;
        config.price = Price;
        config.fragmentsPrice = FragmentsPrice;
        // Entries are appended to config.extraRewards and never cleared, so a reused config keeps
        // its earlier entries.
        foreach (ExtraReward item in this.extraRewards)
        {
            ExtraRewardConfig extraReward = new ExtraRewardConfig();

            // Only crafting material and premium time item rewards carry a payload; other types
            // save only type, chance and range.
            if (item.type == Reward.RewardType.CraftingMaterial)
            {
                extraReward.craftingMaterial = ConfigBase.Save(item.craftingMaterial);
            }
            else if (item.type == Reward.RewardType.PremiumTimeItem)
            {
                extraReward.premiumTimeItem = ConfigBase.Save(item.premiumTimeItem);
            }

            extraReward.type = item.type;
            extraReward.percentageChance = item.percentageChance;
            extraReward.min = item.min;
            extraReward.max = item.max;

            config.extraRewards.Add(extraReward);
        }
        config.order = order;
        config.isFreePack = isFreePack;
	    config.packFrequencyInSeconds = packFrequencyInSeconds;
    }

    public virtual void LoadConfig(object configBase)
    {
        // A config of another type makes this cast null, and the next line throws.
        BaseShopPackConfig config = configBase as BaseShopPackConfig;
        PackName = config.packName;
        Price = config.price;
        FragmentsPrice = config.fragmentsPrice;
        // Replaced rather than appended to, so loading twice does not duplicate rewards.
        extraRewards = new List<ExtraReward>();
        foreach (ExtraRewardConfig extraReward in config.extraRewards)
        {
            ExtraReward ex = new ExtraReward();
            ex.type = extraReward.type;
            if (ex.type == Reward.RewardType.CraftingMaterial)
            {
                ex.craftingMaterial = ConfigBase.Load<CraftingMaterial>(extraReward.craftingMaterial);
            }
            else if (ex.type == Reward.RewardType.PremiumTimeItem)
            {
                ex.premiumTimeItem = ConfigBase.Load<PremiumTimeItem>(extraReward.premiumTimeItem);
            }
            ex.percentageChance = extraReward.percentageChance;
            ex.min = extraReward.min;
            ex.max = extraReward.max;
            extraRewards.Add(ex);
        }
        order = config.order;
        isFreePack = config.isFreePack;
	    packFrequencyInSeconds = config.packFrequencyInSeconds;
    }

    [System.Serializable]
    public partial class ExtraReward
    {
        public bool IsCraftingMaterial()
        {
            return this.type == Reward.RewardType.CraftingMaterial;
        }

        public bool IsPremiumTimeItem()
        {
            return this.type == Reward.RewardType.PremiumTimeItem;
        }
    }

    public partial class ExtraRewardConfig
    {
    }

    public partial class BaseShopPackConfig : ConfigBase
    {
	    public BaseShopPackConfig()
	    {
            // Initialised here so GetConfig can Add to a fresh config, and so the string fields
            // start empty instead of null.
            extraRewards = new List<ExtraRewardConfig>();
            playerRequirements = string.Empty;
            recurrenceAvailability = string.Empty;
            timeIntervalLimit = string.Empty;
	    }
    }

    public string Id
    {
        // Null until ResetId has assigned a ConfigId.
        get { return this.configId != null ? this.configId.Value : null; }
    }

	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, which gives it a fresh
	/// id.
	/// </summary>
	private void Reset()
	{
        this.ResetId();
	}

	// ----------------------------------------
	// Shared Code
	// ----------------------------------------

	protected List<Card.ECardRarity> GetRarities()
	{
		return null;
	}

	protected string GetRaritiesDescription (string pack_type)
	{
		return null;
	}

	/// <summary>
	/// Patches are applied on Awake, so values are final before any Start runs.
	/// </summary>
	protected virtual void Awake()
	{
		this.ApplyConfigPatches();
	}
}

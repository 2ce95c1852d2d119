/*
 * Holds a shop pack's settings and extra rewards as a Unity component and converts them to and
 * from a BaseShopPackConfig. GetConfig fills a config and creates one when handed null, and
 * LoadConfig copies a config back onto the fields. Extra rewards travel as ExtraRewardConfig
 * entries, where the crafting material or premium time item is kept as the string from
 * ConfigBase.Save and restored with ConfigBase.Load. Awake applies any config patches from
 * ConfigPatchManager, and Reset gives a newly added component a fresh ConfigId.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract partial class BaseShopPack : MonoBehaviour, IConfigResource
{
	/// <summary>
	/// Which of the shop's stock pack images (ShopUI.PackSprites) a pack without its own sprite
	/// shows. The order follows the pack tiers of Shop.AvailableInPacks (a guess).
	/// </summary>
	public enum PackSpriteType
	{
		Bronze,
		Silver,
		Gold,
		Diamond
	}

	[SerializeField] private ConfigId configId;

	public string PackName;

	public int Price;

	public int FragmentsPrice;

	public PackSpriteType SpriteType;

	/// <summary>
	/// The pack's own image, streamed on demand; when unset ShopUI.PackSprites[SpriteType] is used.
	/// </summary>
	public OnDemandSprite sprite;

	public List<ExtraReward> extraRewards = new List<ExtraReward>();

	public int order;

	public bool isFreePack;

	/// <summary>How often a free pack can be claimed again.</summary>
	public int packFrequencyInSeconds;

	/// <summary>
	/// The text shown under the pack's name in its details box.
	/// </summary>
	public abstract string Description { get; }

	public bool IsFreePack()
	{
		return this.isFreePack;
	}

    /// <summary>
    /// A subclass can pass in its own config type so the cast below keeps its fields; when handed
    /// null this makes a plain BaseShopPackConfig. Rewards are appended to config.extraRewards, so
    /// a fresh config ends up with one entry per reward, in list order.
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
        foreach (ExtraReward item in this.extraRewards)
        {
            ExtraRewardConfig extraReward = new ExtraRewardConfig();

            // Only the reference that matches the reward type is saved; the other reference field
            // of the entry stays null.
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

    /// <summary>
    /// Expects a BaseShopPackConfig; any other object makes the cast yield null, and the first
    /// field read then throws.
    /// </summary>
    public virtual void LoadConfig(object configBase)
    {
        BaseShopPackConfig config = configBase as BaseShopPackConfig;
        PackName = config.packName;
        Price = config.price;
        FragmentsPrice = config.fragmentsPrice;
        // A new list replaces the old one, so loading twice does not stack rewards.
        extraRewards = new List<ExtraReward>();
        foreach (ExtraRewardConfig extraReward in config.extraRewards)
        {
            ExtraReward ex = new ExtraReward();
            ex.type = extraReward.type;
            // The type is set first because it decides which reference string is loaded.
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
        /// <summary>
        /// Decides which of the two item fields below applies; other reward types use neither.
        /// </summary>
        public Reward.RewardType type;

        public CraftingMaterial craftingMaterial;

        public PremiumTimeItem premiumTimeItem;

        public float percentageChance;

        public int min;

        public int max;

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
        public Reward.RewardType type;

        /// <summary>
        /// The ConfigBase.Save form of the material; it stays null unless type is CraftingMaterial.
        /// </summary>
        public string craftingMaterial;

        public string premiumTimeItem;

        public float percentageChance;

        public int min;

        public int max;
    }

    public partial class BaseShopPackConfig : ConfigBase
    {
        public string packName;

        public int price;

        public int fragmentsPrice;

        public List<ExtraRewardConfig> extraRewards;

        public int order;

        public bool isFreePack;

        public int packFrequencyInSeconds;

        public string playerRequirements;

        public string recurrenceAvailability;

        public string timeIntervalLimit;

	    /// <summary>
	    /// Starts the reward list empty so GetConfig can add to it, and sets the three strings to
	    /// empty rather than null.
	    /// </summary>
	    public BaseShopPackConfig()
	    {
            extraRewards = new List<ExtraRewardConfig>();
            playerRequirements = string.Empty;
            recurrenceAvailability = string.Empty;
            timeIntervalLimit = string.Empty;
	    }
    }

    /// <summary>
    /// Null when no ConfigId has been assigned; otherwise it is the id's stored value.
    /// </summary>
    public string Id
    {
        get { return this.configId != null ? this.configId.Value : null; }
    }

	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new pack gets
	/// a new ConfigId through ResetId.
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
	/// Patches are applied while the object wakes, before Start runs on it.
	/// </summary>
	protected virtual void Awake()
	{
		this.ApplyConfigPatches();
	}

	/// <summary>
	/// Subclasses with their own config type override this to patch through that type.
	/// </summary>
	public virtual void ApplyConfigPatches()
	{
		// Without a ConfigPatchManager instance, the pack keeps its serialized values.
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BaseShopPackConfig>(this, false);
		}
	}
}

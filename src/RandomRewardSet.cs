/*
 * A scene component describing one random reward: the kind of item picked, its rarity and how many
 * are given, tied to a serialized config id. On Awake it hands itself to the config patch manager,
 * if one exists, to apply RandomRewardSetConfig patches. GetConfig copies the three fields into
 * the nested config class and LoadConfig copies them back, so those fields must stay matched
 * between the component and RandomRewardSetConfig.
 */
using System;

using UnityEngine;

public partial class RandomRewardSet : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// The kind of thing the server picks at random when this set is granted.
    /// </summary>
    public enum RewardSetType
    {
        EvolutionMaterial,
        HeroRune,
        HeroCrystal,
        BoosterCard,
        BattleCard
    }

    [SerializeField] private ConfigId configId;

    public RewardSetType RewardSet;

    /// <summary>Rarity of the picked item.</summary>
    public Card.ECardRarity Rarity;

    /// <summary>How many of the picked item one set gives.</summary>
    public int Quantity = 1;

    public string Id
    {
        get
        {
            // Null when no config id has been assigned, otherwise the id's stored value.
            return this.configId != null ? this.configId.Value : null;
        }
    }

    #region Config Patching
    public void ResetId()
    {
        // Replaces the id object outright before resetting its value. Reset calls this, so a newly
        // added component gets its own id instead of sharing a copied one.
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    void Reset()
    {
        this.ResetId();
    }

    void Awake()
    {
        this.ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        // With no patch manager, the serialized values are kept as they are.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<RandomRewardSetConfig>(this, false);
        }
    }

    public void GetConfig(ref ConfigBase configBase)
    {
        // configBase must be null or a RandomRewardSetConfig. A null argument gets a new config,
        // and because it is passed by ref the caller receives that new object. A non-null one is
        // filled in place.
        if (configBase == null)
        {
            configBase = new RandomRewardSetConfig();
        }

        RandomRewardSetConfig config = configBase as RandomRewardSetConfig;
        config.rewardSet = this.RewardSet;
        config.rarity = this.Rarity;
        config.quantity = this.Quantity;
    }

    public void LoadConfig(System.Object configBase)
    {
        // Expects a RandomRewardSetConfig and copies its three fields straight over, the reverse
        // of GetConfig.
        RandomRewardSetConfig config = configBase as RandomRewardSetConfig;
        this.RewardSet = config.rewardSet;
        this.Rarity = config.rarity;
        this.Quantity = config.quantity;
    }

    public partial class RandomRewardSetConfig : ConfigBase
    {
        public RewardSetType rewardSet;
        public Card.ECardRarity rarity;
        public int quantity;
    }
    #endregion
}

/*
 * Describes one reward tier of a guild war event, either by a range of guild ranks or by a band of
 * the signed-up guilds' share, and lists the rewards it can give. GetConfig copies the six scalar
 * settings into a GuildWarEventRewardsTierConfig, and LoadConfig copies them back, so neither the
 * rewards list nor the id travels in that object. On Awake the component asks the
 * ConfigPatchManager, when one exists, to patch those settings. Display code then reads the title,
 * the bracket string and the first reward.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class GuildWarEventRewardsTier : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// Serialized so the id survives scene and prefab saves; Id reads it and ResetId replaces it.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    // Localisation key of the tier's title
    public string tierName = string.Empty;
    // Rank tier: one-based, inclusive guild ranks
    public int minRank;
    public int maxRank;
    // Percentage tier: share of the signed-up guilds
    public float minPercentage;
    public float maxPercentage;
    /// <summary>
    /// Chooses which pair of bounds GetTierSizeString uses; the other pair is ignored there.
    /// </summary>
    public bool isPercentage;
    // What the tier's reward wheel can give, best first
    public List<RewardContainer> rewards = new List<RewardContainer>();

    public bool IsRank()
    {
        return !isPercentage;
    }

    public bool IsPercentage()
    {
        return isPercentage;
    }

    #region IConfigResource implementation

    public string Id
    {
        // Null when no ConfigId has been assigned.
        get { return configId != null ? configId.Value : null; }
    }

    public void ResetId()
    {
        // A new ConfigId object is assigned before its value is reset, so any previous id object
        // is dropped rather than changed.
        configId = new ConfigId();
        configId.ResetValue();
    }

    public partial class GuildWarEventRewardsTierConfig : ConfigBase
    {
        public string tierName;
        public int minRank;
        public int maxRank;
        public float minPercentage;
        public float maxPercentage;
        public bool isPercentage;
    }

    /// <summary>
    /// With ref, a caller can pass null and get back a newly created config; a non-null config is
    /// reused and its six fields are overwritten.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new GuildWarEventRewardsTierConfig();
        }

        GuildWarEventRewardsTierConfig config_ = configBase as GuildWarEventRewardsTierConfig;

        config_.tierName = tierName;
        config_.minRank = minRank;
        config_.maxRank = maxRank;
        config_.minPercentage = minPercentage;
        config_.maxPercentage = maxPercentage;
        config_.isPercentage = isPercentage;
    }

    /// <summary>
    /// Inverse of GetConfig: only the six scalar fields are overwritten, and rewards keep their
    /// current contents.
    /// </summary>
    public void LoadConfig(object configBase)
    {
        GuildWarEventRewardsTierConfig config_ = configBase as GuildWarEventRewardsTierConfig;

        tierName = config_.tierName;
        minRank = config_.minRank;
        maxRank = config_.maxRank;
        minPercentage = config_.minPercentage;
        maxPercentage = config_.maxPercentage;
        isPercentage = config_.isPercentage;
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new tier gets
    /// a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        // When no patch manager instance exists, the tier keeps its serialized values.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GuildWarEventRewardsTierConfig>(this, false);
        }
    }

    #endregion

    public string GetTierSizeString()
    {
        if (isPercentage)
        {
            // A band starting at 0 uses the one-value format, so min 0 and max 10 passes only 10;
            // min 10 and max 25 passes both.
            if (minPercentage == 0)
            {
                return string.Format("GW_REWARD_TIER_BRACKET_01".Localise(), maxPercentage);
            }
            else
            {
                return string.Format("GW_REWARD_TIER_BRACKET_02".Localise(), minPercentage, maxPercentage);
            }
        }
        else
        {
            // Rank 1 to 1 prints "1"; rank 4 to 10 prints "4 - 10".
            if (minRank == maxRank)
            {
                return string.Format("{0}", minRank);
            }
            else
            {
                return string.Format("{0} - {1}", minRank, maxRank);
            }
        }
    }

    public string GetTierTitle()
    {
        return tierName.Localise();
    }

    public RewardContainer GetBestReward()
    {
        // Null for a missing or empty list; otherwise the first entry, which the field comment
        // says is the best.
        if (rewards == null || rewards.Count == 0)
            return null;

        return rewards[0];
    }
}

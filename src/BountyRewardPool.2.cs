/*
 * Saves and restores the pool's Rewards through a BountyRewardPoolConfig, and applies config
 * patches when the component wakes. GetConfig reuses the config it is given or creates one, then
 * writes Rewards through ConfigBase.Save. LoadConfig reads them back with ConfigBase.Load. Unity's
 * Reset gives the component a fresh id.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public partial class BountyRewardPool : MonoBehaviour, IConfigResource
{
    #region IConfigResource
    public string Id { get => configId?.Value; }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BountyRewardPoolConfig();
        }
        BountyRewardPoolConfig config = configBase as BountyRewardPoolConfig;
        config.rewardIds = ConfigBase.Save(Rewards);
    }

    public void LoadConfig(object configBase)
    {
        BountyRewardPoolConfig config = configBase as BountyRewardPoolConfig;
        Rewards = ConfigBase.Load<RewardContainer>(config.rewardIds);
    }

    void Reset()
    {
        ResetId();
    }
    #endregion

    [System.Serializable]
    public partial class BountyRewardPoolConfig : ConfigBase
    {
        public BountyRewardPoolConfig()
        {
            rewardIds = new List<string>();
        }
    }

    private void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        // When no ConfigPatchManager instance exists this is skipped, and the component keeps its
        // serialized values.
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BountyRewardPoolConfig>(this, false);
        }
    }
}

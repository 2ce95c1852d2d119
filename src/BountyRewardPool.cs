/*
 * Holds a configurable list of reward containers. The list is saved as resource ids through
 * BountyRewardPoolConfig and restored by LoadConfig, and config patches are applied when the
 * component wakes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BountyRewardPool : MonoBehaviour, IConfigResource
{
    [SerializeField]
    ConfigId configId;

    public string Id => configId == null ? null : configId.Value;

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// GetConfig saves these containers as ids, and LoadConfig replaces the whole list.
    /// </summary>
    public List<RewardContainer> Rewards = new List<RewardContainer>();

    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BountyRewardPoolConfig();
        }

        var config = configBase as BountyRewardPoolConfig;
        config.rewardIds = ConfigBase.Save(Rewards);
    }

    public void LoadConfig(object configBase)
    {
        var config = configBase as BountyRewardPoolConfig;
        this.Rewards = ConfigBase.Load<RewardContainer>(config.rewardIds);
    }

    [Serializable]
    public class BountyRewardPoolConfig : ConfigBase
    {
        public List<string> rewardIds = new List<string>();
    }

    /// <summary>
    /// Unity calls Reset when the component is added in the editor, which gives it a fresh id.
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
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BountyRewardPoolConfig>(this);
        }
    }
}

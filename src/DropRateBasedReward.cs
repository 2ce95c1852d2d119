/*
 * Generic base for rewards that draw from a weighted list of T. The runtime list dropRates is not
 * serialized by Unity. Around serialization it is mirrored into the parallel rewards and weights
 * lists. The config round-trip stores each reward by Id with its weight and resolves the Ids back
 * through ConfigResourceManager. GiveReward rolls the overall drop chance, makes a random number
 * of weighted picks, counts them per reward and hands the counts to the subclass's abstract
 * GiveReward.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public abstract partial class DropRateBasedReward<T> : MonoBehaviour, IConfigResource, ISerializationCallbackReceiver where T : MonoBehaviour, IConfigResource {
    [SerializeField] private ConfigId configId;

    /// <summary>Percent chance (before the player's loot multiplier) that anything drops at all.</summary>
    public float probability = 100f;

    /// <summary>Fewest and most picks made from the drop rates when the reward drops.</summary>
    public int min = 1;
    public int max = 1;

    /// <summary>The weighted choices; kept through the rewards/weights lists when serialized.</summary>
    [NonSerialized]
    public List<DropRate> dropRates = new List<DropRate>();

    /// <summary>
    /// Parallel serialized lists: rewards[i] pairs with weights[i]. They exist only to carry
    /// dropRates through Unity serialization.
    /// </summary>
    [SerializeField] private List<T> rewards = new List<T>();
    [SerializeField] private List<float> weights = new List<float>();

    /// <summary>
    /// Returns the serialized list, which matches dropRates only as of the last serialize or
    /// deserialize.
    /// </summary>
    public List<T> Rewards {
        get { return rewards; }
    }

    public List<string> GetInfoStrings()
    {
        List<string> ret = new List<string>();
        ret.Add("Probability = " + probability);
        foreach (DropRate dropRate in dropRates)
        {
            // Uses the Unity object truth test, so null or destroyed rewards are left out of the
            // listing.
            if (dropRate.reward)
            {
                ret.Add(dropRate.weight + " - " + dropRate.reward.ToString());
            }
        }

        return ret;
    }

    public void OnBeforeSerialize() {
        // Rebuilt from scratch each time, so removed drop rates do not linger. Null rewards are
        // kept so the pairing with weights stays aligned.
        rewards = new List<T>();
        weights = new List<float>();

        foreach (DropRate rate in dropRates) {
            weights.Add(rate.weight);
            rewards.Add(rate.reward);
        }
    }

    public void OnAfterDeserialize() {
        // The list is cleared before the count check, so on a mismatch the component ends up with
        // no drop rates at all.
        dropRates = new List<DropRate>();

        if (rewards.Count != weights.Count) {
            Debug.LogError("Something's gone badly wrong: drop rate reward has not the right amount of weights VS rewards");
            return;
        }

        for (int i = 0; i < weights.Count; i++) {
            DropRate rate = new DropRate();
            rate.reward = rewards[i];
            rate.weight = weights[i];
            dropRates.Add(rate);
        }
    }

    public virtual void GetConfig(ref ConfigBase o) {
        // A subclass may pass in its own derived config, so the base config is created only when o
        // is null.
        if (o == null) {
            o = new DropRateBasedRewardConfig();
        }

        DropRateBasedRewardConfig config = o as DropRateBasedRewardConfig;
        config.min = min;
        config.max = max;
        config.probability = probability;

        foreach (DropRate dropRate in dropRates) {
            DropRateConfig rateConfig = new DropRateConfig();

            // Null rewards are logged and left out, so the saved list can be shorter than
            // dropRates.
            if (dropRate.reward == null) {
                Debug.LogError("NULL reward in " + name);
                continue;
            }

            rateConfig.reward = dropRate.reward.Id;
            rateConfig.weight = dropRate.weight;
            config.dropRates.Add(rateConfig);
        }
    }

    public virtual void LoadConfig(object o) {
        DropRateBasedRewardConfig config = o as DropRateBasedRewardConfig;
        min = config.min;
        max = config.max;
        probability = config.probability;

        // Ids that ConfigResourceManager cannot find are logged and dropped, so the loaded list
        // can be shorter than the config.
        dropRates.Clear();
        foreach (DropRateConfig dropRateConfig in config.dropRates) {
            T m = Singleton<ConfigResourceManager>.Instance.GetResource<T>(dropRateConfig.reward);

            if (m == null) {
                Debug.LogError("Can't find " + typeof(T) + " with id " + dropRateConfig.reward);
            } else {
                DropRate rate = new DropRate();
                rate.reward = m;
                rate.weight = dropRateConfig.weight;
                dropRates.Add(rate);
            }
        }
    }

    //-----
    // IConfigResource implementation
    //-----

    public string Id {
        get {
            return configId != null ? configId.Value : null;
        }
    }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    private void Reset() {
        ResetId();
    }

    private void Awake() {
        ApplyConfigPatches();
    }

    //-------------------------------------------------------------------------
    // Debug
    //-------------------------------------------------------------------------

    public virtual void ApplyConfigPatches() {
        if (Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DropRateBasedRewardConfig>(this, false);
        }
    }

    public void GiveReward(string giver) {
        // With no drop rates, nothing is given, not even the probability roll.
        if (dropRates.Count <= 0) {
            Debug.LogError("No drop rates defined in " + typeof(T) + " reward " + name);
            return;
        }

        float rand = UnityEngine.Random.value;
        // Random.value lies in 0..1 and is compared to the percent chance scaled by the loot
        // multiplier. For example, probability 50 with multiplier 1.5 gives 0.75, so the reward
        // drops when rand is below 0.75. A probability of 0 never drops.
        if (rand >= probability * Singleton<Session>.Instance.Player.LootMultiplier / 100.0f){
            return;
        }

        // The int Range excludes its upper bound, hence the +1. With min 1 and max 3 this yields
        // 1, 2 or 3 picks.
        int amount = UnityEngine.Random.Range(min, max + 1);

        float totalWeight = 0;
        foreach (DropRate dropRate in dropRates) {
            totalWeight += dropRate.weight;
        }

        // Counts are keyed by reward, so repeated picks add up, and two entries holding the same
        // reward merge into one key.
        Dictionary<T, int> rewards = new Dictionary<T, int>();

        for (int i = 0; i < amount; i++) {
            bool found = false;

            // Each pick subtracts weights in order until the remainder reaches zero. With weights
            // 2, 3 and 5 (total 10) and a roll of 4.0: 4−2=2, then 2−3=−1, so the second entry is
            // chosen.
            float randomWeight = UnityEngine.Random.value * totalWeight;
            foreach (DropRate dropRate in dropRates) {
                randomWeight -= dropRate.weight;

                if (randomWeight <= 0) {
                    if (!rewards.ContainsKey(dropRate.reward)) {
                        rewards[dropRate.reward] = 0;
                    }
                    rewards[dropRate.reward] += 1;
                    found = true;
                    break;
                }
            }

            // Make sure at least one reward is cool
            if (!found) {
                // Float rounding can leave a small positive remainder after the last entry. In
                // that case the last drop rate takes the pick, so every pick is counted.
                if (!rewards.ContainsKey(dropRates[dropRates.Count - 1].reward)) {
                    rewards[dropRates[dropRates.Count - 1].reward] = 0;
                }
                rewards[dropRates[dropRates.Count - 1].reward] += 1;
            }
        }

        GiveReward(giver, rewards);
    }

    //-----
    // Sub classes
    //-----

    [Serializable]
    public partial class DropRate {
        public T reward;
        public float weight;
    }

    [Serializable]
    public partial class DropRateConfig {
        public string reward;
        public float weight;
    }

    /// <summary>
    /// Credits the picked rewards (reward -> count) to the player under the giver's category.
    /// </summary>
    protected abstract void GiveReward(string giver, Dictionary<T, int> rewards);

    //-----
    // Private
    //-----

    protected partial class DropRateBasedRewardConfig : ConfigBase {
        public int min;
        public int max;
        public float probability;
        public List<DropRateConfig> dropRates;

        /// <summary>
        /// Starting with an empty list lets GetConfig append drop rates without a null check.
        /// </summary>
        public DropRateBasedRewardConfig() {
            dropRates = new List<DropRateConfig>();
        }
    }
}

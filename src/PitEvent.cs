using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One King's Arena event, loaded on demand by id: its name, the cards it features, the score
/// milestones that pay out as the player's points grow and, for a tournament, the rewards paid by
/// final rank.
/// </summary>
public class PitEvent : MonoBehaviour, IConfigResource
{
    public class PitEventConfig : ConfigBase
    {
        public string eventName;
        public List<string> cards;

        public PitEventConfig()
        {
            eventName = string.Empty;
            cards = new List<string>();
        }
    }

    /// <summary>
    /// Tournament rewards by final rank. Each RankedReward child is a tier, best first; tier i
    /// covers the one-based ranks after tierLastRanks[i - 1] up to tierLastRanks[i].
    /// </summary>
    public class RankedRewardTable : MonoBehaviour
    {
        public List<int> tierLastRanks = new List<int>();
        public string rewardCategory = "arena_ranked";

        private List<RankedReward> rankedRewards;

        public List<RankedReward> RankedRewards
        {
            get
            {
                if (rankedRewards == null)
                {
                    rankedRewards = new List<RankedReward>(GetComponentsInChildren<RankedReward>(true));
                }
                return rankedRewards;
            }
        }

        private int TierCount
        {
            get { return Mathf.Min(RankedRewards.Count, tierLastRanks.Count); }
        }

        /// <summary>
        /// Tier of a zero-based rank; -1 when unranked or ranked below the last tier.
        /// </summary>
        public int GetTierForRank(int rank)
        {
            if (rank < 0)
            {
                return -1;
            }

            for (int i = 0; i < TierCount; i++)
            {
                if (rank + 1 <= tierLastRanks[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// First zero-based rank of a tier; -1 for a tier that does not exist.
        /// </summary>
        public int GetRankForTier(int tier)
        {
            if (tier < 0 || tier >= TierCount)
            {
                return -1;
            }
            return tier == 0 ? 0 : tierLastRanks[tier - 1];
        }

        /// <summary>
        /// The tier's ranks for display, "#1" or "#4 - #10".
        /// </summary>
        public string GetTierSizeString(RankedReward reward)
        {
            int tier = RankedRewards.IndexOf(reward);
            if (tier < 0 || tier >= TierCount)
            {
                return string.Empty;
            }

            int first = GetRankForTier(tier) + 1;
            int last = tierLastRanks[tier];
            return first == last ? string.Format("#{0}", first) : string.Format("#{0} - #{1}", first, last);
        }

        /// <summary>
        /// Grants the reward of the tier holding rank and shows what was received; on_done runs
        /// when that screen is dismissed, or at once when the rank earned nothing.
        /// </summary>
        public void GiveReward(int rank, Action on_done)
        {
            int tier = GetTierForRank(rank);
            if (tier < 0)
            {
                if (on_done != null)
                {
                    on_done();
                }
                return;
            }

            Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
            RankedRewards[tier].GiveRewards(rewardCategory);

            MilestoneRewardsController controller = Singleton<Pit>.Instance.milestoneRewardsController;
            GameObject ui = Instantiate(controller.rewardsReceivedPrefab);
            ui.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            RewardsReceivedUI received = ui.GetComponent<RewardsReceivedUI>();
            received.GenerateUI(rewardCategory);
            received.SetupDismissButtons(() =>
            {
                Destroy(ui);
                if (on_done != null)
                {
                    on_done();
                }
            });
        }
    }

    [SerializeField]
    private ConfigId configId;

    // Localisation key of the event's name
    public string eventName = string.Empty;
    // Cards featured by the event
    public List<Card> cards = new List<Card>();
    // Score milestones, lowest score first; cloned under the event by InstantiateRewards
    public List<MilestoneReward> milestones = new List<MilestoneReward>();
    // Tournament reward table; null for an event without ranked rewards
    public RankedRewardTable rankedRewards;

    public List<Card> Cards { get { return cards; } }

    public List<MilestoneReward> Milestones { get; private set; }

    public RankedRewardTable RankedRewards { get; private set; }

    /// <summary>
    /// The score of the last milestone; no points count beyond it.
    /// </summary>
    public int MaxScore
    {
        get
        {
            List<MilestoneReward> list = Milestones ?? milestones;
            int max = 0;
            foreach (MilestoneReward m in list)
            {
                if (m != null)
                {
                    max = Mathf.Max(max, m.score);
                }
            }
            return max;
        }
    }

    // IConfigResource implementation
    public string Id { get { return configId != null ? configId.Value : null; } }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new PitEventConfig();
        }

        PitEventConfig config = o as PitEventConfig;
        config.eventName = eventName;
        config.cards = ConfigBase.Save<Card>(cards);
    }

    public void LoadConfig(object o)
    {
        PitEventConfig config = o as PitEventConfig;
        eventName = config.eventName;
        cards = ConfigBase.Load<Card>(config.cards);
    }

    private void Reset()
    {
        ResetId();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<PitEventConfig>(this);
        }
    }

    private void Awake()
    {
        ApplyConfigPatches();
    }

    /// <summary>
    /// Clones the milestone and ranked reward prefabs under this event, so rewarding works on the
    /// event's own copies. Called once, when Pit creates the event object.
    /// </summary>
    public void InstantiateRewards()
    {
        Milestones = new List<MilestoneReward>();
        foreach (MilestoneReward milestone in milestones)
        {
            GameObject go = Instantiate(milestone.gameObject);
            go.transform.SetParent(transform, false);
            Milestones.Add(go.GetComponent<MilestoneReward>());
        }
        Milestones.Sort((a, b) => a.score.CompareTo(b.score));

        RankedRewards = null;
        if (rankedRewards != null)
        {
            GameObject go = Instantiate(rankedRewards.gameObject);
            go.transform.SetParent(transform, false);
            RankedRewards = go.GetComponent<RankedRewardTable>();
        }
    }
}

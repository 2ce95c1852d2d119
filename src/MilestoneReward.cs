/*
 * A milestone reached at a stored score, which is the only field in its config. GiveRewards grants
 * every reward-type component on the same GameObject under one category. It then sends a single
 * server command listing the Reward ids and the wildcard container ids. The Contains methods
 * search those same components, so callers can ask whether a milestone offers a given material,
 * feeder card, wildcard or fragments.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public partial class MilestoneReward : MonoBehaviour, IConfigResource {
    [SerializeField] private ConfigId configId;

    /// <summary>The score (arena points, gauntlet dungeon, boss level) at which this milestone is reached.</summary>
    public int score;

    public virtual void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new MilestoneRewardConfig();
        }

        MilestoneRewardConfig config = o as MilestoneRewardConfig;
        config.score = score;
    }

    public virtual void LoadConfig(object o) {
        MilestoneRewardConfig config = o as MilestoneRewardConfig;
        score = config.score;
    }

    //-----
    // IConfigResource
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

    //-----
    // Debug
    //-----

    public virtual void ApplyConfigPatches() {
        if (Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<MilestoneRewardConfig>(this, false);
        }
    }

    public void GiveRewards(string reward_category, bool isBossLair = false) {
        List<string> rewardIds = new List<string>();

        // Reward components skip their own server notification. Their ids are collected so the
        // single command at the end reports them together.
        foreach (Reward r in Reward.GetSortedRewards(gameObject)) {
            rewardIds.Add(r.Id);
            r.GiveRewardWithoutNotifyingServer(reward_category, false, true);
        }

        // These components are given directly and do not appear in the command's id lists.
        foreach (PreviewableCardReward r in GetComponents<PreviewableCardReward>()) {
            r.GiveReward(reward_category);
        }

        foreach (PreviewableFeederCardReward r in GetComponents<PreviewableFeederCardReward>()) {
            r.GiveReward(reward_category);
        }

        foreach (CraftingMaterialReward r in GetComponents<CraftingMaterialReward>()) {
            r.GiveReward(reward_category);
        }

        foreach (PreviewableCraftingMaterialReward r in GetComponents<PreviewableCraftingMaterialReward>()) {
            r.GiveReward(reward_category);
        }

        // Every container is given, but only the wildcard ones are listed in the command.
        List<string> wildcardIds = new List<string>();
        foreach (RewardContainer c in GetComponents<RewardContainer>()) {
            if (c.IsWildcard()) {
                wildcardIds.Add(c.Id);
            }
            c.GiveReward(reward_category, false, null, null);
        }

        CommandManager.Command cmd = new CommandManager.Command();
        // The command name depends on isBossLair. The boss-lair form also sends the score and the
        // current boss event id, so BossLairManager must have a current event in that case.
        cmd.cmd = isBossLair ? "bosslair_give_milestone_rewards" : "give_milestone_rewards";
        cmd.args.Add("rewards", rewardIds);
        cmd.args.Add("wildcards", wildcardIds);
        //Package the bosslair details
        if(isBossLair) {
            cmd.args.Add("score", score);
            cmd.args.Add("bossEventId", Singleton<BossLairManager>.Instance.CurrBossEvent.eventId);
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        // The validator logs the response and accepts any reply.
        packet.validate = delegate(object command_response) {
            Debug.Log("Server  response: " + command_response);
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    public bool ContainsMaterial(CraftingMaterial m) {
        foreach (Reward r in Reward.GetSortedRewards(gameObject)) {
            // Matches by Id rather than by reference, so a different instance of the same material
            // still counts. Only direct Reward components are searched, not containers.
            if (r.rewardType == Reward.RewardType.CraftingMaterial && r.craftingMaterial.Id == m.Id) {
                return true;
            }
        }

        return false;
    }

    public bool ContainsFeederCard(GoToRelevantDungeonUI.FeederCardRequirements fcr) {
        foreach (PreviewableFeederCardReward r in GetComponents<PreviewableFeederCardReward>()) {
            // Without a specific rarity, the first feeder-card component found is enough.
            // Otherwise its rarity must match.
            if(fcr.SpecificRarity) {
                if (fcr.Rarity == r.rarity) {
                    return true;
                }
            } else {
                return true;
            }
        }

        return false;
    }

    public bool ContainsWildcard(Wildcard wildcard)
    {
        foreach (RewardContainer containerReward in GetComponents<RewardContainer>())
        {
          // Only wildcard containers are checked, and they match on rarity alone.
          if(  containerReward.IsWildcard() && containerReward.wildcard.rarity == wildcard.rarity)
            {
                return true;
            }
        }
        return false;
    }

    public bool ContainsFragments() {
        // Checks direct Reward components first, then containers that wrap a basic reward.
        foreach (Reward reward in Reward.GetSortedRewards(gameObject)) {
            if (reward.rewardType.Equals(Reward.RewardType.Fragments)) {
                return true;
            }
        }

        foreach (RewardContainer container in GetComponents<RewardContainer>()) {
            if (container.IsBasicReward() && container.basicReward.rewardType.Equals(Reward.RewardType.Fragments)) {
                return true;
            }
        }
        return false;
    }

    protected partial class MilestoneRewardConfig : ConfigBase {
        public int score;
    }
}

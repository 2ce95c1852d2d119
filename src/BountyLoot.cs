/*
 * Holds bounty loot settings on a persistent singleton and converts them to and from a
 * BountyLootConfig. Reward pools, onboarding steps and the onboarding bounty are saved as ids and
 * loaded back through ConfigBase. Percentages, costs, counts and range lists are copied as they
 * are. Config patches are applied in Awake after the base Awake has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BountyLoot : Singleton<BountyLoot>, IConfigResource
{
	public string Id
	{
		get
		{
			return configId != null ? configId.Value : null;
		}
	}
	
	/// <summary>
	/// Overrides the Singleton base so this instance reports itself as persistent.
	/// </summary>
	protected override bool Persistent
	{
		get { return true; }
	}
	
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// A null argument is replaced by a new BountyLootConfig and handed back through the ref. Any
	/// other argument must be a BountyLootConfig, or the as-cast leaves null and the first
	/// assignment throws.
	/// </summary>
	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BountyLootConfig();
		}

		BountyLootConfig bountyLootConfig = configBase as BountyLootConfig;

		bountyLootConfig.maximumBonusLootPercentage = MaximumBonusLootPercentage;
		bountyLootConfig.refreshBountiesCost = RefreshBountiesCost;
		bountyLootConfig.bonusLootPercentageRanges = BonusLootPercentageRanges;
		bountyLootConfig.bonusLootRewardPoolIds = ConfigBase.Save(BonusLootRewardPools);
		bountyLootConfig.bountyOnboardingStepId = ConfigBase.Save(BountyOnboardingStep);
		bountyLootConfig.bountyCollectOnboardingStepId = ConfigBase.Save(BountyCollectOnboardingStep);
		bountyLootConfig.onboardingBountyId = ConfigBase.Save(OnboardingBounty);
		bountyLootConfig.bonusLootVideoPercentage = BonusLootVideoPercentage;
		bountyLootConfig.bountyRefresh = BountyRefresh;
		bountyLootConfig.maximumNumberOfBounties = MaximumNumberOfBounties;
	}

	public void LoadConfig(object configBase)
	{
		BountyLootConfig bountyLootConfig = configBase as BountyLootConfig;

		MaximumBonusLootPercentage = bountyLootConfig.maximumBonusLootPercentage;
		RefreshBountiesCost = bountyLootConfig.refreshBountiesCost;
		BonusLootPercentageRanges = bountyLootConfig.bonusLootPercentageRanges;
		// The saved list of ids is resolved back into reward pool objects.
		BonusLootRewardPools = ConfigBase.Load<BountyRewardPool>(bountyLootConfig.bonusLootRewardPoolIds);
		BountyOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(bountyLootConfig.bountyOnboardingStepId);
		BountyCollectOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(bountyLootConfig.bountyCollectOnboardingStepId);
		OnboardingBounty = ConfigBase.Load<Bounty>(bountyLootConfig.onboardingBountyId);
		BonusLootVideoPercentage = bountyLootConfig.bonusLootVideoPercentage;
		BountyRefresh = bountyLootConfig.bountyRefresh;
		MaximumNumberOfBounties = bountyLootConfig.maximumNumberOfBounties;
	}

	private void Reset()
	{
		ResetId();
	}
	
	#region Configs

	[Serializable]
	public class BonusLootPercentageRange
	{
	}

	public partial class BountyLootConfig : ConfigBase
	{
		/// <summary>
		/// Starts both lists empty rather than null, so code adding entries to a fresh config does
		/// not hit a null list.
		/// </summary>
		public BountyLootConfig()
		{
			bonusLootPercentageRanges = new List<BonusLootPercentageRange>();
			bonusLootRewardPoolIds = new List<string>();
		}
	}

	#endregion

	protected override void Awake()
	{
		// The base Awake runs before any patch is applied.
		base.Awake();
		ApplyConfigPatches();
	}
	
	public void ApplyConfigPatches()
	{
		// Without a ConfigPatchManager instance, the current values stay as they are.
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BountyLootConfig>(this);
		}
	}
}

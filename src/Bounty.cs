/*
 * Moves a bounty component's settings to and from a BountyConfig. GetConfig copies fields out,
 * saving referenced assets as ids and timeframes as seconds, and LoadConfig reverses that. Awake
 * lets ConfigPatchManager overwrite values when an instance exists.
 */
using System;
using UnityEngine;

public partial class Bounty : MonoBehaviour, IConfigResource
{
	public string Id
	{
		get
		{
			// Null until ResetId has created configId.
			return configId != null ? configId.Value : null;
		}
	}
	
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// A null argument is replaced by a new BountyConfig and returned through the ref. Any other
	/// argument must already be a BountyConfig, or the as-cast yields null and the first assignment
	/// throws.
	/// </summary>
	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BountyConfig();
		}

		BountyConfig bountyConfig = configBase as BountyConfig;

		bountyConfig.title = Title;
		bountyConfig.subtitle = Subtitle;
		bountyConfig.elements = Elements;
		bountyConfig.numberOfHeroesRequired = NumberOfHeroesRequired;
		bountyConfig.rarity = Rarity;
		bountyConfig.guaranteedRewardId = ConfigBase.Save(GuaranteedReward);
		bountyConfig.duration = Duration.TimeInSeconds;
		bountyConfig.cooldown = Cooldown.TimeInSeconds;
		bountyConfig.bonusLootRewardPoolId = ConfigBase.Save(BonusLootRewardPool);
	}

	public void LoadConfig(object configBase)
	{
		// The argument must be a BountyConfig for the same reason.
		BountyConfig bountyConfig = configBase as BountyConfig;

		Title = bountyConfig.title;
		Subtitle = bountyConfig.subtitle;
		Elements = bountyConfig.elements;
		NumberOfHeroesRequired = bountyConfig.numberOfHeroesRequired;
		Rarity = bountyConfig.rarity;
		GuaranteedReward = ConfigBase.Load<RewardContainer>(bountyConfig.guaranteedRewardId);
		// Stored seconds are turned back into a TimeSpan, so a saved 3600 becomes one hour.
		Duration.Timeframe = TimeSpan.FromSeconds(bountyConfig.duration);
		Cooldown.Timeframe = TimeSpan.FromSeconds(bountyConfig.cooldown);
		BonusLootRewardPool = ConfigBase.Load<BountyRewardPool>(bountyConfig.bonusLootRewardPoolId);
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, which gives it a fresh
	/// id.
	/// </summary>
	private void Reset()
	{
		ResetId();
	}
	
	#region Configs

	public partial class BountyConfig : ConfigBase
	{
	}

	#endregion

	#region Save Data

	public class ActiveBountyData { }
	public class BountyArchetypeCooldown { }
	public class BeginBountyData { }

	#endregion

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BountyConfig>(this);
		}
	}
}

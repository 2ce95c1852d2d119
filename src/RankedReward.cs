using UnityEngine;

/// <summary>
/// The rewards of one rank tier of an arena event (its rewards are given like a milestone's);
/// title names the tier.
/// </summary>
public class RankedReward : MilestoneReward
{
	/// <summary>Localisation key of the tier's name.</summary>
	public string title;

	protected class RankedRewardConfig : MilestoneRewardConfig
	{
		public string title;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new RankedRewardConfig();
		}

		base.GetConfig(ref o);

		RankedRewardConfig config = o as RankedRewardConfig;
		config.title = title;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);

		RankedRewardConfig config = o as RankedRewardConfig;
		title = config.title;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<RankedRewardConfig>(this, false);
		}
	}
}

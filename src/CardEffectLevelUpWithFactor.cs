/*
 * Adds a choice between two ways of using the level value. In absolute mode it sets the inherited
 * integer Value. Otherwise it treats the level value as a percent and stores a multiplier in
 * Factor. Only one of the two is refreshed per call, so the other keeps whatever it held before.
 */
using UnityEngine;
using AdvancedInspector;

public abstract partial class CardEffectLevelUpWithFactor : CardEffectLevelUpBase
{
	protected partial class CardEffectLevelUpWithFactorConfig : CardEffectLevelUpBaseConfig
	{
		public bool useAbsoluteValue;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CardEffectLevelUpWithFactorConfig();
		}
		base.GetConfig(ref o);
		CardEffectLevelUpWithFactorConfig cardEffectLevelUpWithFactorConfig = o as CardEffectLevelUpWithFactorConfig;
		cardEffectLevelUpWithFactorConfig.useAbsoluteValue = UseAbsoluteValue;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		CardEffectLevelUpWithFactorConfig cardEffectLevelUpWithFactorConfig = o as CardEffectLevelUpWithFactorConfig;
		UseAbsoluteValue = cardEffectLevelUpWithFactorConfig.useAbsoluteValue;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardEffectLevelUpWithFactorConfig>(this);
		}
	}

	public override void ComputeLevelValues(int level)
	{
		if (UseAbsoluteValue)
		{
			base.ComputeLevelValues(level);
			return;
		}
		// Turns a percent into a multiplier: a level value of 20 gives 1.2, and -30 gives 0.7.
		Factor = 1f + LevelUpData.ComputeFloatLevelValue(level) * 0.01f;
		// A level value below -100 would give a negative multiplier. For example, -150 gives -0.5,
		// which is clamped to 0.
		if (Factor < 0f)
		{
			Factor = 0f;
		}
	}

	public override string GetLevelValueDescription(int level)
	{
		if (UseAbsoluteValue)
		{
			return string.Format("{0}", LevelUpData.ComputeLevelValue(level));
		}
		// The description shows the float level value with a percent sign, e.g. "20%".
		return string.Format("{0}%", LevelUpData.ComputeFloatLevelValue(level));
	}

	/// <summary>When set, the level value is added as a whole number instead of used as a percent.</summary>
	public bool UseAbsoluteValue;

	/// <summary>The multiplier worked out by ComputeLevelValues when UseAbsoluteValue is off.</summary>
	public float Factor { get; protected set; } = 1f;
}

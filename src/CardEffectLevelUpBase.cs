/*
 * Holds a level-up curve for a card effect and turns it into an integer Value for a given level.
 * GetConfig and LoadConfig move the curve to and from a config object, and each chains through the
 * base class so subclasses can add their own fields. Value only reflects a level after
 * ComputeLevelValues has been called.
 */
using UnityEngine;
using AdvancedInspector;

public abstract partial class CardEffectLevelUpBase : CardEffectBase, ICardLevelUp
{
	protected partial class CardEffectLevelUpBaseConfig : CardEffectBaseConfig
	{
		public LevelUpDataWithBaseIntValue levelUpData;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		// A null config means this is the most-derived caller, so it creates its own config type.
		// Subclasses create theirs first, so the casts here and in LoadConfig get a derived
		// instance.
		if (o == null)
		{
			o = new CardEffectLevelUpBaseConfig();
		}
		base.GetConfig(ref o);
		CardEffectLevelUpBaseConfig cardEffectLevelUpBaseConfig = o as CardEffectLevelUpBaseConfig;
		cardEffectLevelUpBaseConfig.levelUpData = LevelUpData;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		CardEffectLevelUpBaseConfig cardEffectLevelUpBaseConfig = o as CardEffectLevelUpBaseConfig;
		LevelUpData = cardEffectLevelUpBaseConfig.levelUpData;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardEffectLevelUpBaseConfig>(this);
		}
	}

	public override void OnValidate()
	{
		base.OnValidate();
		if (LevelUpData == null)
		{
			LevelUpData = new LevelUpDataWithBaseIntValue();
		}
		// Also fills the inner LevelUpData when the outer object exists but its inner data is
		// null, so GetData and ComputeLevelValue always have data to work on.
		if (LevelUpData != null && LevelUpData.levelUpData == null)
		{
			LevelUpData.levelUpData = new LevelUpData();
		}
	}

	public virtual void ComputeLevelValues(int level)
	{
		Value = LevelUpData.ComputeLevelValue(level);
	}

	public LevelUpData GetData()
	{
		return LevelUpData.levelUpData;
	}

	public virtual string GetLevelValueDescription(int level)
	{
		return LevelUpData.ComputeLevelValue(level).ToString();
	}

	/// <summary>How the effect's value grows with level.</summary>
	public LevelUpDataWithBaseIntValue LevelUpData = new LevelUpDataWithBaseIntValue();

	/// <summary>The effect's value at the level last computed.</summary>
	public int Value;
}

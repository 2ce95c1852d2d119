/*
 * An abstract card effect holding a notch count that scales with card level through LevelUpData.
 * The count and its level data are saved to and restored from a nested config object. GetValue and
 * GetLevelValueDescription compute a level value without changing any state. ComputeLevelValues
 * stores that value, and OnValidate makes sure levelUpData is never null.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Stop Time")]
public abstract class StopTime : CardEffectBase, ICardLevelUp
{
	protected class TurnSpeedModifierConfig : CardEffectBaseConfig
	{
		public int numNotches;
		public LevelUpData levelUpData;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TurnSpeedModifierConfig();
		}
		base.GetConfig(ref o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = (TurnSpeedModifierConfig)o;
		turnSpeedModifierConfig.numNotches = numNotches;
		// This stores the same LevelUpData object, not a copy, so later changes to either one show
		// in both.
		turnSpeedModifierConfig.levelUpData = levelUpData;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		numNotches = turnSpeedModifierConfig.numNotches;
		levelUpData = turnSpeedModifierConfig.levelUpData;
	}

	public override void OnValidate()
	{
		base.OnValidate();
		if (levelUpData == null)
		{
			levelUpData = new LevelUpData();
		}
	}

	public float GetValue(int level)
	{
		return levelUpData.ComputeLevelValue(level, numNotches);
	}

	public void ComputeLevelValues(int level)
	{
		// The result overwrites numNotches, so a second call at the same level starts from the
		// already-scaled count.
		numNotches = levelUpData.ComputeLevelValue(level, numNotches);
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		return levelUpData.ComputeLevelValue(level, numNotches).ToString();
	}

	/// <summary>Notches the time stop lasts.</summary>
	[SerializeField]
	protected int numNotches;

	[SerializeField]
	protected LevelUpData levelUpData = new LevelUpData();
}

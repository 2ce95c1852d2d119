using System;

/// <summary>
/// A level curve together with the base value it scales, e.g. a card's experience needed per
/// level or a hero's training cost.
/// </summary>
[Serializable]
public class LevelUpDataWithBaseIntValue
{
	public int baseValue;

	public LevelUpData levelUpData;

	/// <summary>
	/// The value at the given level. Without a curve the base value holds at every level.
	/// </summary>
	public int ComputeLevelValue(int level)
	{
		if (levelUpData == null)
		{
			return baseValue;
		}

		return levelUpData.ComputeLevelValue(level, baseValue);
	}

	/// <summary>
	/// The unrounded value at the given level, e.g. a percentage. Without a curve the base value
	/// holds at every level.
	/// </summary>
	public float ComputeFloatLevelValue(int level)
	{
		if (levelUpData == null)
		{
			return baseValue;
		}

		return levelUpData.ComputeFloatLevelValue(level, baseValue);
	}
}

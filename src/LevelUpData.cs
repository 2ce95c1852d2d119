using System;
using AdvancedInspector;
using UnityEngine;

/// <summary>
/// How a value grows with level. The growth is linear: a is what level 0 adds to the base value
/// and b what level 1 adds, so every further level adds (b - a) more. An override gives the exact
/// value for one level instead.
/// </summary>
[Serializable]
public class LevelUpData
{
	[Serializable]
	public class OverrideDictionary : UDictionary<int, float>
	{
	}

	public float a;

	public float b;

	public OverrideDictionary overrides = new OverrideDictionary();

	/// <summary>
	/// The value at level for a value whose level-0 base is base_value. For example, with a = 0 and
	/// b = 5, a base of 20 gives 20 at level 0 and 35 at level 3.
	/// </summary>
	public float ComputeFloatLevelValue(int level, float base_value)
	{
		if (overrides != null && overrides.ContainsKey(level))
		{
			return overrides[level];
		}

		return base_value + a + (b - a) * level;
	}

	/// <summary>ComputeFloatLevelValue rounded to the nearest whole number.</summary>
	public int ComputeLevelValue(int level, float base_value)
	{
		return Mathf.RoundToInt(ComputeFloatLevelValue(level, base_value));
	}
}

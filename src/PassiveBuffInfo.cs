using System;
using System.Collections.Generic;

/// <summary>
/// A standing buff or weakness of a combatant against damage with certain tags: a buff raises the
/// damage it deals by a percentage that grows with level, a weakness raises the damage it takes.
/// </summary>
[Serializable]
public class PassiveBuffInfo
{
	public bool IsBuff = true;

	/// <summary>The percentage at level 0.</summary>
	public float BasePercent;

	public LevelUpData levelUpData = new LevelUpData();

	/// <summary>The damage tags (elements, attack types...) it applies to.</summary>
	public List<string> Modifiers = new List<string>();

	public float GetPercent(int level)
	{
		return levelUpData != null ? levelUpData.ComputeFloatLevelValue(level, BasePercent) : BasePercent;
	}

	public List<string> GetModifiers()
	{
		return Modifiers;
	}

	public override string ToString()
	{
		return (IsBuff ? "Buff: " : "Weak: ") + string.Join(" ", Modifiers);
	}
}

/*
 * Abstract card effect that changes a card's turn speed either by whole notches or by a
 * percentage, chosen by UseNotches. Each mode's amount is scaled by level through LevelUpData. The
 * static helpers merge several modifiers: factors add up their differences from 1, and notches add
 * as signed counts. directedNotches and factor are read here but not set by this class.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Card/Effects/Turn Speed Modifier")]
public abstract partial class TurnSpeedModifier : CardEffectBase, ICardLevelUp
{
	protected partial class TurnSpeedModifierConfig : CardEffectBaseConfig
	{
		public float percentageValue;
		public int numNotches;
		public LevelUpData levelUpData;
		public bool useNotches;
	}

	public int DirectedNotches
	{
		get
		{
			return directedNotches;
		}
		set
		{
			directedNotches = value;
		}
	}

	public float Factor => factor;

	/// <summary>
	/// New modifiers default to notch mode with one notch.
	/// </summary>
	protected TurnSpeedModifier()
	{
		UseNotches = true;
		numNotches = 1;
	}

	public bool IsUsingNotches()
	{
		return UseNotches;
	}

	public bool IsUsingPercentages()
	{
		return !UseNotches;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TurnSpeedModifierConfig();
		}
		base.GetConfig(ref o);
		// Assumes o is a TurnSpeedModifierConfig; a different config type makes turnSpeedModifierConfig null and the
		// assignments throw.
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		turnSpeedModifierConfig.percentageValue = percentageValue;
		turnSpeedModifierConfig.numNotches = numNotches;
		turnSpeedModifierConfig.levelUpData = levelUpData;
		turnSpeedModifierConfig.useNotches = UseNotches;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		percentageValue = turnSpeedModifierConfig.percentageValue;
		numNotches = turnSpeedModifierConfig.numNotches;
		levelUpData = turnSpeedModifierConfig.levelUpData;
		UseNotches = turnSpeedModifierConfig.useNotches;
	}

	public override void OnValidate()
	{
		base.OnValidate();
		if (levelUpData == null)
		{
			levelUpData = new LevelUpData();
		}
	}

	/// <summary>
	/// Levels whichever amount the current mode uses; the other amount is ignored.
	/// </summary>
	public float GetValue(int level)
	{
		if (UseNotches)
		{
			return levelUpData.ComputeLevelValue(level, numNotches);
		}
		return levelUpData.ComputeLevelValue(level, percentageValue);
	}

	/// <summary>
	/// Each factor contributes its difference from 1, so 1.5 and 0.8 give 1 + 0.5 - 0.2 = 1.3,
	/// while 0.3 and 0.4 give -0.3, which is clamped to 0. An empty list gives 1.
	/// </summary>
	public static float GetCombinedFactor(List<TurnSpeedModifier> modifiers)
	{
		float combinedFactor = 1f;
		for (int i = 0; i < modifiers.Count; i++)
		{
			TurnSpeedModifier turnSpeedModifier = modifiers[i];
			combinedFactor += turnSpeedModifier.Factor - 1f;
		}
		return Mathf.Max(0f, combinedFactor);
	}

	/// <summary>
	/// Sums signed notches, so -2 and +1 give -1. An empty list gives 0.
	/// </summary>
	public static int GetCombinedNotches(List<TurnSpeedModifier> modifiers)
	{
		int combinedNotches = 0;
		for (int i = 0; i < modifiers.Count; i++)
		{
			TurnSpeedModifier turnSpeedModifier = modifiers[i];
			combinedNotches += turnSpeedModifier.directedNotches;
		}
		return combinedNotches;
	}

	/// <summary>
	/// Replaces the stored amount with its levelled value, using the stored amount as the base, so
	/// a second call levels the already levelled value.
	/// </summary>
	public void ComputeLevelValues(int level)
	{
		if (UseNotches)
		{
			numNotches = levelUpData.ComputeLevelValue(level, numNotches);
		}
		else
		{
			percentageValue = levelUpData.ComputeLevelValue(level, percentageValue);
		}
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		if (UseNotches)
		{
			int levelledNotches = levelUpData.ComputeLevelValue(level, numNotches);
			return string.Format("NOTCHES_DURATION".Localise(), levelledNotches);
		}
		// Percentage mode shows the levelled value followed by a percent sign, such as 25%.
		return levelUpData.ComputeLevelValue(level, percentageValue) + "%";
	}

	/// <summary>Changes the card's charge by whole notches; otherwise it scales charge speed by a percentage.</summary>
	public bool UseNotches;

	/// <summary>Notches of change (notch mode).</summary>
	[SerializeField]
	protected int numNotches;

	/// <summary>Percent of change (percentage mode).</summary>
	[SerializeField]
	protected float percentageValue;

	[SerializeField]
	protected LevelUpData levelUpData = new LevelUpData();

	/// <summary>The signed notches applied: negative speeds the card up, positive slows it.</summary>
	protected int directedNotches;

	/// <summary>The charge speed factor applied: above 1 speeds up, below 1 slows down.</summary>
	protected float factor = 1f;
}

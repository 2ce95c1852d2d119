/*
 * A turn-speed modifier that speeds up: Awake turns the percentage into a factor above one and
 * negates the notch shift, and its own config type is used for saving and patching.
 */
using UnityEngine;
using System;

[AddComponentMenu("Card/Effects/Card Speed Up")]
public class CardSpeedUp : TurnSpeedModifier
{
	private class CardSpeedUpConfig : TurnSpeedModifierConfig
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new CardSpeedUpConfig();
		base.GetConfig(ref o);
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
	}
	
	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CardSpeedUpConfig>(this);
	}

	// MonoBehaviour callbacks
	protected override void Awake()
	{
		base.Awake();
		factor = 1.0f + percentageValue / 100.0f;
		// The notch count is negated, the mirror of the slow-down effect; 25 percent gives factor
		// 1.25.
		directedNotches = -numNotches;
	}
}

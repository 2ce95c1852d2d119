/*
 * A turn-speed modifier that slows: Awake turns the percentage into a factor below one and keeps
 * the notch shift positive, and its own config type is used for saving and patching.
 */
using UnityEngine;
using System;

[AddComponentMenu("Card/Effects/Card Slow Down")]
public class CardSlowDown : TurnSpeedModifier
{
	private class CardSlowDownConfig : TurnSpeedModifierConfig
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new CardSlowDownConfig();
		base.GetConfig(ref o);
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CardSlowDownConfig>(this);
	}

	// MonoBehaviour callbacks
	protected override void Awake()
	{
		base.Awake();
		// For example, 25 percent gives 1 - 0.25 = 0.75.
		factor = 1.0f - percentageValue / 100.0f;
		directedNotches = numNotches;
	}
}

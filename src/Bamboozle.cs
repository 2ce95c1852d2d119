/*
 * Accuracy modifier needing a CombatantTargeting component, whose config type adds a notch count
 * and receives patches.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class Bamboozle : AccuracyModifier
{
	protected class BamboozleConfig : AccuracyModifierConfig
	{
		public int numNotches;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		// Allocating the derived type first lets the base fill an object that also holds
		// numNotches.
		if (o == null)
		{
			o = new BamboozleConfig();
		}
		base.GetConfig(ref o);
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BamboozleConfig>(this, false);
		}
	}
}

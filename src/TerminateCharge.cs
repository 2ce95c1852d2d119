/*
 * Card effect that completes a target's charge at once by adding exactly the charge still missing.
 * Targets without a Charge component are ignored.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/TerminateCharge")]
public class TerminateCharge : CardEffectBase
{
	private class TerminateChargeConfig : CardEffectBaseConfig
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TerminateChargeConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<TerminateChargeConfig>(this);
		}
	}

	/// <summary>
	/// Left empty, so CardEffectBase's Awake does not run for this effect.
	/// </summary>
	protected override void Awake()
	{
	}

	public override void OnApply(GameObject target)
	{
		Charge component = target.GetComponent<Charge>();
		if (component)
		{
			// An end value of 10 with a current value of 3 adds 7, bringing the counter to its end
			// value.
			component.AddCharge(component.ChargeCounter.EndValue - component.ChargeCounter.CurrentValue);
		}
	}
}

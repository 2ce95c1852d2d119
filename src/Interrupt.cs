/*
 * Pushes back the charge of the combatant this effect sits under, each time it is applied. If that
 * combatant has a FrozenCharge, NumNotches is taken off its counter, clamped at zero, or a
 * negative NumNotches clears the counter. Otherwise NumNotches is passed to the combatant's
 * card-charge interrupt. The constructor's -1 default therefore means clearing all charge.
 */
using UnityEngine;
using AdvancedInspector;

[AddComponentMenu("Card/Effects/Interrupt")]
public partial class Interrupt : CardEffectBase
{
	protected partial class InterruptConfig : CardEffectBaseConfig
	{
		public int numNotches;
	}

	public Interrupt()
	{
		NumNotches = -1;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new InterruptConfig();
		}
		base.GetConfig(ref o);
		InterruptConfig interruptConfig = o as InterruptConfig;
		interruptConfig.numNotches = NumNotches;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		InterruptConfig interruptConfig = o as InterruptConfig;
		NumNotches = interruptConfig.numNotches;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<InterruptConfig>(this);
		}
	}

	protected void DoInterrupt()
	{
		Combatant componentInParent = base.transform.GetComponentInParent<Combatant>();
		if (componentInParent)
		{
			if (componentInParent.FrozenCharge)
			{
				// A counter of 3 minus 5 notches gives -2, which is clamped to 0.
				if (NumNotches >= 0)
				{
					componentInParent.FrozenCharge.ChargeCounter.CurrentValue -= NumNotches;
					if (componentInParent.FrozenCharge.ChargeCounter.CurrentValue < 0f)
					{
						componentInParent.FrozenCharge.ChargeCounter.CurrentValue = 0f;
					}
				}
				else
				{
					componentInParent.FrozenCharge.ChargeCounter.CurrentValue = 0f;
				}
			}
			else
			{
				// A negative NumNotches is passed through unchanged here, and the combatant
				// decides what it means.
				componentInParent.InterrupCardCharge(NumNotches);
			}
		}
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
		DoInterrupt();
	}

	/// <summary>Notches of charge taken off the target's card; negative clears all of it.</summary>
	public int NumNotches;
}

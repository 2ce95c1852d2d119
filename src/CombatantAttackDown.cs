/*
 * A health-modification scaler that lowers what a combatant deals: Awake sets a flat damage from
 * AbsoluteValue and a multiplier from PercentageValue, then fixes the direction to dealing.
 */
using UnityEngine;
using System;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/CombatantAttackDown")]
public class CombatantAttackDown : HealthModificationScaler 
{
	private class CombatantAttackDownConfig : HealthModificationScalerConfig
	{
	}

	/// <summary>
	/// The subclass config is created here when none is passed, so the object filled by the base
	/// call carries this type.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new CombatantAttackDownConfig();
		base.GetConfig(ref o);
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackDownConfig>(this);
	}

	// MonoBehaviour callbacks
	protected override void Awake()
	{
		base.Awake();
		ComputeDamage();
		ComputeFactor();
		// Set after computing the values, and every time, so the effect always scales damage dealt
		// whatever the inspector says.
		Direction = ModifierDirection.Dealing;
	}
	
	public override void ComputeDamage()
	{
		Damage = AbsoluteValue;
	}
	
	public override void ComputeFactor()
	{
		// PercentageValue 30 gives 1 - 0.3 = 0.7.
		Factor = 1.0f - (PercentageValue/100.0f);
	}
}

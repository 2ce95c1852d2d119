/*
 * Counts the health taken by linked damage effects during one use of a card. OnCardUsed resets
 * Amount and registers this object as LinkedHealthModifier on each entry in DamageEffects.
 * OnHealthModified then subtracts each delta, so deltas of -7 and -5 leave Amount at 12. Value
 * truncates Amount to an integer.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

public class LeechHealth : HealthModifier
{
	private class LeechHealthConfig : HealthModifierConfig
	{
		public float amount;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new LeechHealthConfig();
		}
		base.GetConfig(ref o);
		LeechHealthConfig leechHealthConfig = o as LeechHealthConfig;
		leechHealthConfig.amount = Amount;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		LeechHealthConfig leechHealthConfig = o as LeechHealthConfig;
		Amount = leechHealthConfig.amount;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<LeechHealthConfig>(this);
		}
	}

	public override void OnCardUsed()
	{
		if (DamageEffects.Count > 0)
		{
			Amount = 0f;
			foreach (DealDamageBase damageEffect in DamageEffects)
			{
				damageEffect.LinkedHealthModifier = this;
			}
		}
		else
		{
			// With no damage effects, Amount keeps its previous value and only an error is logged.
			// Naming the parent needs the transform to have a parent.
			Debug.LogError("Leech not linked to any damage effects: " + base.transform.parent.gameObject.name);
		}
	}

	protected override void OnHealthModified(int delta)
	{
		Amount -= delta;
	}

	public override int Value => (int)Amount;

	/// <summary>The damage effects whose dealt damage this effect leeches.</summary>
	public List<DealDamageBase> DamageEffects = new List<DealDamageBase>();

	/// <summary>The health leeched so far in this use.</summary>
	public float Amount;
}

/*
 * Finds effect objects on the combatants chosen by the base targeting. Every Targeting component
 * under each combatant is kept when its parent fits EffectType and, if Tags is not empty, when it
 * shares at least one tag name. The config round-trip adds effectType to the base config, and the
 * patch manager is given the derived config type.
 */
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class EffectTargeting : Targeting
{
	private partial class EffectTargetingConfig : TargetingConfig
	{
		public EEffectType effectType;
	}

	/// <summary>
	/// Creates the derived config only when the caller passes null, so a subclass can supply its
	/// own type. The base fills its fields before effectType is added.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new EffectTargetingConfig();
		}
		base.GetConfig(ref o);
		EffectTargetingConfig obj = o as EffectTargetingConfig;
		obj.effectType = EffectType;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		EffectTargetingConfig effectTargetingConfig = o as EffectTargetingConfig;
		EffectType = effectTargetingConfig.effectType;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<EffectTargetingConfig>(this);
		}
	}

	protected override void Reset()
	{
		base.Reset();
		EffectType = EEffectType.All;
	}

	/// <summary>
	/// Result order follows the combatants and then GetComponentsInChildren order. Nothing is
	/// deduplicated, so a GameObject with two Targeting components is added twice.
	/// </summary>
	public override List<GameObject> GetTargets()
	{
		List<GameObject> list = new List<GameObject>();
		List<GameObject> combatantTargets = GetCombatantTargets();
		foreach (GameObject item in combatantTargets)
		{
			Targeting[] componentsInChildren = item.GetComponentsInChildren<Targeting>();
			Targeting[] array = componentsInChildren;
			foreach (Targeting targeting in array)
			{
				// Feats keeps only effects whose parent object has a Combatant, CardEffect keeps
				// only those whose parent has a Card, and All keeps both.
				if (EffectType == EEffectType.Feats && targeting.transform.parent.GetComponent<Combatant>() == null)
				{
					continue;
				}
				if (EffectType == EEffectType.CardEffect && targeting.transform.parent.GetComponent<Card>() == null)
				{
					continue;
				}
				if (Tags.Count == 0)
				{
					list.Add(targeting.gameObject);
				}
				else
				{
					global::Tags component = targeting.GetComponent<global::Tags>();
					if (component != null)
					{
						// An effect with no Tags component is dropped whenever this targeting has
						// tags of its own.
						IEnumerable<string> source = Tags.Intersect(component.Names);
						if (global::System.Linq.Enumerable.Count(source) > 0)
						{
							list.Add(targeting.gameObject);
						}
					}
				}
			}
		}
		return list;
	}

	/// <summary>Which effects are targeted: all, only a combatant's feats, or only card effects.</summary>
	public enum EEffectType
	{
		All,
		Feats,
		CardEffect
	}

	public EEffectType EffectType = EEffectType.All;
}

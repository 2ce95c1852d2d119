/*
 * Brings a fallen combatant back in two steps that share TargetCombatant. OnApply clears the
 * target: it ends its temporary effects, stops its performer's current action and throws away its
 * card in play. DoResurrection later restores health by Value, clears the Resurrecting flag,
 * registers the combatant with the game manager again and re-sorts its lists, marks the performer
 * alive and plays "Life" on any coffin child. It ends by terminating and destroying this
 * component; if OnApply never found a combatant, only that last part runs.
 */
using UnityEngine;

public partial class Resurrect : CardEffectLevelUpBase
{
	private class ResurrectConfig : CardEffectLevelUpBaseConfig
	{
	}
	
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ResurrectConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ResurrectConfig>(this, false);
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
		
		TargetCombatant = target.GetComponent<Combatant>();
		
		if (TargetCombatant)
		{
			// The loop walks a copied array, so effects ending mid-loop don't change what it
			// visits.
			CardEffectBase[] current_effects = TargetCombatant.GetActiveEffectsOfType<CardEffectBase>().ToArray();
			
			foreach (CardEffectBase e in current_effects)
			{
				// An effect ends only if it is neither permanent nor an Ability: a temporary
				// ability stays, a temporary plain effect goes.
				bool terminate = !e.permanent;
				
				if (e.Ability)
					terminate = false;
				
				if (terminate)
				{
					e.Terminate(EStatusEffectDestroyMode.Terminate);
				}
			}

			if (TargetCombatant.Performer)
			{
				TargetCombatant.Performer.TerminateAction(0.5f);
			}

			if (TargetCombatant.CardInPlay)
			{
				Destroy(TargetCombatant.CardInPlay);

				TargetCombatant.CardInPlay = null;
			}
		}
	}
	
	public void DoResurrection()
	{
		if (TargetCombatant)
		{
			HealthComponent health_component = TargetCombatant.GetComponent<HealthComponent>();
			
			if (health_component)
			{
				health_component.RawModifyHealth(Value);
				
				health_component.Resurrecting = false;
			}
			
			Singleton<BragManager>.Instance.OnArchetypeResurrected(TargetCombatant);
			
			Game.Instance.GameManager.RegisterCombatant(TargetCombatant);
			
			Game.Instance.GameManager.SortLists();
			
			if (TargetCombatant.Performer)
			{
				TargetCombatant.Performer.SetFloat("AllyAlive", 1f);
				TargetCombatant.Performer.Alive = true;
				TargetCombatant.Performer.SetTriggerDeath(false);
				
				// Matching ignores case, so children named "Coffin" or "COFFIN_01" both get the
				// trigger.
				foreach (Transform t in TargetCombatant.Performer.transform)
				{
					if (t.name.ToLower().Contains("coffin"))
					{
						Animator anim = t.gameObject.GetComponent<Animator>();
						
						if (anim)
						{
							anim.SetTrigger("Life");
						}
					}
				}
			}
		}
		
		Terminate(EStatusEffectDestroyMode.Terminate);
		
		Destroy(this);
	}

	/// <summary>The fallen combatant this brings back.</summary>
	private Combatant TargetCombatant;
}

/*
 * Summons another combatant in two steps that share ReservedSlot, so OnCardUsed must run before
 * OnApply. When the card is used, a slot is reserved and marked with the caster. It is a free slot
 * of the owner's faction, or for a boss lair boss the first enemy position with no living occupant
 * and no pending cast. OnApply then spawns the Combatant prefab at the owner's NPC level into that
 * slot, registers it, recalculates turn order and releases the reservation. For a lair boss it
 * also empties the slot first and re-applies certain passive buffs.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Summon Combatant")]
public partial class SummonCombatant : CardEffectBase
{
	private partial class SummonCombatantConfig : CardEffectBaseConfig
	{
		public string combatant;
	}
	
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new SummonCombatantConfig();
		}
		
		base.GetConfig(ref o);
		
		SummonCombatantConfig c = o as SummonCombatantConfig;
		
		// Only the combatant's Id is saved. LoadConfig looks it up again and logs an error,
		// leaving Combatant null, when it can't be found.
		c.combatant = Combatant.Id;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		
		SummonCombatantConfig c = o as SummonCombatantConfig;

		Combatant = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(c.combatant);

		if (Combatant == null)

			Debug.LogError("Failed to find combatant with ID " + c.combatant);
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<SummonCombatantConfig>(this, false);
	}
	
	/// <summary>
	/// Scores 1 when the owner's faction has a free slot and 0 otherwise; the lair-boss fallback
	/// isn't counted here.
	/// </summary>
	public override float GetAIScore()
	{
		if (Owner && Game.Instance.GetFreeSlot(Owner.Faction) != null)
		{
			return 1;
		}
		
		return 0;
	}

	public override void OnCardUsed()
	{		
		ReservedSlot = Game.Instance.GetFreeSlot(Owner.Faction);

		if (ReservedSlot != null)
		{
			ReservedSlot.CombatantCastingInto = Owner;
		}
		else if (Owner.IsBossLairBoss)
		{
			for (int i = 0, c = Game.Instance.EnemyPositions.Count; i < c; ++i)
			{
				// Skips positions that hold a combatant with health above zero or that another
				// caster has already reserved.
				if ((Game.Instance.EnemyPositions[i].Occupant != null && Game.Instance.EnemyPositions[i].Occupant.GetHealthDecimal() > 0) || 
					Game.Instance.EnemyPositions[i].CombatantCastingInto != null)

					continue;

				ReservedSlot = Game.Instance.EnemyPositions[i];

				ReservedSlot.CombatantCastingInto = Owner;

				break;
			}
		}

		if (ReservedSlot == null)
		{
			string debugstr = string.Empty;
			
			if (Card)
				debugstr += Card.name;
			
			if (Owner)
				debugstr += " " + Owner.name;
			
			Debug.LogError("Unable to reserve slot to summon into : " + debugstr);
		}
	}
	
	public override void OnApply(GameObject target)
	{
		if (ReservedSlot)
		{
			if (Owner.IsBossLairBoss)
			{
				if (ReservedSlot.Occupant != null)
					Game.Instance.DestroyCombatant(ReservedSlot.Occupant);

				ReservedSlot.Occupant = null;

				// Always takes child 0 and unparents it first, so childCount drops at once even
				// though Destroy waits until the end of the frame.
				while (ReservedSlot.transform.childCount > 0)
				{
					Transform t = ReservedSlot.transform.GetChild(0);

					t.parent = null;

					Destroy(t.gameObject);
				}
			}

			// Only owners with an NPCLevel summon, and the new combatant copies its level and
			// reward level.
			NPCLevel lvl = Owner.GetComponent<NPCLevel>();
			
			if (lvl)
			{
				Combatant combatant = Game.Instance.CreateEnemyCombatant(Combatant.gameObject, lvl.Level, lvl.RewardLevel, null, ReservedSlot);
				
				if (combatant.Performer && Game.Instance.SummonEffect)
				{
					GameObject effect = (GameObject)Instantiate(Game.Instance.SummonEffect);
					
					effect.transform.SetParent(combatant.Performer.transform, false);
				}

				if (combatant)
				{
					Game.Instance.GameManager.RegisterCombatant(combatant);

					Game.Instance.GameManager.CalculateTurnOrder();
				}
			}

			ReservedSlot.CombatantCastingInto = null;

			if (Owner.IsBossLairBoss)
			{
				ArchetypeAbilityPassiveBuff[] buff_passives = Owner.GetComponentsInChildren<ArchetypeAbilityPassiveBuff>();

				for (int i = 0; i < buff_passives.Length; ++i)
				{		
					CombatantTargeting ct = buff_passives[i].GetComponentInChildren<CombatantTargeting>();

					// Re-applies only passive buffs whose targeting has faction value 0 and is not
					// single-target, so they also reach the new arrival.
					if (ct == null || ct.TargetFaction != 0 || ct.TargetMode == Targeting.ETargetMode.Single)
						continue;

					buff_passives[i].ApplyToTargets();
				}
			}
		}
	}
	
	/// <summary>
	/// Left empty, so finishing this effect runs none of the base class's finish handling.
	/// </summary>
	public override void OnFinished()
	{
		
	}

	/// <summary>The combatant summoned.</summary>
	public Combatant Combatant;

	/// <summary>The slot held for the summon from the card's use until it arrives.</summary>
	private CombatantSlot ReservedSlot;
}

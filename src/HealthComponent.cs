using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A combatant's health. Damage arrives through ModifyHealth, which applies the combatant's
/// damage modifiers and shields first; the combatant dies when its health reaches zero, and the
/// battle is told. Effects that raise the maximum add to it through MaxHealthOffset.
/// </summary>
public class HealthComponent : MonoBehaviour
{
	[SerializeField]
	private int maxHealth = 100;

	private int maxHealthOffset;

	/// <summary>The maximum before effects; changing it keeps the current health within bounds.</summary>
	public int MaxHealth
	{
		get { return maxHealth; }
		set
		{
			maxHealth = Mathf.Max(0, value);
			CurrentHealth = Mathf.Min(CurrentHealth, TotalMaxHealth);
		}
	}

	/// <summary>What effects add to (or take from) the maximum.</summary>
	public int MaxHealthOffset
	{
		get { return maxHealthOffset; }
		set
		{
			maxHealthOffset = value;
			CurrentHealth = Mathf.Min(CurrentHealth, TotalMaxHealth);
		}
	}

	public int TotalMaxHealth
	{
		get { return Mathf.Max(0, maxHealth + maxHealthOffset); }
	}

	public int CurrentHealth { get; private set; }

	/// <summary>0 to 1 of the total maximum.</summary>
	public float HealthPercent
	{
		get
		{
			int total = TotalMaxHealth;
			return total > 0 ? (float)CurrentHealth / total : 0f;
		}
	}

	/// <summary>Set while a resurrection is on its way: the combatant stays in the battle while dead.</summary>
	public bool Resurrecting { get; set; }

	/// <summary>The change a card being aimed would make, for the health bar to show.</summary>
	public int PreviewHealthDelta { get; set; }

	private Combatant combatant;

	private void Awake()
	{
		combatant = GetComponent<Combatant>();
		CurrentHealth = TotalMaxHealth;
	}

	public bool IsAlive()
	{
		return CurrentHealth > 0;
	}

	/// <summary>Sets the health outright. A silent change shows no number and does not count as a death.</summary>
	public void SetHealth(int health, bool silent)
	{
		int before = CurrentHealth;
		CurrentHealth = Mathf.Clamp(health, 0, TotalMaxHealth);
		if (!silent)
		{
			OnChanged(CurrentHealth - before, null, null, before > 0);
		}
	}

	/// <summary>Changes the health by delta with no modifiers or shields, e.g. a resurrection's returned health.</summary>
	public void RawModifyHealth(int delta)
	{
		int before = CurrentHealth;
		CurrentHealth = Mathf.Clamp(CurrentHealth + delta, 0, TotalMaxHealth);
		OnChanged(CurrentHealth - before, null, null, before > 0);
	}

	/// <summary>
	/// Applies a health change from a card effect and returns the change that took effect. Damage
	/// (negative) is scaled by the combatant's modifiers for the damage's tags and soaked up by its
	/// shield (unless it pierces); int.MinValue kills outright. The dead are not healed.
	/// </summary>
	public int ModifyHealth(int delta, List<string> modifiers, Combatant attacker, bool over_charge, HealthModifier source)
	{
		if (delta == 0)
		{
			return 0;
		}

		bool was_alive = IsAlive();
		if (!was_alive && delta > 0)
		{
			return 0;
		}

		int before = CurrentHealth;

		if (delta == int.MinValue)
		{
			CurrentHealth = 0;
		}
		else
		{
			if (delta < 0)
			{
				if (combatant)
				{
					delta = combatant.GetDamageWithBuffs(delta, modifiers, source);
				}

				Shield shield = combatant ? combatant.CurrentShield : null;
				if (shield && !modifiers.Contains(Card.ECardDamageType.Pierce.ToString().ToUpper()))
				{
					int absorbed = shield.Absorb(ref delta, modifiers);
					if (absorbed > 0 && attacker)
					{
						NotifyEffects(attacker, "OnShieldDamageDealt", (float)absorbed);
					}
				}
			}

			CurrentHealth = Mathf.Clamp(CurrentHealth + delta, 0, TotalMaxHealth);
		}

		int effective = CurrentHealth - before;
		OnChanged(effective, attacker, source, was_alive);
		return effective;
	}

	public void DebugFullyHeal()
	{
		RawModifyHealth(TotalMaxHealth - CurrentHealth);
	}

	public void DebugSetAlmostDead()
	{
		RawModifyHealth(1 - CurrentHealth);
	}

	private void OnChanged(int effective, Combatant attacker, HealthModifier source, bool was_alive)
	{
		if (effective == 0 || combatant == null)
		{
			return;
		}

		CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, effective > 0 ? "+" + effective : effective.ToString());

		if (effective < 0)
		{
			int damage = -effective;
			foreach (CardEffectBase effect in combatant.GetActiveEffectsOfType<CardEffectBase>(false))
			{
				if (effect)
				{
					effect.OnDamaged();
				}
			}
			NotifyEffects(combatant, "OnDamageTaken", (float)damage);

			if (attacker)
			{
				NotifyEffects(attacker, "OnDamageDealt", (float)damage);
				Singleton<QuestManager>.Instance.OnDealDamage(attacker, damage, combatant);
				Singleton<MissionManager>.Instance.OnDealDamage(attacker, damage, combatant);
			}

			// The boss lair keeps count of the damage its boss takes.
			if (combatant.IsBossLairBoss)
			{
				BossLairManager.Instance.OnBossDamageTaken(damage);
			}

			GoldenMonster golden = combatant.GetComponent<GoldenMonster>();
			if (golden)
			{
				golden.OnDamaged(damage, attacker);
			}
		}
		else if (attacker)
		{
			Singleton<QuestManager>.Instance.OnHeal(attacker, effective, combatant);
			Singleton<MissionManager>.Instance.OnHeal(attacker, effective, combatant);
		}

		if (was_alive && !IsAlive())
		{
			OnDeath(attacker, source);
		}
	}

	private void OnDeath(Combatant attacker, HealthModifier source)
	{
		Resurrecting = false;

		if (combatant.Performer)
		{
			combatant.Performer.Die();
		}

		List<Card.ECardEffect> effects = new List<Card.ECardEffect>();
		if (source && source.StatusEffectType != Card.ECardEffect.None)
		{
			effects.Add(source.StatusEffectType);
		}
		Singleton<BragManager>.Instance.OnArchetypeKilledByEffect(combatant, effects);

		if (attacker)
		{
			Singleton<QuestManager>.Instance.OnKill(attacker, combatant);
			Singleton<MissionManager>.Instance.OnKill(attacker, combatant);
		}

		// A monster killed in any dungeon may be one of the lair's boss's minions, hunted while
		// the boss rests.
		if (BossLairManager.Instance && combatant.Faction != Faction.Player)
		{
			BossLairManager.Instance.OnMonsterKilled(attacker, combatant);
		}

		if (Game.Instance)
		{
			Game.Instance.OnCombatantDied(combatant);
		}
	}

	/// <summary>
	/// Sends a message with a value to the combatant and everything under it: the effects active
	/// on it and its cards (a limit break's damage charge fills from these).
	/// </summary>
	private static void NotifyEffects(Combatant target, string message, float value)
	{
		target.BroadcastMessage(message, value, SendMessageOptions.DontRequireReceiver);
	}
}

/*
 * Scales health modifications by how far the dungeon has progressed. On Update, the current
 * dungeon turn divided by TurnsPerIncrease gives a level, which can be shifted up by one. The
 * values are then zeroed and recomputed for that level. Damage and factor come from the absolute
 * and percentage values.
 */
using UnityEngine;

[global::AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/CombatantAttackUpByTurn")]
public class CombatantAttackUpByTurn : HealthModificationScaler
{
	private class CombatantAttackUpByTurnConfig : HealthModificationScaler.HealthModificationScalerConfig
	{
	}

	public CombatantAttackUpByTurn()
	{
		TurnsPerIncrease = 10;
		StartAtZero = true;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		// Creates the nested config when none is given, so the cast below finds the turn fields.
		if (o == null)
		{
			o = new CombatantAttackUpByTurnConfig();
		}
		base.GetConfig(ref o);
		CombatantAttackUpByTurnConfig combatantAttackUpByTurnConfig = o as CombatantAttackUpByTurnConfig;
		combatantAttackUpByTurnConfig.turnsPerIncrease = TurnsPerIncrease;
		combatantAttackUpByTurnConfig.startAtZero = StartAtZero;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CombatantAttackUpByTurnConfig>(this, false);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		ComputeDamage();
		ComputeFactor();
		Direction = ModifierDirection.Dealing;
	}

	public override void Update()
	{
		base.Update();
		// Turn 25 with 10 turns per increase gives level 2; with no dungeon flow the level is 0.
		turnMultipler = (((Object)Singleton<DungeonFlow>.Instance != (Object)null) ? Mathf.FloorToInt((float)(Singleton<DungeonFlow>.Instance.CurrentTurn / TurnsPerIncrease)) : 0);
		if (!StartAtZero)
		{
			turnMultipler++;
		}
		PercentageValue = 0f;
		AbsoluteValue = 0;
		ComputeLevelValues(turnMultipler);
	}

	public override void ComputeDamage()
	{
		Damage = -AbsoluteValue;
	}

	public override void ComputeFactor()
	{
		// A PercentageValue of 20 gives a factor of 1.2.
		Factor = 1f + PercentageValue / 100f;
	}
}

/*
 * Scales a combatant's dealt damage with the dungeon turn count. Each Update derives a level from
 * the current turn, zeroes the percentage and absolute values and passes that level to
 * ComputeLevelValues; Damage and Factor are derived from those values.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantAttackUpByTurn")]
[AdvancedInspector.AdvancedInspector(InspectDefaultItems=true)]
public class CombatantAttackUpByTurn : HealthModificationScaler {

	private class CombatantAttackUpByTurnConfig : HealthModificationScalerConfig {
		public int turnsPerIncrease;
		public bool startAtZero;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null){
			o = new CombatantAttackUpByTurnConfig();
		}

		base.GetConfig(ref o);
		var c = (CombatantAttackUpByTurnConfig)(o);
		
		c.turnsPerIncrease = TurnsPerIncrease;
		c.startAtZero = StartAtZero;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackUpByTurnConfig> (this, false);
		}
	}

	[System.NonSerialized]
	private int turnMultipler;
	public int TurnsPerIncrease = 10;
	public bool StartAtZero = true;

	protected override void Awake ()
	{
		base.Awake ();
		ComputeDamage ();
		ComputeFactor ();
		Direction = ModifierDirection.Dealing;
	}

	public override void Update ()
	{
		base.Update();
		
		// With no DungeonFlow the level is 0; for example, turn 25 with TurnsPerIncrease 10 gives
		// level 2.
		turnMultipler = DungeonFlow.Instance == null? 0
			: Mathf.FloorToInt((DungeonFlow.Instance.CurrentTurn / TurnsPerIncrease));

		// When StartAtZero is false the level starts at 1, so turn 25 gives 3.
		if (StartAtZero == false) {
			turnMultipler += 1;
		}
		PercentageValue = 0;
		AbsoluteValue = 0;
		ComputeLevelValues(turnMultipler);
	}

	public override void ComputeDamage()
	{
		// Sign flips, so AbsoluteValue 5 gives Damage -5.
		Damage = -AbsoluteValue;
	}

	public override void ComputeFactor()
	{
		// PercentageValue 20 gives Factor 1.2.
		Factor = (1 + (PercentageValue / 100f));
	}
}

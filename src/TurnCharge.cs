/*
 * A Charge that gains one unit each time ChargeCombatant completes an action, unless that
 * combatant's last card played was a limit break. ChargeCombatant has to be assigned from outside;
 * until then no action matches. WhichCombatant, Target by default, is only stored and saved here.
 */
using UnityEngine;
using AdvancedInspector;

[AddComponentMenu("Card/TurnCharge")]
public partial class TurnCharge : Charge
{
    public TurnCharge()
    {
        WhichCombatant = EWhichCombatant.Target;
    }

    public Combatant ChargeCombatant
    {
        set { _ChargeCombatant = value; }
        get { return _ChargeCombatant; }
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new TurnChargeConfig();
        }
        base.GetConfig(ref o);
        TurnChargeConfig obj_config = o as TurnChargeConfig;
        obj_config.whichCombatant = WhichCombatant;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        TurnChargeConfig obj_config = o as TurnChargeConfig;
        WhichCombatant = obj_config.whichCombatant;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<TurnChargeConfig>(this, false);
        }
    }
    
    public void OnActionComplete(Combatant action_performer)
    {
        if (action_performer != null)
        {
            // Compared by reference. A null performer never charges, and neither does any
            // performer while _ChargeCombatant is null.
            if (action_performer == _ChargeCombatant)
            {
                if (!action_performer.LastCardPlayedWasLimitBreak)
                {
                    AddCharge(1.0f);
                }
            }
        }
    }

    public override string GetDurationTag()
    {
        // Charge's level up description formats the end value with this key's localised text.
        return "TURNS_DURATION";
    }

    private partial class TurnChargeConfig : ChargeConfig {
        public TurnCharge.EWhichCombatant whichCombatant;
    }

    /// <summary>Whose completed actions count: the caster of the card, or the combatant the effect is on.</summary>
    public enum EWhichCombatant
    {
        Caster,
        Target
    }

    public EWhichCombatant WhichCombatant;

    private Combatant _ChargeCombatant;
}

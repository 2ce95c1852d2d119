/*
 * Rolls a percentage chance to kill a combatant, either once when applied or each time an attached
 * charge reports being full. OnApply resolves the target from a card's owner or the parent
 * combatant, finds any Charge on the same object and registers for its notifications, then picks a
 * mode if none was configured. Settings are copied to and from a nested config object so they can
 * be saved, loaded and patched.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Kills target combatant
/// </summary>
[RequireComponent(typeof(Targeting))]
public class Death : CardEffectBase, IChargeNotify
{
    #region Configuration
    /// <summary>
    /// Holds the two effect settings alongside the base effect config.
    /// </summary>
    protected class DeathConfig : CardEffectBaseConfig
    {
        public HealthModifier.ModificationMode mode;
        public float percentChanceOfDeath;
    }
    public HealthModifier.ModificationMode Mode;
    /// <summary>
    /// Percentage from 0 to 100; RollForDeath scales it by 0.01, so 25 gives a 25% chance per roll.
    /// </summary>
    public float percentChanceOfDeath = 0.0f;

    private Charge ChargeComponent;
    private Combatant CombatantTarget;

    public override void GetConfig(ref ConfigBase o)
    {
        if(o == null)
        {
            // Created before the base call so the base fields and this class's fields land in the
            // same object.
            o = new DeathConfig();
        }
        base.GetConfig(ref o);
        DeathConfig c = o as DeathConfig;
        c.mode = Mode;
        c.percentChanceOfDeath = percentChanceOfDeath;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DeathConfig c = o as DeathConfig;
        Mode = c.mode;
        percentChanceOfDeath = c.percentChanceOfDeath;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DeathConfig>(this, false);
    }
    #endregion
    #region CardEffectBase override

    public override string GetEffectName()
    {
        return "DEATH";
    }

    /// <summary>
    /// Returns the additional information to be presented with the generic title to the player
    /// </summary>
    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        CheckChargeComponent();
        if(ChargeComponent != null)
        {
            // The remaining count is EndValue minus CurrentValue; for example, an end of 5 and a
            // current of 3 shows 2 notches or turns left.
            if(ChargeComponent is NotchCharge)
                return string.Format("EFFECT_DEATH_NOTCHES".Localise(), Mathf.FloorToInt(percentChanceOfDeath).ToString(), (ChargeComponent.ChargeCounter.EndValue - ChargeComponent.ChargeCounter.CurrentValue).ToString());
            else if(ChargeComponent is CardUsageCharge)
                return string.Format("EFFECT_DEATH_TURNS".Localise(), Mathf.FloorToInt(percentChanceOfDeath).ToString(), (ChargeComponent.ChargeCounter.EndValue - ChargeComponent.ChargeCounter.CurrentValue).ToString());
            else
                return base.GetEffectInfo(targeting, level, active, maxed_out);
        }
        else
            return string.Format("EFFECT_DEATH".Localise(), Mathf.FloorToInt(percentChanceOfDeath).ToString());
    }

    public void OnChargeAdded(Charge charge_component, bool effective)
    {
        // Acts only in OverCharge mode once a charge component has been found.
        if (ChargeComponent == null || Mode != HealthModifier.ModificationMode.OverCharge)
            return;

        if (StatusEffect != null)
            SetParticleDisplayNumber();

        //Roll for death at full charge
        if (ChargeComponent.Value >= 1f)
            RollForDeath();
    }

    public override void OnApply(GameObject target)
    {
        // A card target means the card's owner is at risk; otherwise it is the combatant above
        // this effect in the hierarchy.
        Card card = target.GetComponent<Card>();
        if(card)
            CombatantTarget = card.Owner;
        else
            CombatantTarget = GetComponentInParent<Combatant>();

        base.OnApply(target);
        
        // Must run before the mode choice below, which depends on whether a charge exists.
        CheckChargeComponent();

        // Undefined becomes OverCharge when a charge exists, and SingleEffect otherwise, which
        // rolls immediately.
        if(Mode == HealthModifier.ModificationMode.Undefined)
            Mode = ChargeComponent == null ? HealthModifier.ModificationMode.SingleEffect : HealthModifier.ModificationMode.OverCharge;

        if(Mode != HealthModifier.ModificationMode.OverCharge)
            RollForDeath();
        else if(StatusEffect != null)
            SetParticleDisplayNumber();
    }

    /// <summary>
    /// Sets up a reference to the charge component on the host, if the host contains one.
    /// </summary>
    void CheckChargeComponent()
    {
        // Cached so registration with the charge happens only once.
        if(ChargeComponent != null)
            return;

        ChargeComponent = GetComponent<Charge>();

        if(ChargeComponent != null)
            ChargeComponent.AddItemToNotify(this);
    }

    void SetParticleDisplayNumber()
    {
    }

    #endregion
    #region Effect Implementation

    /// <summary>
    /// Rolls random value and kills the target if the chance is hit
    /// </summary>
    void RollForDeath()
    {
        //Safety guards
        if(CombatantTarget == null)
            return;

        // Random.value lies in 0 to 1; with a chance of 30 the threshold is 0.3, so any value
        // above 0.3 spares the target.
        if(Random.value > percentChanceOfDeath * 0.01f)
            return;

        CombatantLog.CreateFloater(Game.FloatyTextType.Generic, CombatantTarget, "EFFECT_DEATH_ACTIVATE".Localise());
        // The most negative int is passed as the health change, the largest reduction that can be
        // expressed.
        CombatantTarget.GetComponent<HealthComponent>().ModifyHealth(int.MinValue, new List<string>(), null, false, null);
    }

    #endregion
}

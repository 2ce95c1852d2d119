/*
 * Abstract base for heal effects, giving the effect name and the localised text that describes a
 * heal at a given level. GetConfig and LoadConfig pass through to HealthModifier, and GetConfig
 * creates a HealBaseConfig only when the caller brings none. GetEffectInfo first works out the
 * amount to show. For HealBasePercentage with a linked base heal, it derives that amount from the
 * base heal; otherwise it uses this effect's own value. It then picks regen, flurry or plain heal
 * wording from the components on the same object and the targeting mode, and falls back to the
 * base class text when nothing matches.
 */
using System;
using UnityEngine;

public abstract class HealBase : HealthModifier
{
    protected class HealBaseConfig : HealthModifierConfig
    {
    }

    public override void GetConfig( ref ConfigBase o )
    {
        // A derived class that creates its own config before calling here keeps that instance, and
        // the base chain fills it; this allocation happens only when HealBase is the most-derived
        // caller.
        if( o == null )
        {
            o = new HealBaseConfig();
        }

        base.GetConfig( ref o );

        HealBaseConfig healConfig = o as HealBaseConfig;
    }

    public override void LoadConfig( object o )
    {
        base.LoadConfig( o );

        HealBaseConfig healConfig = o as HealBaseConfig;
    }

    public override string GetEffectName()
    {
        return "HEAL";
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        CombatantTargeting ct = targeting as CombatantTargeting;
        if (ct)
        {
            int amount = 0;

            // A percentage heal is previewed from its base heal's buffed value at this level, e.g.
            // base 40 at 50 percent shows 20; a percentage heal with no linked base heal takes the
            // normal path below.
            HealBasePercentage hp = this as HealBasePercentage;
            if(hp && hp.BaseHeal)
            {
                amount = (int)Mathf.Round(hp.BaseHeal.GetBuffedValue(level) * hp.Percentage * 0.01f);
            }
            else
            {
                // When maxed_out is set, GetValue is shown instead of the buffed value for this
                // level.
                amount = maxed_out ? GetValue(level) : GetBuffedValue(level);
            }

            NotchCharge notchCharge = GetComponent<NotchCharge>();
            // Regen wording needs both a NotchCharge and the Regen status type; a NotchCharge on
            // any other status type goes to the flurry or plain branch.
            if (notchCharge && this.StatusEffectType == Card.ECardEffect.Regen)
            {
                int duration = (int)Mathf.Round(notchCharge.EndValue);
                // For a running, non-repeating regen, the amount is scaled by what is left of the
                // charge and the duration becomes the counter's remaining steps, e.g. amount 30
                // with Value 0.4 gives 18, and a counter at 2 of 5 gives 3.
                if (active && !IsRepeating)
                {
                    amount = (int)Mathf.Round(amount * (1.0f - notchCharge.Value));
                    duration = (int)Mathf.Round(notchCharge.ChargeCounter.EndValue - notchCharge.ChargeCounter.CurrentValue);
                }

                // Only an inactive or repeating regen returns regen wording here; an active
                // non-repeating regen drops through to the base class text at the end.
                if (!active || IsRepeating)
                {
                    switch (ct.TargetMode)
                    {
                        case Targeting.ETargetMode.Self: return string.Format("EFFECT_REGEN_SELF".Localise(), amount, duration);
                        case Targeting.ETargetMode.Single: return string.Format("EFFECT_REGEN_SINGLE".Localise(), amount, duration);
                        case Targeting.ETargetMode.Multi: return string.Format("EFFECT_REGEN_MULTI".Localise(), amount, duration);
                        case Targeting.ETargetMode.Splash: return string.Format("EFFECT_REGEN_SPLASH".Localise(), amount, duration);
                    }
                }
            }
            else
            {
                FlurryCharge fh = GetComponent<FlurryCharge>();
                if(fh)
                {
                    // The FlurryCharge end value, rounded, is shown as the number of applications;
                    // the splash wording takes only the amount.
                    int NumTimesToApply = (int)Mathf.Round(fh.EndValue);
                    switch (ct.TargetMode)
                    {
                        case Targeting.ETargetMode.Self: return string.Format("EFFECT_FLURRY_HEAL_SELF".Localise(), amount, NumTimesToApply);
                        case Targeting.ETargetMode.Single: return string.Format("EFFECT_FLURRY_HEAL_SINGLE".Localise(), amount, NumTimesToApply);
                        case Targeting.ETargetMode.Multi: return string.Format("EFFECT_FLURRY_HEAL_MULTI".Localise(), amount, NumTimesToApply);
                        case Targeting.ETargetMode.Splash: return string.Format("EFFECT_FLURRY_HEAL_SPLASH".Localise(), amount);
                        default:
                            break;
                    }
                }
                else
                {
                    switch( ct.TargetMode )
                    {
                        case Targeting.ETargetMode.Self: return string.Format( "EFFECT_HEAL_SELF".Localise(), amount );
                        case Targeting.ETargetMode.Single: return string.Format( "EFFECT_HEAL_SINGLE".Localise(), amount );
                        case Targeting.ETargetMode.Multi: return string.Format( "EFFECT_HEAL_MULTI".Localise(), amount );
                        case Targeting.ETargetMode.Splash: return string.Format( "EFFECT_HEAL_SPLASH".Localise(), amount );
                    }
                }

            }
        }

        // Reached when the targeting is not CombatantTargeting or no target mode matched;
        // maxed_out is not passed on.
        return base.GetEffectInfo( targeting, level, active, false);
    }
}

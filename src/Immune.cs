/*
 * Keeps the list of status effects a character can't be given, saves and restores that list
 * through the config system, and builds the effect's description text. The list goes through a
 * private config class: GetConfig writes it, LoadConfig reads it back, and ApplyConfigPatches lets
 * the patch manager change it. The description uses a localised key built from the single listed
 * effect and from any turn or notch charge on the same object.
 */
using System;
using UnityEngine;
using AdvancedInspector;

/// <summary>
///  Makes the character immune to negative effects
/// </summary>

public class Immune : CardEffectBase
{
    public override void GetConfig(ref ConfigBase o)
    {
        // The derived config is created before the base call so the base fills its fields into the
        // same object that the list is added to below.
        if (o == null) o = new ImmuneConfig();
        base.GetConfig(ref o);
        var cfg = o as ImmuneConfig;
        cfg.immuneTo = ImmuneToEffects;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        // Expects an object of ImmuneConfig shape, as GetConfig produces.
        var cfg = o as ImmuneConfig;
        ImmuneToEffects = cfg.immuneTo;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ImmuneConfig>(this);
        }
    }

    private class ImmuneConfig : CardEffectBaseConfig
    {
        public Card.ECardEffect[] immuneTo;
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        // A custom text only fits a single listed effect; an empty or longer list falls back to
        // the base description.
        if ((ImmuneToEffects != null) && (1 == ImmuneToEffects.Length))
        {
            Card.ECardEffect effectType = ImmuneToEffects[0];

            Charge charge = GetComponent<Charge>();
            if (null != charge)
            {
                TurnCharge turnCharge = GetComponent<TurnCharge>();
                NotchCharge notchCharge = GetComponent<NotchCharge>();
                // A plain Charge with neither subtype also uses the base text, with maxed_out
                // forced to false.
                if (turnCharge || notchCharge)
                {
                    int display_end_value = 0;
                    int display_start_value = 0;
                    // The key suffix follows the component: TURNS when a notch charge is present,
                    // ACTIONS otherwise.
                    string action_type = notchCharge != null ? "TURNS" : "ACTIONS";
                    if (turnCharge)
                    {
                        display_end_value = (int)turnCharge.EndValue;
                        float current_value = turnCharge.ChargeCounter.CurrentValue;
                        // A negative counter counts as zero, so the shown value never exceeds
                        // EndValue.
                        if (current_value < 0)
                            current_value = 0;
                        // For example, EndValue 3 with counter 1 shows 2.
                        display_start_value = (int)(turnCharge.EndValue - current_value);
                    }
                    // When both components exist, the notch charge's values overwrite the turn
                    // charge's.
                    if (notchCharge)
                    {
                        display_end_value = (int)notchCharge.EndValue;
                        float current_value = notchCharge.ChargeCounter.CurrentValue;
                        if (current_value < 0)
                            current_value = 0;
                        display_start_value = (int)(notchCharge.EndValue - current_value);
                    }
                    // Active text shows the value left from the counter; inactive text shows the
                    // full EndValue.
                    return (active)
                        ? string.Format(string.Format("EFFECT_IMMUNE_TO_{0}_ACTIVE_{1}", effectType.ToString().ToUpper(), action_type).Localise(), display_start_value)
                        : string.Format(string.Format("EFFECT_IMMUNE_TO_{0}_{1}", effectType.ToString().ToUpper(), action_type).Localise(), display_end_value);
                }
                else
                {
                    return base.GetEffectInfo(targeting, level, active, false);
                }
            }
            else
            {
                return string.Format("EFFECT_IMMUNE_TO_{0}", effectType.ToString().ToUpper()).Localise();
            }
        }
        else
        {
            return base.GetEffectInfo(targeting, level, active, maxed_out);
        }
    }

    /// <summary>The status effects the character can't be given while this lasts.</summary>
    public Card.ECardEffect[] ImmuneToEffects = new Card.ECardEffect[0];
}

/*
 * Card effect that may kill its target combatant. RollForDeath compares Random.value against
 * percentChanceOfDeath read as a percentage, and on a hit shows a floater and passes int.MinValue
 * to the target's HealthComponent.ModifyHealth. OnApply resolves the combatant, looks for a Charge
 * component and, if Mode is still undefined, chooses OverCharge when a Charge exists and Instance
 * otherwise. Instance mode rolls once when applied, while OverCharge mode registers for charge
 * notifications and rolls from OnChargeAdded. GetConfig and LoadConfig copy the mode and chance to
 * and from a DeathConfig.
 */
using System.Collections.Generic;
using UnityEngine;

public class Death : CardEffectBase, IChargeNotify
{
    protected class DeathConfig : CardEffectBaseConfig
    {
    }

    public Death()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        // A DeathConfig is created only for a null argument, so the base class fills its fields
        // before the Death-specific ones are written.
        if (o == null)
        {
            o = new DeathConfig();
        }
        base.GetConfig(ref o);
        // The argument must be a DeathConfig, since the `as` cast yields null for any other config
        // type.
        DeathConfig deathConfig = o as DeathConfig;
        deathConfig.mode = Mode;
        deathConfig.percentChanceOfDeath = percentChanceOfDeath;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DeathConfig deathConfig = o as DeathConfig;
        Mode = deathConfig.mode;
        percentChanceOfDeath = deathConfig.percentChanceOfDeath;
    }

    public override void ApplyConfigPatches()
    {
        if ((UnityEngine.Object)Singleton<ConfigPatchManager>.Instance != (UnityEngine.Object)null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DeathConfig>(this, false);
        }
    }

    public override string GetEffectName()
    {
        return "DEATH";
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        CheckChargeComponent();
        if ((UnityEngine.Object)ChargeComponent != (UnityEngine.Object)null)
        {
            if (ChargeComponent is NotchCharge)
            {
                // The count shown is EndValue minus CurrentValue, e.g. end 5 and current 2 shows
                // 3, and the chance is floored, so 33.9 shows as 33.
                return string.Format("EFFECT_DEATH_NOTCHES".Localise(), Mathf.FloorToInt(percentChanceOfDeath).ToString(), (ChargeComponent.ChargeCounter.EndValue - ChargeComponent.ChargeCounter.CurrentValue).ToString());
            }
            if (ChargeComponent is CardUsageCharge)
            {
                return string.Format("EFFECT_DEATH_TURNS".Localise(), Mathf.FloorToInt(percentChanceOfDeath).ToString(), (ChargeComponent.ChargeCounter.EndValue - ChargeComponent.ChargeCounter.CurrentValue).ToString());
            }
            // Charge types other than notch or card usage fall back to the base text.
            return base.GetEffectInfo(targeting, level, active, maxed_out);
        }
        return string.Format("EFFECT_DEATH".Localise(), Mathf.FloorToInt(percentChanceOfDeath).ToString());
    }

    public void OnChargeAdded(Charge charge_component, bool effective)
    {
        if (!((UnityEngine.Object)ChargeComponent == (UnityEngine.Object)null) && Mode == HealthModifier.ModificationMode.OverCharge)
        {
            if ((UnityEngine.Object)StatusEffect != (UnityEngine.Object)null)
            {
                SetParticleDisplayNumber();
            }
            // Each notification that arrives while Value is 1 or more triggers a new roll.
            if (!(ChargeComponent.Value < 1f))
            {
                RollForDeath();
            }
        }
    }

    public override void OnApply(GameObject target)
    {
        Card component = target.GetComponent<Card>();
        if ((bool)component)
        {
            CombatantTarget = component.Owner;
        }
        else
        {
            CombatantTarget = GetComponentInParent<Combatant>();
        }
        base.OnApply(target);
        CheckChargeComponent();
        // An explicit mode, for example one loaded from config, is kept.
        if (Mode == HealthModifier.ModificationMode.Undefined)
        {
            Mode = (((UnityEngine.Object)ChargeComponent != (UnityEngine.Object)null) ? HealthModifier.ModificationMode.OverCharge : HealthModifier.ModificationMode.Instance);
        }
        if (Mode != HealthModifier.ModificationMode.OverCharge)
        {
            RollForDeath();
        }
        else if ((UnityEngine.Object)StatusEffect != (UnityEngine.Object)null)
        {
            SetParticleDisplayNumber();
        }
    }

    private void CheckChargeComponent()
    {
        // The lookup runs only while the field is null, so registration happens only when a Charge
        // is first found.
        if (!((UnityEngine.Object)ChargeComponent != (UnityEngine.Object)null) && !((ChargeComponent = GetComponent<Charge>()) == (UnityEngine.Object)null))
        {
            ChargeComponent.AddItemToNotify(this);
        }
    }

    private void SetParticleDisplayNumber()
    {
    }

    private void RollForDeath()
    {
        // The chance is divided by 100, so 25 gives a 0.25 threshold, and any value of 100 or more
        // always passes.
        if (!((UnityEngine.Object)CombatantTarget == (UnityEngine.Object)null) && Random.value <= percentChanceOfDeath * 0.01f)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Generic, CombatantTarget, "EFFECT_DEATH_ACTIVATE".Localise());
            CombatantTarget.GetComponent<HealthComponent>().ModifyHealth(int.MinValue, new List<string>(), null, false, null);
        }
    }
}

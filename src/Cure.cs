/*
 * Removes status effects: when applied to an object with an EffectTarget, it terminates that
 * target's active effects whose status type is selected, using DestroyMode and TextTag. An empty
 * CuredEffects selects every type in CardManager's CurableEffects, and effects flagged incurable
 * are always skipped. GetEffectInfo builds a localisation key describing what is cured, unless a
 * Charge component is on the same object, in which case the base text is used. Config round-trips
 * the cured types, the destroy mode and the text tag, each list copied fresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Cure : CardEffectBase
{
    public Cure()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CureConfig();
        }
        base.GetConfig(ref o);
        CureConfig cureConfig = o as CureConfig;
        cureConfig.curedEffects = new List<Card.ECardEffect>(this.CuredEffects);
        cureConfig.destroyMode = this.DestroyMode;
        cureConfig.textTag = this.TextTag;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CureConfig cureConfig = o as CureConfig;
        this.CuredEffects = new List<Card.ECardEffect>(cureConfig.curedEffects);
        this.DestroyMode = cureConfig.destroyMode;
        this.TextTag = cureConfig.textTag;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CureConfig>(this, false);
        }
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
        EffectTarget effectTarget = target.GetComponent<EffectTarget>();
        if (effectTarget)
        {
            List<CardEffectBase> activeEffectsOfType = effectTarget.GetActiveEffectsOfType<CardEffectBase>(false);
            foreach (CardEffectBase cardEffectBase in activeEffectsOfType)
            {
                if (!cardEffectBase.isStatusEffectIncurable)
                {
                    // The two checks cannot both pass, because an empty CuredEffects contains
                    // nothing. So each effect is terminated at most once here.
                    if (this.CuredEffects.Count == 0 && Singleton<CardManager>.Instance.CurableEffects.Contains(cardEffectBase.StatusEffectType))
                    {
                        cardEffectBase.Terminate(this.DestroyMode, this.TextTag, null);
                    }
                    if (this.CuredEffects.Contains(cardEffectBase.StatusEffectType))
                    {
                        cardEffectBase.Terminate(this.DestroyMode, this.TextTag, null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the key from "EFFECT" plus a cure part and a targeting part. For example, one type X
    /// with CombatantTargeting gives "EFFECT_X_CURE_COMBATANT". Zero or several types give
    /// "EFFECT_CURE_ALL" plus the suffix. Multi-target combatant targeting with more than one type
    /// returns the all-allies text directly. Targeting that is neither combatant nor card adds no
    /// suffix.
    /// </summary>
    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        Charge component = base.GetComponent<Charge>();
        if (component == null)
        {
            CombatantTargeting combatantTargeting = targeting as CombatantTargeting;
            if (combatantTargeting && combatantTargeting.TargetMode == Targeting.ETargetMode.Multi && this.CuredEffects.Count > 1)
            {
                return "HERO_ABILITY_EFFECT_CURE_ALL_ALLIES".Localise();
            }
            string text = "EFFECT";
            if (this.CuredEffects.Count == 0 || this.CuredEffects.Count > 1)
            {
                text += "_CURE_ALL";
            }
            else
            {
                // The count is exactly 1 in this branch, so the loop appends a single upper-cased
                // type name.
                foreach (Card.ECardEffect cardEffect in this.CuredEffects)
                {
                    text = text + "_" + cardEffect.ToString().ToUpper();
                }
                text += "_CURE";
            }
            CardTargeting cardTargeting = targeting as CardTargeting;
            if (combatantTargeting)
            {
                text += "_COMBATANT";
            }
            else if (cardTargeting)
            {
                text += "_CARD";
            }
            return text.Localise();
        }
        return base.GetEffectInfo(targeting, level, active, false);
    }

    private partial class CureConfig : CardEffectBaseConfig
    {
        public CureConfig()
        {
        }

        public List<Card.ECardEffect> curedEffects = new List<Card.ECardEffect>();

        public EStatusEffectDestroyMode destroyMode;

        public string textTag;
    }

    /// <summary>The status effect types this cure removes; empty means every curable type.</summary>
    public List<Card.ECardEffect> CuredEffects = new List<Card.ECardEffect>();

    /// <summary>How each cured effect is ended.</summary>
    public EStatusEffectDestroyMode DestroyMode = EStatusEffectDestroyMode.Terminate;

    /// <summary>Text shown over the combatant for each cured effect; empty shows none.</summary>
    public string TextTag = string.Empty;
}

/*
 * Lengthens the damage-dealing status effects already active on a target, for a card effect that
 * levels up. When applied to an object with a Combatant, OnApply collects that combatant's active
 * DealDamageBase effects. It keeps those that carry a NotchCharge and whose status type pairs with
 * this effect's Extend_ type through Match. It then extends each kept effect by one on both its
 * charge and its ExtendFactor.
 */
using AdvancedInspector;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Card/Effects/Extend Status Effect")]
[AdvancedInspector( InspectDefaultItems = true )]

public class ExtendStatusEffect : CardEffectLevelUpBase
{
    public override string GetLevelValueDescription(int level)
    {
        // The level description is only the level-scaled number from LevelUpData, written as a
        // plain integer with no wording.
        int levelValue = LevelUpData.ComputeLevelValue(level);
        string value = levelValue.ToString();
        return value;
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        Combatant combatant = target.GetComponent<Combatant>();
        if (combatant)
        {
            List<DealDamageBase> dots = combatant.GetActiveEffectsOfType<DealDamageBase>(false);
            foreach (DealDamageBase dot in dots)
            {
                NotchCharge notchCharge = dot.GetComponent<NotchCharge>();
                // Effects without a NotchCharge are skipped even when their status type matches,
                // so only charge-based effects can be lengthened.
                if (notchCharge && Match(dot))
                {
                    // Each application adds 1 to both the charge and ExtendFactor, so applying
                    // this twice to the same effect adds 2 to each.
                    notchCharge.Extend(1.0f);
                    dot.ExtendFactor += 1.0f;
                }
            }
        }
    }

    /// <summary>
    /// Pairs each plain status type with its Extend_ counterpart across five pairs; every other
    /// combination, such as Extend_Burn against Poison, returns false.
    /// </summary>
    bool Match(DealDamageBase dot)
    {
        if (dot.StatusEffectType == Card.ECardEffect.Burn && this.StatusEffectType == Card.ECardEffect.Extend_Burn)
        {
            return true;
        }
        if (dot.StatusEffectType == Card.ECardEffect.Poison && this.StatusEffectType == Card.ECardEffect.Extend_Poison)
        {
            return true;
        }
        if (dot.StatusEffectType == Card.ECardEffect.Bleed && this.StatusEffectType == Card.ECardEffect.Extend_Bleed)
        {
            return true;
        }
        if (dot.StatusEffectType == Card.ECardEffect.Shock && this.StatusEffectType == Card.ECardEffect.Extend_Shock)
        {
            return true;
        }
        if (dot.StatusEffectType == Card.ECardEffect.Chill && this.StatusEffectType == Card.ECardEffect.Extend_Chill)
        {
            return true;
        }
        return false;
    }
}

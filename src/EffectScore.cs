using System.Collections.Generic;
using UnityEngine;

public partial class EffectScore
{
    public partial struct TargetInfo
    {
        //----------------------------------------------------------------------
        public TargetInfo(Combatant target, float weight)
        {
            // Every field is assigned here, as C# requires for a struct constructor.
            Target = target;
            Weight = weight;
        }

        public Combatant Target;

        public float Weight;
    }

    /// <summary>The card's score against each combatant it could be aimed at.</summary>
    public List<CombatantScore> CombatantScores { get; private set; }

    /// <summary>The best of the CombatantScores; 0 when there is nobody to aim at.</summary>
    public float BestScore { get; private set; }

    /// <summary>
    /// Scores a card for its caster: the worth of its effects (each effect's own AI score), times
    /// how much each possible target needs it. Attacks favour wounded enemies that can be
    /// targeted; heals favour wounded allies and are worthless on the unhurt.
    /// </summary>
    public EffectScore(Card card, Combatant caster)
    {
        CombatantScores = new List<CombatantScore>();
        BestScore = 0f;

        if (card == null || caster == null)
        {
            return;
        }

        float effects_score = 0f;
        bool heals = false;
        foreach (CardEffectBase effect in card.GetEffectsToCast<CardEffectBase>())
        {
            if (effect)
            {
                effects_score += effect.GetAIScore();
                HealthModifier health_modifier = effect as HealthModifier;
                if (health_modifier && !(health_modifier is DealDamageBase))
                {
                    heals = true;
                }
            }
        }

        List<TargetInfo> targets = new List<TargetInfo>();
        Targeting primary = card.GetPrimaryEffect();
        if (primary == null)
        {
            targets.Add(new TargetInfo(caster, 1f));
        }
        else
        {
            foreach (Combatant target in primary.GetPotentialCombatantTargets(caster))
            {
                float health = target.GetHealthDecimal();
                if (health <= 0f)
                {
                    continue;
                }

                if (target.Faction != caster.Faction)
                {
                    if (Game.Instance && !Game.Instance.CanEnemyBeTargeted(caster, target))
                    {
                        continue;
                    }
                    targets.Add(new TargetInfo(target, 2f - health));
                }
                else if (heals)
                {
                    targets.Add(new TargetInfo(target, 1f - health));
                }
                else
                {
                    targets.Add(new TargetInfo(target, 1f));
                }
            }
        }

        foreach (TargetInfo info in targets)
        {
            float score = effects_score * info.Weight;
            CombatantScores.Add(new CombatantScore(info.Target, score));
            BestScore = Mathf.Max(BestScore, score);
        }
    }
}

/*
 * Runs a passive archetype ability that puts a buff on the combatants found by its child Targeting
 * components, and describes that buff for level-up displays. ApplyToTargets hands each Targeting
 * the owning Combatant as caster and gathers fresh targets. It then adds this performer as a
 * passive buff to each combatant target that does not already carry an effect from the same
 * ability. GetConfig and LoadConfig extend the base config with the applyEachRound flag.
 * GetDescription lists the levelled child effects, at most one charge line and a note when the
 * buff applies each round.
 */
using UnityEngine;
using System.Collections.Generic;

public class ArchetypeAbilityPassiveBuff : ArchetypeAbilityPerformer
{
    public bool skipFirstRound;
    public bool applyEachRound;

    /// <summary>
    /// Adds applyEachRound to the boss lair fields that the base config already carries.
    /// </summary>
    private class ArchetypePassiveBuffConfig : ArchetypeAbilityPerformerConfig
    {
        public bool applyEachRound;
    }

    /// <summary>
    /// ApplyToTargets hands this to Targeting as the caster and reads it for the boss level, so
    /// assign it before that call.
    /// </summary>
    public Combatant Combatant { get; set; }

    public override void GetConfig(ref ConfigBase o)
    {
        // The subclass config is created here, before base.GetConfig runs; if the base created it
        // instead, it would be a plain ArchetypeAbilityPerformerConfig and the cast below would
        // yield null.
        if (o == null)
        {
            o = new ArchetypePassiveBuffConfig();
        }

        base.GetConfig(ref o);

        var config = o as ArchetypePassiveBuffConfig;
        config.applyEachRound = this.applyEachRound;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        var config = o as ArchetypePassiveBuffConfig;
        this.applyEachRound = config.applyEachRound;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypePassiveBuffConfig>(this);
        }
    }

    /// <summary>
    /// Builds title/value pairs for a level change; a prev_level below zero means there is no
    /// earlier level, so only the new level's value is shown.
    /// </summary>
    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

        CardEffectBase[] effects = GetComponentsInChildren<CardEffectBase>(true);
        foreach (CardEffectBase effect in effects)
        {
            ICardLevelUp levelUpable = effect as ICardLevelUp;

            if (levelUpable != null)
            {
                if (prev_level >= 0)
                {
                    string prev_description = levelUpable.GetLevelValueDescription(prev_level);
                    string new_description = levelUpable.GetLevelValueDescription(new_level);
                    // A changed value is shown as old value, arrow sprite, new value: prev "10"
                    // and new "15" give "10 <sprite=6> 15".
                    if (prev_description != new_description)
                    {
                        result.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0} <sprite=6> {1}", prev_description, new_description)));
                    }
                    else
                    {
                        result.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", prev_description)));
                    }
                }
                else
                {
                    result.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", levelUpable.GetLevelValueDescription(new_level))));
                }
            }
            else if (effect.InfoOverride != null && effect.InfoOverride != string.Empty)
            {
                // Effects without level scaling appear only when they carry an InfoOverride, shown
                // as its localised text with an empty value.
                result.Add(new KeyValuePair<string, string>(effect.InfoOverride.Localise(), string.Empty));
            }
        }

        // Only the first non-permanent effect with a Charge that yields a non-empty description
        // contributes, because the loop breaks after adding it.
        foreach (CardEffectBase effect in effects)
        {
            if (!effect.permanent)
            {
                Charge charge = effect.GetComponent<Charge>();
                if (charge)
                {
                    KeyValuePair<string, string> description = charge.GetLevelUpDescription(prev_level, new_level);
                    if (description.Key != string.Empty || description.Value != string.Empty)
                    {
                        result.Add(description);
                        break;
                    }
                }
            }
        }

        if (this.applyEachRound)
        {
            result.Add(new KeyValuePair<string, string>("APPLY_EACH_ROUND".Localise(), string.Empty));
        }

        return result;
    }

    public void ApplyToTargets()
    {
        var targetingComponents = GetComponentsInChildren<Targeting>();
        foreach (Targeting targeting in targetingComponents)
        {
            // The caster is set and the cached targets cleared before GetTargets on every call, so
            // a change of Combatant is picked up.
            targeting.Caster = Combatant;
            targeting.ClearCachedTargets();

            var targets = targeting.GetTargets();
            foreach (GameObject t in targets)
            {
                if(t)
                {
                    var combatant = t.GetComponent<Combatant>();

                    if(combatant)
                    {

                        // check if the target already has this effect buff
                        bool skip = false;
                        // When both sides have an Ability, a matching Ability.Id counts as a
                        // duplicate; when neither has one, a matching performer Id does; if only
                        // one side has an Ability, it never counts as a match.
                        var passiveEffectsOnTarget = combatant.GetActiveEffectsOfType<CardEffectBase>();
                        foreach (CardEffectBase effect in passiveEffectsOnTarget)
                        {
                            if (effect.Ability != null && this.Ability != null)
                            {
                                if (effect.Ability.Id == this.Ability.Id)
                                {
                                    skip = true;
                                }
                            }
                            else if (effect.Ability == null && this.Ability == null)
                            {
                                if (effect.Id == this.Id)
                                {
                                    skip = true;
                                }
                            }
                        }

                        if (!skip)
                        {
                            // The buff level is the ability's level, else the boss lair combat
                            // level when the owner is a boss lair boss, else 1.
                            combatant.AddPassiveBuff(this, this.Ability != null ? this.Ability.Level : this.Combatant != null && this.Combatant.IsBossLairBoss ? BossLairManager.Instance.BossCombatLevel : 1);
                        }
                    }
                    else
                    {
                        Debug.LogError("Non-combatant targeting not supported in passive buffs currently");
                    }
                }
            }
        }
    }
}

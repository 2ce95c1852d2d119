/*
 * Serialises a passive-buff performer's applyEachRound flag to and from its config and builds
 * level-up description rows from its child card effects. It also adds itself as a passive buff on
 * every combatant that its child Targeting components return. GetConfig and LoadConfig let the
 * base class handle the shared fields first and then add this class's own flag.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class ArchetypeAbilityPassiveBuff : ArchetypeAbilityPerformer
{
    public ArchetypeAbilityPassiveBuff() {}

    /// <summary>
    /// A caller passing null gets a new config of this subclass's type, so that base.GetConfig and
    /// this method fill the same object.
    /// </summary>
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypePassiveBuffConfig();
        }

        base.GetConfig(ref o);

        ArchetypePassiveBuffConfig config = o as ArchetypePassiveBuffConfig;
        config.applyEachRound = applyEachRound;
    }

    /// <summary>
    /// The object is expected to be an ArchetypePassiveBuffConfig, the same type GetConfig creates.
    /// </summary>
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        ArchetypePassiveBuffConfig config = o as ArchetypePassiveBuffConfig;
        applyEachRound = config.applyEachRound;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypePassiveBuffConfig>(this, false);
        }
    }

    /// <summary>
    /// Each row is (title, value). Level-up effects with prev_level 1 giving "10" and new_level
    /// giving "15" yield "10 &lt;sprite=6&gt; 15". If the two strings are equal, only "10" is
    /// shown. A negative prev_level shows only the new level's value.
    /// </summary>
    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        List<KeyValuePair<string, string>> desc = new List<KeyValuePair<string, string>>();

        // Passing true includes effects on inactive child objects.
        CardEffectBase[] effects = GetComponentsInChildren<CardEffectBase>(true);

        foreach (CardEffectBase effect in effects)
        {
            if (effect is ICardLevelUp)
            {
                if (prev_level >= 0)
                {
                    string prev_value = (effect as ICardLevelUp).GetLevelValueDescription(prev_level);
                    string new_value = (effect as ICardLevelUp).GetLevelValueDescription(new_level);
                    
                    if (prev_value != new_value)
                    {
                        desc.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0} <sprite=6> {1}", prev_value, new_value)));
                    }
                    else
                    {
                        desc.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", prev_value)));
                    }
                }
                else
                {
                    desc.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", (effect as ICardLevelUp).GetLevelValueDescription(new_level))));
                }
            }
            else if (effect.InfoOverride != null && effect.InfoOverride != string.Empty)
            {
                desc.Add(new KeyValuePair<string, string>(effect.InfoOverride.Localise(), string.Empty));
            }
        }

        // Second pass: the first non-permanent effect whose Charge gives a non-empty key or value
        // adds one row, then the loop stops, so at most one charge row appears.
        foreach (CardEffectBase effect in effects)
        {
            if (!effect.permanent)
            {
                Charge charge = effect.GetComponent<Charge>();
                if (charge)
                {
                    KeyValuePair<string, string> desc_pair = charge.GetLevelUpDescription(prev_level, new_level);
                    if (desc_pair.Key != string.Empty || desc_pair.Value != string.Empty)
                    {
                        desc.Add(desc_pair);
                        break;
                    }
                }
            }
        }

        // The each-round note is always appended as the last row.
        if (applyEachRound)
        {
            desc.Add(new KeyValuePair<string, string>("APPLY_EACH_ROUND".Localise(), string.Empty));
        }

        return desc;
    }

    /// <summary>
    /// For each child Targeting, sets this performer's combatant as caster and clears the cached
    /// targets so they are recomputed. The buff is then added to each resulting combatant that does
    /// not already carry it.
    /// </summary>
    public void ApplyToTargets()
    {
        Targeting[] targets = GetComponentsInChildren<Targeting>();

        foreach (Targeting target in targets)
        {
            target.Caster = Combatant;
            target.ClearCachedTargets();
            List<GameObject> targetObjects = target.GetTargets();
            foreach (GameObject targetObject in targetObjects)
            {
                if (targetObject)
                {
                    Combatant combatant = targetObject.GetComponent<Combatant>();
                    if (combatant)
                    {
                        bool already_effect = false;
                        List<CardEffectBase> effects = combatant.GetActiveEffectsOfType<CardEffectBase>(false);

                        foreach (CardEffectBase effect in effects)
                        {
                            // Effects count as a match by shared Ability Id when both have an
                            // ability, or by performer Id when neither does. An effect where only
                            // one side has an ability never matches.
                            if ((effect.Ability != null && Ability != null && effect.Ability.Id == Ability.Id) ||
                                (effect.Ability == null && Ability == null && effect.Id == Id))
                            {
                                already_effect = true;
                            }
                        }

                        if (!already_effect)
                        {
                            // Buff level: the ability's level when there is an ability, otherwise
                            // the boss lair combat level for a boss lair boss caster, otherwise 1.
                            combatant.AddPassiveBuff(this, Ability != null ? Ability.Level : (Combatant != null && Combatant.IsBossLairBoss ? BossLairManager.Instance.BossCombatLevel : 1));
                        }
                    }
                    else
                    {
                        // Targets without a Combatant are logged and skipped.
                        Debug.LogError("Non-combatant targeting not supported in passive buffs currently");
                    }
                }
            }
        }
    }

    private partial class ArchetypePassiveBuffConfig : ArchetypeAbilityPerformerConfig
    {
        public ArchetypePassiveBuffConfig() {}
    }
}

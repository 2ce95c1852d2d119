/*
 * Saves and restores an ability performer's boss-lair description settings through a config
 * object, tracks the last round it fired for, and builds the title/value pairs shown when a card
 * is upgraded. GetCardDescription calls GetEffectsDescription twice, first for non-permanent
 * effects and then for permanent ones, and places at most one charge line between the two passes.
 * Awake calls ApplyConfigPatches before it resets the round counter.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract partial class ArchetypeAbilityPerformer : MonoBehaviour, IConfigResource {
    public ArchetypeAbility Ability { get; set; }

    #region Configuration

    /// <summary>
    /// A caller may pass null and get a new config back through the ref argument.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new ArchetypeAbilityPerformerConfig();
        }

        var typed_o = o as ArchetypeAbilityPerformerConfig;
        typed_o.bossLairLocDescKey = bossLairLocDescKey;
        // The colour is stored as "#RRGGBB" text without alpha, so half-transparent red
        // (1,0,0,0.5) is saved as "#FF0000" and reloads fully opaque.
        typed_o.bossLairLocDescTextColour = "#" + ColorUtility.ToHtmlStringRGB(bossLairLocDescTextColour);

        typed_o.bossLairAbilityElement = bossLairAbilityElement;
    }

    public virtual void LoadConfig(object o) {
        var a = o as ArchetypeAbilityPerformerConfig;

        bossLairLocDescKey = a.bossLairLocDescKey;
        bossLairLocDescTextColour = Color.white;
        // The leading "#" written by GetConfig is what makes TryParseHtmlString read the text as a
        // hex colour.
        ColorUtility.TryParseHtmlString(a.bossLairLocDescTextColour, out bossLairLocDescTextColour);

        bossLairAbilityElement = a.bossLairAbilityElement;
    }

    /// <summary>
    /// Id is null until configId has been set, for example by ResetId.
    /// </summary>
    public string Id { get { return (configId == null) ? null : configId.Value; } }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    protected class ArchetypeAbilityPerformerConfig : ConfigBase {
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new component
    /// gets a fresh id.
    /// </summary>
    protected virtual void Reset() {
        ResetId();
    }

    #endregion Configuration

    private void Awake() {
        ApplyConfigPatches();

        // -1 marks that no round has triggered yet, so HasTriggeredForRound(0) returns false.
        LastRoundTriggeredFor = -1;

        // Only performers with a boss-lair element clear the modifiers, and the true argument
        // includes DealDamage components on inactive children.
        if (bossLairAbilityElement != ArchetypeAbility.Element.None) {
            foreach (DealDamage d in gameObject.GetComponentsInChildren<DealDamage>(true)) {
                d.UpdateModifiers(new List<string>());
            }
        }
    }

    int LastRoundTriggeredFor { get; set; }

    public bool HasTriggeredForRound(int round) {
        // Any round at or before the last triggered one counts: after TriggerForRound(3), rounds 1
        // to 3 return true and round 4 returns false.
        return LastRoundTriggeredFor >= round;
    }

    public void TriggerForRound(int round) {
        LastRoundTriggeredFor = round;
    }

    // Used for displaying the changes in the description of a card when upgrading
    public void GetEffectsDescription(
        ref List<KeyValuePair<string, string>> result,
        bool permanent,
        Card card,
        int prev_level,
        int new_level) {
        // Effects on inactive children are included, in hierarchy order.
        CardEffectBase[] all_effects =
            card.GetComponentsInChildren<CardEffectBase>(true);

        foreach (CardEffectBase effect in all_effects) {
            if (effect.permanent != permanent) {
                continue;
            }
            string title = effect.Title;
            string probability = string.Empty;

            // The activator is looked up on the card itself, while the Perk is looked up on the
            // effect.
            PerkActivator parent_activator = card.GetComponent<PerkActivator>();
            Perk perk;
            if (parent_activator) {
                perk = effect.GetComponent<Perk>();
                if (perk) {
                    // A Perk effect shows only the activator's probability at index 0, for example
                    // "25%", and its level values are skipped.
                    probability = string.Format("{0}%", parent_activator.GetProbability(0));
                    result.Add(new KeyValuePair<string, string>(title, probability));
                    continue;
                }
            }

            ICardLevelUp level_up = effect as ICardLevelUp;
            if (level_up != null) {
                string prev_value, new_value;
                // A negative prev_level means there is no earlier level, so only the new level's
                // value is shown.
                if (prev_level >= 0) {
                    prev_value = level_up.GetLevelValueDescription(prev_level);
                    new_value = level_up.GetLevelValueDescription(new_level);
                    // A changed value is shown as "prev <sprite=6> new", for example "2 <sprite=6>
                    // 3"; an unchanged value is shown once.
                    if (prev_value != new_value) {
                        if (probability == string.Empty) {
                            result.Add(new KeyValuePair<string, string>(title,
                                string.Format("{0} <sprite=6> {1}",
                                    prev_value,
                                    new_value)));
                        } else {
                            result.Add(new KeyValuePair<string, string>(title,
                                string.Format("{2}\n{0} <sprite=6> {1}",
                                    prev_value,
                                    new_value,
                                    probability)));
                        }
                    } else {
                        if (probability == string.Empty) {
                            result.Add(new KeyValuePair<string, string>(title,
                                string.Format("{0}",
                                    prev_value)));
                        } else {
                            result.Add(new KeyValuePair<string, string>(title,
                                string.Format("{1}\n{0}",
                                    prev_value,
                                    probability)));
                        }
                    }
                } else {
                    if (probability == string.Empty) {
                        result.Add(new KeyValuePair<string, string>(title,
                                string.Format("{0}",
                                    level_up.GetLevelValueDescription(new_level))));
                    } else {
                        result.Add(new KeyValuePair<string, string>(title,
                                string.Format("{1}\n{0}",
                                    level_up.GetLevelValueDescription(new_level),
                                    probability)));
                    }
                }

            }
            // An Interrupt with a non-empty title adds an entry with an empty value, even if the
            // same effect already added a level line.
            Interrupt interrupt = effect as Interrupt;
            if (interrupt && interrupt.Title != string.Empty) {
                result.Add(new KeyValuePair<string, string>(title, string.Empty));
            }
        }
    }

    public List<KeyValuePair<string, string>> GetCardDescription(Card card, int prev_level, int new_level) {
        // Return a list of "title : description" strings for the effects of this card
        // First list triggered effects, sorted by the order in which they appear in the hierarchy
        // Second list permanent effects, sorted by same order

        var result = new List<KeyValuePair<string, string>>();

        // A null card gives an empty list.
        if (card) {
            GetEffectsDescription(ref result, false, card, prev_level, new_level);

            CardEffectBase[] all_effects =
            card.GetComponentsInChildren<CardEffectBase>(true);

            // The break keeps only the first non-permanent effect whose Charge returns a non-empty
            // key or value.
            foreach (CardEffectBase effect in all_effects) {
                if (!effect.permanent) {
                    Charge charge = effect.GetComponent<Charge>();
                    if (charge) {
                        KeyValuePair<string, string> v = charge.GetLevelUpDescription(prev_level, new_level);
                        if (v.Key != string.Empty || v.Value != string.Empty) {
                            result.Add(v);
                            break;
                        }
                    }
                }
            }

            GetEffectsDescription(ref result, true, card, prev_level, new_level);
        }

        return result;
    }
}

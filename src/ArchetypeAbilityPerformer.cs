/*
 * Base for components that carry out an archetype ability: it holds the boss lair description
 * fields that every performer shares, reads and writes them through a config object, and tracks
 * the last combat round it fired for. Subclasses supply ApplyConfigPatches, which Awake calls
 * first, and GetDescription. They extend GetConfig and LoadConfig by creating their own config
 * subtype and then calling the base. GetCardDescription and GetEffectsDescription turn a card's
 * child effects into title/value pairs for level-up text: non-permanent effects first, then one
 * charge line, then permanent effects.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public abstract class ArchetypeAbilityPerformer : MonoBehaviour, IConfigResource
{
    public string bossLairLocDescKey = string.Empty;

    public Color bossLairLocDescTextColour = Color.white;

    [JsonConverter(typeof(StringEnumConverter))]
    public Card.ECardElement bossLairAbilityElement;

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Subclasses read its Id and Level when it is set and fall back to their own Id or level rules
    /// when it is null.
    /// </summary>
    public ArchetypeAbility Ability { get; set; }

    protected class ArchetypeAbilityPerformerConfig : ConfigBase
    {
        public string bossLairLocDescKey;
        /// <summary>
        /// The colour is stored as an HTML hex string, not as a Color.
        /// </summary>
        public string bossLairLocDescTextColour;

        public Card.ECardElement bossLairAbilityElement;
    }

    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityPerformerConfig();
        }

        ArchetypeAbilityPerformerConfig config = o as ArchetypeAbilityPerformerConfig;
        config.bossLairLocDescKey = this.bossLairLocDescKey;
        // ToHtmlStringRGB drops alpha, so white is written as "#FFFFFF" and any transparency is
        // not saved.
        config.bossLairLocDescTextColour = "#" + ColorUtility.ToHtmlStringRGB(this.bossLairLocDescTextColour);
        config.bossLairAbilityElement = this.bossLairAbilityElement;
    }

    public virtual void LoadConfig(object o)
    {
        ArchetypeAbilityPerformerConfig config = o as ArchetypeAbilityPerformerConfig;
        this.bossLairLocDescKey = config.bossLairLocDescKey;

        this.bossLairLocDescTextColour = Color.white;
        ColorUtility.TryParseHtmlString(config.bossLairLocDescTextColour, out this.bossLairLocDescTextColour);

        this.bossLairAbilityElement = config.bossLairAbilityElement;
    }

    public string Id
    {
        // Null when no ConfigId has been assigned, as before ResetId has run.
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        // Replaces any existing ConfigId with a fresh one whose value is reset, giving the
        // performer a new identity.
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new performer
    /// gets its own Id.
    /// </summary>
    protected virtual void Reset()
    {
        ResetId();
    }

    private void Awake()
    {
        ApplyConfigPatches();

        // Starting at -1 means HasTriggeredForRound reports false for round 0 and for every later
        // round until TriggerForRound is called.
        LastRoundTriggeredFor = -1;   

         // update modifiers for cards in boss level
        if(bossLairAbilityElement != Card.ECardElement.None)
        {
            var dd = gameObject.GetComponentsInChildren<DealDamage>(true);
            for(int i = 0; i < dd.Length; ++i)
            {
                dd[i].UpdateModifiers(new List<string>());
            }
        }
    }

    public abstract void ApplyConfigPatches();

    /// <summary>
    /// Holds the last round passed to TriggerForRound; later calls overwrite it even with a smaller
    /// round.
    /// </summary>
    private int LastRoundTriggeredFor { get; set; }

    public bool HasTriggeredForRound(int round)
    {
        // Any round at or below the last triggered one counts as done: after TriggerForRound(3),
        // rounds 2 and 3 return true and round 4 returns false.
        return LastRoundTriggeredFor >= round;
    }

    public void TriggerForRound(int round)
    {
        LastRoundTriggeredFor = round;
    }

    /// <summary>
    /// Appends entries, in child order, for the card's effects whose permanent flag equals the
    /// permanent argument; the result list is extended, not cleared.
    /// </summary>
    public void GetEffectsDescription(ref List<KeyValuePair<string, string>> result, bool permanent, Card card, int prev_level, int new_level)
    {
        CardEffectBase[] effects = card.GetComponentsInChildren<CardEffectBase>(true);
        foreach (CardEffectBase effect in effects)
        {
            if (effect.permanent != permanent)
                continue;

            string title = effect.Title;
            string chance = string.Empty;

            // When the card has a PerkActivator and this effect has a Perk, the entry shows only
            // the chance from GetProbability(0) as a percentage, for example 25 gives "25%", and
            // the level text is skipped.
            PerkActivator perkActivator = card.GetComponent<PerkActivator>();
            if (perkActivator)
            {
                Perk perk = effect.GetComponent<Perk>();
                if (perk)
                {
                    chance = string.Format("{0}%", perkActivator.GetProbability(0));
                    result.Add(new KeyValuePair<string, string>(title, chance));
                    continue;
                }
            }

            ICardLevelUp levelUpable = effect as ICardLevelUp;
            if (levelUpable != null)
            {
                // A negative prev_level means there is no earlier level, so only the new level's
                // value is shown.
                if (prev_level >= 0)
                {
                    string prev_description = levelUpable.GetLevelValueDescription(prev_level);
                    string new_description = levelUpable.GetLevelValueDescription(new_level);
                    if (prev_description != new_description)
                    {
                        if (chance == string.Empty) result.Add(new KeyValuePair<string, string>(title, string.Format("{0} <sprite=6> {1}", prev_description, new_description)));
                        else result.Add(new KeyValuePair<string, string>(title, string.Format("{2}\n{0} <sprite=6> {1}", prev_description, new_description, chance)));
                    }
                    else
                    {
                        if (chance == string.Empty) result.Add(new KeyValuePair<string, string>(title, string.Format("{0}", prev_description)));
                        else result.Add(new KeyValuePair<string, string>(title, string.Format("{1}\n{0}", prev_description, chance)));
                    }
                }
                else
                {
                    if (chance == string.Empty) result.Add(new KeyValuePair<string, string>(title, string.Format("{0}", levelUpable.GetLevelValueDescription(new_level))));
                    else result.Add(new KeyValuePair<string, string>(title, string.Format("{1}\n{0}", levelUpable.GetLevelValueDescription(new_level), chance)));
                }
            }

            // An Interrupt with a non-empty Title adds a title-only entry; an Interrupt that also
            // levels up therefore ends up with two entries.
            if (effect is Interrupt)
            {
                Interrupt interrupt = effect as Interrupt;
                if (interrupt && interrupt.Title != string.Empty)
                {
                    result.Add(new KeyValuePair<string, string>(title, string.Empty));
                }
            }
        }
    }

    /// <summary>
    /// Returns an empty list when the card is missing; otherwise non-permanent effects come first,
    /// then at most one charge description, then permanent effects.
    /// </summary>
    public List<KeyValuePair<string, string>> GetCardDescription(Card card, int prev_level, int new_level)
    {
        List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

        if (card)
        {
            GetEffectsDescription(ref result, false, card, prev_level, new_level);

            CardEffectBase[] effects = card.GetComponentsInChildren<CardEffectBase>(true);
            foreach (CardEffectBase effect in effects)
            {
                if (!effect.permanent)
                {
                    Charge charge = effect.GetComponent<Charge>();
                    if (charge)
                    {
                        // The loop stops at the first charge whose level-up description has a
                        // non-empty key or value.
                        KeyValuePair<string, string> description = charge.GetLevelUpDescription(prev_level, new_level);
                        if (description.Key != string.Empty || description.Value != string.Empty)
                        {
                            result.Add(description);
                            break;
                        }
                    }
                }
            }

            GetEffectsDescription(ref result, true, card, prev_level, new_level);
        }

        return result;
    }

    public abstract List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level);
}

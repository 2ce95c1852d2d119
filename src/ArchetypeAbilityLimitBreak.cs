/*
 * Ability performer built around a single limit break card. It saves and loads that card by ID,
 * applies its own config patches, and describes level changes through the shared card description
 * helper.
 */
using UnityEngine;
using AdvancedInspector;

public partial class ArchetypeAbilityLimitBreak : ArchetypeAbilityPerformer
{
    partial class ArchetypeAbilityLimitBreakConfig : ArchetypeAbilityPerformerConfig
    {
        public string cardID;
    }

    /// <summary>
    /// The limit break card the hero plays once its charge is full.
    /// </summary>
    public Card Card;

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityLimitBreakConfig();
        }

        base.GetConfig(ref o);
        ArchetypeAbilityLimitBreakConfig config = o as ArchetypeAbilityLimitBreakConfig;
        // Card must be set before saving.
        config.cardID = Card.Id;
    }


    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ArchetypeAbilityLimitBreakConfig config = o as ArchetypeAbilityLimitBreakConfig;

        // A missing card is logged and Card is left null, and GetDescription then passes that null
        // to the helper.
        Card = ConfigResourceManager.Instance.GetResource<Card>(config.cardID);
        if (Card == null)
        {
            Debug.LogError("Cannot find card with ID " + config.cardID);
        }
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeAbilityLimitBreakConfig>(this);
        }
    }

    public override System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        return GetCardDescription(Card, prev_level, new_level);
    }
}

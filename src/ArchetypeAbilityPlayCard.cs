/*
 * Performer that plays a set card either at the start of each round or when an ally dies, and uses
 * the base card description for its level-up text. Its config stores the card by Id together with
 * the play condition and skipFirstRound, and loading resolves that Id back into a Card.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class ArchetypeAbilityPlayCard : ArchetypeAbilityPerformer
{
    public Card Card;
    public EPlayCondition playCondition = EPlayCondition.StartOfRound;
    public Combatant target;
    [Inspect("IsAppliedEachRound")]
    public bool skipFirstRound = false;

    /// <summary>
    /// Referenced by the Inspect attribute on skipFirstRound; true only when the condition is
    /// StartOfRound.
    /// </summary>
    public bool IsAppliedEachRound()
    {
        return playCondition == EPlayCondition.StartOfRound;
    }

    public enum EPlayCondition : int
    {
        StartOfRound,
        OnAllyDead
    }

    private class ArchetypeAbilityPlayCardConfig : ArchetypeAbilityPerformerConfig
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public EPlayCondition playCondition;
        public bool skipFirstRound;
        public string cardID;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityPlayCardConfig();
        }

        base.GetConfig(ref o);

        var config = o as ArchetypeAbilityPlayCardConfig;
        config.playCondition = this.playCondition;
        config.skipFirstRound = this.skipFirstRound;
        // Card must be assigned here, since its Id is read directly.
        config.cardID = this.Card.Id;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        var config = o as ArchetypeAbilityPlayCardConfig;

        // A card that cannot be found is logged and Card stays null; loading then carries on with
        // the remaining fields.
        Card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(config.cardID);
        if (Card == null)
        {
            Debug.LogError("Cannot find card with ID " + config.cardID);
        }

        this.skipFirstRound = config.skipFirstRound;
        this.playCondition = config.playCondition;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeAbilityPlayCardConfig>(this);
        }
    }

    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        return this.GetCardDescription(this.Card, prev_level, new_level);
    }
}

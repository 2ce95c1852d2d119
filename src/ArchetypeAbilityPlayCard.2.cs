/*
 * Play-card performer that saves and loads its card by resource id together with its play
 * condition and skip-first-round flag, and describes itself through that card's description.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class ArchetypeAbilityPlayCard : ArchetypeAbilityPerformer
{
    public ArchetypeAbilityPlayCard() {}

    /// <summary>
    /// True only for EPlayCondition.StartOfRound. Other conditions report false.
    /// </summary>
    public bool IsAppliedEachRound()
    {
        return playCondition == EPlayCondition.StartOfRound;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityPlayCardConfig();
        }

        base.GetConfig(ref o);

        ArchetypeAbilityPlayCardConfig config = o as ArchetypeAbilityPlayCardConfig;
        config.playCondition = playCondition;
        config.skipFirstRound = skipFirstRound;
        // The card is saved by its resource id and resolved back to a Card in LoadConfig.
        config.cardID = Card.Id;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        ArchetypeAbilityPlayCardConfig config = o as ArchetypeAbilityPlayCardConfig;
        // A lookup that fails leaves Card null and logs an error. skipFirstRound and playCondition
        // are still loaded afterwards.
        Card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(config.cardID);

        if (Card == null) Debug.LogError("Cannot find card with ID " + config.cardID);

        skipFirstRound = config.skipFirstRound;
        playCondition = config.playCondition;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeAbilityPlayCardConfig>(this, false);
        }
    }

    /// <summary>
    /// The rows come from the base helper applied to this performer's Card.
    /// </summary>
    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        return GetCardDescription(Card, prev_level, new_level);
    }

    private partial class ArchetypeAbilityPlayCardConfig : ArchetypeAbilityPerformerConfig
    {
        public ArchetypeAbilityPlayCardConfig() {}
    }
}

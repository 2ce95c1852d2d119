/*
 * Fails an objective when a chosen archetype's deck holds a defense card of the configured
 * DefenseType. Only Shield and Heal have text keys; any other type falls back to a placeholder
 * string that is not localised.
 */
using UnityEngine;
using System.Linq;

public class WithoutDefenseTypeCardEquippedBrag : BragBase
{
    /// <summary>The kind of defense card the chosen decks must not hold.</summary>
    public Card.ECardDefenseType DefenseType;

    public override string TextTag
    {
        get
        {
            switch (DefenseType)
            {
                case Card.ECardDefenseType.Shield: return "BRAG_NO_SHIELD_EQUIPPED";
                case Card.ECardDefenseType.Heal: return "BRAG_NO_HEAL_EQUIPPED";
            }

            return "MISSING DEFENSE TYPE";
        }
    }

    public override string Description
    {
        get
        {
            switch (DefenseType)
            {
                case Card.ECardDefenseType.Shield: return "BRAG_OBJECTIVE_NO_SHIELD_EQUIPPED".Localise();
                case Card.ECardDefenseType.Heal: return "BRAG_OBJECTIVE_NO_HEAL_EQUIPPED".Localise();
            }

            return "MISSING DEFENSE TYPE";
        }
    }

    public WithoutDefenseTypeCardEquippedBrag()
        : base()
    {
    }

    public override void OnArchetypeChosen(Archetype archetype)
    {
        // A null or empty deck is skipped, so it leaves Failed unchanged.
        if (!Failed && archetype != null && archetype.Deck != null && archetype.Deck.Count > 0)
        {
            // A failure stays once set, because the Failed guard stops later archetypes from
            // resetting it to false.
            Failed = archetype.Deck.Any(x => x.CardType == Card.ECardType.Defense && x.DefenseType == DefenseType);
        }
    }
}

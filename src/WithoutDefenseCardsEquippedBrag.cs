/*
 * Fails an objective when a chosen archetype's deck holds any defense card of the heal or shield
 * kind; after it fails, later archetype choices are not checked.
 */
using UnityEngine;
using System.Linq;

public class WithoutDefenseCardsEquippedBrag : BragBase
{
    public override string TextTag { get { return "BRAG_NO_HEAL_SHIELD_EQUIPPED"; } }
    public override string Description { get { return "BRAG_OBJECTIVE_NO_HEAL_SHIELD_EQUIPPED".Localise(); } }

    public WithoutDefenseCardsEquippedBrag()
        : base()
    {
    }

    public override void OnArchetypeChosen(Archetype archetype)
    {
        if (!Failed && archetype != null && archetype.Deck != null && archetype.Deck.Count > 0)
        {
            // This assigns rather than only sets true, but the guard above means it runs only
            // while Failed is false.
            Failed = archetype.Deck.Any(x => x.CardType == Card.ECardType.Defense &&
                (x.DefenseType == Card.ECardDefenseType.Heal || x.DefenseType == Card.ECardDefenseType.Shield));
        }
    }
}

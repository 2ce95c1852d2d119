/*
 * Fails a battle objective the first time a non-ability action card with no element is played;
 * once it has failed, later cards are ignored.
 */
using UnityEngine;

public class OnlyElementalDamageBrag : BragBase
{
    public override string TextTag { get { return "BRAG_ELEMENTAL_DAMAGE"; } }
    public override string Description { get { return "BRAG_OBJECTIVE_ELEMENTAL_DAMAGE".Localise(); } }

    public OnlyElementalDamageBrag()
        : base()
    {

    }

    public override void OnCardUsed(Card card)
    {
        if (!Failed && !card.AbilityCard && card.CardType == Card.ECardType.Action && card.CardElement == Targeting.EElement.None)
            Failed = true;
    }
}

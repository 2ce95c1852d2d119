/*
 * Fails the brag when a chosen archetype rates zero or higher against the enemy elements.
 */
using System.Collections.Generic;
using UnityEngine;

public class ElementallyWeakArchetypesBrag : BragBase
{
    public ElementallyWeakArchetypesBrag()
        : base()
    {
    }

    public override string TextTag
    {
        get
        {
            return "BRAG_WEAKER_HEROES";
        }
    }

    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_WEAKER_HEROES".Localise();
        }
    }

    public override void OnArchetypeChosen(Archetype archetype)
    {
        if (Failed == false)
        {
            List<Card.ECardElement> enemyCardElements = new List<Card.ECardElement>();

            // Opponent elements are only gathered in guild-war battles. In other modes the list
            // stays empty and the archetype is rated against no elements.
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                GuildController.Instance.GetOpponentElements(ref enemyCardElements);
            }

            int ratingAgainstElements = archetype.RateAgainstElements(enemyCardElements);
            // Only a negative rating keeps the brag alive; a rating of zero already fails it.
            if (ratingAgainstElements >= 0)
            {
                Failed = true;
            }
        }
    }
}

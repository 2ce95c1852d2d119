using UnityEngine;
using System.Collections.Generic;

public class ElementallyWeakArchetypesBrag : BragBase
{
    // Creates an instance of the ElementallyWeakArchetypesBrag class.
    public ElementallyWeakArchetypesBrag()
    {
    }

    // Gets the text tag for this instance of the brag.
    public override string TextTag
    {
        get
        {
            return "BRAG_WEAKER_HEROES";
        }
    }

    // Gets the description for this instance of the brag.
    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_WEAKER_HEROES".Localise();
        }
    }

    // Process the archetype chosen for this combat.
    public override void OnArchetypeChosen(Archetype archetype)
    {
        // Only fails once; later archetype choices never clear a failure already set by this or
        // another hook.
        if (!Failed)
        {
            // Outside guild war battles the list stays empty, so the rating is taken against no
            // elements at all.
            List<Card.ECardElement> enemyElements = new List<Card.ECardElement>();
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                GuildController.Instance.GetOpponentElements(ref enemyElements);
            }

            // Any rating of zero or above fails the brag; only a negative rating, meaning weaker
            // against the opponents, keeps it.
            int rating = archetype.RateAgainstElements(enemyElements);

            //not wanting the opponents elements
            if (rating >= 0)
            {
                this.Failed = true;
            }
        }
    }
}

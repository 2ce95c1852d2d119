using Newtonsoft.Json;

public class UseNoDefenseCardsBrag : BragBase
{
    // Creates an instance of the UseNoDefenseCardsBrag class.
    public UseNoDefenseCardsBrag()
    {
    }

    // Gets the text tag for this instance of the brag.
    public override string TextTag
    {
        get
        {
            return "BRAG_NO_HEAL_SHIELD";
        }
    }

    // Gets the description for this instance of the brag.
    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_NO_HEAL_SHIELD".Localise();
        }
    }

    // Process a card being played in combat.
    public override void OnCardUsed(Card card)
    {
        // Ability cards never count, even when they are defense cards.
        if (!Failed && card.AbilityCard == false && card.CardType == Card.ECardType.Defense)
        {
            // Only Heal and Shield fail; any other defense type is allowed.
            if(card.DefenseType == Card.ECardDefenseType.Heal || card.DefenseType == Card.ECardDefenseType.Shield)
            {
                Failed = true;
            }
        }
    }
}

using Newtonsoft.Json;

public class UseNoDefenseTypeCardBrag : BragBase
{
    public Card.ECardDefenseType DefenseType;

    // Creates an instance of the UseNoDefenseTypeCardBrag class.
    public UseNoDefenseTypeCardBrag()
    {
    }

    // Gets the text tag for this instance of the brag.
    public override string TextTag
    {
        get
        {
            // Only Shield and Heal have tags; any other configured type falls through to a
            // literal, unlocalised string.
            switch (DefenseType)
            {
                case Card.ECardDefenseType.Shield:
                    {
                        return "BRAG_NO_SHIELD";
                    }
                case Card.ECardDefenseType.Heal:
                    {
                        return "BRAG_NO_HEAL";
                    }
            }
            return "MISSING DEFENSE TYPE";
        }
    }

    // Gets the descripton for this instance of the brag.
    public override string Description
    {
        get
        {
            switch (DefenseType)
            {
                case Card.ECardDefenseType.Shield:
                    {
                        return "BRAG_OBJECTIVE_NO_SHIELD".Localise();
                    }
                case Card.ECardDefenseType.Heal:
                    {
                        return "BRAG_OBJECTIVE_NO_HEAL".Localise();
                    }
            }
            return "MISSING DEFENSE TYPE";
        }
    }

    // Process a card being played in combat.
    public override void OnCardUsed(Card card)
    {
        // Fails only on non-ability defense cards whose defense type matches the configured one;
        // ability cards are ignored.
        if (!Failed && card.AbilityCard == false && card.CardType == Card.ECardType.Defense && card.DefenseType == DefenseType)
        {
            Failed = true;
        }
    }
}

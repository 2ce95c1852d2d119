/// <summary>
/// Fails the brag when a used card is a non-ability defense card of type Heal or Shield. Other
/// defense types and ability cards leave it alone, and once failed it stays failed until
/// OnBattleEnd clears it.
/// </summary>
public class UseNoDefenseCardsBrag : BragBase
{
    public UseNoDefenseCardsBrag()
        : base()
    {
    }

    public override string TextTag
    {
        get
        {
            return "BRAG_NO_HEAL_SHIELD";
        }
    }

    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_NO_HEAL_SHIELD".Localise();
        }
    }

    public override void OnCardUsed(Card card)
    {
        // Make sure this card is a defense
        if (Failed == false && card.AbilityCard == false &&
            card.CardType == Card.ECardType.Defense)
        {
            if (card.DefenseType == Card.ECardDefenseType.Heal || card.DefenseType == Card.ECardDefenseType.Shield)
            {
                Failed = true;
            }
        }
    }
}

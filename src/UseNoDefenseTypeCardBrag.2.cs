public partial class UseNoDefenseTypeCardBrag : BragBase
{
    public UseNoDefenseTypeCardBrag()
        : base()
    {
    }

    public override string TextTag
    {
        get
        {
            // Only Shield and Heal have text keys. For any other DefenseType the literal text
            // "MISSING DEFENSE TYPE" is returned.
            switch (DefenseType)
            {
                case Card.ECardDefenseType.Shield:
                    return "BRAG_NO_SHIELD";
                case Card.ECardDefenseType.Heal:
                    return "BRAG_NO_HEAL";
                default:
                    return "MISSING DEFENSE TYPE";
            }
        }
    }

    public override string Description
    {
        get
        {
            switch (DefenseType)
            {
                case Card.ECardDefenseType.Shield:
                    return "BRAG_OBJECTIVE_NO_SHIELD".Localise();
                case Card.ECardDefenseType.Heal:
                    return "BRAG_OBJECTIVE_NO_HEAL".Localise();
                default:
                    return "MISSING DEFENSE TYPE";
            }
        }
    }

    /// <summary>
    /// Fails only for a non-ability defense card of exactly the chosen DefenseType, so a heal card
    /// does not fail a no-shield brag. The check is skipped once the brag has failed, so the flag
    /// holds until OnBattleEnd.
    /// </summary>
    public override void OnCardUsed(Card card)
    {
        // Make sure this card is a defense
        if (Failed == false && card.AbilityCard == false &&
            card.CardType == Card.ECardType.Defense &&
            card.DefenseType == DefenseType)
        {
            Failed = true;
        }
    }
}

/// <summary>
/// Tracks a brag objective that fails when a heal defense card is played, with its description and
/// battle-log text read from localised keys.
/// </summary>
public class UseNoHealCardsBrag : BragBase
{
	public UseNoHealCardsBrag()
	{
	}

	public override string Description
	{
		get
		{
			return "BRAG_OBJECTIVE_NO_HEAL".Localise();
		}
	}

	public override string BattleLogText
	{
		get
		{
			return "BRAG_NO_HEAL".Localise();
		}
	}

	public override void OnCardUsed(Card card)
	{
		// Only a non-ability Defense card of type Heal sets Failed; once Failed is set, later
		// cards are skipped.
		if (Failed || card.AbilityCard || card.CardType != Card.ECardType.Defense || card.DefenseType != Card.ECardDefenseType.Heal)
		{
			return;
		}
		Failed = true;
	}
}

/// <summary>
/// One move the AI could make: a card played at a target, with the card's score and the target's
/// share of it.
/// </summary>
public class AIAction
{
	public Card Card;

	public Combatant Target;

	public float CardScore;

	public float TargetScore;

	public AIAction(Card card, Combatant target, float card_score, float target_score)
	{
		Card = card;
		Target = target;
		CardScore = card_score;
		TargetScore = target_score;
	}

	/// <summary>How good the move is overall.</summary>
	public float Score
	{
		get { return CardScore * TargetScore; }
	}
}

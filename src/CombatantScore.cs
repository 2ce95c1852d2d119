/// <summary>How good a card is against (or for) one combatant it could be aimed at.</summary>
public class CombatantScore
{
	public Combatant Combatant;

	public float Score;

	public CombatantScore(Combatant combatant, float score)
	{
		Combatant = combatant;
		Score = score;
	}
}

/// <summary>
/// A combatant's place in SynchronizedGame's lists. Game.GetTurnOrder fills in its two orders:
/// ActionOrder decides who acts first among those charged, CardPlayOrder who picks a card first.
/// Lower comes first.
/// </summary>
public class SynchronizedGameParticipant
{
	public Combatant Combatant;

	public int ActionOrder;

	public int CardPlayOrder;

	public SynchronizedGameParticipant(Combatant combatant)
	{
		Combatant = combatant;
	}

	public int CompareActionOrder(SynchronizedGameParticipant other)
	{
		int result = ActionOrder.CompareTo(other.ActionOrder);
		if (result == 0)
		{
			result = CardPlayOrder.CompareTo(other.CardPlayOrder);
		}
		return result;
	}

	public int ComparePlayOrder(SynchronizedGameParticipant other)
	{
		int result = CardPlayOrder.CompareTo(other.CardPlayOrder);
		if (result == 0)
		{
			result = ActionOrder.CompareTo(other.ActionOrder);
		}
		return result;
	}

	/// <summary>
	/// Chargers nearest to acting come first: fewest notches left, then action order.
	/// </summary>
	public int CompareChargeOrder(SynchronizedGameParticipant other)
	{
		int result = RemainingNotches().CompareTo(other.RemainingNotches());
		if (result == 0)
		{
			result = CompareActionOrder(other);
		}
		return result;
	}

	private int RemainingNotches()
	{
		if (Combatant == null)
		{
			return int.MaxValue;
		}

		int total;
		int current;
		Combatant.GetChargeNotches(out total, out current);
		return total - current;
	}

	public override string ToString()
	{
		return Combatant != null ? Combatant.ToString() : "(none)";
	}
}


/// <summary>
/// Counts collected feeder cards, one per card, optionally limited to a single rarity. The
/// description wording changes with quantity and with that rarity.
/// </summary>
public class ObjectiveCollectFeederCards : ObjectiveFeederCards
{
	public override int OnAddFeederCard(global::FeederCard c)
	{
		// With specificRarity off, every card counts; with it on, only cards of the matching
		// rarity count.
		if (!this.specificRarity || c.rarity == this.rarity)
		{
			return this.AddProgress(1);
		}
		return 0;
	}

	public override string Description
	{
		get
		{
			string result = string.Empty;
			// Chooses one of four keys: plural or singular, each with or without a rarity. A
			// quantity of 1 uses the singular "a card" wording.
			if (this.quantity > 1)
			{
				if (this.specificRarity)
				{
					result = string.Format("Collect {0} {1} feeder cards".Localise("QS_COLLECT_FEEDER_CARDS_RARITY"), this.quantity, Card.GetRarityString(this.rarity));
				}
				else
				{
					result = string.Format("Collect {0} feeder cards".Localise("QS_COLLECT_FEEDER_CARDS"), this.quantity);
				}
			}
			else if (this.specificRarity)
			{
				result = string.Format("Collect a {0} feeder card".Localise("QS_COLLECT_FEEDER_CARD_RARITY"), Card.GetRarityString(this.rarity));
			}
			else
			{
				result = "Collect a feeder card".Localise("QS_COLLECT_FEEDER_CARD");
			}
			return result;
		}
	}
}

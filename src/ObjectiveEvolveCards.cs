/*
 * Counts evolved cards toward an objective and builds its localised description, one line per
 * requirement; Go opens the card gallery.
 */
using System;

public class ObjectiveEvolveCards : ObjectiveCards
{
	public override string Description
	{
		get
		{
			string text = string.Empty;
			if (quantity > 1)
			{
				text = string.Format("Evolve {0} cards".Localise("QS_EVOLVE_CARDS"), quantity);
			}
			else
			{
				text = "Evolve a card".Localise("QS_EVOLVE_CARD");
			}
			if (specificRarity)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_RARITY"), Card.GetRarityString(rarity));
			}
			if (specificCardType)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_TYPE"), Card.GetCardTypeNameForMission(cardType));
			}
			return text;
		}
	}

	public override bool Match(Card card)
	{
		// Only the card type is compared here; when specificCardType is false every card counts.
		return !specificCardType || card.CardType == cardType;
	}

	public int OnEvolveCard(Card card)
	{
		int progress = Progress;
		if (Match(card))
		{
			progress++;
		}
		// The difference is 1 for a matching card and 0 otherwise, e.g. Progress 2 gives
		// AddProgress(1).
		return AddProgress(progress - Progress);
	}

	public override void Go()
	{
		Singleton<FrontEnd>.Instance.OnLocationTapped(FrontEnd.Locations.CARD_GALLERY);
	}
}

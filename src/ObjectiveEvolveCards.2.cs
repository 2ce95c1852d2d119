/*
 * Tracks a card-evolving objective: the description gives the count plus optional rarity and
 * card-type lines, and each evolved card that passes Match adds one step through the base
 * AddProgress.
 */
using System;
using UnityEngine;
using GameDataEditor;

public class ObjectiveEvolveCards : ObjectiveCards
{
	public ObjectiveEvolveCards()
	{
	}

	public override string Description
	{
		get
		{
			string description = string.Empty;

			// A quantity of 1 or less uses the singular text.
			if (quantity > 1)
				description = string.Format("Evolve {0} cards".Localise("QS_EVOLVE_CARDS"), quantity);
			else
				description = "Evolve a card".Localise("QS_EVOLVE_CARD");

			if (specificRarity)
				description += LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_RARITY"), Card.GetRarityString(rarity));
			if (specificCardType)
				description += LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_TYPE"), Card.GetCardTypeNameForMission(cardType));

			return description;
		}
	}

	public override bool Match(Card card)
	{
		if (specificCardType && card.CardType != cardType)
			return false;

		return true;
	}

	public int OnEvolveCard(Card card)
	{
		int progress = Progress;

		if (Match(card))
			progress += 1;

		// The delta passed to AddProgress is 1 for a matching card and 0 otherwise.
		return AddProgress(progress - Progress);
	}

	public override void Go()
	{
		Singleton<FrontEnd>.Instance.OnLocationTapped(1);
	}
}

/*
 * Counts the feeder cards the player holds, optionally only those of one rarity, and keeps
 * objective progress equal to that count. Each added card triggers a full recount, not a plain
 * increment. Description picks a singular or plural, rarity-specific or general localised sentence
 * from quantity.
 */
using System;
using UnityEngine;

public class ObjectiveHaveFeederCards : ObjectiveFeederCards
{
	/// <summary>
	/// The added card is not used directly; the player's whole collection is recounted instead.
	/// </summary>
	public override int OnAddFeederCard(FeederCard c)
	{
		return OnRefreshFeederCardCount();
	}

	public int OnRefreshFeederCardCount()
	{
		// With specificRarity set, only cards whose rarity equals this.rarity are counted;
		// otherwise every feeder card is counted.
		int total = (!this.specificRarity) ? Singleton<Session>.Instance.Player.FeederCards.Count : Singleton<Session>.Instance.Player.FeederCards.FindAll((FeederCard x) => x.rarity == this.rarity).Count;
		// Passes the difference from current progress, so progress ends up equal to the count. For
		// example, Progress 3 and 5 matching cards gives AddProgress(2). The delta is negative if
		// the count has dropped.
		return base.AddProgress(total - this.Progress);
	}

	public override string Description
	{
		get
		{
			string text = string.Empty;
			if (this.specificRarity)
			{
				if (this.quantity > 1)
				{
					text = string.Format("Have {0} {1} feeder cards".Localise("QS_HAVE_FEEDER_CARDS_RARITY"), this.quantity, Card.GetRarityString(this.rarity));
				}
				else
				{
					text = string.Format("Have a {0} feeder card".Localise("QS_HAVE_FEEDER_CARD_RARITY"), this.quantity, Card.GetRarityString(this.rarity));
				}
			}
			else if (this.quantity > 1)
			{
				text = string.Format("Have {0} feeder cards".Localise("QS_HAVE_FEEDER_CARDS"), this.quantity);
			}
			else
			{
				text = "Have a feeder card".Localise("QS_HAVE_FEEDER_CARD");
			}
			return text;
		}
	}
}

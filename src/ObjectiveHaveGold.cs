/*
 * Tracks the player's current gold total, not gold collected, as objective progress.
 */
using System;
using UnityEngine;

public class ObjectiveHaveGold : ObjectiveGold
{
	public override string Description
	{
		get
		{
			return string.Format("Have {0} Gold".Localise("QS_HAVE_GOLD"), this.quantity);
		}
	}

	public override int OnCollectGold(int amount)
	{
		// The amount argument is ignored. Progress is moved to Player.Gold by adding the
		// difference: for example, 40 progress and 150 gold adds 110.
		return base.AddProgress(Singleton<Session>.Instance.Player.Gold - this.Progress);
	}
}

/*
 * Keeps progress equal to the current Arena score after every fight, win or loss.
 */
using System;
using UnityEngine;

public class ObjectivePitPoints : ObjectivePitFights
{
	public override int OnPitVictory()
	{
		// Sets progress to the score through the delta: a score of 120 with Progress 100 adds 20.
		return base.AddProgress(Singleton<Pit>.Instance.Score - this.Progress);
	}

	public override int OnPitDefeat()
	{
		// Defeats re-sync too, since the score can change after a loss.
		return base.AddProgress(Singleton<Pit>.Instance.Score - this.Progress);
	}

	public override string Description
	{
		get
		{
			return string.Format("Reach {0} points in the Arena".Localise("QS_ARENA_POINTS"), this.quantity);
		}
	}
}

/*
 * Progress follows the current Arena win streak, updated only on victories.
 */
using System;
using UnityEngine;

public class ObjectivePitWinStreak : ObjectivePitFights
{
	public override int OnPitDefeat()
	{
		// Returns 0 and leaves progress alone.
		return 0;
	}

	public override int OnPitVictory()
	{
		// Progress moves up or down to match WinStreak: a streak of 3 with Progress 2 adds 1.
		return base.AddProgress(Singleton<Pit>.Instance.WinStreak - this.Progress);
	}

	public override string Description
	{
		get
		{
			return string.Format("QS_PIT_WIN_STREAK".Localise(), this.quantity);
		}
	}
}

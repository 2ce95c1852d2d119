using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The card shown on the bounty board when every bounty has been done: it counts down to the next
/// set of bounties.
/// </summary>
public class ClearedBountiesButton : MonoBehaviour
{
	public Text timeRemaining;

	private long secondsRemaining;
	private RealtimeManager timeManager;

	public void Initialise(long seconds_until_new_bounties)
	{
		secondsRemaining = seconds_until_new_bounties < 0 ? 0 : seconds_until_new_bounties;
		UpdateText();

		// One ticking component per card, however often it is initialised.
		if (timeManager == null)
		{
			timeManager = gameObject.AddComponent<RealtimeManager>();
			timeManager.Add(OnSecondsElapsed);
		}
	}

	private void OnSecondsElapsed(int seconds)
	{
		secondsRemaining -= seconds;
		if (secondsRemaining < 0)
		{
			secondsRemaining = 0;
		}
		UpdateText();
	}

	private void UpdateText()
	{
		if (timeRemaining)
		{
			// Whole seconds, shown as hh:mm:ss (with days in front past 24 hours).
			timeRemaining.text = string.Format("{0:c}", new TimeSpan(0, 0, (int)secondsRemaining));
		}
	}
}

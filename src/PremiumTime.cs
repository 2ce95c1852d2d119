using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Premium time: while the player has some left, bounties get their bonus loot without an ad and
/// daily loot quests complete by themselves. The time left is the player's, counted down here
/// each second.
/// </summary>
public class PremiumTime : Singleton<PremiumTime>
{
	private void Start()
	{
		RealtimeManager realtime = gameObject.AddComponent<RealtimeManager>();
		realtime.Add(OnSecondsElapsed);
	}

	private void OnSecondsElapsed(int seconds)
	{
		Player player = Singleton<Session>.Instance != null ? Singleton<Session>.Instance.Player : null;
		if (player != null && player.PremiumTimeRemaining > 0)
		{
			player.PremiumTimeRemaining = System.Math.Max(0, player.PremiumTimeRemaining - seconds);
		}
	}

	public bool IsPremiumTimeEnabled()
	{
		Player player = Singleton<Session>.Instance != null ? Singleton<Session>.Instance.Player : null;
		return player != null && player.PremiumTimeRemaining > 0;
	}

	/// <summary>Tells the player that premium time was gifted with a purchase.</summary>
	public void ShowRewardsPopUp(PremiumTimeItem item)
	{
		if (item == null)
		{
			return;
		}

		string message = string.Format("PREMIUM_TIME_REWARD".Localise(), item.ToString());
		Singleton<MessageBoxManager>.Instance.Enqueue(message, true, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
		});
	}
}

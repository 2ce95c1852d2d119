using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows an offer's whole content as one reward row, for offer screens without fixed slots.
/// </summary>
public class OfferContentUI : MonoBehaviour
{
	public RewardCollection content;

	/// <summary>Tickets are raid keys.</summary>
	public void SetContent(Dictionary<Card, int> cards, Dictionary<FeederCard, int> feeders, Dictionary<Wildcard, int> wildcards, Dictionary<CraftingMaterial, int> materials, int tickets)
	{
		Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
		if (tickets > 0)
		{
			rewards.Add(Reward.RewardType.RaidKey, tickets);
		}

		content.Clear();
		content.Initialise(rewards, null, feeders, wildcards, null, materials, cards);
		content.Layout();
	}
}

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Remembers what the player has just been given, filed under the giver's category ("quest",
/// "dungeon", "pack_purchase", ...), so that the matching rewards screen can list it. Screens
/// read one or more categories and clear them once shown.
/// </summary>
public class ReceivedRewardsManager : Singleton<ReceivedRewardsManager>
{
	private readonly Dictionary<string, Dictionary<Reward.RewardType, int>> rewards = new Dictionary<string, Dictionary<Reward.RewardType, int>>();
	private readonly Dictionary<string, Dictionary<Card, int>> cards = new Dictionary<string, Dictionary<Card, int>>();
	private readonly Dictionary<string, Dictionary<FeederCard, int>> feederCards = new Dictionary<string, Dictionary<FeederCard, int>>();
	private readonly Dictionary<string, Dictionary<Wildcard, int>> wildcards = new Dictionary<string, Dictionary<Wildcard, int>>();
	private readonly Dictionary<string, Dictionary<CraftingMaterial, int>> craftingMaterials = new Dictionary<string, Dictionary<CraftingMaterial, int>>();
	private readonly Dictionary<string, Dictionary<PremiumTimeItem, int>> premiumTimeItems = new Dictionary<string, Dictionary<PremiumTimeItem, int>>();

	public void AddReward(string client, Reward.RewardType type, int amount)
	{
		Add(rewards, client, type, amount);
	}

	/// <summary>One copy of the card.</summary>
	public void AddCardReward(string client, Card card)
	{
		Add(cards, client, card, 1);
	}

	public void AddFeederCardReward(string client, FeederCard card, int amount)
	{
		Add(feederCards, client, card, amount);
	}

	public void AddWildcardReward(string client, Wildcard wildcard, int amount)
	{
		Add(wildcards, client, wildcard, amount);
	}

	public void AddCraftingMaterialReward(string client, CraftingMaterial material, int amount)
	{
		Add(craftingMaterials, client, material, amount);
	}

	public void AddPremiumTimeReward(string client, PremiumTimeItem item, int amount)
	{
		Add(premiumTimeItems, client, item, amount);
	}

	/// <summary>Currency and other plain rewards of all the clients, summed by type.</summary>
	public Dictionary<Reward.RewardType, int> GetRewards(List<string> clients)
	{
		return Get(rewards, clients);
	}

	public Dictionary<Card, int> GetCardRewards(List<string> clients)
	{
		return Get(cards, clients);
	}

	public Dictionary<FeederCard, int> GetFeederCardRewards(List<string> clients)
	{
		return Get(feederCards, clients);
	}

	public Dictionary<Wildcard, int> GetWildcardRewards(List<string> clients)
	{
		return Get(wildcards, clients);
	}

	public Dictionary<CraftingMaterial, int> GetCraftingMaterialRewards(List<string> clients)
	{
		return Get(craftingMaterials, clients);
	}

	public Dictionary<PremiumTimeItem, int> GetPremiumTimeRewards(List<string> clients)
	{
		return Get(premiumTimeItems, clients);
	}

	/// <summary>Whether anything at all is filed under the client.</summary>
	public bool HasRewards(string client)
	{
		return Has(rewards, client) || Has(cards, client) || Has(feederCards, client) || Has(wildcards, client)
			|| Has(craftingMaterials, client) || Has(premiumTimeItems, client);
	}

	/// <summary>Forgets what was filed under the client.</summary>
	public void Clear(string client)
	{
		rewards.Remove(client);
		cards.Remove(client);
		feederCards.Remove(client);
		wildcards.Remove(client);
		craftingMaterials.Remove(client);
		premiumTimeItems.Remove(client);
	}

	/// <summary>Forgets every client's rewards.</summary>
	public void Clear()
	{
		rewards.Clear();
		cards.Clear();
		feederCards.Clear();
		wildcards.Clear();
		craftingMaterials.Clear();
		premiumTimeItems.Clear();
	}

	private static void Add<T>(Dictionary<string, Dictionary<T, int>> store, string client, T key, int amount)
	{
		// A missing item (an unresolved config reference) cannot be shown, so it is not filed.
		if (key == null || client == null)
		{
			return;
		}

		Dictionary<T, int> byKey;
		if (!store.TryGetValue(client, out byKey))
		{
			byKey = new Dictionary<T, int>();
			store[client] = byKey;
		}

		int current;
		byKey.TryGetValue(key, out current);
		byKey[key] = current + amount;
	}

	/// <summary>A new dictionary summing the clients' entries, so callers may keep or change it.</summary>
	private static Dictionary<T, int> Get<T>(Dictionary<string, Dictionary<T, int>> store, List<string> clients)
	{
		Dictionary<T, int> result = new Dictionary<T, int>();
		if (clients == null)
		{
			return result;
		}

		foreach (string client in clients)
		{
			Dictionary<T, int> byKey;
			if (client == null || !store.TryGetValue(client, out byKey))
			{
				continue;
			}

			foreach (KeyValuePair<T, int> pair in byKey)
			{
				int current;
				result.TryGetValue(pair.Key, out current);
				result[pair.Key] = current + pair.Value;
			}
		}

		return result;
	}

	private static bool Has<T>(Dictionary<string, Dictionary<T, int>> store, string client)
	{
		Dictionary<T, int> byKey;
		return client != null && store.TryGetValue(client, out byKey) && byKey.Count > 0;
	}
}

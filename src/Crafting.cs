/*
 * Holds the per-rarity costs of crafting wildcards and sends a craft request to the server, then
 * applies the result locally. CraftWildcard shows a connecting overlay and packs the used cards
 * and wildcards into a "craft_wildcard" command. Only when the response arrives does it remove
 * those items, grant the wildcard, charge currency from the matching requirement and log
 * analytics. The requirement list moves to and from the config system through GetConfig and
 * LoadConfig, which pass the same list reference rather than a copy.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class Crafting : Singleton<Crafting>, IConfigResource
{
	[Serializable]
	public partial class RarityRequirement
	{
		/// <summary>
		/// The rarity of the wildcard made. It takes numCardsRequired cards of the rarity below,
		/// plus the base cost, and the extra cost when there is one.
		/// </summary>
		public Card.ECardRarity rarity;
		public int numCardsRequired;
		public Globals.ECurrency baseCurrency;
		public int baseCost;
		public Globals.ECurrency extraCurrency;
		public int extraCost;
	}

	[SerializeField]
	private ConfigId configId;

	public List<RarityRequirement> craftingRequirements = new List<RarityRequirement>();

	/// <summary>
	/// The category under which crafted wildcards are shown as received rewards.
	/// </summary>
	public string rewardCategory { get; private set; }
		
	public Crafting()
	{
		rewardCategory = "crafting";
	}

	public RarityRequirement GetRequirement(Card.ECardRarity rarity)
	{
		// Returns the first entry with this rarity, so later duplicates are ignored, and null when
		// no entry matches.
		int index = craftingRequirements.FindIndex(x => x.rarity == rarity);
		if(index > -1)
			return craftingRequirements[index];
		else
			return null;
	}

	public void CraftWildcard(Wildcard wildcard, List<Card> used_cards, List<Wildcard> used_wc, System.Action action = null)
	{
		// The matching Pop happens inside the validate callback, so the overlay stays up until the
		// server response is handled.
		Singleton<ConnectingUI>.Instance.Push();

		List<Card.CardPersistence> usedCardsData = new List<Card.CardPersistence>();

		foreach(Card c in used_cards)
		{
			// Cards are sent as their persistence data, while wildcards are sent only by Id.
			usedCardsData.Add(c.GetPersistentData());
		}

		List<string> usedWCData = new List<string>();

		foreach(Wildcard wc in used_wc)
		{
			usedWCData.Add(wc.Id);
		}

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "craft_wildcard";
		cmd.args.Add("wildcard_id", wildcard.Id);
		cmd.args.Add("used_cards", usedCardsData);
		cmd.args.Add("used_wc", usedWCData);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(cmd);
		packet.validate = response =>
		{
			Singleton<ConnectingUI>.Instance.Pop();
			Debug.Log("Server  response: " + response);
			// Expects the response to be a JSON array whose first element holds a "resp" object.
			JObject resp = (response as JArray)[0]["resp"] as JObject;

			//update local data
			foreach(Card c in used_cards)
			{
				// Local inventory changes only here, after the server has answered, not when the
				// request is sent.
				Singleton<Session>.Instance.Player.RemoveCard(c);
			}

			foreach(Wildcard wc in used_wc)
			{
				Singleton<Session>.Instance.Player.RemoveWildcard(wc);
			}

			Singleton<CardManagement>.Instance.OnRemoveCards(used_cards);
			Singleton<Session>.Instance.Player.AddWildcard(wildcard, false, 1);
			Singleton<ReceivedRewardsManager>.Instance.AddWildcardReward(rewardCategory, wildcard, 1);
			RarityRequirement req = GetRequirement(wildcard.rarity);
			int goldSpent = 0;
			int gemsSpent = 0;
			// The base cost is always charged; a currency other than Gold or Gems changes no
			// balance and is not counted as spent.
			switch(req.baseCurrency)
			{
				case Globals.ECurrency.Gold:
					Singleton<Session>.Instance.Player.Gold -= req.baseCost;
					goldSpent = req.baseCost;
					break;
				case Globals.ECurrency.Gems:
					Singleton<Session>.Instance.Player.Gems -= req.baseCost;
					gemsSpent = req.baseCost;
					break;
			}
			// The extra cost is added on top, so it can land on the same currency: a base of 100
			// Gold plus an extra of 50 Gold gives goldSpent 150, while an extra of 5 Gems gives
			// goldSpent 100 and gemsSpent 5.
			if(req.extraCost > 0)
			{
				switch(req.extraCurrency)
				{
					case Globals.ECurrency.Gold:
						Singleton<Session>.Instance.Player.Gold -= req.extraCost;
						goldSpent += req.extraCost;
						break;
					case Globals.ECurrency.Gems:
						Singleton<Session>.Instance.Player.Gems -= req.extraCost;
						gemsSpent += req.extraCost;
						break;
				}
			}
			Analytics.OnCraftingWildcard(wildcard, goldSpent, gemsSpent, used_cards, used_wc);
			if(action != null)
				action();
			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	public string Id
	{
		get 
		{ 
			// Null until ResetId has assigned a ConfigId.
			if (configId != null)
				return configId.Value; 
			else 
				return null;
		}
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset ()
	{
		ResetId();
	}
		
	public void GetConfig(ref ConfigBase o)
	{
		// A null target gets a fresh CraftingConfig, which then shares this object's requirement
		// list.
		if(o == null)
			o = new CraftingConfig();
		CraftingConfig config = o as CraftingConfig;
		config.craftingRequirements = craftingRequirements;
	}

	public void LoadConfig(object o)
	{

		CraftingConfig config = o as CraftingConfig;
		craftingRequirements = config.craftingRequirements;
	}

	public void ApplyConfigPatches()
	{
		// Patches are applied only when a ConfigPatchManager instance exists.
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CraftingConfig>(this, false);
	}

	private partial class CraftingConfig : ConfigBase
	{
		public List<RarityRequirement> craftingRequirements;
	}
}

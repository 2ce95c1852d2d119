/*
 * Buys a store item with gems. Cost gives the price, using an active Discount on the same object
 * in place of the configured cost. Purchase either opens a prompt that can send the player to the
 * gem shop, or sends a gem_purchase command to the server. Only the server's response changes the
 * player's gem count. The cost is also copied to and from config and patched on Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GemPurchase : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	/// <summary>The price in gems without a discount; see Cost.</summary>
	[SerializeField]
	private int cost;

	public virtual void GetConfig(ref ConfigBase o)
	{ 
		if (o == null)
			o = new GemPurchaseConfig();

		var giftGemsConfig = o as GemPurchaseConfig;

		giftGemsConfig.cost = cost;
	}

	public virtual void LoadConfig(System.Object o)
	{ 
		var giftGemsConfig = o as GemPurchaseConfig;

		cost = giftGemsConfig.cost;
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null;}
	}
		
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GemPurchaseConfig>(this);
		}
	}
		
	public int Cost
	{
		get
		{
			// A Discount that is present but not active leaves the configured cost in force.
			if (GetComponent<Discount>() != null && GetComponent<Discount>().IsActive())
			{
				return GetComponent<Discount>().discountedCost;
			}

			return cost;
		}
	}
	public void Purchase()
	{
		// The check uses Cost, so a discounted price can pass where the full price would not.
		if (Cost > Singleton<Session>.Instance.Player.Gems)
		{
			// Show message box prompting user to purchase more gems.
			Singleton<MessageBoxManager>.Instance.Enqueue
			(
				"NOT_ENOUGH_GEMS_USE_SHOP".Localise(),
				false,
				new List<MessageBox.ButtonData>
				{

					new MessageBox.ButtonDataAction("FE_YES".Localise(), o =>
						{  
							// Answering yes closes the item's content view and switches the shop
							// to its gem listing.
							GetComponent<StoreItem>().CloseContentUI();
							Singleton<ShopUI>.Instance.ContentFilter = ShopUI.ShopContentFilter.Gems;
							Singleton<ShopUI>.Instance.Refresh();
						},
						MessageBox.ButtonData.ButtonType.Generic
					),

					new MessageBox.ButtonDataAction("FE_NO".Localise(), o =>
					{}, MessageBox.ButtonData.ButtonType.Cancel)
				}
			);
		}
		else
		{
			// Shown while waiting on the server.
			Singleton<ConnectingUI>.Instance.Push();

			CommandManager.Command purchaseGems = new CommandManager.Command
			{
				cmd = "gem_purchase"
			};

			purchaseGems.args.Add("purchase_id", Id);
			purchaseGems.args.Add("store_item_id", GetComponent<StoreItem>().Id);

			CommandManager.Packet packet = new CommandManager.Packet();

			packet.commands.Add(purchaseGems);

			packet.validate = response =>
			{
				Debug.Log("Server  response: " + response);
				var jArray = response as Newtonsoft.Json.Linq.JArray;
				// Expects the response as a JSON array whose first entry holds a "resp" object
				// with a "gems" count.
				var resp = jArray[0]["resp"] as Newtonsoft.Json.Linq.JObject;
				int gems = (int)resp["gems"];
				// The amount removed is the one the server reports, not the local Cost.
				Singleton<Session>.Instance.Player.Gems -= gems;
				Singleton<Session>.Instance.Player.TotalGemsSpent += gems;
				// The store item decides the result of validation.
				return GetComponent<StoreItem>().OnPurchaseValidated(response);
			};

			Singleton<CommandManager>.Instance.SendImmediate(packet);


		}
	}

		
	partial class GemPurchaseConfig : ConfigBase
	{ 
		public int cost;

		public GemPurchaseConfig()
		{

		}
	}
}

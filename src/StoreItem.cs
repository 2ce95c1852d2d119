/*
 * A shop item keeps its config (one-off flag, sort order, name key), builds its list row and
 * detail view from on-demand prefabs, starts gem purchases and, when handed the server's
 * validation response, gives out the rewards held in its RewardContainer components. The
 * StoreItemUIBase components on each view get the item and call OnUIDestroyed when destroyed,
 * which clears the stored instance and unloads its prefab. Sibling Discount and GemPurchase
 * components supply the sort order and the cost. Awake applies config patches through
 * ConfigPatchManager when one exists.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Onboarding;

public partial class StoreItem : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	/// <summary>An item that can be bought only once.</summary>
	public bool oneOff;

	/// <summary>Sort key in the shop list; see Order.</summary>
	public float order;

	/// <summary>Localisation key of the item's name.</summary>
	public string itemName;

	/// <summary>The item's row in the shop list, and the detail view opened from it.</summary>
	public OnDemandGameObject listItemPrefab;
	public OnDemandGameObject contentUIPrefab;

	// The instances made from those prefabs; null while not shown.
	private GameObject listItem;
	private GameObject contentUI;

	/// <summary>
	/// Fills the given config, making a new StoreItemConfig when passed null; a config that is
	/// passed in must be a StoreItemConfig. Only the three item fields are copied, and the id
	/// fields are left as they are.
	/// </summary>
	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new StoreItemConfig();
		}
		
		StoreItemConfig c = o as StoreItemConfig;
		
		c.oneOff = oneOff;
		c.order = order;
		c.itemName = itemName;
	}
	
	/// <summary>
	/// Takes back the same three fields; o must be a StoreItemConfig.
	/// </summary>
	public virtual void LoadConfig(object o)
	{
		StoreItemConfig c = o as StoreItemConfig;
		oneOff = c.oneOff;
		order = c.order;
		itemName = c.itemName;
	}
	
	private partial class StoreItemConfig : ConfigBase
	{
		public bool oneOff;
		public float order;
		public string itemName;
		// Ids of the item's other config components.
		public string dateAvailability;
		public string duration;
		public string playerRequirements;
		public string discount;
		public List<string> rewards;

		/// <summary>
		/// Strings start empty and rewards starts as an empty list, so a new config has no null
		/// fields.
		/// </summary>
		public StoreItemConfig()
		{
			itemName = string.Empty;
			dateAvailability = string.Empty;
			duration = string.Empty;
			playerRequirements = string.Empty;
			discount = string.Empty;
			rewards = new List<string>();
		}
	}

	public string Id => configId?.Value;
	
	/// <summary>
	/// Gives the item a fresh id; Unity calls Reset when the component is added or reset in the
	/// editor.
	/// </summary>
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// An active Discount's order replaces the item's own: an item with order 5 and an active
	/// discount of order 1 sorts as 1.
	/// </summary>
	public float Order
	{
		get
		{
			if (GetComponent<Discount>() != null && GetComponent<Discount>().IsActive())
				return GetComponent<Discount>().order;
			return order;
		}
	}

	private void Reset()
	{
		ResetId();
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<StoreItemConfig>(this, false);
		}
	}

	/// <summary>
	/// Sends the start event with the object name minus the "(Clone)" suffix that Unity gives
	/// instances; without a GemPurchase, nothing else happens.
	/// </summary>
	public void Purchase()
	{
		Analytics.OnNavAction("store", "store_item", Shop.Instance.NavActionOrigin, "start_purchase " + name.Replace("(Clone)", string.Empty));
		
		GemPurchase gemPurchase = GetComponent<GemPurchase>();
		if (gemPurchase != null)
		{
			gemPurchase.Purchase();
		}
	}

	public IEnumerator LoadListItemUI()
	{
		yield return listItemPrefab.Load(this);
	}

	/// <summary>
	/// Loads the prefab only when no reference is held yet. It hands this item to every
	/// StoreItemUIBase on the new root so they can report back when destroyed, then parents the row
	/// while keeping its local layout.
	/// </summary>
	public IEnumerator InstantiateListItemUI(Transform parent)
	{
		if (listItemPrefab.GetReference() == null)
		{
			yield return listItemPrefab.Load(this);
		}
		
		GameObject go = Object.Instantiate(listItemPrefab.GetReference());
		var uiComponents = go.GetComponents<StoreItemUIBase>();
		foreach (StoreItemUIBase uiComponent in uiComponents)
		{
			uiComponent.StoreItem = this;	
		}
		listItem = go;
		go.transform.SetParent(parent, false);
	}

	/// <summary>
	/// Unlike the list row, this always goes through Load before it builds the view under the shop
	/// UI layer.
	/// </summary>
	public IEnumerator InstantiateContentUI()
	{
		yield return contentUIPrefab.Load(this);
		contentUI = Object.Instantiate(contentUIPrefab.GetReference());
		var uiComponents = contentUI.GetComponents<StoreItemUIBase>();
		foreach (StoreItemUIBase uiComponent in uiComponents)
		{
			uiComponent.StoreItem = this;	
		}
		contentUI.transform.SetParent(FrontEnd.Instance.ShopUILayer, false);
	}
	
	/// <summary>
	/// Called from a view's OnDestroy; it clears whichever stored instance the view was, unloads
	/// that prefab, and ignores views that match neither.
	/// </summary>
	public void OnUIDestroyed(StoreItemUIBase ui)
	{
		if (ui.gameObject == contentUI && ui != null)
		{
			contentUI = null;
			contentUIPrefab.Unload(true);
		}
		else if (ui.gameObject == listItem && ui != null)
		{
			listItem = null;
			listItemPrefab.Unload(true);
		}
	}

	/// <summary>
	/// Destroying the view fires its OnDestroy, which comes back to OnUIDestroyed to clear the
	/// field and unload the prefab.
	/// </summary>
	public void CloseContentUI()
	{
		Object.Destroy(contentUI);
	}

	/// <summary>
	/// Sums rewards per key over all RewardContainer components: two containers for the same card
	/// with 2 and 3 give 5. Cards, feeders and wildcards add quantity, while materials and gold add
	/// basicReward.GetReward().
	/// </summary>
	public void GetContent(out Dictionary<Card,int> cards, out Dictionary<FeederCard,int> feeders, out Dictionary<Wildcard,int> wildcards, out Dictionary<CraftingMaterial,int> materials, out int gold)
	{
		cards = new Dictionary<Card, int>();
		foreach (RewardContainer rewardContainer in GetComponents<RewardContainer>())
		{
			if (rewardContainer.IsCard())
			{
				if (!cards.ContainsKey(rewardContainer.card))
				{
					cards[rewardContainer.card] = 0;
				}
				cards[rewardContainer.card] += rewardContainer.quantity;
			}
		}
		feeders = new Dictionary<FeederCard, int>();
		foreach (RewardContainer rewardContainer in GetComponents<RewardContainer>())
		{
			if (rewardContainer.IsFeederCard())
			{
				if (!feeders.ContainsKey(rewardContainer.feederCard))
				{
					feeders[rewardContainer.feederCard] = 0;
				}
				feeders[rewardContainer.feederCard] += rewardContainer.quantity;
			}
		}
		wildcards = new Dictionary<Wildcard, int>();
		foreach (RewardContainer rewardContainer in GetComponents<RewardContainer>())
		{
			if (rewardContainer.IsWildcard())
			{
				if (!wildcards.ContainsKey(rewardContainer.wildcard))
				{
					wildcards[rewardContainer.wildcard] = 0;
				}
				wildcards[rewardContainer.wildcard] += rewardContainer.quantity;
			}
		}
		materials = new Dictionary<CraftingMaterial, int>();
		foreach (RewardContainer rewardContainer in GetComponents<RewardContainer>())
		{
			if (rewardContainer.IsBasicReward() && rewardContainer.basicReward.IsCraftingMaterialReward())
			{
				if (!materials.ContainsKey(rewardContainer.basicReward.craftingMaterial))
				{
					materials[rewardContainer.basicReward.craftingMaterial] = 0;
				}
				materials[rewardContainer.basicReward.craftingMaterial] += rewardContainer.basicReward.GetReward();
			}
		}
		gold = 0;
		foreach (RewardContainer rewardContainer in GetComponents<RewardContainer>())
		{
			if (rewardContainer.IsBasicReward() && rewardContainer.basicReward.rewardType == Reward.RewardType.Gold)
			{
				gold += rewardContainer.basicReward.GetReward();
			}
		}
	}

	/// <summary>
	/// Expects an array whose first element holds a "resp" object with "added_cards" and "gems".
	/// Each added card is turned into a CardPersistence by serialising and deserialising it, and
	/// the list goes to every reward container's GiveReward under the "store_item" key.
	/// </summary>
	public bool OnPurchaseValidated(object response)
	{
		if (ShopUI.Instance != null)
		{
			Shop.Instance.Pull(() => { ShopUI.Instance.Refresh(); }, true);
		}
		
		ConnectingUI.Instance.Pop();
		
		var resp = response as JArray;
		var res = resp[0]["resp"] as JObject;

		var added_cards = res["added_cards"] as JArray;
		List<Card.CardPersistence> AddedCardsPersistence = new List<Card.CardPersistence>();
		foreach (var added_card in added_cards)
		{
	       AddedCardsPersistence.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(added_card)));
		}
		
		// Set when any card given is legendary; the onboarding event is sent only after the
		// rewards view is dismissed.
		bool ssrRewarded = false;
		foreach (var rewardContainer in GetComponents<RewardContainer>())
		{
			rewardContainer.GiveReward("store_item", true, AddedCardsPersistence, null);
			
			if (rewardContainer.IsCard() && rewardContainer.card != null && rewardContainer.card.IsLegendary())
			{
				ssrRewarded = true;
			}
		}

		Analytics.OnPurchaseStoreItem(GetComponent<StoreItem>(), (int)res["gems"]);	
		Analytics.OnNavAction("store", "store_item", Shop.Instance.NavActionOrigin, "complete_purchase " + name.Replace("(Clone)", string.Empty));
		
		if (Globals.Instance.specialOfferRewardsUIPrefab != null)
		{	
			GameObject rewards_ui_go = Object.Instantiate(Globals.Instance.specialOfferRewardsUIPrefab);
		
			RewardsReceivedUI ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
			
			if (ui)
			{
				ui.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
				
				ui.GenerateUI(new List<string> {"store_item"});
				ui.SetupDismissButtons(() => {
					Object.Destroy(rewards_ui_go);
					
					if (ssrRewarded)
					{
						OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");
					}
				});
				
			}
		}
		// Runs after GenerateUI was called with the same key, clearing the rewards gathered for
		// this purchase.
		ReceivedRewardsManager.Instance.Clear("store_item");
		
		// Object.Destroy acts at the end of the frame, so the field is also cleared at once.
		Object.Destroy(contentUI);
		contentUI = null;
		
		return true;
	}

	/// <summary>
	/// Needs a GemPurchase on the same object.
	/// </summary>
	public string Cost => GetComponent<GemPurchase>().Cost.ToString();
}

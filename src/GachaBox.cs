/*
 * Holds the contents of one gacha box as five lists of box items (rewards, cards, feeders,
 * crafting materials, wildcards), each with its own box Id, rarity and count in a full box.
 * GetConfig writes the lists out as GachaRewardItemConfig entries inside a GachaBoxConfig.
 * LoadConfig rebuilds the lists from such a config by looking up each entry's itemId, and drops
 * entries it cannot find. SetItems then fills each item's quantityRemaining and the box total from
 * server data. PreviewContent, GetBestItem and CreateItem read those lists and counts to build UI
 * objects, and CreateItem also grants the pulled item to the player through the GiveReward
 * overloads. The counts are only ever written by SetItems, so it has to run after loading and
 * before the display methods.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using UnityEngine.UI;

public partial class GachaBox : TimedResource, IConfigResource
{
	/// <summary>
	/// Rarity tier of a box item, used to order the preview and to pick its glow. It follows the
	/// order of Card.ECardRarity, so a tier indexes the same per-rarity prefab arrays (the names
	/// above Rare are a guess).
	/// </summary>
	public enum RarityRank
	{
		/// <summary>
		/// The members have the values 0 (Common) to 4 (Legendary). PreviewContent and GetBestItem
		/// loop over these integers from Legendary down to Common, and CreateItem uses them as the
		/// index into RarityGlowPrefabs. Adding, removing or reordering members therefore changes
		/// both the display order and which glow an item gets.
		/// </summary>
		Common,
		Uncommon,
		Rare,
		Epic,
		Legendary
	}

	/// <summary>Gems for one pull from the box.</summary>
	public int dipPrice;

	/// <summary>Once emptied the box refills instead of closing.</summary>
	public bool resetOnEmpty;

	/// <summary>The guild-war box rather than the wishing well.</summary>
	public bool warBox;

	/// <summary>
	/// CreateItem searches these lists in this order and stops at the first item whose Id matches.
	/// If the same Id appears in two lists, the earlier list wins. GetConfig and LoadConfig keep
	/// each list paired with the config list of the same name.
	/// </summary>
	public List<BoxRewardItem> rewardItems = new List<BoxRewardItem>();
	public List<BoxCardItem> cardItems = new List<BoxCardItem>();
	public List<BoxFeederItem> feederItems = new List<BoxFeederItem>();
	public List<BoxMaterialItem> materialItems = new List<BoxMaterialItem>();
	public List<BoxWildcardItem> wildcardItems = new List<BoxWildcardItem>();

	/// <summary>Items left in the box, as set by SetItems.</summary>
	public int totalItemsRemaining { get; private set; }

	/// <summary>
	/// Gives every item in all five lists a new GUID, replacing any Id it already had. SetItems
	/// matches server counts by Id, so after this call any counts the server holds under the old
	/// ids no longer match. While a box is in progress, every item would then read as zero
	/// remaining.
	/// </summary>
	public void ResetItemIds()
	{
		foreach (BoxRewardItem item in rewardItems)
			item.ResetId();
		
		foreach (BoxCardItem item in cardItems)
			item.ResetId();
		
		foreach (BoxFeederItem item in feederItems)
			item.ResetId();
		
		foreach (BoxMaterialItem item in materialItems)
			item.ResetId();

		foreach (BoxWildcardItem item in wildcardItems)
			item.ResetId();
	}

	/// <summary>
	/// When o is null a new GachaBoxConfig is created, so a caller can pass null and get a filled
	/// config back through the ref. Entries are appended to the config's lists, so a config that
	/// already has entries keeps them ahead of these.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new GachaBoxConfig();

		// Runs after the null check, so the TimedResource fields are written onto the same object
		// that is then cast and extended below.
		base.GetConfig(ref o);

		var config = o as GachaBoxConfig;

		// Copy the information to the config
		config.dipPrice = dipPrice;
		config.resetOnEmpty = resetOnEmpty;
		config.warBox = warBox;

		// Items with no Id get a GUID here before export. This changes the live item too, so the
		// id written to the config stays on the component afterwards.
		foreach (BoxRewardItem item in rewardItems)
		{
			if (item.Id == null)
				item.ResetId();

			// BoxRewardItem does not derive from BoxItemWithQuantity, so the entry constructor
			// writes packSize 1 for reward entries.
			config.rewardItems.Add(new GachaRewardItemConfig(item));
		}

		foreach (BoxCardItem item in cardItems)
		{
			if (item.Id == null)
				item.ResetId();

			// Cards, feeders, materials and wildcards are BoxItemWithQuantity, so their entries
			// carry the item's real packSize.
			config.cardItems.Add(new GachaRewardItemConfig(item));
		}

		foreach (BoxFeederItem item in feederItems)
		{
			if (item.Id == null)
				item.ResetId();

			config.feederItems.Add(new GachaRewardItemConfig(item));
		}

		foreach (BoxMaterialItem item in materialItems)
		{
			if (item.Id == null)
				item.ResetId();

			config.materialItems.Add(new GachaRewardItemConfig(item));
		}

		foreach (BoxWildcardItem item in wildcardItems)
		{
			if (item.Id == null)
				item.ResetId();

			config.wildcardItems.Add(new GachaRewardItemConfig(item));
		}
	}

	[Serializable]
	public partial class GachaRewardItemConfig
	{
		/// <summary>The box item's own id, which the server's remaining counts are keyed by.</summary>
		public string id;
		/// <summary>Id of the reward, card, feeder, material or wildcard it holds.</summary>
		public string itemId;
		/// <summary>
		/// quantity holds quantityInBox, the count in a full box. It is not the number of units one
		/// pull gives, which is packSize.
		/// </summary>
		public int quantity;
		public RarityRank rarity;
		public int packSize;

		/// <summary>
		/// Leaves every field at its default: null ids, quantity 0, rarity Common (0) and packSize
		/// 0. An entry built this way and loaded into a BoxItemWithQuantity grants zero units per
		/// pull.
		/// </summary>
		public GachaRewardItemConfig()
		{
			//empty
		}

		/// <summary>
		/// Copies a live item into a serializable entry. For example, a BoxCardItem with
		/// quantityInBox 3 and packSize 5 becomes quantity 3, packSize 5. A BoxRewardItem with
		/// quantityInBox 2 becomes quantity 2, packSize 1. The id is the box item's own Id, while
		/// itemId comes from GetItemId.
		/// </summary>
		public GachaRewardItemConfig(BoxItemBase item)
		{
			id = item.Id;
			itemId = item.GetItemId();
			quantity = item.quantityInBox;
			rarity = item.rarity;

			// The as-cast gives null for BoxRewardItem, which sends reward items down the packSize
			// 1 branch.
			var bi = item as BoxItemWithQuantity;

			if (bi != null)
				packSize = bi.packSize;
			else
				packSize = 1;
		}
	}

	protected partial class GachaBoxConfig : TimedResourceConfig
	{
		/// <summary>
		/// These mirror the GachaBox fields of the same names one for one, and GetConfig and
		/// LoadConfig copy them directly.
		/// </summary>
		public int dipPrice;
		public bool resetOnEmpty;
		public bool warBox;
		/// <summary>
		/// Each list keeps its items in the same order as the matching component list. LoadConfig
		/// rebuilds each category only from its own list.
		/// </summary>
		public List<GachaRewardItemConfig> rewardItems;
		public List<GachaRewardItemConfig> cardItems;
		public List<GachaRewardItemConfig> feederItems;
		public List<GachaRewardItemConfig> materialItems;
		public List<GachaRewardItemConfig> wildcardItems;

		/// <summary>
		/// Creates all five lists empty, which lets GetConfig call Add straight after creating or
		/// receiving a config.
		/// </summary>
		public GachaBoxConfig()
		{
			rewardItems = new List<GachaRewardItemConfig>();
			cardItems = new List<GachaRewardItemConfig>();
			feederItems = new List<GachaRewardItemConfig>();
			materialItems = new List<GachaRewardItemConfig>();
			wildcardItems = new List<GachaRewardItemConfig>();
		}
	}

	/// <summary>
	/// Replaces the box settings and all five lists after base.LoadConfig has loaded the
	/// TimedResource part. Each entry keeps its id, rarity and quantity, and gets linked to a live
	/// object found by itemId. Entries that cannot be resolved are logged and skipped, so the
	/// loaded lists can be shorter than the config's. Every loaded item starts with
	/// quantityRemaining 0 until SetItems runs.
	/// </summary>
	public override void LoadConfig(object o)
	{
		// Super Class
		base.LoadConfig(o);

		var config = o as GachaBoxConfig;

		// Copy all base values
		dipPrice = config.dipPrice;
		resetOnEmpty = config.resetOnEmpty;
		warBox = config.warBox;

		// Empty our item lists
		rewardItems.Clear();

		foreach (GachaRewardItemConfig itemConfig in config.rewardItems)
		{
			Reward reward = null;

			if (reward == null)
			{
				// Rewards are looked up among the Reward components on this same GameObject, not
				// through ConfigResourceManager. The loop does not stop at a match, so if several
				// components share the id, the last one returned by GetComponents is used.
				Reward[] rewards = GetComponents<Reward>();
				foreach (Reward r in rewards)
				{
					if (r.Id == itemConfig.itemId)
						reward = r;
				}
			}

			if (reward == null)
			{
				Debug.LogError("Can't find Reward with id " + itemConfig.itemId);
				continue;
			}

			// BoxRewardItem(config) leaves reward unset, so the resolved component is attached
			// right after construction. The other categories follow the same pattern.
			var item = new BoxRewardItem(itemConfig);
			item.reward = reward;

			rewardItems.Add(item);
		}

		cardItems.Clear();
		foreach (GachaRewardItemConfig itemConfig in config.cardItems)
		{
			// Cards are first looked up as loaded resources. When that fails, the on-demand entry
			// is used, but only if its reference is present, and the Card component is taken from
			// that reference.
			var card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(itemConfig.itemId);
			if (card == null)
			{
				var rsc = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(itemConfig.itemId);
				if (rsc != null && rsc.GetReference())
				{
					card = rsc.GetReference().GetComponent<Card>();
				}
			}

			if (card == null)
			{
				Debug.LogError("Can't find Card with id " + itemConfig.itemId);
				continue;
			}

			var item = new BoxCardItem(itemConfig);
			item.card = card;

			cardItems.Add(item);
		}

		feederItems.Clear();
		foreach (GachaRewardItemConfig itemConfig in config.feederItems)
		{
			// Feeders, materials and wildcards are looked up only as loaded resources. Unlike
			// cards, they have no on-demand fallback, so an entry whose resource is not loaded is
			// logged and dropped.
			FeederCard card = Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>(itemConfig.itemId);
			if (card == null)
			{
				Debug.LogError("Can't find Feeder Card with id " + itemConfig.itemId);
				continue;
			}

			var item = new BoxFeederItem(itemConfig);
			item.feeder = card;

			feederItems.Add(item);
		}

		materialItems.Clear();
		foreach (GachaRewardItemConfig itemConfig in config.materialItems)
		{
			CraftingMaterial card = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(itemConfig.itemId);
			if (card == null)
			{
				Debug.LogError("Can't find Crafting Material with id " + itemConfig.itemId);
				continue;
			}

			var item = new BoxMaterialItem(itemConfig);
			item.material = card;

			materialItems.Add(item);
		}

		wildcardItems.Clear();
		foreach (GachaRewardItemConfig itemConfig in config.wildcardItems)
		{
			Wildcard card = Singleton<ConfigResourceManager>.Instance.GetResource<Wildcard>(itemConfig.itemId);

			if (card == null)
			{
				Debug.LogError("Can't find Wildcard with id " + itemConfig.itemId);
				continue;
			}

			var item = new BoxWildcardItem(itemConfig);
			item.wildcard = card;

			wildcardItems.Add(item);
		}
	}

	/// <summary>
	/// Only applies config patches. base.Awake is not called from this override.
	/// </summary>
	protected override void Awake()
	{
		ApplyConfigPatches();
	}

	/// <summary>
	/// Patches are applied only when a ConfigPatchManager instance exists. Otherwise the box keeps
	/// its serialized values. The GachaBoxConfig type argument tells the manager which config shape
	/// to patch this component through.
	/// </summary>
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GachaBoxConfig>(this, false);
		}
	}

	[Serializable]
	public abstract partial class BoxItemBase
	{
		/// <summary>
		/// This is the box item's own id, separate from GetItemId. SetItems matches server counts
		/// against it, and CreateItem matches its item_id argument against it.
		/// </summary>
		public string Id;
		public RarityRank rarity;
		/// <summary>How many of this item a full box holds.</summary>
		public int quantityInBox;
		/// <summary>How many are left, from the server.</summary>
		[NonSerialized]
		public int quantityRemaining;

		/// <summary>Id of the thing the item gives.</summary>
		public abstract string GetItemId();

		/// <summary>
		/// Creates a new GUID string on every call. GetConfig calls it only for items whose Id is
		/// null, while ResetItemIds calls it for every item.
		/// </summary>
		public void ResetId()
		{
			Id = System.Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Leaves Id null. GetConfig assigns a GUID the first time the item is exported.
		/// </summary>
		public BoxItemBase()
		{
			;
		}

		/// <summary>
		/// Copies id, rarity and count from a config entry. quantityRemaining is set to 0, so a
		/// freshly loaded item reads as empty until SetItems gives it a count.
		/// </summary>
		public BoxItemBase(GachaRewardItemConfig config)
		{
			Id = config.id;
			rarity = config.rarity;
			quantityInBox = config.quantity;
			quantityRemaining = 0;
		}
	}

	[Serializable]
	public abstract partial class BoxItemWithQuantity : BoxItemBase
	{
		/// <summary>How many units one pull of this item gives.</summary>
		public int packSize;

		/// <summary>
		/// A new item grants one unit per pull unless packSize is changed.
		/// </summary>
		public BoxItemWithQuantity()
			: base()
		{
			packSize = 1;
		}

		/// <summary>
		/// Takes packSize from the entry as it is. GetConfig writes the item's own packSize for
		/// these kinds, so the value round-trips unchanged.
		/// </summary>
		public BoxItemWithQuantity(GachaRewardItemConfig config)
			: base(config)
		{
			packSize = config.packSize;
		}
	}

	[Serializable]
	public partial class BoxRewardItem : BoxItemBase
	{
		/// <summary>
		/// LoadConfig fills this with a Reward component from the box's own GameObject, matched by
		/// Id.
		/// </summary>
		public Reward reward;

		/// <summary>
		/// A new reward item starts with one in the box and no reward attached. Its Id stays null
		/// until GetConfig or ResetItemIds assigns one.
		/// </summary>
		public BoxRewardItem()
			: base()
		{
			reward = null;
			quantityInBox = 1;
		}

		/// <summary>
		/// Sets the reward and the count in a full box directly. The Id is still left null here.
		/// </summary>
		public BoxRewardItem(Reward r, int q)
			: base()
		{
			reward = r;
			quantityInBox = q;
		}

		public BoxRewardItem(GachaRewardItemConfig config)
			: base(config)
		{
			//empty
		}
		
		/// <summary>
		/// Returns the Reward's Id, which GetConfig stores as itemId and LoadConfig matches back
		/// against the GameObject's Reward components.
		/// </summary>
		public override string GetItemId()
		{
			return reward.Id;
		}

		/// <summary>
		/// Formats as count, reward value, reward. For example, quantityInBox 2 gives "2x "
		/// followed by GetReward() and the reward's own string. Without a reward it prints "???"
		/// for both parts.
		/// </summary>
		public override string ToString()
		{
			if (reward)
				return string.Format("{0}x {1} {2}", quantityInBox, reward.GetReward(), reward.ToString());
			else
				return string.Format("{0}x {1} ???", quantityInBox, "???");
		}
	}
	
	[Serializable]
	public partial class BoxCardItem : BoxItemWithQuantity
	{
		/// <summary>
		/// LoadConfig sets this from a loaded resource or an on-demand reference. CreateItem,
		/// PreviewContent and GetBestItem read card.CardRarity from it to build the card's look.
		/// </summary>
		public Card card;
		
		public BoxCardItem()
			: base()
		{
			//empty
		}

		public BoxCardItem(GachaRewardItemConfig config)
			: base(config)
		{
			//empty
		}
		
		/// <summary>
		/// Returns the Card's Id, which LoadConfig resolves through ConfigResourceManager.
		/// </summary>
		public override string GetItemId()
		{
			return card.Id;
		}

		/// <summary>
		/// Formats as count, pack size, card. For example, quantityInBox 3 and packSize 5 give "3x
		/// 5 " followed by the card's string.
		/// </summary>
		public override string ToString()
		{
			if (card)
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, card.ToString());
			else
				return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}

	}

	[Serializable]
	public partial class BoxFeederItem : BoxItemWithQuantity
	{
		/// <summary>
		/// LoadConfig sets this only from a loaded FeederCard resource.
		/// </summary>
		public FeederCard feeder;
		
		public BoxFeederItem()
			: base()
		{
			//empty
		}

		public BoxFeederItem(GachaRewardItemConfig config)
			: base(config)
		{
			//empty
		}
		
		/// <summary>
		/// Returns the FeederCard's Id, which is used as the itemId in the config.
		/// </summary>
		public override string GetItemId()
		{
			return feeder.Id;
		}
		
		/// <summary>
		/// Same layout as BoxCardItem.ToString: count, pack size, then the feeder or "???".
		/// </summary>
		public override string ToString()
		{
			if (feeder)
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, feeder.ToString());
			else
				return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}

	}
	
	[Serializable]
	public partial class BoxMaterialItem : BoxItemWithQuantity
	{
		/// <summary>
		/// LoadConfig sets this only from a loaded CraftingMaterial resource.
		/// </summary>
		public CraftingMaterial material;
		
		public BoxMaterialItem()
			: base()
		{
			//empty
		}

		public BoxMaterialItem(GachaRewardItemConfig config)
			: base(config)
		{
			//empty
		}
		
		/// <summary>
		/// Returns the CraftingMaterial's Id, which is used as the itemId in the config.
		/// </summary>
		public override string GetItemId()
		{
			return material.Id;
		}
		
		public override string ToString()
		{
			if (material)
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, material.ToString());
			else
				return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}

	}

	[Serializable]
	public partial class BoxWildcardItem : BoxItemWithQuantity
	{
		/// <summary>
		/// LoadConfig sets this only from a loaded Wildcard resource.
		/// </summary>
		public Wildcard wildcard;
		
		public BoxWildcardItem()
			: base()
		{
			//empty
		}

		public BoxWildcardItem(GachaRewardItemConfig config)
			: base(config)
		{
			//empty
		}
		
		/// <summary>
		/// Returns the Wildcard's Id, which is used as the itemId in the config.
		/// </summary>
		public override string GetItemId()
		{
			return wildcard.Id;
		}

		public override string ToString()
		{
			// Wildcard is tested with != null here and in its GiveReward, where the other kinds
			// use a bool test on the object.
			if (wildcard != null)
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, wildcard.ToString());
			else
				return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}

	}

	/// <summary>The box's state on the server.</summary>
	public partial class GachaBoxData
	{
		/// <summary>Whether pulls have been made since the box was last full.</summary>
		public bool inProgress;
		/// <summary>Remaining counts by category ("rewards", "cards", "feeders", "materials", "wildcards") and item id.</summary>
		public Dictionary<string, Dictionary<string, int>> items;

		/// <summary>
		/// Leaves items null. SetItems treats null items on an in-progress box as having nothing to
		/// apply.
		/// </summary>
		public GachaBoxData() {}
	}

    /// <summary>
    /// Sets each item's quantityRemaining and the box total. When the box is in progress, counts
    /// come from the server map, and ids missing from it count as zero. For example, with cards
    /// {"a":2} and card items a and b, a gets 2, b gets 0 and the total is 2. When the box is not
    /// in progress, every item is full and the total is the sum of quantityInBox. For example,
    /// three cards at 1 plus a reward at 2 gives 5.
    /// </summary>
    public void SetItems(GachaBoxData data)
    {
        // The total is cleared first, so every path, including the early returns, starts from
        // zero.
        totalItemsRemaining = 0;

        // With null data the total reads 0, but each item keeps whatever quantityRemaining it had
        // before.
        if (data == null)
            return;

        if (data.inProgress)
        {
            // With an in-progress box and null items the same applies: the total stays 0 and no
            // item count is touched.
            if (data.items != null)
            {
                Dictionary<string, int> itemList = null;

                if (data.items.ContainsKey("rewards"))
                {
                    itemList = data.items["rewards"];
                }
                foreach (BoxRewardItem item in rewardItems)
                {
                    // Only ids present in the map add to the total. An item whose id is missing is
                    // set to 0, the same as an item that has been emptied.
                    if (itemList != null && itemList.ContainsKey(item.Id))
                    {
                        int itemQuantity = itemList[item.Id];
                        item.quantityRemaining = itemQuantity;
                        totalItemsRemaining += itemQuantity;
                    }
                    else
                    {
                        item.quantityRemaining = 0;
                    }
                }

                // itemList is cleared before each category, so a missing category key does not
                // reuse the previous category's map.
                itemList = null;
                if (data.items.ContainsKey("cards"))
                {
                    itemList = data.items["cards"];
                }
                foreach (BoxCardItem item in cardItems)
                {
                    if (itemList != null && itemList.ContainsKey(item.Id))
                    {
                        int itemQuantity = itemList[item.Id];
                        item.quantityRemaining = itemQuantity;
                        totalItemsRemaining += itemQuantity;
                    }
                    else
                    {
                        item.quantityRemaining = 0;
                    }
                }

                itemList = null;
                if (data.items.ContainsKey("feeders"))
                {
                    itemList = data.items["feeders"];
                }
                foreach (BoxFeederItem item in feederItems)
                {
                    if (itemList != null && itemList.ContainsKey(item.Id))
                    {
                        int itemQuantity = itemList[item.Id];
                        item.quantityRemaining = itemQuantity;
                        totalItemsRemaining += itemQuantity;
                    }
                    else
                    {
                        item.quantityRemaining = 0;
                    }
                }

                itemList = null;
                if (data.items.ContainsKey("materials"))
                {
                    itemList = data.items["materials"];
                }
                foreach (BoxMaterialItem item in materialItems)
                {
                    if (itemList != null && itemList.ContainsKey(item.Id))
                    {
                        int itemQuantity = itemList[item.Id];
                        item.quantityRemaining = itemQuantity;
                        totalItemsRemaining += itemQuantity;
                    }
                    else
                    {
                        item.quantityRemaining = 0;
                    }
                }

                itemList = null;
                if (data.items.ContainsKey("wildcards"))
                {
                    itemList = data.items["wildcards"];
                }
                foreach (BoxWildcardItem item in wildcardItems)
                {
                    if (itemList != null && itemList.ContainsKey(item.Id))
                    {
                        int itemQuantity = itemList[item.Id];
                        item.quantityRemaining = itemQuantity;
                        totalItemsRemaining += itemQuantity;
                    }
                    else
                    {
                        item.quantityRemaining = 0;
                    }
                }
            }

        }
        else
        {
            // A box with no pulls in progress counts as full. Each item gets its full
            // quantityInBox, whatever the server map holds.
            foreach (BoxRewardItem item in rewardItems)
            {
                item.quantityRemaining = item.quantityInBox;
                totalItemsRemaining += item.quantityInBox;
            }

            foreach (BoxCardItem item in cardItems)
            {
                item.quantityRemaining = item.quantityInBox;
                totalItemsRemaining += item.quantityInBox;
            }

            foreach (BoxFeederItem item in feederItems)
            {
                item.quantityRemaining = item.quantityInBox;
                totalItemsRemaining += item.quantityInBox;
            }

            foreach (BoxMaterialItem item in materialItems)
            {
                item.quantityRemaining = item.quantityInBox;
                totalItemsRemaining += item.quantityInBox;
            }

            foreach (BoxWildcardItem item in wildcardItems)
            {
                item.quantityRemaining = item.quantityInBox;
                totalItemsRemaining += item.quantityInBox;
            }
        }
    }

    /// <summary>
    /// Passes the lookup to the Shop singleton using this box's Id. Returns an empty string when no
    /// Shop instance exists.
    /// </summary>
    public string GetTimeRemainingString()
    {
        if (Singleton<Shop>.Instance)
            return Singleton<Shop>.Instance.GetGachaBoxTimeRemaining(Id);
        return string.Empty;
    }
    
    /// <summary>
    /// Handles one pull. It clears the container, finds the item whose box Id equals item_id
    /// (rewards, cards, feeders, materials, wildcards, in that order), grants it, builds its
    /// display object with a rarity glow inside the container, and returns that object. It returns
    /// null and logs when no item matches. It does not lower quantityRemaining or
    /// totalItemsRemaining; those change only through SetItems.
    /// </summary>
    public GameObject CreateItem(Transform container, string item_id, List<Card.CardPersistence> added_cards)
    {
        // Unity's Destroy takes effect at the end of the frame, so the old children are still in
        // the hierarchy while the new objects are added.
        foreach (Transform child in container)
            GameObject.Destroy(child.gameObject);

        foreach (BoxRewardItem item in rewardItems)
        {
            if (item.Id == item_id)
            {
                // The item is granted before its display object is built.
                GiveReward(item);

                GameObject go = RewardCollection.CreateGenericRewardGO(item.reward.rewardType, true, true, item.reward.GetReward());
                go.transform.SetParent(container.transform, false);
                go.transform.localPosition = Vector3.zero;

                // Add Rarity Glow
                if (Singleton<CardOpeningUI>.Instance)
                {
                    // The glow prefab is indexed by the item's box rarity as an integer. An empty
                    // slot in the array skips the glow. The glow is parented after the item, so it
                    // comes later in the container's child order.
                    GameObject rarity_prefab = Singleton<CardOpeningUI>.Instance.RarityGlowPrefabs[(int)item.rarity];
                    if (rarity_prefab)
                    {
                        GameObject rarity_container = GameObject.Instantiate(rarity_prefab) as GameObject;
                        rarity_container.transform.SetParent(container.transform, false);
                    }
                }
                return go;
            }
        }

        foreach (BoxCardItem item in cardItems)
        {
            if (item.Id == item_id)
            {
                // The card overload also takes added_cards, the card records the caller supplies.
                // Each unit of the pack uses up one matching record from that list.
                GiveReward(item, added_cards);

                // The card's look comes from its own CardRarity, while the glow uses the box
                // item's rarity. These two values are set separately and need not match.
                GameObject go = RewardCollection.CreateCardGO(item.card, item.card.CardRarity, true, true, item.packSize);
                go.transform.SetParent(container.transform, false);
                go.transform.localPosition = Vector3.zero;

				// Add Rarity Glow
                if (Singleton<CardOpeningUI>.Instance)
                {
                    GameObject rarity_prefab = Singleton<CardOpeningUI>.Instance.RarityGlowPrefabs[(int)item.rarity];
                    if (rarity_prefab)
                    {
                        GameObject rarity_container = GameObject.Instantiate(rarity_prefab) as GameObject;
                        rarity_container.transform.SetParent(container.transform, false);
                    }
                }
                return go;
            }
        }

        foreach (BoxFeederItem item in feederItems)
        {
            if (item.Id == item_id)
            {
                GiveReward(item);

                GameObject go = RewardCollection.CreateFeederCardGO(item.feeder, true, true, item.packSize);
                go.transform.SetParent(container.transform, false);
                go.transform.localPosition = Vector3.zero;

				// Add Rarity Glow
                if (Singleton<CardOpeningUI>.Instance)
                {
                    GameObject rarity_prefab = Singleton<CardOpeningUI>.Instance.RarityGlowPrefabs[(int)item.rarity];
                    if (rarity_prefab)
                    {
                        GameObject rarity_container = GameObject.Instantiate(rarity_prefab) as GameObject;
                        rarity_container.transform.SetParent(container.transform, false);
                    }
                }
                return go;
            }
        }

        foreach (BoxMaterialItem item in materialItems)
        {
            if (item.Id == item_id)
            {
                GiveReward(item);

                GameObject go = RewardCollection.CreateMaterialGO(item.material, true, true, item.packSize);
                go.transform.SetParent(container.transform, false);
                go.transform.localPosition = Vector3.zero;

				// Add Rarity Glow
                if (Singleton<CardOpeningUI>.Instance)
                {
                    GameObject rarity_prefab = Singleton<CardOpeningUI>.Instance.RarityGlowPrefabs[(int)item.rarity];
                    if (rarity_prefab)
                    {
                        GameObject rarity_container = GameObject.Instantiate(rarity_prefab) as GameObject;
                        rarity_container.transform.SetParent(container.transform, false);
                    }
                }
                return go;
            }
        }

        foreach (BoxWildcardItem item in wildcardItems)
        {
            if (item.Id == item_id)
            {
                GiveReward(item);

                GameObject go = RewardCollection.CreateWildcardGO(item.wildcard, true, true, item.packSize);
                go.transform.SetParent(container.transform, false);
                go.transform.localPosition = Vector3.zero;

				// Add Rarity Glow
                if (Singleton<CardOpeningUI>.Instance)
                {
                    GameObject rarity_prefab = Singleton<CardOpeningUI>.Instance.RarityGlowPrefabs[(int)item.rarity];
                    if (rarity_prefab)
                    {
                        GameObject rarity_container = GameObject.Instantiate(rarity_prefab) as GameObject;
                        rarity_container.transform.SetParent(container.transform, false);
                    }
                }
                return go;
            }
        }

		Debug.LogError("Failed to find gacha box item with id: " + item_id);
		return null;
    }

    /// <summary>
    /// Rebuilds the layout with one tile for each unit of quantityInBox. Tiles are grouped by
    /// rarity from Legendary down to Common, and within each rarity by cards, feeders, rewards,
    /// materials, wildcards. A tile whose index is at or past quantityRemaining is greyed out. For
    /// example, quantityInBox 3 with 1 remaining gives one normal tile and two grey ones. The
    /// tiles' display components are appended to waiting_for_graphics, which this method does not
    /// clear.
    /// </summary>
    public void PreviewContent(LayoutGroup layout, ref List<IOnDemandDisplayStatus> waiting_for_graphics)
    {
        foreach (Transform child in layout.transform)
            GameObject.Destroy(child.gameObject);

        // Add every potential card reward
        for (int r = (int)RarityRank.Legendary; r >= (int)RarityRank.Common; r--)
        {
            foreach (BoxCardItem item in cardItems)
            {
                if ((int)item.rarity != r)
                    continue;

                for (int i = 0; i < item.quantityInBox; i++)
                {
                    // Each tile gets its own RectTransform wrapper at 0.7 scale, so the layout
                    // spaces the wrappers while the item object sits at the wrapper's centre.
                    GameObject container = new GameObject("Container");
                    container.AddComponent<RectTransform>();
                    container.transform.localScale = Vector3.one * 0.7f;
                    container.transform.SetParent(layout.transform, false);

                    GameObject go = RewardCollection.CreateCardGO(item.card, item.card.CardRarity, true, true, item.packSize);
                    go.transform.SetParent(container.transform, false);
                    go.transform.localPosition = Vector3.zero;

                    CardButton button = go.GetComponentInChildren<CardButton>();
                    if (button)
                    {
                        button.SetFaceDownUntilLoaded(false);
                        waiting_for_graphics.Add(button);

                        // Cards are greyed through CardButton.Desaturate, and only when that
                        // button is found. The other kinds add a UIDesaturate component at full
                        // strength whether or not a display component was found.
                        if (i >= item.quantityRemaining)
                        {
                            button.Desaturate = true;
                        }
                    }
                }
            }

            foreach (BoxFeederItem item in feederItems)
            {
                if ((int)item.rarity != r)
                    continue;

                for (int i = 0; i < item.quantityInBox; i++)
                {
                    GameObject container = new GameObject("Container");
                    container.AddComponent<RectTransform>();
                    container.transform.localScale = Vector3.one * 0.7f;
                    container.transform.SetParent(layout.transform, false);

                    GameObject go = RewardCollection.CreateFeederCardGO(item.feeder, true, true, item.packSize);
                    go.transform.SetParent(container.transform, false);
                    go.transform.localPosition = Vector3.zero;

                    FeederCardButton button = go.GetComponentInChildren<FeederCardButton>();
                    if (button)
                    {
                        waiting_for_graphics.Add(button);
                    }

                    // This check is outside the button test, so feeder tiles are greyed even when
                    // no FeederCardButton is present.
                    if (i >= item.quantityRemaining)
                    {
                        UIDesaturate desat = go.AddComponent<UIDesaturate>();
                        if (desat)
                            desat.SetDesaturation(1.0f);
                    }
                }
            }

            // Within one rarity, rewards come after cards and feeders. Their display object is
            // built from the reward type and the reward value.
            foreach (BoxRewardItem item in rewardItems)
            {
                if ((int)item.rarity != r)
                    continue;

                for (int i = 0; i < item.quantityInBox; i++)
                {
                    GameObject container = new GameObject("Container");
                    container.AddComponent<RectTransform>();
                    container.transform.localScale = Vector3.one * 0.7f;
                    container.transform.SetParent(layout.transform, false);

                    GameObject go = RewardCollection.CreateGenericRewardGO(item.reward.rewardType, true, true, item.reward.GetReward());
                    go.transform.SetParent(container.transform, false);
                    go.transform.localPosition = Vector3.zero;

                    // Get the display status component if possible
                    RewardUI button = go.GetComponentInChildren<RewardUI>();
                    if (button)
                    {
                        waiting_for_graphics.Add(button);
                    }

                    if (i >= item.quantityRemaining)
                    {
                        UIDesaturate desat = go.AddComponent<UIDesaturate>();
                        if (desat)
                            desat.SetDesaturation(1.0f);
                    }
                }
            }

            foreach (BoxMaterialItem item in materialItems)
            {
                if ((int)item.rarity != r)
                    continue;

                // Materials and wildcards register their RewardUI the same way rewards do, and are
                // greyed with UIDesaturate.
                for (int i = 0; i < item.quantityInBox; i++)
                {
                    GameObject container = new GameObject("Container");
                    container.AddComponent<RectTransform>();
                    container.transform.localScale = Vector3.one * 0.7f;
                    container.transform.SetParent(layout.transform, false);

                    GameObject go = RewardCollection.CreateMaterialGO(item.material, true, true, item.packSize);
                    go.transform.SetParent(container.transform, false);
                    go.transform.localPosition = Vector3.zero;

                    // Get the display status component if possible
                    RewardUI button = go.GetComponentInChildren<RewardUI>();
                    if (button)
                    {
                        waiting_for_graphics.Add(button);
                    }

                    if (i >= item.quantityRemaining)
                    {
                        UIDesaturate desat = go.AddComponent<UIDesaturate>();
                        if (desat)
                            desat.SetDesaturation(1.0f);
                    }
                }
            }

            foreach (BoxWildcardItem item in wildcardItems)
            {
                if ((int)item.rarity != r)
                    continue;

                for (int i = 0; i < item.quantityInBox; i++)
                {
                    GameObject container = new GameObject("Container");
                    container.AddComponent<RectTransform>();
                    container.transform.localScale = Vector3.one * 0.7f;
                    container.transform.SetParent(layout.transform, false);

                    GameObject go = RewardCollection.CreateWildcardGO(item.wildcard, true, true, item.packSize);
                    go.transform.SetParent(container.transform, false);
                    go.transform.localPosition = Vector3.zero;

                    // Get the display status component if possible
                    RewardUI button = go.GetComponentInChildren<RewardUI>();
                    if (button)
                    {
                        waiting_for_graphics.Add(button);
                    }

                    if (i >= item.quantityRemaining)
                    {
                        UIDesaturate desat = go.AddComponent<UIDesaturate>();
                        if (desat)
                            desat.SetDesaturation(1.0f);
                    }
                }
            }
        }
    }

	/// <summary>
	/// Clears the container and shows a single item: the first one with a count above zero,
	/// searching rarities from Legendary down and, within each rarity, cards, feeders, rewards,
	/// materials, wildcards. It returns after the first match. If nothing remains, the container is
	/// left empty. This includes a box that was loaded but never given counts by SetItems.
	/// </summary>
	public void GetBestItem(GameObject container, bool remove_button)
	{
        foreach (Transform child in container.transform)
            GameObject.Destroy(child.gameObject);

        for (int r = (int)RarityRank.Legendary; r >= (int)RarityRank.Common; r--)
		{
			foreach (BoxCardItem item in cardItems)
			{
				if ((int)item.rarity == r && item.quantityRemaining > 0)
				{
					GameObject go = RewardCollection.CreateCardGO(item.card, item.card.CardRarity, true, true, item.packSize);
					go.transform.SetParent(container.transform, false);
					go.transform.localPosition = Vector3.zero;
					
					CardButton button = go.GetComponentInChildren<CardButton>();
					// With remove_button set, card items destroy the CardButton's Button member.
					// The other kinds destroy the first UI Button found in the new object's
					// hierarchy.
					if (button)
					{
						if (remove_button)
							GameObject.Destroy(button.Button);
					}

					return;
				}
			}
			
			foreach (BoxFeederItem item in feederItems)
			{
				if ((int)item.rarity == r && item.quantityRemaining > 0)
				{
					GameObject go = RewardCollection.CreateFeederCardGO(item.feeder, true, true, item.packSize);
					go.transform.SetParent(container.transform, false);
					go.transform.localPosition = Vector3.zero;
					
					Button button = go.GetComponentInChildren<Button>();
					if (button)
					{
						if (remove_button)
							GameObject.Destroy(button);
					}

					return;
				}
			}
			
			foreach (BoxRewardItem item in rewardItems)
			{
				if ((int)item.rarity == r && item.quantityRemaining > 0)
				{
					GameObject go = RewardCollection.CreateGenericRewardGO(item.reward.rewardType, true, true, item.reward.GetReward());
					go.transform.SetParent(container.transform, false);
					go.transform.localPosition = Vector3.zero;
					
					Button button = go.GetComponentInChildren<Button>();
					if (button)
					{
						if (remove_button)
							GameObject.Destroy(button);
					}
					return;
				}
			}
			
			foreach (BoxMaterialItem item in materialItems)
			{
				if ((int)item.rarity == r && item.quantityRemaining > 0)
				{
					GameObject go = RewardCollection.CreateMaterialGO(item.material, true, true, item.packSize);
					go.transform.SetParent(container.transform, false);
					go.transform.localPosition = Vector3.zero;
					
					Button button = go.GetComponentInChildren<Button>();
					if (button)
					{
						if (remove_button)
							GameObject.Destroy(button);
					}
					return;
				}
			}

			foreach (BoxWildcardItem item in wildcardItems)
			{
				if ((int)item.rarity == r && item.quantityRemaining > 0)
				{
					GameObject go = RewardCollection.CreateWildcardGO(item.wildcard, true, true, item.packSize);
					go.transform.SetParent(container.transform, false);
					go.transform.localPosition = Vector3.zero;
					
					Button button = go.GetComponentInChildren<Button>();
					if (button)
					{
						if (remove_button)
							GameObject.Destroy(button);
					}
					return;
				}
			}
		}
	}

	#region Give Rewards

	/// <summary>
	/// Logs the pull to analytics, then grants the reward with the "gacha" tag. Both are skipped
	/// when the item has no reward.
	/// </summary>
	private void GiveReward(BoxRewardItem item)
	{
		if (item.reward)
		{
			Analytics.OnPullFromGachaBox(this, item.reward);
			item.reward.GiveReward("gacha", false, true);
		}
	}

	/// <summary>
	/// For each unit of packSize, this takes the first record in added_cards whose configId matches
	/// the card and adds the card with it. It then removes that record, so the next unit gets the
	/// next match. For example, packSize 3 with two matching records adds two cards and logs one
	/// error. Analytics is sent once, before the loop, with the full packSize.
	/// </summary>
	private void GiveReward(BoxCardItem item, List<Card.CardPersistence> added_cards)
	{
		if (item.card)
		{
			Analytics.OnPullFromGachaBox(this, item.card, item.packSize);

			for (int i = 0; i < item.packSize; i++)
			{
				Card.CardPersistence p = added_cards.Find(x => x.configId == item.card.Id);
				if (p != null)
				{
					// The record comes from the caller's list rather than being created here, so
					// the collection entry uses the data passed in through added_cards.
					Singleton<Session>.Instance.Player.AddCardToCollectionWithoutNotifyingServer(item.card, p);
					added_cards.Remove(p);
				}
				else
				{
					Debug.LogError("Card hasn't been added server side - aborting!");
				}
			}
		}
	}

	/// <summary>
	/// Logs the pull, then adds packSize feeder cards to the session player in a single call.
	/// </summary>
	private void GiveReward(BoxFeederItem item)
	{
		if (item.feeder)
		{
			Analytics.OnPullFromGachaBox(this, item.feeder, item.packSize);

			Singleton<Session>.Instance.Player.AddFeederCard(item.feeder, false, item.packSize, false);
		}
	}
	
	/// <summary>
	/// Logs the pull, then adds packSize units of the material to the session player.
	/// </summary>
	private void GiveReward(BoxMaterialItem item)
	{
		if (item.material)
		{
			Analytics.OnPullFromGachaBox(this, item.material, item.packSize);

			Singleton<Session>.Instance.Player.AddCraftingMaterials(item.material, item.packSize);
		}
	}

	/// <summary>
	/// Logs the pull, then adds packSize of the wildcard to the session player in a single call.
	/// </summary>
	private void GiveReward(BoxWildcardItem item)
	{
		if (item.wildcard != null)
		{
			Analytics.OnPullFromGachaBox(this, item.wildcard, item.packSize);

			Singleton<Session>.Instance.Player.AddWildcard(item.wildcard, false, item.packSize);
		}
	}

	#endregion
}

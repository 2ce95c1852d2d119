using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

public partial class MilestoneRewardUI : MonoBehaviour, IOnDemandDisplayStatus
{
	public Text title;
	public Image background;
	public Image pointsIcon;
	public GameObject tick;
	/// <summary>Small reward icons (currencies, materials, and wildcards unless doLargeWildcards).</summary>
	public RewardCollection rewardCollection;
	/// <summary>Card-sized rewards (previewable cards and feeders, and wildcards when doLargeWildcards).</summary>
	public RewardCollection cardRewardCollection;
	/// <summary>Desaturation used while the milestone is not yet reached.</summary>
	public float inactiveDesat = 1f;
	/// <summary>Wildcards are shown as cards in cardRewardCollection rather than as small icons.</summary>
	public bool doLargeWildcards;

	protected List<UIDesaturate> itemDesaturations = new List<UIDesaturate>();
	protected List<CardButton> cardDesaturations = new List<CardButton>();

	public MilestoneReward MilestoneReward { get; set; }

	void Start()
	{

	}

	/// <summary>
	/// Ready only when every assigned collection reports ready; an unassigned collection does not
	/// hold up display.
	/// </summary>
	public bool isReadyToDisplay
	{
		get
		{
			if (rewardCollection && !rewardCollection.isReadyToDisplay)
				return false;

			if (cardRewardCollection && !cardRewardCollection.isReadyToDisplay)
				return false;

			return true;
		}
	}

	/// <summary>
	/// Both lists are rebuilt on every call, so calling again does not keep entries from the last
	/// one. Every registered item starts fully saturated (0) until SetDesaturation changes them all
	/// together.
	/// </summary>
	public virtual void Populate()
	{
		title.text = string.Format("ARENA_MILESTONE_TITLE".Localise(), MilestoneReward.score);

		//New method of desaturating. We've got multiple, separate UI's here now (the REWARDS! and the pathway)
		itemDesaturations = new List<UIDesaturate>();
		cardDesaturations = new List<CardButton>();

		PopulateRewards();
		UIDesaturate itemDesaturation = GetComponent<UIDesaturate>();
		// The root's own UIDesaturate goes in first so SetDesaturation also covers the root.
		itemDesaturations.Add(itemDesaturation);
		float desaturate = 0.0f;
		itemDesaturation.AddMissingDefaultStateItems();
		itemDesaturation.SetDesaturation(desaturate);

		PopulateCardRewards();
		// Runs after PopulateCardRewards so the card buttons it has just created are included.
		CardButton[] cardButtons = GetComponentsInChildren<CardButton>();

		foreach (CardButton cb in cardButtons)
		{
			cb.Desaturate = true;
			cb.DesaturateAmount = desaturate;
			cardDesaturations.Add(cb);
		}

		// Any RewardUI child without a UIDesaturate gets one, so every reward can be greyed along
		// with the rest.
		RewardUI[] rewards = 
		GetComponentsInChildren<RewardUI>();
		foreach(RewardUI rui in rewards)
		{
			UIDesaturate rdu = rui.GetComponent<UIDesaturate>();
			if( rdu == null )
				rdu = rui.gameObject.AddComponent<UIDesaturate>();
			rdu.SetDesaturation(desaturate);
			itemDesaturations.Add(rdu);
		}
	}

	public void SetDesaturation(float amount)
	{
		foreach (UIDesaturate id in itemDesaturations)
		{
			id.SetDesaturation(amount);
		}
		foreach (CardButton cb in cardDesaturations)
		{
			cb.DesaturateAmount = amount;
		}
	}

	public void SetPointsIcon(Sprite newPointsIcon)
	{
		pointsIcon.sprite = newPointsIcon;
	}

	protected void PopulateRewards()
	{

		// Nothing is shown unless both the collection and the MilestoneReward are set.
		if (rewardCollection && MilestoneReward)
		{
			rewardCollection.Clear();

			//===============Adds up the rewards========================================

			//Where we save the simple reward dictionary
			Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
			//Where we save the material rewards. Just because we want to add them separately
			Dictionary<CraftingMaterial, int> materials = new Dictionary<CraftingMaterial, int>();

			// Rewards are summed per type, so Gold rewards of 100 and 50 show as a single Gold
			// entry of 150. Crafting materials are summed per material instead, giving one entry
			// for each material.
			foreach (Reward reward in MilestoneReward.GetComponents<Reward>())
			{
				/*Check if we've got a material here and materials dictionary has the same key. 
				* "key" is a specific object of a material that can only exist once withing materials dictionary.
				* Sun Crystal, Dark Moon Shard, and etc.  Adding a quantity value to the key. */
		
				if (reward.rewardType == Reward.RewardType.CraftingMaterial)
				{
					if (materials.ContainsKey(reward.craftingMaterial))
					{
						materials[reward.craftingMaterial] += reward.GetReward();
					}
					else
					{
						materials.Add(reward.craftingMaterial, reward.GetReward() );
					}
				}
				//For any other material type (Dust, Gold, CardPacks and etc)
				else if (rewards.ContainsKey(reward.rewardType))
				{
					rewards[reward.rewardType] += reward.GetReward();
				}
				else
				{
					rewards.Add(reward.rewardType, reward.GetReward());
				}
			}

			//=====================================================================

			List<CraftingMaterialReward> dontShowCraftingMaterialRewards = new List<CraftingMaterialReward>();

			//Don't show individual materials that are part of the crafting material reward when desired
			//Similar to the rewards list above, but this time it's only for CraftingMaterialRewards components
			foreach (CraftingMaterialReward craftingMaterialReward in MilestoneReward.GetComponents<CraftingMaterialReward>())
			{
				if (craftingMaterialReward.dontShowIndividualMaterials)
				{
					dontShowCraftingMaterialRewards.Add(craftingMaterialReward);
				}
				else
				{
					//Making sure that all rewards show, even if they don't drop.
					//Adding new dictionary key when doesn't exist yet, and saving -1 value with it.
					foreach (var dropRate in craftingMaterialReward.dropRates)
					{
						// -1 marks a material that can drop but has no fixed amount. Materials
						// already summed from Reward components keep their counts.
						if (!materials.ContainsKey(dropRate.reward))
						{
							materials.Add(dropRate.reward, -1);
						}
					}
				}
			}

			//============Adds up the Wildcard rewards===============================
			//This is only used for displaying the wildcards
			Dictionary<Wildcard, int> wildcards = null;
			// Wildcards go to exactly one collection: this small reward row when doLargeWildcards
			// is false, otherwise the card collection in PopulateCardRewards.
			if (!doLargeWildcards)
			{
				wildcards = new Dictionary<Wildcard, int>();
				foreach (RewardContainer rc in MilestoneReward.GetComponents<RewardContainer>())
				{
					if (rc.IsWildcard())
					{
						if (!wildcards.ContainsKey(rc.wildcard))
						{
							wildcards.Add(rc.wildcard, 0);
						}
						wildcards[rc.wildcard] += rc.quantity;
					}
				}
			}
			//===============================================


			List<PreviewableCraftingMaterialReward> previewableCraftingMaterialRewards = MilestoneReward.GetComponents<PreviewableCraftingMaterialReward>().ToList();
			rewardCollection.Initialise(rewards, null, null, wildcards, null, materials, null, previewableCraftingMaterialRewards, dontShowCraftingMaterialRewards, null, true, true, false);

		}
	}

	public void PopulateCardRewards()
	{
		if (cardRewardCollection && MilestoneReward)
		{
			cardRewardCollection.Clear();

			//Creates a dictionary with key values for Preview Cards. 
			Dictionary<PreviewableCardReward, int> cardRewards = new Dictionary<PreviewableCardReward, int>();
			// The keys are the components themselves, so each component gets its own entry with
			// its own quantity.
			foreach (PreviewableCardReward reward in MilestoneReward.GetComponents<PreviewableCardReward>())
			{
				//Checking for if already exist
				if (cardRewards.ContainsKey(reward))
				{
					cardRewards[reward] += reward.quantity;
				}
				else
				{
					cardRewards.Add(reward, reward.quantity);
				}
			}

			//Same as above, but for Feeder Cards
			Dictionary<PreviewableFeederCardReward, int> feederCardRewards = new Dictionary<PreviewableFeederCardReward, int>();
			foreach (PreviewableFeederCardReward reward in MilestoneReward.GetComponents<PreviewableFeederCardReward>())
			{
				if (feederCardRewards.ContainsKey(reward))
				{
					feederCardRewards[reward] += reward.quantity;
				}
				else
				{
					feederCardRewards.Add(reward, reward.quantity);
				}
			}

			//============Wildcard==========================================
			Dictionary<Wildcard, int> wildcards = null;
			if (doLargeWildcards)
			{
				wildcards = new Dictionary<Wildcard, int>();
				foreach (RewardContainer rc in MilestoneReward.GetComponents<RewardContainer>())
				{
					if (rc.IsWildcard())
					{
						if (!wildcards.ContainsKey(rc.wildcard))
						{
							wildcards.Add(rc.wildcard, 0);
						}
						wildcards[rc.wildcard] += rc.quantity;
					}
				}
			}

			cardRewardCollection.Initialise(null, cardRewards, null, wildcards, feederCardRewards, null, null, null, null, null, false, true, true);
		}
	}
}

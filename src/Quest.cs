using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A quest (mission), an achievement or a daily quest: its ObjectiveBase components say what to
/// do, and the reward components beside them (Reward, RewardContainer, the previewable rewards,
/// CraftingMaterialReward) what it gives. The quest config is a prefab; QuestManager keeps a copy
/// of each active quest, whose objectives carry the player's progress.
/// </summary>
public class Quest : MonoBehaviour, IConfigResource
{
	/// <summary>Which list the quest belongs to.</summary>
	public enum ECategory
	{
		Regular,
		Achievement,
		DailyQuest
	}

	/// <summary>
	/// Kind of daily quest: easy and hard quests make up the day's set, whose rewards depend on the
	/// kind; the others are special daily quests (order a guess).
	/// </summary>
	public enum ESubcategory
	{
		None,
		Easy,
		Hard,
		CompleteAll,
		ActivateBonusLoot,
		ActivateDoubleLoot
	}

	/// <summary>The heroes whose actions count towards the objectives.</summary>
	public enum PartyRequirement
	{
		None,
		SpecificArchetype,
		ArchetypeClass,
		ArchetypeElement
	}

	[SerializeField] private ConfigId configId;

	/// <summary>Localisation keys of the name and the description.</summary>
	public string questName;
	public string description = string.Empty;

	public Sprite icon;

	public ECategory category;
	public ESubcategory questSubcategory;

	/// <summary>Once complete, the quest screen opens and must be collected before anything else.</summary>
	public bool ForceCollection;

	/// <summary>Localisation key of a line shown with the rewards when collected; empty for none.</summary>
	public string rewardCollectTag = string.Empty;

	public PartyRequirement partyRequirement;
	public Archetype archetype;
	public Archetype.Class archetypeClass;
	public Card.ECardElement archetypeElement;

	/// <summary>An onboarding step that may only start once this quest is active (or done).</summary>
	public Onboarding.OnboardingStep activatesOnboardingStep;

	/// <summary>The player has looked at the quest since it became active.</summary>
	public bool Seen { get; set; }

	/// <summary>Set when an objective moves; quest buttons redraw their bar while it is set.</summary>
	public bool DirtyProgress { get; private set; }

	private class QuestConfig : ConfigBase
	{
		public string questName;
		public string description;
		public ECategory category;
		public ESubcategory questSubcategory;
		public bool forceCollection;
		public string rewardCollectTag;
		public PartyRequirement partyRequirement;
		public string archetype;
		public Archetype.Class archetypeClass;
		public Card.ECardElement archetypeElement;
		public string activatesOnboardingStep;

		public QuestConfig()
		{
			description = string.Empty;
			rewardCollectTag = string.Empty;
			archetype = string.Empty;
			activatesOnboardingStep = string.Empty;
		}
	}

	#region IConfigResource
	public string Id
	{
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new QuestConfig();
		}

		QuestConfig config = o as QuestConfig;
		config.questName = questName;
		config.description = description;
		config.category = category;
		config.questSubcategory = questSubcategory;
		config.forceCollection = ForceCollection;
		config.rewardCollectTag = rewardCollectTag;
		config.partyRequirement = partyRequirement;
		config.archetype = ConfigBase.Save(archetype);
		config.archetypeClass = archetypeClass;
		config.archetypeElement = archetypeElement;
		config.activatesOnboardingStep = ConfigBase.Save(activatesOnboardingStep);
	}

	public void LoadConfig(object o)
	{
		QuestConfig config = o as QuestConfig;
		questName = config.questName;
		description = config.description ?? string.Empty;
		category = config.category;
		questSubcategory = config.questSubcategory;
		ForceCollection = config.forceCollection;
		rewardCollectTag = config.rewardCollectTag ?? string.Empty;
		partyRequirement = config.partyRequirement;
		archetype = ConfigBase.Load<Archetype>(config.archetype);
		archetypeClass = config.archetypeClass;
		archetypeElement = config.archetypeElement;
		activatesOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.activatesOnboardingStep);
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<QuestConfig>(this, false);
		}
	}
	#endregion

	public string LocalisedQuestName
	{
		get { return questName.Localise(); }
	}

	public Sprite Icon
	{
		get { return icon; }
	}

	public bool IsRegularQuest() { return category == ECategory.Regular; }

	public bool IsAchievement() { return category == ECategory.Achievement; }

	public bool IsDailyQuest() { return category == ECategory.DailyQuest; }

	/// <summary>All objectives are done; a quest without objectives counts as done.</summary>
	public bool Complete
	{
		get
		{
			foreach (ObjectiveBase o in GetComponents<ObjectiveBase>())
			{
				if (!o.Complete)
				{
					return false;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Fraction done over all objectives: objectives at 3/5 and 2/10 give 5/15. A quest without
	/// objectives reads 1.
	/// </summary>
	public float Progress
	{
		get
		{
			int progress = 0;
			int quantity = 0;
			foreach (ObjectiveBase o in GetComponents<ObjectiveBase>())
			{
				progress += Mathf.Min(o.Progress, o.quantity);
				quantity += o.quantity;
			}
			return quantity > 0 ? (float)progress / quantity : 1f;
		}
	}

	private void LateUpdate()
	{
		// Buttons read the flag in Update, so it is cleared once every button has redrawn.
		DirtyProgress = false;
	}

	/// <summary>Whether the hero meets the quest's party requirement (any hero does without one).</summary>
	public bool IsHeroCorrect(Archetype hero)
	{
		if (hero == null)
		{
			return false;
		}

		switch (partyRequirement)
		{
			case PartyRequirement.SpecificArchetype:
				return archetype != null && hero.Id == archetype.Id;
			case PartyRequirement.ArchetypeClass:
				return hero.archetypeClass == archetypeClass;
			case PartyRequirement.ArchetypeElement:
				return hero.elements.Contains(archetypeElement);
			default:
				return true;
		}
	}

	/// <summary>The "using ..." line for the party requirement, or empty without one.</summary>
	public string GetPartyRequirementDesc()
	{
		switch (partyRequirement)
		{
			case PartyRequirement.SpecificArchetype:
				return archetype != null
					? string.Format(StringExtension.Localise("-Using {0}", "QS_PARTY_REQUIREMENT_USING_SPECIFIC"), archetype.archetypeName.Localise())
					: string.Empty;
			case PartyRequirement.ArchetypeClass:
				return string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(archetypeClass));
			case PartyRequirement.ArchetypeElement:
				return string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(archetypeElement));
			default:
				return string.Empty;
		}
	}

	/// <summary>Marks the quest as looked at; QuestManager remembers it on this device.</summary>
	public void MarkAsSeen()
	{
		Seen = true;
		Singleton<QuestManager>.Instance.OnQuestSeen(this);
	}

	/// <summary>
	/// Shows the quest as done: every objective at its full quantity. Used for collected quests
	/// that are listed again (the day's collected daily quests).
	/// </summary>
	public void Setup()
	{
		foreach (ObjectiveBase o in GetComponents<ObjectiveBase>())
		{
			o.Progress = o.quantity;
		}
		DirtyProgress = true;
	}

	/// <summary>Called when one of the objectives advanced by amount.</summary>
	public void OnObjectiveProgress(ObjectiveBase objective, int amount)
	{
		if (amount <= 0)
		{
			return;
		}

		DirtyProgress = true;
		Singleton<QuestManager>.Instance.OnQuestProgress(this);
	}

	/// <summary>Counts a bonus loot activation for the quest's bonus loot objectives.</summary>
	public void OnBonusLootActivated()
	{
		foreach (ObjectiveActivateBonusLoot o in GetComponents<ObjectiveActivateBonusLoot>())
		{
			OnObjectiveProgress(o, o.OnBonusLootActivated());
		}
	}

	/// <summary>Counts a double loot activation for the quest's double loot objectives.</summary>
	public void OnDoubleLootActivated()
	{
		foreach (ObjectiveActivateDoubleLoot o in GetComponents<ObjectiveActivateDoubleLoot>())
		{
			OnObjectiveProgress(o, o.OnDoubleLootActivated());
		}
	}

	/// <summary>
	/// Gives a complete quest's rewards under the "quest" category, all before returning, then
	/// has QuestManager record the collection (which tells the server, listing the plain reward
	/// ids). on_collected runs at the end. An incomplete quest gives nothing.
	/// </summary>
	public void CollectRewards(Action on_collected = null)
	{
		if (!Complete)
		{
			return;
		}

		const string category_name = "quest";
		List<string> reward_ids = new List<string>();

		foreach (Reward r in Reward.GetSortedRewards(gameObject))
		{
			// Quest rewards do not count towards other quests.
			r.GiveRewardWithoutNotifyingServer(category_name, false, false);
			reward_ids.Add(r.Id);
		}

		foreach (PreviewableCardReward r in GetComponents<PreviewableCardReward>())
		{
			r.GiveReward(category_name);
		}

		foreach (PreviewableFeederCardReward r in GetComponents<PreviewableFeederCardReward>())
		{
			r.GiveReward(category_name);
		}

		foreach (CraftingMaterialReward r in GetComponents<CraftingMaterialReward>())
		{
			r.GiveReward(category_name);
		}

		foreach (PreviewableCraftingMaterialReward r in GetComponents<PreviewableCraftingMaterialReward>())
		{
			r.GiveReward(category_name);
		}

		foreach (RewardContainer c in GetComponents<RewardContainer>())
		{
			c.GiveReward(category_name, false, null);
		}

		// A daily quest's reward depends on its kind and is set on DailyQuests.
		if (IsDailyQuest() && Singleton<DailyQuests>.Instance != null)
		{
			foreach (RewardContainer c in Singleton<DailyQuests>.Instance.GetRewards(questSubcategory))
			{
				c.GiveReward(category_name, false, null);
			}
		}

		Singleton<QuestManager>.Instance.OnQuestCollected(this, reward_ids);

		if (on_collected != null)
		{
			on_collected();
		}
	}
}

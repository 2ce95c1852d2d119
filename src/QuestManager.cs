using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps the player's quests: the regular quests of the current chapter, the achievements and
/// the day's daily quests that have not been collected yet (ActiveQuests, each a copy of its quest
/// prefab holding the progress), and the ids of the collected ones (CompletedQuests). Game events
/// arrive through the On... methods and are handed to the matching objectives. Progress, the
/// collection of a quest and the chapter rewards are reported to the server; Player.PullMissions
/// brings progress and collections back from it.
/// </summary>
public class QuestManager : Singleton<QuestManager>
{
	/// <summary>A chapter of the story and its regular quests.</summary>
	[Serializable]
	public class ChapterQuests
	{
		public Chapter chapter;
		public List<Quest> quests = new List<Quest>();
	}

	/// <summary>The chapters in story order.</summary>
	public List<ChapterQuests> chapters = new List<ChapterQuests>();

	/// <summary>The achievements tab shows once the player has done this step.</summary>
	public Onboarding.OnboardingStep unlockAchievementTabOnboardingStep;

	private const string SeenQuestsKey = "SeenQuests";
	private const string ChapterRewardCategory = "chapter";

	public List<Quest> ActiveQuests { get; private set; }

	public List<string> CompletedQuests { get; private set; }

	private HashSet<string> seenQuests = new HashSet<string>();
	private HashSet<string> completionAnnounced = new HashSet<string>();
	private int completedCountAtRefresh = -1;

	public QuestManager()
	{
		ActiveQuests = new List<Quest>();
		CompletedQuests = new List<string>();
	}

	private void Start()
	{
		string seen = PlayerPrefs.GetString(SeenQuestsKey, string.Empty);
		foreach (string id in seen.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
		{
			seenQuests.Add(id);
		}

		Refresh();
	}

	private void Update()
	{
		// Player.PullMissions adds collected ids straight to CompletedQuests; the active set follows
		// on the next frame, and the quests that became active fetch their progress.
		if (CompletedQuests.Count != completedCountAtRefresh)
		{
			if (Refresh() && IsLoggedIn())
			{
				Singleton<Session>.Instance.Player.PullMissions();
			}
		}
	}

	#region Chapters

	private ChapterQuests CurrentChapterQuests
	{
		get { return chapters.Find(c => c.chapter != null && c.quests.Any(q => q != null && !CompletedQuests.Contains(q.Id))); }
	}

	/// <summary>The first chapter with a quest left to collect, or null once all are done.</summary>
	public Chapter CurrentChapter
	{
		get
		{
			ChapterQuests current = CurrentChapterQuests;
			return current != null ? current.chapter : null;
		}
	}

	/// <summary>1-based number of the current chapter; past the last one once all are done.</summary>
	public int CurrentChapterNumber
	{
		get
		{
			ChapterQuests current = CurrentChapterQuests;
			return current != null ? chapters.IndexOf(current) + 1 : chapters.Count + 1;
		}
	}

	/// <summary>Share of the current chapter's quests collected, 0 to 1 (0 with no chapter).</summary>
	public float CurrentChapterProgress
	{
		get
		{
			ChapterQuests current = CurrentChapterQuests;
			if (current == null || current.quests.Count == 0)
			{
				return 0f;
			}
			int done = current.quests.Count(q => q != null && CompletedQuests.Contains(q.Id));
			return (float)done / current.quests.Count;
		}
	}

	#endregion

	#region Active quests

	/// <summary>
	/// Brings ActiveQuests in line with the chapters, achievements, today's daily quests and
	/// CompletedQuests. Returns whether quests were added.
	/// </summary>
	public bool Refresh()
	{
		completedCountAtRefresh = CompletedQuests.Count;

		List<Quest> wanted = new List<Quest>();
		ChapterQuests current = CurrentChapterQuests;
		if (current != null)
		{
			wanted.AddRange(current.quests.Where(q => q != null));
		}

		List<Quest> all = Singleton<ConfigResourceManager>.Instance != null
			? Singleton<ConfigResourceManager>.Instance.GetResources<Quest>()
			: new List<Quest>();
		wanted.AddRange(all.Where(q => q.IsAchievement()));

		if (Singleton<DailyQuests>.Instance != null)
		{
			foreach (string id in Singleton<DailyQuests>.Instance.todayEasyQuests.Concat(Singleton<DailyQuests>.Instance.todayHardQuests))
			{
				Quest q = all.Find(x => x.Id == id);
				if (q != null)
				{
					wanted.Add(q);
				}
			}
		}

		wanted = wanted.Where(q => !CompletedQuests.Contains(q.Id)).GroupBy(q => q.Id).Select(g => g.First()).ToList();

		// Quests no longer wanted (collected, or a finished day's daily quests) go away.
		foreach (Quest active in ActiveQuests.ToArray())
		{
			if (!wanted.Any(q => q.Id == active.Id))
			{
				RemoveQuest(active);
			}
		}

		bool added = false;
		foreach (Quest config in wanted)
		{
			if (!ActiveQuests.Any(q => q.Id == config.Id))
			{
				AddQuest(config);
				added = true;
			}
		}

		return added;
	}

	private void AddQuest(Quest config)
	{
		Quest quest = Instantiate(config);
		quest.name = config.name;
		quest.transform.SetParent(transform, false);
		quest.Seen = seenQuests.Contains(config.Id);
		ActiveQuests.Add(quest);

		// Objectives about what the player has (cards, heroes, stars...) count it at once.
		if (IsLoggedIn())
		{
			RefreshHoldingObjectives(quest);
		}
	}

	private void RemoveQuest(Quest quest)
	{
		ActiveQuests.Remove(quest);
		foreach (ObjectiveBase o in quest.GetComponents<ObjectiveBase>())
		{
			o.DeregisterBrag();
		}
		Destroy(quest.gameObject);
	}

	private static bool IsLoggedIn()
	{
		return Singleton<Session>.Instance != null
			&& Singleton<Session>.Instance.Player != null
			&& Singleton<Session>.Instance.GetComponent<StateMachine>() != null
			&& Singleton<Session>.Instance.GetComponent<StateMachine>().CurrentState == Session.STATE_LOGGED_IN;
	}

	private void RefreshHoldingObjectives(Quest quest)
	{
		Count<ObjectiveHaveCards>(quest, o => o.OnRefreshCardCount());
		Count<ObjectiveHaveArchetype>(quest, o => o.OnRefreshArchetypes());
		Count<ObjectiveStars>(quest, o => o.OnRefreshStarCount());
		Count<ObjectiveHaveFeederCards>(quest, o => o.OnRefreshFeederCardCount());
		Count<ObjectiveHaveAbilities>(quest, o => o.OnRefreshAbilities());
		Count<ObjectiveUnlockAbility>(quest, o => o.OnRefreshAbilities());
		Count<ObjectiveUpgradeAbility>(quest, o => o.OnRefreshAbilities());
		Count<ObjectiveHaveEvolutionArtisanAtLevel>(quest, o => o.OnRefreshArtisanLevel());
	}

	/// <summary>Whether any regular quest is ready to collect (the missions badge).</summary>
	public bool HasRegularRewardToCollect()
	{
		return ActiveQuests.Any(q => q.IsRegularQuest() && q.Complete);
	}

	/// <summary>
	/// An unlocked step (one the onboarding keeps waiting for its unlock) starts at once only when a
	/// quest that activates it (its activatesOnboardingStep) is active or collected; any other step
	/// waits for the step before it to unlock it.
	/// </summary>
	public bool ShouldOnboardingStepActivate(Onboarding.OnboardingStep step)
	{
		if (step == null || Singleton<ConfigResourceManager>.Instance == null)
		{
			return false;
		}

		List<Quest> tied = Singleton<ConfigResourceManager>.Instance.GetResources<Quest>()
			.FindAll(q => q.activatesOnboardingStep != null && q.activatesOnboardingStep.Id == step.Id);

		return tied.Any(q => CompletedQuests.Contains(q.Id) || ActiveQuests.Any(a => a.Id == q.Id));
	}

	#endregion

	#region Quest callbacks

	/// <summary>
	/// An objective of the quest moved: the progress is sent to the server, and the first time the
	/// quest is complete the onboarding hears "QuestComplete" (and a forced quest asks for the
	/// quest screen).
	/// </summary>
	public void OnQuestProgress(Quest quest)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "quest_progress";
		command.args.Add("quest", quest.Id);
		command.args.Add("objectives", quest.GetComponents<ObjectiveBase>().Select(o => o.GetPersistence()).ToList());

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);

		if (quest.Complete && !completionAnnounced.Contains(quest.Id))
		{
			completionAnnounced.Add(quest.Id);
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("QuestComplete");
			if (quest.ForceCollection && Singleton<QuestUI>.Instance != null)
			{
				Singleton<QuestUI>.Instance.WantsToOpen = true;
			}
		}
	}

	/// <summary>Remembers on this device that the quest has been looked at.</summary>
	public void OnQuestSeen(Quest quest)
	{
		if (quest.Id != null && seenQuests.Add(quest.Id))
		{
			PlayerPrefs.SetString(SeenQuestsKey, string.Join(",", seenQuests.ToArray()));
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Records a collected quest (its rewards already given): it becomes completed, a daily quest
	/// counts for the complete-all daily quest, a finished chapter gives its rewards under
	/// "chapter", and the server hears collect_quest with the quest's plain reward ids and the
	/// finished chapter.
	/// </summary>
	public void OnQuestCollected(Quest quest, List<string> reward_ids)
	{
		ChapterQuests chapter_before = CurrentChapterQuests;

		if (!CompletedQuests.Contains(quest.Id))
		{
			CompletedQuests.Add(quest.Id);
		}

		string finished_chapter = string.Empty;
		List<string> chapter_reward_ids = new List<string>();
		if (chapter_before != null && chapter_before.quests.All(q => q == null || CompletedQuests.Contains(q.Id)))
		{
			finished_chapter = chapter_before.chapter.Id;
			chapter_reward_ids = GiveChapterRewards(chapter_before.chapter);
		}

		if (quest.IsDailyQuest() && quest.questSubcategory != Quest.ESubcategory.CompleteAll)
		{
			Count<ObjectiveCompleteAllDailyQuests>(o => o.OnDailyQuestCompleted());
		}

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "collect_quest";
		command.args.Add("quest", quest.Id);
		command.args.Add("rewards", reward_ids);
		command.args.Add("chapter", finished_chapter);
		command.args.Add("chapter_rewards", chapter_reward_ids);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{
			Debug.Log("Server  response: " + response);
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);

		Refresh();
	}

	/// <summary>Gives the chapter's reward components under "chapter"; returns the plain reward ids.</summary>
	private List<string> GiveChapterRewards(Chapter chapter)
	{
		List<string> ids = new List<string>();
		Singleton<ReceivedRewardsManager>.Instance.Clear(ChapterRewardCategory);

		foreach (Reward r in Reward.GetSortedRewards(chapter.gameObject))
		{
			r.GiveRewardWithoutNotifyingServer(ChapterRewardCategory, false, false);
			ids.Add(r.Id);
		}
		foreach (PreviewableCardReward r in chapter.GetComponents<PreviewableCardReward>())
		{
			r.GiveReward(ChapterRewardCategory);
		}
		foreach (PreviewableFeederCardReward r in chapter.GetComponents<PreviewableFeederCardReward>())
		{
			r.GiveReward(ChapterRewardCategory);
		}
		foreach (CraftingMaterialReward r in chapter.GetComponents<CraftingMaterialReward>())
		{
			r.GiveReward(ChapterRewardCategory);
		}
		foreach (RewardContainer c in chapter.GetComponents<RewardContainer>())
		{
			c.GiveReward(ChapterRewardCategory, false, null);
		}

		return ids;
	}

	#endregion

	#region Game events

	/// <summary>
	/// Hands an event to every incomplete objective of type T of the active quests whose party
	/// requirement the heroes meet (all quests when heroes is null), and tells each quest that moved.
	/// </summary>
	private void Count<T>(Func<T, int> handle, List<Archetype> heroes = null) where T : ObjectiveBase
	{
		foreach (Quest quest in ActiveQuests.ToArray())
		{
			if (heroes != null && quest.partyRequirement != Quest.PartyRequirement.None && !heroes.Any(quest.IsHeroCorrect))
			{
				continue;
			}
			Count(quest, handle);
		}
	}

	private static void Count<T>(Quest quest, Func<T, int> handle) where T : ObjectiveBase
	{
		foreach (T objective in quest.GetComponents<T>())
		{
			if (objective.Complete)
			{
				continue;
			}
			quest.OnObjectiveProgress(objective, handle(objective));
		}
	}

	public void OnArchetypeLevelUp(Archetype archetype)
	{
		Count<ObjectiveHaveArchetype>(o => o.OnArchetypeLevelUp(archetype));
		Count<ObjectiveLevelUpArchetype>(o => o.OnArchetypeLevelUp(archetype));
	}

	public void OnHireArchetype(Archetype archetype)
	{
		Count<ObjectiveArchetype>(o => o.OnHireArchetype(archetype));
	}

	public void OnTrainArchetype(Archetype archetype)
	{
		Count<ObjectiveTrainArchetype>(o => o.OnTrainArchetype(archetype));
	}

	public void OnTrainEvolutionArtisan()
	{
		Count<ObjectiveHaveEvolutionArtisanAtLevel>(o => o.OnRefreshArtisanLevel());
	}

	public void OnEvolveCard(Card card)
	{
		Count<ObjectiveEvolveCards>(o => o.OnEvolveCard(card));
	}

	public void OnSellCard(Card card)
	{
		Count<ObjectiveSellCard>(o => o.OnSellCard(card));
	}

	/// <summary>The collection changed: card-count objectives count again.</summary>
	public void OnRefreshCardCount()
	{
		Count<ObjectiveHaveCards>(o => o.OnRefreshCardCount());
	}

	public void OnBonusLootActivated()
	{
		Count<ObjectiveActivateBonusLoot>(o => o.OnBonusLootActivated());
	}

	public void OnBountyStarted(string bounty_id, List<Archetype> heroes)
	{
		Count<ObjectiveStartBounty>(o => o.OnBountyStarted(bounty_id), heroes ?? new List<Archetype>());
	}

	public void OnBountyCompleted(string bounty_id, List<Archetype> heroes)
	{
		Count<ObjectiveCompleteBounty>(o => o.OnBountyCompleted(bounty_id), heroes ?? new List<Archetype>());
	}

	public void OnCollectCatacombsReward(int catacombs_level, int dungeon)
	{
		Count<ObjectiveCollectCatacombsReward>(o => o.OnCollectCatacombsRewards(catacombs_level, dungeon));
	}

	public void OnCollectCraftingMaterial(CraftingMaterial material, int amount)
	{
		Count<ObjectiveCollectCraftingMaterial>(o => o.OnCollectCraftingMaterial(material, amount));
		Count<ObjectiveHaveCraftingMaterial>(o => o.OnCollectCraftingMaterial(material, amount));
	}

	public void OnConvertGold(bool multi_use)
	{
		Count<ObjectiveGoldConversion>(o => o.OnConvertGold(multi_use));
	}

	public void OnBuyCardPack()
	{
		Count<ObjectiveBuyCardPack>(o => o.OnBuyCardPack());
	}

	public void OnFreePackOpened()
	{
		Count<ObjectiveOpenFreePack>(o => o.OnFreePackOpened());
	}

	public void OnCollectGold(int amount)
	{
		Count<ObjectiveCollectGold>(o => o.OnCollectGold(amount));
		Count<ObjectiveHaveGold>(o => o.OnCollectGold(amount));
	}

	public void OnCollectStars(DungeonBase dungeon, int stars)
	{
		Count<ObjectiveStars>(o => o.OnCollectStars(dungeon, stars));
	}

	public void OnDungeonComplete(DungeonBase dungeon, bool raided)
	{
		Count<ObjectiveCompleteDungeon>(o => o.OnDungeonComplete(dungeon, raided));
	}

	public void OnPitVictory()
	{
		Count<ObjectivePitFights>(o => o.OnPitVictory());
	}

	public void OnPitDefeat()
	{
		Count<ObjectivePitFights>(o => o.OnPitDefeat());
	}

	public void OnGuildWarBattleWin()
	{
		Count<ObjectiveGuildWarBattles>(o => o.OnGuildWarBattleWin());
	}

	public void OnGuildWarBattleLose()
	{
		Count<ObjectiveGuildWarBattles>(o => o.OnGuildWarBattleLose());
	}

	public void OnSetPlayerName()
	{
		Count<ObjectiveSetPlayerName>(o => o.OnSetPlayerName());
	}

	public void OnJoinGuild()
	{
		Count<ObjectiveJoinAGuild>(o => o.OnJoinGuild());
	}

	public void OnCollectGiftBoxGuild()
	{
		Count<ObjectiveCollectGiftBoxGuild>(o => o.OnCollectGiftBoxGuild());
	}

	public void OnRequestBoostersGuild(Card.ECardElement element)
	{
		Count<ObjectiveRequestBoostersGuild>(o => o.OnRequestBoostersGuild(element));
	}

	/// <summary>
	/// A booster (feeder) card was donated to a guild mate, so the player holds one fewer:
	/// feeder-count objectives count again.
	/// </summary>
	public void OnDonateBoostersGuild()
	{
		Count<ObjectiveHaveFeederCards>(o => o.OnRefreshFeederCardCount());
	}

	public void OnUnlockAbility(Archetype archetype, ArchetypeAbility ability)
	{
		Count<ObjectiveUnlockAbility>(o => o.OnUnlockAbility(archetype, ability));
		Count<ObjectiveHaveAbilities>(o => o.OnRefreshAbilities());
	}

	public void OnUpgradeAbility(Archetype archetype, ArchetypeAbility ability)
	{
		Count<ObjectiveUpgradeAbility>(o => o.OnUpgradeAbility(archetype, ability));
		Count<ObjectiveHaveAbilities>(o => o.OnRefreshAbilities());
	}

	public void OnUpgradeCard(Card card, int levels)
	{
		Count<ObjectiveUpgradeCards>(o => o.OnUpgradeCard(card, levels));
	}

	public void OnKill(Combatant killer, Combatant killed)
	{
		Count<ObjectiveKill>(o => o.OnKill(killer, killed));
	}

	public void OnDealDamage(Combatant dealer, int amount, Combatant target)
	{
		Count<ObjectiveDealDamage>(o => o.OnDealDamage(dealer, amount, target));
	}

	public void OnHeal(Combatant healer, int amount, Combatant target)
	{
		Count<ObjectiveHeal>(o => o.OnHeal(healer, amount, target));
	}

	/// <summary>A shield cast by the player's hero; only quests whose requirement the shielder meets count it.</summary>
	public void OnShield(Combatant shielder, int amount, Combatant target)
	{
		Count<ObjectiveShield>(o => o.OnShield(shielder, amount, target));
	}

	#endregion
}

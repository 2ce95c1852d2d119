using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The Gauntlet ("Doom Tower" on the map): a level is a climb of dungeons fought one after the
/// other by the same team, whose heroes keep their wounds from one dungeon to the next. Each
/// dungeon cleared scores a point towards the level's milestone rewards, which the player may
/// bank at any time, ending the attempt. The server keeps the attempt; this class mirrors it.
/// </summary>
public class Catacombs : Singleton<Catacombs>
{
	[Serializable]
	public class CatacombsLevel
	{
		// Localisation key of the level's name.
		public string name;
		public int fameLevelRequired;
		// The dungeons of the climb, in order.
		public List<Dungeon> dungeons = new List<Dungeon>();
		public List<MilestoneReward> milestones = new List<MilestoneReward>();
		public string sceneName;
		// The consolation of a lost dungeon: the rewards on it.
		public CatacombsFailureReward failureReward;
	}

	/// <summary>
	/// A climb under way: its level, its team and what is left of each hero's health.
	/// </summary>
	public class Attempt
	{
		public int level;
		public List<Archetype> archetypes = new List<Archetype>();
		public Dictionary<string, int> health = new Dictionary<string, int>();
	}

	/// <summary>
	/// The reply of v1/player/catacombs.
	/// </summary>
	private class CatacombsPersistence
	{
		// The level of the attempt under way, or -1 for none.
		public int level = -1;
		// Dungeons cleared in the attempt.
		public int dungeonIndex;
		public List<string> archetypes = new List<string>();
		public Dictionary<string, int> health = new Dictionary<string, int>();
		public List<int> completedLevels = new List<int>();
	}

	public List<CatacombsLevel> levels = new List<CatacombsLevel>();

	private MilestoneRewardsController milestoneRewardsController;
	// Dungeons cleared when the current battle began.
	private int dungeonIndexAtBattleStart;
	// What each hero of the last battle kept, by archetype id.
	private Dictionary<string, int> healthAtBattleEnd = new Dictionary<string, int>();

	/// <summary>
	/// The level chosen on the Gauntlet screen, or -1 for none.
	/// </summary>
	public int Level { get; set; } = -1;

	public CatacombsLevel CurrentLevel
	{
		get { return Level >= 0 && Level < levels.Count ? levels[Level] : null; }
	}

	/// <summary>
	/// The levels the player has climbed to the top of.
	/// </summary>
	public List<int> CompletedLevels { get; private set; } = new List<int>();

	/// <summary>
	/// The climb under way, or null.
	/// </summary>
	public Attempt CurrentAttempt { get; private set; }

	/// <summary>
	/// How many dungeons of the attempt have been cleared, which is also the next one's index.
	/// </summary>
	public int DungeonIndex { get; private set; }

	/// <summary>
	/// Set when the player comes back from a Gauntlet battle, so the milestone screen shows before
	/// the Gauntlet screen.
	/// </summary>
	public bool ShouldDisplayRewardsFirst { get; set; }

	public bool IsShowingRewards
	{
		get { return milestoneRewardsController != null && milestoneRewardsController.IsActive(); }
	}

	protected override void Awake()
	{
		base.Awake();
		milestoneRewardsController = GetComponent<MilestoneRewardsController>();
	}

	public bool IsUnlocked()
	{
		return levels.Count > 0 && Singleton<Session>.Instance.Player.FameLevel >= levels[0].fameLevelRequired;
	}

	/// <summary>
	/// Reads the attempt under way from the server.
	/// </summary>
	public void Pull(Action on_pulled = null)
	{
		string uri = string.Format("v1/player/catacombs?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (req, response) =>
		{
			if (response != null)
			{
				CatacombsPersistence persistence = JsonConvert.DeserializeObject<CatacombsPersistence>(response.DataAsText);
				if (persistence != null)
				{
					Apply(persistence);
				}
			}

			if (on_pulled != null)
			{
				on_pulled();
			}
		});
		HTTPRequestManager.Instance.AddRequest(request);
	}

	private void Apply(CatacombsPersistence persistence)
	{
		CompletedLevels = persistence.completedLevels ?? new List<int>();
		DungeonIndex = persistence.dungeonIndex;

		if (persistence.level < 0 || persistence.level >= levels.Count)
		{
			CurrentAttempt = null;
			return;
		}

		Attempt attempt = new Attempt();
		attempt.level = persistence.level;
		if (persistence.archetypes != null)
		{
			foreach (string id in persistence.archetypes)
			{
				Archetype archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == id);
				if (archetype != null)
				{
					attempt.archetypes.Add(archetype);
				}
			}
		}
		if (persistence.health != null)
		{
			attempt.health = persistence.health;
		}
		CurrentAttempt = attempt;
		Level = attempt.level;
	}

	/// <summary>
	/// Opens the Gauntlet screen on a level (-1: the attempt's level, or the last one chosen).
	/// Coming back from a battle, the result is reported and the milestones are shown first.
	/// </summary>
	public void ActivateUI(int level)
	{
		if (!IsUnlocked())
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), levels.Count > 0 ? levels[0].fameLevelRequired + 1 : 0), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		ConnectingUI.Instance.Push();
		Action open = () =>
		{
			ConnectingUI.Instance.Pop();
			if (level >= 0)
			{
				ChooseLevel(level, false);
			}
			else
			{
				ChooseLevel(CurrentAttempt != null ? CurrentAttempt.level : Mathf.Max(Level, 0), true);
			}

			Singleton<CatacombsUI>.Instance.SM.SendEvent("Activate");

			if (ShouldDisplayRewardsFirst)
			{
				ShouldDisplayRewardsFirst = false;
				ShowMilestones(dungeonIndexAtBattleStart);
			}
		};

		if (ShouldDisplayRewardsFirst && DungeonFlow.Instance != null)
		{
			bool failed = !DungeonFlow.Instance.Success;
			ReportDungeonResult(() => Pull(() =>
			{
				open();
				if (failed)
				{
					GiveFailureReward();
				}
			}));
		}
		else
		{
			Pull(open);
		}
	}

	/// <summary>
	/// Chooses the level shown. While an attempt is under way only its level can be chosen.
	/// </summary>
	public void ChooseLevel(int level, bool force)
	{
		if (level < 0 || level >= levels.Count)
		{
			return;
		}
		if (CurrentAttempt != null && CurrentAttempt.level != level)
		{
			return;
		}
		if (level == Level && !force)
		{
			return;
		}

		Level = level;
		if (milestoneRewardsController != null)
		{
			milestoneRewardsController.Initialise(CurrentLevel.milestones, DungeonIndex, CurrentLevel.dungeons.Count);
			milestoneRewardsController.Score = DungeonIndex;
		}

		if (Singleton<CatacombsUI>.Instance != null)
		{
			Singleton<CatacombsUI>.Instance.Refresh();
		}
	}

	/// <summary>
	/// The milestones count up from the dungeons cleared before the battle to those cleared after
	/// it: the server ends the attempt once its last dungeon is cleared, so the count is not pulled.
	/// </summary>
	private void ShowMilestones(int previous_score)
	{
		if (milestoneRewardsController == null || CurrentLevel == null)
		{
			return;
		}
		milestoneRewardsController.Initialise(CurrentLevel.milestones, previous_score, CurrentLevel.dungeons.Count, false);
		milestoneRewardsController.Score = previous_score + (DungeonFlow.Instance.Success ? 1 : 0);
		milestoneRewardsController.ActivateUI(CurrentAttempt != null);
	}

	/// <summary>
	/// Gives the level's consolation for a lost dungeon and shows it.
	/// </summary>
	private void GiveFailureReward()
	{
		if (CurrentLevel == null || CurrentLevel.failureReward == null)
		{
			return;
		}
		const string category = "catacombs_failure";
		Singleton<ReceivedRewardsManager>.Instance.Clear(category);
		foreach (Reward reward in Reward.GetSortedRewards(CurrentLevel.failureReward.gameObject))
		{
			reward.GiveReward(category, false);
		}
		GameObject go = Instantiate(milestoneRewardsController.rewardsReceivedPrefab);
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
		RewardsReceivedUI received = go.GetComponent<RewardsReceivedUI>();
		received.GenerateUI(category);
		received.SetupDismissButtons(() => Destroy(go));
	}

	/// <summary>
	/// A hero's health in the attempt: what it kept from the last dungeon, or full.
	/// </summary>
	public int GetHealth(Archetype archetype)
	{
		int health;
		if (CurrentAttempt != null && archetype != null && CurrentAttempt.health.TryGetValue(archetype.Id, out health))
		{
			return health;
		}
		return archetype != null ? archetype.Health : 0;
	}

	/// <summary>
	/// Fights the next dungeon of the chosen level with the team in the team window; the first
	/// dungeon starts the attempt.
	/// </summary>
	public void EnterNextDungeon()
	{
		CatacombsLevel level = CurrentLevel;
		if (level == null || DungeonIndex >= level.dungeons.Count)
		{
			return;
		}

		List<Archetype> team = new List<Archetype>();
		if (CurrentAttempt != null)
		{
			team.AddRange(CurrentAttempt.archetypes);
		}
		else
		{
			// The team keeps a place per slot; an empty slot is null.
			foreach (TeamOrderWindow.TeamMember member in FrontEnd.Instance.teamOrderWindow.SelectedTeam.FindAll(x => x != null))
			{
				team.Add(member.Archetype);
			}
			FrontEnd.Instance.teamOrderWindow.SaveTeamOrder();
		}
		// Heroes with no health left stay behind.
		team.RemoveAll(x => GetHealth(x) <= 0);
		if (team.Count == 0)
		{
			return;
		}

		if (CurrentAttempt == null)
		{
			CommandManager.Command command = new CommandManager.Command();
			command.cmd = "catacombs_enter";
			command.args.Add("level", Level);
			List<string> ids = new List<string>();
			team.ForEach(x => ids.Add(x.Id));
			command.args.Add("archetypes", ids);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = response => true;
			CommandManager.Instance.AddPacket(packet);

			Attempt attempt = new Attempt();
			attempt.level = Level;
			attempt.archetypes.AddRange(team);
			CurrentAttempt = attempt;
		}

		dungeonIndexAtBattleStart = DungeonIndex;

		Dungeon dungeon = level.dungeons[DungeonIndex];
		DungeonFlow flow = DungeonFlow.Instance;
		flow.Dungeon = dungeon;
		flow.DungeonSequence = null;
		flow.SceneName = string.IsNullOrEmpty(level.sceneName) ? dungeon.sceneName : level.sceneName;
		flow.GameMode = DungeonFlow.EGameMode.Catacombs;
		flow.PlayerTeam.Initialise(team.Count);
		foreach (Archetype archetype in team)
		{
			flow.PlayerTeam.AddTeamMember(archetype, false, false);
		}

		FrontEnd.Instance.StartDungeonCrawl();
		flow.StartDungeon();
	}

	/// <summary>
	/// Called by the battle when a Gauntlet dungeon is won or lost: the health the heroes kept,
	/// read while their combatants are still in the battle.
	/// </summary>
	public void OnBattleOver()
	{
		healthAtBattleEnd = new Dictionary<string, int>();
		if (DungeonFlow.Instance.PlayerTeam != null)
		{
			foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
			{
				if (member == null || member.Archetype == null)
				{
					continue;
				}
				int hp = 0;
				HealthComponent hc = member.Combatant != null ? member.Combatant.GetComponent<HealthComponent>() : null;
				if (hc != null)
				{
					hp = Mathf.Max(0, (int)hc.CurrentHealth);
				}
				healthAtBattleEnd[member.Archetype.Id] = hp;
			}
		}
	}

	/// <summary>
	/// Tells the server how the last Gauntlet battle went and what health the heroes kept.
	/// </summary>
	private void ReportDungeonResult(Action on_done)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "catacombs_dungeon_complete";
		command.args.Add("level", Level);
		command.args.Add("dungeonIndex", dungeonIndexAtBattleStart);
		command.args.Add("success", DungeonFlow.Instance.Success);
		command.args.Add("health", healthAtBattleEnd);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			on_done();
			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}
}

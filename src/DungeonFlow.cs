using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Takes the player from the map into a dungeon and back. The callers set the dungeon, the mode,
/// the difficulty, the scene and the teams, then StartDungeon loads the battle. The battle (Game)
/// reports the end through OnBattleOver; the result goes to whoever owns the mode (the arena, the
/// boss lair, guild battles, or the campaign's stars and stamina), then the completion screen
/// shows. "Quit" takes the player back to the map.
/// Its StateMachine runs Inactive -(Start)-> Loading -(Initialised)-> Room -(Complete)-> Complete,
/// and Quit from any state goes back to Inactive; these transitions are added when the scene sets
/// none.
/// </summary>
public class DungeonFlow : Singleton<DungeonFlow>
{
	/// <summary>
	/// What kind of battle this is. MainDungeon, NORMAL and Challenge are other names the game uses
	/// for the campaign, normal dungeons and challenge floors.
	/// </summary>
	public enum EGameMode
	{
		Invalid,
		Campaign,
		NormalDungeon,
		ChallengeFloor,
		Bounties,
		Catacombs,
		Pit,
		GuildDuel,
		GuildWarBattle,
		BossLair,
		MainDungeon = Campaign,
		NORMAL = NormalDungeon,
		Challenge = ChallengeFloor
	}

	public const string STATE_INACTIVE = "Inactive";
	public const string STATE_LOADING = "Loading";
	public const string STATE_ROOM = "Room";
	public const string STATE_COMPLETE = "Complete";

	/// <summary>The scene holding the battle (Game, cameras, UI); the dungeon's own scene is loaded with it.</summary>
	public const string BattleSceneName = "gff_hybrid_double_trouble";

	/// <summary>The scene of the world map, loaded when a dungeon ends.</summary>
	public string MapSceneName = "map";

	public DungeonBase Dungeon { get; set; }

	/// <summary>The campaign location the dungeon was picked from, if any.</summary>
	public DungeonSequence DungeonSequence { get; set; }

	public DungeonBase.EDungeonDifficulty Difficulty { get; set; }

	public EGameMode GameMode { get; set; }

	/// <summary>The dungeon's own scene (its arena).</summary>
	public string SceneName { get; set; }

	public CombatTeam PlayerTeam { get; private set; }

	/// <summary>Another player's team, in player versus player battles.</summary>
	public CombatTeam OpponentTeam { get; private set; }

	/// <summary>The room (wave) being fought, from 0.</summary>
	public int CurrentRoomNumber { get; set; }

	/// <summary>Turns (notches) played in this dungeon so far.</summary>
	public int CurrentTurn { get; set; }

	/// <summary>Whether the last dungeon was won.</summary>
	public bool Success { get; set; }

	// Screens to open when the map comes back.
	public bool OpenCardUpgrade { get; set; }

	public bool OpenTeamUpgrade { get; set; }

	public bool OpenGuildWarsGacha { get; set; }

	private StateMachine stateMachine;

	private bool keysPaid;

	protected override void Awake()
	{
		base.Awake();
		PlayerTeam = new CombatTeam();
		OpponentTeam = new CombatTeam();
		GameMode = EGameMode.Invalid;
		Difficulty = DungeonBase.EDungeonDifficulty.NORMAL;

		stateMachine = GetComponent<StateMachine>();
		if (stateMachine == null)
		{
			stateMachine = gameObject.AddComponent<StateMachine>();
		}
		if (stateMachine.transitions.Count == 0)
		{
			stateMachine.transitions.Add(new StateMachine.Transition(STATE_INACTIVE, "Start", STATE_LOADING));
			stateMachine.transitions.Add(new StateMachine.Transition(STATE_LOADING, "Initialised", STATE_ROOM));
			stateMachine.transitions.Add(new StateMachine.Transition(STATE_ROOM, "Complete", STATE_COMPLETE));
			stateMachine.transitions.Add(new StateMachine.Transition("*", "Quit", STATE_INACTIVE));
		}
	}

	#region Starting

	/// <summary>Starts the dungeon set up on the flow: its first room, its turn count, and loading its scenes.</summary>
	public void StartDungeon()
	{
		if (Dungeon == null)
		{
			Debug.LogError("StartDungeon without a dungeon");
			return;
		}

		CurrentRoomNumber = 0;
		CurrentTurn = 0;
		Success = false;
		keysPaid = false;

		if (string.IsNullOrEmpty(SceneName))
		{
			SceneName = Dungeon.GetSceneName(DungeonSequence);
		}

		stateMachine.SendEvent("Start");
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		switch (change.To)
		{
			case STATE_LOADING:
				if (DungeonCompletion.Instance)
				{
					DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Start");
				}
				List<string> levels = new List<string> { BattleSceneName };
				if (!string.IsNullOrEmpty(SceneName))
				{
					levels.Add(SceneName);
				}
				AsyncLevelLoader.Instance.LoadLevels(levels);
				break;
			case STATE_INACTIVE:
				if (change.From != null && change.From != STATE_INACTIVE)
				{
					// Leaving in the middle of a dungeon also ends its run for the completion screen.
					if (DungeonCompletion.Instance)
					{
						StateMachine completion = DungeonCompletion.Instance.GetComponent<StateMachine>();
						if (completion && completion.CurrentState == "DungeonCrawling")
						{
							completion.SendEvent("Deactivate");
						}
					}
					SceneName = null;
					AsyncLevelLoader.Instance.LoadLevel(MapSceneName);
				}
				break;
		}
	}

	#endregion

	#region Rooms

	public bool IsPVP()
	{
		return GameMode == EGameMode.Pit || GameMode == EGameMode.GuildDuel || GameMode == EGameMode.GuildWarBattle || Dungeon is PVPDungeon;
	}

	/// <summary>Whether the room being fought is the dungeon's last.</summary>
	public bool IsLastBattle()
	{
		if (IsPVP() || Dungeon == null)
		{
			return true;
		}
		return CurrentRoomNumber >= Dungeon.GetRoomCount() - 1;
	}

	/// <summary>The single room of an arena battle: the opponent's heroes at their levels.</summary>
	public DungeonBase.Room CreatePitRoom()
	{
		DungeonBase.Room room = new DungeonBase.Room();
		foreach (CombatTeamMember member in OpponentTeam.Members)
		{
			if (member.Archetype && member.Archetype.combatantPrefab)
			{
				DungeonBase.CombatantData data = new DungeonBase.CombatantData();
				data.combatant = member.Archetype.combatantPrefab;
				data.levelOffset = member.Archetype.Level;
				room.combatants.Add(data);
			}
		}
		return room;
	}

	/// <summary>The health the boss lair's boss has left (0 when it is not in the battle).</summary>
	public int GetBossHealth()
	{
		if (Game.Instance && BossLairManager.Instance)
		{
			foreach (Combatant combatant in Game.Instance.Combatants)
			{
				if (combatant && BossLairManager.Instance.IsBossCombatant(combatant))
				{
					HealthComponent health = combatant.GetComponent<HealthComponent>();
					return health ? health.CurrentHealth : 0;
				}
			}
		}
		return 0;
	}

	#endregion

	#region Ending

	/// <summary>
	/// The stamina a campaign dungeon costs is paid once per run: at the end, or when the player
	/// quits (or leaves the app) in the middle of it. Other modes pay in their own way.
	/// </summary>
	public void PayKeysForDungeon(bool quit)
	{
		if (keysPaid || Dungeon == null)
		{
			return;
		}

		if (GameMode != EGameMode.Campaign && GameMode != EGameMode.NormalDungeon && GameMode != EGameMode.ChallengeFloor)
		{
			return;
		}

		keysPaid = true;

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "dungeon_paykeys";
		command.args.Add("dungeon", Dungeon.Id);
		command.args.Add("difficulty", (int)Difficulty);
		command.args.Add("quit", quit);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			Debug.Log("Server response: " + response);
			return true;
		};

		if (quit)
		{
			CommandManager.Instance.SendImmediate(packet);
		}
		else
		{
			CommandManager.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Stars for a won dungeon, as bits: 1 for winning, 2 for winning within the turn limit, 4 for
	/// finishing with the team's health at or above the required percentage.
	/// </summary>
	public int GetStars()
	{
		int stars = 1;
		if (Dungeon.challengeValues != null && (int)Difficulty < Dungeon.challengeValues.Length)
		{
			if (CurrentTurn <= Dungeon.GetMaxTurns(Difficulty))
			{
				stars |= 2;
			}
			if (PlayerTeam.GetTeamHealthPercent() >= Dungeon.GetRequiredHealthPercent(Difficulty))
			{
				stars |= 4;
			}
		}
		return stars;
	}

	/// <summary>
	/// Called by the battle when it is won or lost: the result goes to the mode's owner, and the
	/// completion screen follows once that is done. The Gauntlet keeps its heroes' health here; it
	/// reports the result once the map is back.
	/// </summary>
	public void OnBattleOver(bool success)
	{
		Success = success;

		BragManager.Instance.OnBattleResolved();

		System.Action show_results = ShowResults;
		int team_health = Mathf.RoundToInt(PlayerTeam.GetTeamHealthPercent());

		switch (GameMode)
		{
			case EGameMode.Pit:
				if (success)
				{
					Pit.Instance.OnWin(show_results);
				}
				else
				{
					Pit.Instance.OnLose(show_results);
				}
				break;
			case EGameMode.GuildDuel:
				if (success)
				{
					GuildController.Instance.OnWin(show_results);
				}
				else
				{
					GuildController.Instance.OnLose(show_results);
				}
				break;
			case EGameMode.GuildWarBattle:
				if (success)
				{
					GuildWarController.Instance.OnWin(team_health, CurrentTurn, show_results);
				}
				else
				{
					GuildWarController.Instance.OnLose(team_health, CurrentTurn, show_results);
				}
				break;
			case EGameMode.BossLair:
				if (success)
				{
					BossLairManager.Instance.OnDungeonComplete(show_results);
				}
				else
				{
					BossLairManager.Instance.OnDungeonFailed(show_results, GetBossHealth());
				}
				break;
			case EGameMode.Catacombs:
				Catacombs.Instance.OnBattleOver();
				show_results();
				break;
			case EGameMode.Campaign:
			case EGameMode.NormalDungeon:
			case EGameMode.ChallengeFloor:
				PayKeysForDungeon(false);
				if (success && Dungeon)
				{
					GiveDungeonRewards("dungeon");
					// The stars go to the difficulty's three bits of the dungeon's mask.
					int stars = GetStars() << (3 * (int)Difficulty);
					Session.Instance.Player.AddDungeonStars(Dungeon, stars);
					Singleton<QuestManager>.Instance.OnCollectStars(Dungeon, stars);
					Session.Instance.Player.OnDungeonComplete(DungeonSequence, Dungeon, true);
					Singleton<QuestManager>.Instance.OnDungeonComplete(Dungeon, false);
				}
				show_results();
				break;
			default:
				show_results();
				break;
		}

		// The brags are cleared for the next battle once the result has counted them.
		BragManager.Instance.OnBattleEnd(GameMode, success);
	}

	/// <summary>
	/// Gives the dungeon's rewards at the difficulty, filed under the giver for the rewards screen:
	/// its plain rewards at the difficulty's reward level (scaled by the player's loot multiplier),
	/// and a draw of each of its drops.
	/// </summary>
	public void GiveDungeonRewards(string giver)
	{
		int level = Dungeon.GetRewardLevel(Difficulty);
		foreach (Reward reward in Dungeon.GetSortedRewards(Difficulty))
		{
			reward.GiveReward(giver, true, true, level);
		}
		foreach (FeederCardReward reward in Dungeon.GetRewards<FeederCardReward>(Difficulty))
		{
			reward.GiveReward(giver);
		}
		foreach (CraftingMaterialReward reward in Dungeon.GetRewards<CraftingMaterialReward>(Difficulty))
		{
			reward.GiveReward(giver);
		}
		foreach (PreviewableCraftingMaterialReward reward in Dungeon.GetRewards<PreviewableCraftingMaterialReward>(Difficulty))
		{
			reward.GiveReward(giver);
		}
	}

	private void ShowResults()
	{
		stateMachine.SendEvent("Complete");
		if (DungeonCompletion.Instance)
		{
			DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("ShowUI");
		}
	}

	#endregion
}

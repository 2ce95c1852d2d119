using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dungeon screen of a location: its dungeons at the chosen difficulty, then the team for the
/// chosen dungeon, then the battle. It is driven by the front end's "dungeons" state machine on the
/// same object: Inactive, DungeonList and ChooseTeam.
/// </summary>
public class DungeonsUI : MonoBehaviour
{
	private const string STATE_INACTIVE = "Inactive";
	private const string STATE_DUNGEON_LIST = "DungeonList";
	private const string STATE_CHOOSE_TEAM = "ChooseTeam";

	// The whole screen; its CanvasGroup fades the team window along with it.
	public GameObject ui;
	// The team part of the screen.
	public CanvasGroup chooseTeamCanvas;
	public Button backButton;
	public Button battleButton;
	public Text titleText;
	// The dungeons of the location are listed here, one CampaignNodeUI each.
	public Transform dungeonList;
	public GameObject dungeonNodePrefab;
	// Where the team window is laid out.
	public RectTransform teamOrderLayout;
	// The difficulty tabs, in difficulty order.
	public Button[] difficultyTabs;
	// Replays the selected dungeon, once won at the difficulty, as a raid: its rewards at once for a raid key.
	public Button raidButton;
	// The received rewards of a raid (a RaidRewardsReceivedUI).
	public GameObject raidRewardsPrefab;
	// Opens the selected dungeon's objectives and loot (a CampaignObjectivesPopUp).
	public Button infoButton;
	public GameObject objectivesPopUpPrefab;
	// Plays the campaign's rewarded video for its bonus, double loot; shown while a video can be played.
	public Button videoButton;

	/// <summary>
	/// The difficulty the screen opens on the next time it opens, if set.
	/// </summary>
	public DungeonBase.EDungeonDifficulty? ForceDifficultyNextOpen { get; set; }

	/// <summary>
	/// The selected dungeon.
	/// </summary>
	public DungeonBase Dungeon { get; set; }

	public DungeonSequence DungeonSequence
	{
		get { return Singleton<FrontEnd>.Instance != null ? Singleton<FrontEnd>.Instance.DungeonSequence : null; }
	}

	private StateMachine SM;
	private ActivationController activation = new ActivationController();
	private List<CampaignNodeUI> nodes = new List<CampaignNodeUI>();

	private void Awake()
	{
		SM = GetComponent<StateMachine>();
		if (SM != null && SM.transitions.Count == 0)
		{
			SM.transitions.Add(new StateMachine.Transition(STATE_INACTIVE, "Activate", STATE_DUNGEON_LIST));
			SM.transitions.Add(new StateMachine.Transition(STATE_DUNGEON_LIST, "ChooseTeam", STATE_CHOOSE_TEAM));
			SM.transitions.Add(new StateMachine.Transition(STATE_CHOOSE_TEAM, "Back", STATE_DUNGEON_LIST));
			SM.transitions.Add(new StateMachine.Transition(STATE_DUNGEON_LIST, "Back", STATE_INACTIVE));
			SM.transitions.Add(new StateMachine.Transition("*", "Deactivate", STATE_INACTIVE));
		}

		if (battleButton != null)
		{
			battleButton.onClick.AddListener(EnterDungeon);
		}
		if (backButton != null)
		{
			backButton.onClick.AddListener(Back);
		}
		if (raidButton != null)
		{
			raidButton.onClick.AddListener(Raid);
		}
		if (infoButton != null)
		{
			infoButton.onClick.AddListener(ShowObjectives);
		}
		if (videoButton != null)
		{
			videoButton.onClick.AddListener(WatchVideo);
		}
		if (difficultyTabs != null)
		{
			for (int i = 0; i < difficultyTabs.Length; ++i)
			{
				DungeonBase.EDungeonDifficulty difficulty = (DungeonBase.EDungeonDifficulty)i;
				if (difficultyTabs[i] != null)
				{
					difficultyTabs[i].onClick.AddListener(() => OpenDifficultyTab(difficulty));
				}
			}
		}
	}

	private void Start()
	{
		activation.Add(ui, () => SM != null && SM.CurrentState != STATE_INACTIVE, false);
		if (raidButton != null)
		{
			activation.Add(raidButton.gameObject, () => SM != null && SM.CurrentState == STATE_CHOOSE_TEAM && CanRaid(), false);
		}
		if (videoButton != null)
		{
			activation.Add(videoButton.gameObject, () => SM != null && SM.CurrentState != STATE_INACTIVE && CanWatchVideo(), false);
		}
	}

	private void Update()
	{
		activation.Update();

		if (chooseTeamCanvas != null && SM != null)
		{
			chooseTeamCanvas.alpha = SM.CurrentState == STATE_CHOOSE_TEAM ? 1f : 0f;
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if (change.To == STATE_DUNGEON_LIST && change.From == STATE_INACTIVE)
		{
			if (ForceDifficultyNextOpen.HasValue)
			{
				Singleton<DungeonFlow>.Instance.Difficulty = ForceDifficultyNextOpen.Value;
				ForceDifficultyNextOpen = null;
			}
			BuildDungeonList();
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenDungeonScreen");
		}
		else if (change.To == STATE_DUNGEON_LIST && change.From == STATE_CHOOSE_TEAM)
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
		}
		else if (change.To == STATE_CHOOSE_TEAM)
		{
			int teamSize = TeamSize();
			Singleton<FrontEnd>.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.MainDungeon, teamSize, Singleton<Session>.Instance.Player.Archetypes, battleButton, teamOrderLayout);
			Singleton<FrontEnd>.Instance.teamOrderWindow.SetMinTeamSize(1);
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ChooseTeam");
		}
		else if (change.To == STATE_INACTIVE && change.From != string.Empty && change.From != STATE_INACTIVE)
		{
			if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
			}
			ClearDungeonList();
		}
	}

	/// <summary>
	/// One hero when the dungeon says so, or when it leaves it to a single-player location.
	/// </summary>
	private int TeamSize()
	{
		if (Dungeon != null)
		{
			if (Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.SinglePlayer)
			{
				return 1;
			}
			if (Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.None && DungeonSequence != null && DungeonSequence.singlePlayer)
			{
				return 1;
			}
		}
		return 2;
	}

	private void ClearDungeonList()
	{
		foreach (CampaignNodeUI node in nodes)
		{
			if (node != null)
			{
				Destroy(node.gameObject);
			}
		}
		nodes.Clear();
	}

	private void BuildDungeonList()
	{
		ClearDungeonList();

		DungeonSequence sequence = DungeonSequence;
		if (sequence == null || dungeonList == null || dungeonNodePrefab == null)
		{
			return;
		}

		if (titleText != null)
		{
			titleText.text = sequence.GetDisplayName();
		}

		List<IOnDemandDisplayStatus> waitingForGraphics = new List<IOnDemandDisplayStatus>();
		foreach (Dungeon dungeon in sequence.dungeons)
		{
			if (dungeon == null)
			{
				continue;
			}
			GameObject go = Instantiate(dungeonNodePrefab);
			go.transform.SetParent(dungeonList, false);
			CampaignNodeUI node = go.GetComponent<CampaignNodeUI>();
			if (node != null)
			{
				List<Card.ECardElement> elements = dungeon.EnemyElements;
				Card.ECardElement element = elements.Count > 0 ? elements[0] : Card.ECardElement.Neutral;
				node.Initialise(sequence, dungeon, element, false, ref waitingForGraphics);
				nodes.Add(node);
			}
		}

		if (difficultyTabs != null)
		{
			for (int i = 0; i < difficultyTabs.Length; ++i)
			{
				if (difficultyTabs[i] != null)
				{
					// A tab opens once the location's first dungeon is open at its difficulty.
					difficultyTabs[i].interactable = sequence.dungeons.Count > 0
						&& Singleton<DungeonManager>.Instance.IsDungeonOpen(sequence.dungeons[0], (DungeonBase.EDungeonDifficulty)i);
				}
			}
		}
	}

	/// <summary>
	/// Shows the location's dungeons at another difficulty.
	/// </summary>
	public void OpenDifficultyTab(DungeonBase.EDungeonDifficulty difficulty)
	{
		Singleton<DungeonFlow>.Instance.Difficulty = difficulty;
		if (SM != null && SM.CurrentState != STATE_INACTIVE)
		{
			BuildDungeonList();
			if (SM.CurrentState == STATE_CHOOSE_TEAM)
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
			}
		}
	}

	/// <summary>
	/// While the team is being chosen, a tapped dungeon becomes the one the team is rated against.
	/// </summary>
	public void OnTapInfo()
	{
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
		}
	}

	/// <summary>
	/// Goes on from the selected dungeon to choosing its team, unless an onboarding step keeps
	/// the player out of it for now.
	/// </summary>
	public void Battle()
	{
		if (Dungeon == null || SM == null)
		{
			return;
		}

		Onboarding.IPreventDungeonEntry prevent = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IPreventDungeonEntry)) as Onboarding.IPreventDungeonEntry;
		if (prevent != null && !prevent.CanEnterDungeon(Dungeon))
		{
			prevent.ShowMessage();
			return;
		}

		if (SM.CurrentState == STATE_DUNGEON_LIST)
		{
			SM.SendEvent("ChooseTeam");
		}
	}

	/// <summary>
	/// Starts the selected dungeon with the chosen team.
	/// </summary>
	public void EnterDungeon()
	{
		TeamOrderWindow teamOrderWindow = Singleton<FrontEnd>.Instance.teamOrderWindow;
		if (Dungeon == null || SM == null || SM.CurrentState != STATE_CHOOSE_TEAM || !teamOrderWindow.HasMinimumTeam())
		{
			return;
		}

		DungeonSequence sequence = DungeonSequence;
		DungeonBase dungeon = SelectedDungeon();
		if (!HasStaminaFor(dungeon))
		{
			return;
		}

		teamOrderWindow.SaveTeamOrder();

		DungeonFlow flow = Singleton<DungeonFlow>.Instance;
		flow.Dungeon = dungeon;
		flow.DungeonSequence = sequence;
		flow.SceneName = dungeon.GetSceneName(sequence);
		flow.GameMode = sequence != null && sequence.IsChallengeDungeonSequence ? DungeonFlow.EGameMode.ChallengeFloor : DungeonFlow.EGameMode.Campaign;
		flow.PlayerTeam.Initialise(TeamSize());
		// A dungeon won with all three stars at the difficulty is fought by the AI (auto-battle).
		bool auto_battle = Singleton<Session>.Instance.Player.HasThreeStarredDungeon(dungeon, flow.Difficulty);
		// The team keeps a place per slot; an empty slot is null, or holds no hero when restored from a saved order.
		foreach (TeamOrderWindow.TeamMember member in teamOrderWindow.SelectedTeam.FindAll(x => x != null && x.Archetype != null))
		{
			flow.PlayerTeam.AddTeamMember(member.Archetype, auto_battle, false);
			BragManager.Instance.OnArchetypeChosen(member.Archetype);
		}

		Singleton<FrontEnd>.Instance.StartDungeonCrawl();
		flow.StartDungeon();
	}

	/// <summary>
	/// The selected dungeon itself: the nodes show copies of the dungeons, so it is found again by id.
	/// </summary>
	private DungeonBase SelectedDungeon()
	{
		DungeonSequence sequence = DungeonSequence;
		DungeonBase dungeon = sequence != null ? (DungeonBase)sequence.dungeons.Find(x => x != null && x.Id == Dungeon.Id) : null;
		return dungeon != null ? dungeon : Dungeon;
	}

	/// <summary>
	/// Whether the player has the stamina the dungeon costs; if not, they are told so.
	/// </summary>
	private bool HasStaminaFor(DungeonBase dungeon)
	{
		if (Singleton<Session>.Instance.Player.Stamina >= dungeon.staminaCost)
		{
			return true;
		}
		Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("Not enough stamina: this dungeon needs {0}".Localise("DC_NOT_ENOUGH_STAMINA"), dungeon.staminaCost), true, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
		});
		return false;
	}

	/// <summary>
	/// A dungeon won at the difficulty can be raided.
	/// </summary>
	private bool CanRaid()
	{
		return Dungeon != null && Singleton<Session>.Instance.Player.HasOneStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty);
	}

	/// <summary>
	/// Raids the selected dungeon: for a raid key and its stamina, its rewards at the difficulty are
	/// given at once, without a battle, and shown.
	/// </summary>
	public void Raid()
	{
		if (!CanRaid())
		{
			return;
		}
		Player player = Singleton<Session>.Instance.Player;
		if (player.RaidKeys <= 0)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("You have no raid tickets".Localise("DC_NO_RAID_TICKETS"), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}
		DungeonBase dungeon = SelectedDungeon();
		if (!HasStaminaFor(dungeon))
		{
			return;
		}

		DungeonFlow flow = Singleton<DungeonFlow>.Instance;
		flow.Dungeon = dungeon;
		flow.DungeonSequence = DungeonSequence;
		player.AddRaidKeys(-1);
		player.AddStamina(-dungeon.staminaCost);

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "raid_dungeon";
		command.args.Add("dungeon", dungeon.Id);
		command.args.Add("difficulty", (int)flow.Difficulty);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response => true;
		CommandManager.Instance.AddPacket(packet);

		Singleton<ReceivedRewardsManager>.Instance.Clear("raid");
		flow.GiveDungeonRewards("raid");
		Singleton<QuestManager>.Instance.OnDungeonComplete(dungeon, true);

		GameObject go = Instantiate(raidRewardsPrefab);
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
		RaidRewardsReceivedUI received = go.GetComponent<RaidRewardsReceivedUI>();
		received.GenerateUI("raid");
		received.SetupDismissButtons(() => Destroy(go));
	}

	/// <summary>
	/// Opens the selected dungeon's objectives (its stars at the difficulty) and its loot.
	/// </summary>
	public void ShowObjectives()
	{
		if (Dungeon == null)
		{
			return;
		}
		GameObject go = Instantiate(objectivesPopUpPrefab);
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
		go.GetComponent<CampaignObjectivesPopUp>().Dungeon = SelectedDungeon();
	}

	/// <summary>
	/// The video is offered while one can be played and no loot bonus holds already.
	/// </summary>
	private bool CanWatchVideo()
	{
		return Shop.Instance != null && Shop.Instance.GetComponent<Advertising>().IsAvailable()
			&& Singleton<Session>.Instance.Player.LootMultiplier <= 1f && !PremiumTime.Instance.IsPremiumTimeEnabled();
	}

	public void WatchVideo()
	{
		if (CanWatchVideo())
		{
			Shop.Instance.GetComponent<Advertising>().ShowRewardedVideo("campaign");
		}
	}

	/// <summary>
	/// Steps back: from the team to the dungeon list, and from the list off the screen.
	/// </summary>
	public void Back()
	{
		if (SM == null)
		{
			return;
		}

		if (SM.CurrentState == STATE_DUNGEON_LIST)
		{
			DungeonSequence sequence = DungeonSequence;
			if (sequence != null && Singleton<WorldMap>.Instance != null && !sequence.IsChallengeDungeonSequence)
			{
				DungeonSequenceLocation location = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => x != null && x.dungeonSequence != null && x.dungeonSequence.Id == sequence.Id);
				if (location != null)
				{
					location.ZoomOut();
				}
			}
		}

		SM.SendEvent("Back");
	}

	/// <summary>
	/// The player watched the campaign's rewarded video: double loot. The server answers with the
	/// loot multiplier that now holds, and the missions that ask for double loot count it.
	/// </summary>
	public void OnIncentivisedVideoWatched()
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "watch_campaign_video";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			Newtonsoft.Json.Linq.JArray replies = response as Newtonsoft.Json.Linq.JArray;
			if (replies == null || replies.Count == 0 || replies[0]["resp"]["lootMultiplier"] == null)
			{
				return false;
			}
			Singleton<Session>.Instance.Player.LootMultiplier = (float)replies[0]["resp"]["lootMultiplier"];
			foreach (Quest quest in Singleton<QuestManager>.Instance.ActiveQuests)
			{
				quest.OnDoubleLootActivated();
			}
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
	}
}

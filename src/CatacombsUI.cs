/*
 * Runs the Gauntlet screen from a state machine and hands the actual climbing to Catacombs. Level
 * buttons call Catacombs.ChooseLevel, which stores the level and calls back into Refresh, and the
 * battle button calls Catacombs.EnterNextDungeon once a team is ready. Leaving Inactive zooms the
 * world map onto the Doom Tower location and refreshes the screen. Entering SetupParty opens the
 * shared team order window, and leaving that state closes it. The ui object is polled through an
 * activation controller, so it is visible exactly while the state is not Inactive.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Gauntlet screen: the levels to climb, the chosen level's progress, and the team for the
/// next dungeon. Its state machine runs Inactive, LevelSelect and SetupParty.
/// </summary>
public class CatacombsUI : Singleton<CatacombsUI>
{
	private const string STATE_INACTIVE = "Inactive";
	private const string STATE_LEVEL_SELECT = "LevelSelect";
	private const string STATE_SETUP_PARTY = "SetupParty";

	public GameObject ui;
	public Text levelNameText;
	// "cleared/total" dungeons of the chosen level.
	public Text progressText;
	public Image progressBar;
	// One button per level, in level order.
	public Button[] levelButtons;
	public Button partyButton;
	public Button battleButton;
	public Button milestonesButton;
	public Button backButton;
	public RectTransform teamOrderLayout;

	public StateMachine SM { get; private set; }

	private ActivationController activation = new ActivationController();

	protected override bool Persistent
	{
		get { return false; }
	}

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
		// The default transitions are added only when the component has none, so transitions set
		// on the component itself are kept unchanged.
		if (SM != null && SM.transitions.Count == 0)
		{
			SM.transitions.Add(new StateMachine.Transition(STATE_INACTIVE, "Activate", STATE_LEVEL_SELECT));
			SM.transitions.Add(new StateMachine.Transition(STATE_LEVEL_SELECT, "ChooseTeam", STATE_SETUP_PARTY));
			SM.transitions.Add(new StateMachine.Transition(STATE_SETUP_PARTY, "Back", STATE_LEVEL_SELECT));
			SM.transitions.Add(new StateMachine.Transition(STATE_LEVEL_SELECT, "Back", STATE_INACTIVE));
			SM.transitions.Add(new StateMachine.Transition("*", "Deactivate", STATE_INACTIVE));
		}

		if (levelButtons != null)
		{
			for (int i = 0; i < levelButtons.Length; ++i)
			{
				// The index is copied because a for loop shares one variable across iterations;
				// capturing i directly would give every button the value levelButtons.Length.
				int level = i;
				if (levelButtons[i] != null)
				{
					levelButtons[i].onClick.AddListener(() => Singleton<Catacombs>.Instance.ChooseLevel(level, false));
				}
			}
		}
		if (partyButton != null)
		{
			partyButton.onClick.AddListener(() => SM.SendEvent("ChooseTeam"));
		}
		if (battleButton != null)
		{
			battleButton.onClick.AddListener(OnBattlePressed);
		}
		if (milestonesButton != null)
		{
			milestonesButton.onClick.AddListener(OnMilestonesPressed);
		}
		if (backButton != null)
		{
			backButton.onClick.AddListener(() => SM.SendEvent("Back"));
		}
	}

	private void Start()
	{
		// The condition is checked on every Update, so the screen follows the state machine
		// without being shown or hidden explicitly.
		activation.Add(ui, () => SM != null && SM.CurrentState != STATE_INACTIVE, false);
	}

	private void Update()
	{
		activation.Update();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Updating here as well applies the show or hide on the state change itself, rather than
		// on the next frame.
		activation.Update();

		if (change.From == STATE_INACTIVE && change.To != STATE_INACTIVE)
		{
			MapLocation location = Singleton<WorldMap>.Instance != null ? Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.DoomTower) : null;
			if (location != null)
			{
				location.ZoomIn();
			}
			Refresh();
		}

		if (change.To == STATE_SETUP_PARTY)
		{
			// The team window is given the player's heroes and a minimum team size of one, so a
			// single hero is enough to enter a dungeon.
			FrontEnd.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Catacombs, 2, Singleton<Session>.Instance.Player.Archetypes, battleButton, teamOrderLayout);
			FrontEnd.Instance.teamOrderWindow.SetMinTeamSize(1);
		}
		else if (change.From == STATE_SETUP_PARTY && FrontEnd.Instance.teamOrderWindow.IsOpen())
		{
			FrontEnd.Instance.teamOrderWindow.Close();
		}

		// A change with an empty From, or one from Inactive to Inactive, leaves the map zoom as it
		// is.
		if (change.To == STATE_INACTIVE && change.From != string.Empty && change.From != STATE_INACTIVE)
		{
			MapLocation location = Singleton<WorldMap>.Instance != null ? Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.DoomTower) : null;
			if (location != null)
			{
				location.ZoomOut(false);
			}
		}
	}

	/// <summary>
	/// Shows the chosen level and which levels can be chosen.
	/// </summary>
	public void Refresh()
	{
		Catacombs catacombs = Singleton<Catacombs>.Instance;
		if (catacombs == null)
		{
			return;
		}

		Catacombs.CatacombsLevel level = catacombs.CurrentLevel;
		if (level != null)
		{
			if (levelNameText != null)
			{
				levelNameText.text = level.name.Localise();
			}
			// The divisor is at least 1, so a level with no dungeons does not divide by zero; for
			// example, 3 cleared of 5 fills the bar to 0.6, while the text still shows the real
			// count.
			int total = Mathf.Max(1, level.dungeons.Count);
			if (progressText != null)
			{
				progressText.text = catacombs.DungeonIndex + "/" + level.dungeons.Count;
			}
			if (progressBar != null)
			{
				progressBar.fillAmount = Mathf.Clamp01((float)catacombs.DungeonIndex / total);
			}
		}

		if (levelButtons != null)
		{
			int fameLevel = Singleton<Session>.Instance.Player.FameLevel;
			// Only the first min(buttons, levels) entries are set; any extra buttons keep whatever
			// state they already had.
			for (int i = 0; i < levelButtons.Length && i < catacombs.levels.Count; ++i)
			{
				if (levelButtons[i] == null)
				{
					continue;
				}
				// A level opens at its fame level once the one before has been climbed; during an
				// attempt only its level can be chosen.
				bool open = catacombs.levels[i].fameLevelRequired <= fameLevel && (i == 0 || catacombs.CompletedLevels.Contains(i - 1));
				if (catacombs.CurrentAttempt != null)
				{
					open = catacombs.CurrentAttempt.level == i;
				}
				levelButtons[i].interactable = open;
			}
		}
	}

	private void OnBattlePressed()
	{
		// During an attempt the team is already fixed, so the team window's minimum is not
		// checked; presses made outside SetupParty are ignored.
		if (SM.CurrentState == STATE_SETUP_PARTY && (Singleton<Catacombs>.Instance.CurrentAttempt != null || FrontEnd.Instance.teamOrderWindow.HasMinimumTeam()))
		{
			Singleton<Catacombs>.Instance.EnterNextDungeon();
		}
	}

	private void OnMilestonesPressed()
	{
		MilestoneRewardsController controller = Singleton<Catacombs>.Instance.GetComponent<MilestoneRewardsController>();
		if (controller != null)
		{
			controller.ActivateUI(Singleton<Catacombs>.Instance.CurrentAttempt != null);
		}
	}
}

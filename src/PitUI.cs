/*
 * Runs the arena screen. A StateMachine on the same object holds the current state name, and the
 * ActivationController shows or hides each panel and button from predicates over that state, the
 * leaderboard flag and Pit's stamina and event data; these are re-checked every frame and on every
 * state change. OnStateMachineStateChange reacts to each transition: it starts matchmaking, builds
 * the opponent cards, fills the opponent team for VS, and fetches ranks for the result screen.
 * Battle moves the flow on according to the current state and detours through GetExtraKey when no
 * keys are left. Leaderboard pages are fetched over HTTP and rebuilt by PopulateLeaderboard. Start
 * must run before Update, because Start assigns _SM.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;
using Onboarding;

public partial class PitUI : Singleton<PitUI>
{
    public GameObject ui = null;

    public GameObject mainPanel = null;

    public Text cardCount = null;

    public Text playerName = null;

    public GameObject matchMakingContainer = null;

    public Transform matchmakingList = null;

    public Text keysLeft = null;

    public Text moreKeys = null;

    public GameObject getExtraKeyUI = null;

    public Text getExtraKeyText = null;

    public Text keyPrice = null;

    public GameObject telvanniFlag = null;

    /// <summary>
    /// Read-only view of the StateMachine component that Start fetches; RefreshOpponents sends its
    /// event through it.
    /// </summary>
    public StateMachine SM { get { return _SM; } }

    private StateMachine _SM = null;

    /// <summary>
    /// Holds the show/hide rules registered in Start and applies them each time Update is called on
    /// it.
    /// </summary>
    public ActivationController activation = new ActivationController();

    public GameObject teamSelectionPanel = null;

    public Text goldCost = null;

    public Text gemsCost = null;

    public Button battleButton = null;

    public GameObject autoBattleGO = null;

    public Toggle autoBattleToggle = null;

    public Button getExtraKey = null;

    /// UI VS
    public GameObject vsUI = null;

    /// <summary>
    /// Set by Battle(PitOpponentUI) and read when the state becomes VS to build the opponent team.
    /// </summary>
    private Player opponentPlayer;

    private Archetype opponentArchetype1;

    private Archetype opponentArchetype2;

    /// <summary>
    /// Created on first use by Battle(PitOpponentUI) and reused afterwards, so at most one copy
    /// card exists in selectedOpponentContainer.
    /// </summary>
    public PitOpponentUI selectedOpponent = null;

    public GameObject selectedOpponentContainer = null;

    public StatusBar nonArenaStatus = null;

    public StatusBar MainStatus = null;

    public Button buyKeyButton = null;

    public Button okButton = null;

    public Button moreKeys2 = null;

    public Image milestoneProgress = null;

    public MilestoneTotalScoreUI milestone = null;

    public RectTransform milestoneProgressContainer = null;

    public GameObject leaderboardWindow = null;

    public GameObject leaderboardEntryPrefab = null;

    public GameObject leaderboardDownButtonPrefab = null;

    public GameObject leaderboardUpButtonPrefab = null;

    public GameObject leaderboardEntries = null;

    public MilestoneUI currentRankedReward = null;

    public GameObject nonLeaderboardWindow = null;

    public GameObject rankedRewardPrefab = null;

    public GameObject milestonePrefab = null;

    public RectTransform TeamOrderLayout = null;

    public GameObject sidePanel = null;

    public Button backButton = null;

    public Button eventDetailsButton = null;

    public Button arenaRewardsButton = null;

    public Button tournamentRewardsButton = null;

    /// Rank / score display
    public Text rank = null;

    public Text rankTitle = null;

    public Image rankIcon = null;

    public Sprite rankIconSprite = null;

    public Sprite scoreIconSprite = null;

    /// Leaderboard
    public Button leaderboardButton = null;

    public Button myRankButton = null;

    public Button prevLeaderboardTierButton = null;

    public Button nextLeaderboardTierButton = null;

    /// <summary>
    /// Page size for leaderboard requests and the step used by the page up and page down moves.
    /// </summary>
    public int NumLeaderboardEntries = 10;

    /// <summary>
    /// Switches the side area between the leaderboard and the normal event view; ShowLeaderboard,
    /// HideLeaderboard and DoBack change it.
    /// </summary>
    public bool showLeaderboard { get; private set; }

    /// <summary>
    /// Zero-based rank the leaderboard page starts from, and the ranked reward tier it shows.
    /// </summary>
    private int LeaderboardRankToShow = 0;

    /// <summary>
    /// Ranked reward tier of the page now shown, set from each leaderboard response and clamped to
    /// 0 or above; Update uses it to enable the tier buttons.
    /// </summary>
    private int DisplayTier = 0;

    /// <summary>
    /// Set when Battle was pressed without keys, so the fight starts once a key is bought.
    /// </summary>
    private bool battleAfterBuy = false;

    /// <summary>
    /// totalPlayers from the last leaderboard response; -1 until a response arrives, and paging
    /// ignores it while it is not positive.
    /// </summary>
    public int MaxKnownRank = -1;

    /// <summary>
    /// Not persistent, so this singleton does not outlive its scene.
    /// </summary>
    protected override bool Persistent {get { return false; }}

    /// <summary>
    /// Fetches the state machine, registers every visibility rule, wires the buttons and restores
    /// the auto-battle toggle from PlayerPrefs.
    /// </summary>
    private void Start()
    {
        _SM = this.GetComponent<StateMachine>() as StateMachine;

        // The root UI hides while inactive, during victory or defeat, and while card opening or
        // evolution screens are up.
        activation.Add(ui, delegate { return (_SM.CurrentState != "Inactive" && !CardOpeningUI.IsActive() && _SM.CurrentState != "Victory" && _SM.CurrentState != "Defeat" && !EvolutionUI.Instance.IsActive()); });

        activation.Add(mainPanel, delegate { return _SM.CurrentState != "VS"; });

        activation.Add(teamSelectionPanel, delegate { return (_SM.CurrentState == "Entry" || _SM.CurrentState == "GetExtraKey"); });

        activation.Add(battleButton.gameObject, delegate { return (_SM.CurrentState == "Entry" || _SM.CurrentState == "GetExtraKey"); });

        activation.Add(autoBattleGO, delegate { return (_SM.CurrentState == "Entry" || _SM.CurrentState == "GetExtraKey"); });

        activation.Add(matchMakingContainer.gameObject, delegate { return _SM.CurrentState == "ChooseOpponent"; });

        activation.Add(leaderboardWindow.gameObject, delegate { return showLeaderboard && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });

        activation.Add(nonLeaderboardWindow.gameObject, delegate { return !showLeaderboard; });

        activation.Add(vsUI, delegate { return _SM.CurrentState == "VS"; });

        // The refill timer shows only while stamina is below maximum; the extra key button shows
        // only at exactly zero keys.
        activation.Add(moreKeys.gameObject, delegate { return Pit.Instance.Stamina < Pit.Instance.MaxStamina; });

        activation.Add(getExtraKey.gameObject, delegate { return Pit.Instance.Stamina == 0; });

        activation.Add(getExtraKeyUI, delegate { return _SM.CurrentState == "GetExtraKey"; });

        // The three milestone widgets share one rule: hide them when there is no event or the
        // score already reached the event's MaxScore.
        activation.Add(milestoneProgress.gameObject, delegate { return (Pit.Instance.CurrentEvent != null) && (Pit.Instance.CurrentEvent.MaxScore > Pit.Instance.Score); });

        activation.Add(milestoneProgressContainer.gameObject, delegate { return (Pit.Instance.CurrentEvent != null) && (Pit.Instance.CurrentEvent.MaxScore > Pit.Instance.Score); });

        activation.Add(milestone.gameObject, delegate { return (Pit.Instance.CurrentEvent != null) && (Pit.Instance.CurrentEvent.MaxScore > Pit.Instance.Score); });

        // Of the two buttons, the leaderboard button shows only when the event has ranked rewards;
        // otherwise the arena rewards button takes its place. Both show only in Entry or
        // ChooseOpponent.
        activation.Add(leaderboardButton.gameObject, delegate { return !showLeaderboard && HasRankedRewards() && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });

        activation.Add(eventDetailsButton.gameObject, delegate { return !showLeaderboard && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });

        activation.Add(arenaRewardsButton.gameObject, delegate { return (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent") && (showLeaderboard || !HasRankedRewards());  });

        activation.Add(tournamentRewardsButton.gameObject, delegate { return showLeaderboard && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });

        activation.Add(sidePanel, delegate { return _SM.CurrentState != "MatchMaking"; });

        // Applies the rules at once so the first frame shows the right panels.
        activation.Update();

        backButton.onClick.AddListener(delegate { DoBack(); });
        battleButton.onClick.AddListener (delegate { Battle (); });
        leaderboardButton.onClick.AddListener(delegate { ShowLeaderboard(); });
        getExtraKey.onClick.AddListener(delegate { _SM.SendEvent("GetExtraKey"); });

        // The OK and buy buttons are optional; existing listeners are cleared so only the handlers
        // below run.
        if(okButton)
        {
            okButton.onClick.RemoveAllListeners();
            okButton.onClick.AddListener(delegate
            {
                // Closing the no-key dialog drops any battle that was waiting for a key purchase.
                battleAfterBuy = false;
                _SM.SendEvent("Back");
            });
        }

        if(buyKeyButton)
        {
            buyKeyButton.onClick.RemoveAllListeners();
            buyKeyButton.onClick.AddListener(delegate
            {
                // Buying refills stamina; if a battle was pending, the Entry transition with
                // battleAfterBuy set starts it.
                Pit.Instance.RefillStamina();
            });
        }

        // The preference is stored as an int, 1 for on and 0 for off, with 0 as the default.
        autoBattleToggle.isOn = (PlayerPrefs.GetInt("ARENA_AUTO_BATTLE", 0) == 1);
        autoBattleToggle.onValueChanged.AddListener((b) =>
        {
            // Until the CanAutoBattle onboarding step is done, 0 is saved whatever the toggle
            // shows.
            if (Singleton<OnboardingManager>.Instance.HasCompleted("CanAutoBattle") == false)
                b = false;

            PlayerPrefs.SetInt("ARENA_AUTO_BATTLE", b ? 1:0);
            PlayerPrefs.Save();
        }); 
    }

    /// <summary>
    /// True when an event exists and carries a ranked rewards set; both the leaderboard button and
    /// the rewards button rules depend on it.
    /// </summary>
    private bool HasRankedRewards()
    {
        if(Pit.Instance.CurrentEvent && Pit.Instance.CurrentEvent.RankedRewards != null)
        {
            return true;
        } else

        return false;
    }

    /// <summary>
    /// Back first closes the leaderboard if it is open; only a second press leaves the state.
    /// </summary>
    private void DoBack()
    {
        if(showLeaderboard)
        {
            showLeaderboard = false;
        } else
        {
            _SM.SendEvent("Back");
        }
    }

    public void Deactivate()
    {
        _SM.SendEvent("Close");
    }

    /// <summary>
    /// Re-applies visibility, keeps the tier and my-rank buttons usable only where a move is
    /// possible, and refreshes the key counter and timers while the screen is active.
    /// </summary>
    private void Update()
    {
        activation.Update();

        if(Pit.Instance.CurrentEvent && Pit.Instance.CurrentEvent.RankedRewards)
        {
            // The previous-tier button moves to a higher tier index, so it is enabled until the
            // last tier; the next-tier button moves toward tier 0.
            prevLeaderboardTierButton.interactable = DisplayTier < Pit.Instance.CurrentEvent.RankedRewards.RankedRewards.Count - 1;

            nextLeaderboardTierButton.interactable = DisplayTier > 0;

            // A rank of -1 means the player has no rank yet, so there is nothing to jump to.
            myRankButton.interactable = Pit.Instance.Rank != -1;
        }

        // Nothing below runs while the screen is inactive.
        if (_SM.CurrentState == "Inactive")
            return;

        // The arena closes itself once the current event's remaining time reaches zero.
        if (Pit.Instance.CurrentEvent != null && Pit.Instance.SecondsToCurrentEventEnd <= 0)
        {
            _SM.SendEvent("Close");
        }
            keysLeft.text = string.Format(": {0}", Pit.Instance.Stamina);
        if(Pit.Instance.Stamina <= 0)
        {
            keysLeft.color = Color.red;
        }
        else
        {
            keysLeft.color = Color.white;
        }

        if (Pit.Instance.Stamina < Pit.Instance.MaxStamina)
        {
            // The seconds become a TimeSpan so {0:c} prints hh:mm:ss; for example, 3725 seconds
            // shows as 01:02:05.
            System.TimeSpan t = new System.TimeSpan(0, 0, Pit.Instance.SecondsToMoreStamina); 
            moreKeys.text = string.Format("More keys in {0:c}".Localise("ARENA_MORE_KEYS_IN"), t);
        }

        if(_SM.CurrentState == "GetExtraKey")
        {
            System.TimeSpan t = new System.TimeSpan(0, 0, Pit.Instance.SecondsToMoreStamina);
            // The dialog text is refreshed every frame so its countdown stays live.
            getExtraKeyText.text = string.Format("You have used all your keys! You will get a free one in {0:c}. You can also buy a new set of {1} for the modest price of {2} Gems.".Localise("ARENA_NO_MORE_KEYS"), t, Pit.Instance.MaxStamina, Pit.Instance.ExtraStaminaCost);
            keyPrice.text = string.Format("{0}", Pit.Instance.ExtraStaminaCost);
        }
                // only allow auto battling if you have completed the onboarding for it
        UIDesaturate desaturator = autoBattleGO.GetComponent<UIDesaturate>();
        // Auto-battle is greyed out and the toggle is disabled unless CanAutoBattle holds; nothing
        // changes if the object has no UIDesaturate.
        if (desaturator)
        {
            desaturator.SetDesaturation(CanAutoBattle() ? 0f : 1f);
            autoBattleToggle.enabled = CanAutoBattle();
        }
    }

    /// <summary>
    /// Shape of the ranking range response, filled by Json.NET, which matches field names to JSON
    /// properties.
    /// </summary>
    public class LeaderboardEntries
    {
        public List<LeaderBoardEntry> players = new List<LeaderBoardEntry>();

        public int rootPlayerRank;

        public int rootPlayerScore;

        public int totalPlayers;
    }

    /// <summary>
    /// One ranking row. Its rank is zero-based, as the display adds 1.
    /// </summary>
    public class LeaderBoardEntry
    {
        public int score;

        public int rank;

        public int fameLevel;

        public string name;

        public string id;

        public bool premiumTime;
    }

    /// <summary>
    /// Shows either rank or score in the header, depending on whether the event is ranked, then
    /// updates the next-milestone label and progress bar.
    /// </summary>
    void UpdateRankAndScore()
    {
        if (Pit.Instance.CurrentEvent && Pit.Instance.CurrentEvent.RankedRewards)
        {
            rank.text = Pit.Instance.RankString;
            rankTitle.text = "ARENA_RANK".Localise();
            rankIcon.sprite = rankIconSprite;
        } else
        {
            rankTitle.text = "ARENA_SCORE_TITLE".Localise();
            rank.text = Pit.Instance.Score.ToString();
            rankIcon.sprite = scoreIconSprite;
        }

        // Feeding the score to the controller first lets CurrentMilestone and
        // PreviousMilestoneScore below match it.
        Pit.Instance.milestoneRewardsController.Score = Pit.Instance.Score;

        milestone.MilestoneReward = Pit.Instance.milestoneRewardsController.CurrentMilestone;
        milestone.title.text = milestone.MilestoneReward.score.ToString();
        // Progress is measured from the previous milestone; for example, score 150 between
        // milestones 100 and 200 gives (150-100)/(200-100) = 0.5.
        milestoneProgress.fillAmount = (float)(Pit.Instance.Score - Pit.Instance.milestoneRewardsController.PreviousMilestoneScore) / (float)(Pit.Instance.milestoneRewardsController.CurrentMilestone.score - Pit.Instance.milestoneRewardsController.PreviousMilestoneScore);
    }

    /// <summary>
    /// Runs on every state transition. Visibility is updated first, then the work for the new state
    /// is done, and opening or closing the arena is handled last.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if(change.To == "Inactive")
        {
            // Leaving the arena closes the shared team order window.
            FrontEnd.Instance.teamOrderWindow.Close();

        } else if(change.To == "MatchMaking")
        {
            // Entering matchmaking fresh resets milestone tracking to the event's values; coming
            // back from a result instead clears the pit quest.
            if (change.From != "Victory" && change.From != "Defeat")
            {
                Pit.Instance.milestoneRewardsController.Initialise(Pit.Instance.CurrentEvent.Milestones, Pit.Instance.Score, Pit.Instance.CurrentEvent.MaxScore, true);
            }
            else
            {
                Pit.Instance.PitQuest = null;
            }
            // ChooseOpponent is entered only once FindMatches calls back.
            Singleton<Matchmaking>.Instance.FindMatches(delegate ()
                {
                    _SM.SendEvent("ChooseOpponent");
                }
                );
        }


        else if (change.To == "Entry")
        {
            // The team rating is not refreshed when returning from the extra-key dialog, which
            // changes nothing about the team.
            UpdateRankAndScore();

            if (change.From != "GetExtraKey")
            {
                FrontEnd.Instance.teamOrderWindow.RefreshRating();
            }


            // A battle blocked for lack of keys resumes here after the dialog, and the flag is
            // cleared first so it runs only once.
            if (change.From == "GetExtraKey" && battleAfterBuy)
            {
                battleAfterBuy = false;
                Battle();
            }
        }

        else if (change.To == "ChooseOpponent")
        {
            // Header values are refreshed on every entry to ChooseOpponent, including refreshes.
            UpdateRankAndScore();

            if (change.From == "MatchMaking")
            {
                // Analytics and opening the team window happen only on first arrival from
                // matchmaking; the window is opened with two slots and the Battle button.
                Analytics.OnNavAction("kings_arena", "main_area", "enter");

                if (!FrontEnd.Instance.teamOrderWindow.IsOpen())
                {
                    FrontEnd.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Pit, 2, Session.Instance.Player.Archetypes, battleButton, TeamOrderLayout);
                    FrontEnd.Instance.teamOrderWindow.Quest = Pit.Instance.PitQuest;
                }
                
            }

            // it is possible to run out of opponents here if you are matched with a player for which there are no others in
            // your rank range.  If that happens throw up a message and return to the previous menu
            var opponentList = new List<Matchmaking.Opponent>(Singleton<Matchmaking>.Instance.Opponents);
            if (opponentList.Count == 0)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue("MATCHMAKING_NO_MATCH".Localise(), true, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                });
                // With no opponents, the player is sent back. The list below is still cleared, and
                // no cards are added because the list is empty.
                _SM.SendEvent("Back");
            }
            
            // Display the opponents we matched against
            foreach (Transform t in matchmakingList)
            {
                Object.Destroy(t.gameObject);
            }
            // At most three opponent cards are shown, even if matchmaking returned more.
            for(int i = 0; i < 3 && i < opponentList.Count; ++i)
            {
                GameObject go = Object.Instantiate(Pit.Instance.opponentPrefab.gameObject);
                go.GetComponent<PitOpponentUI>().Opponent = opponentList[i];
                go.transform.SetParent(matchmakingList, false);
                // Each card's battle button passes its own card, which the closure keeps through
                // the captured go.
                go.GetComponent<PitOpponentUI>().battleButton.onClick.AddListener(delegate() { Battle(go.GetComponent<PitOpponentUI>()); });
            }
        }
        else if (change.To == "VS")
        {
            // The opponent team is sized for two members and filled from the player and archetypes
            // that Battle(PitOpponentUI) stored.
            FrontEnd.Instance.teamOrderWindow.Close();

            // set up the opponent

            DungeonFlow.Instance.OpponentTeam.Initialise(2);
            DungeonFlow.Instance.OpponentTeam.player = opponentPlayer;

            DungeonFlow.Instance.OpponentTeam.AddTeamMember(opponentArchetype1, false, false);
            DungeonFlow.Instance.OpponentTeam.AddTeamMember(opponentArchetype2, false, false);
        }
        else if (change.To == "Victory" || change.To == "Defeat")
        {
            // Both outcomes share one path; the bool picks win or loss points for the result
            // screen.
            PullResultsAndShowCompletionScreen(change.To == "Victory");
        }

        // Opening the arena tells onboarding so that tutorial steps tied to it can trigger.
        if(change.From == "Inactive")
        {
            Onboarding.OnboardingManager.Instance.SendEvent("OpenArena");

            MapLocation mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.KingsArena);
        }

        // Closing after a real state clears the quest and unloads the arena UI.
        if (change.To == "Inactive" && change.From != string.Empty)
        {
            Pit.Instance.PitQuest = null;
            Pit.Instance.UnloadUI(null);

            MapLocation mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.KingsArena);
        }
    }

    /// <summary>
    /// Appends the first element of each chosen opponent archetype to the caller's list; an unset
    /// archetype adds nothing, so the list gains 0 to 2 entries.
    /// </summary>
    public void GetOpponentElements(ref List<Card.ECardElement> opponent_elements)
    {
        if(opponentArchetype1)
        {
            opponent_elements.Add(opponentArchetype1.elements[0]);
        }

        if(opponentArchetype2)
        {
            opponent_elements.Add(opponentArchetype2.elements[0]);
        }
    }

    /// <summary>
    /// Records the chosen opponent for the VS setup, mirrors the card into the selected-opponent
    /// slot, then runs the state-based Battle.
    /// </summary>
    public void Battle(PitOpponentUI opponent_ui)
    {
        Pit.Instance.Opponent = opponent_ui.Opponent;
        opponentPlayer = opponent_ui.Opponent.player;
        opponentArchetype1 = opponent_ui.Archetype1;
        opponentArchetype2 = opponent_ui.Archetype2;

        // Creates the selected card from the same prefab on first use and parents it without
        // keeping world position.
        if (selectedOpponent == null)
        {
            var newSelectedOpponent = Singleton<Pit>.Instance.opponentPrefab;
            newSelectedOpponent = Instantiate(newSelectedOpponent);
            selectedOpponent = newSelectedOpponent.GetComponent<PitOpponentUI>();

            selectedOpponent.transform.SetParent(selectedOpponentContainer.transform, false);
        }
        if (selectedOpponent)
        {
            // The copied card has its select button hidden, since it only shows the choice.
            selectedOpponent.CopyInfo(opponent_ui);
            selectedOpponent.selectButton.SetActive(false);
        }

        Battle();
    }

    /// <summary>
    /// The shared Battle button action. In ChooseOpponent it moves on to team choice; in Entry it
    /// checks the team and keys; in VS it enters the fight.
    /// </summary>
    void Battle()
    {
        if (_SM.CurrentState == "Entry")
        {
            // An incomplete team only shows a message and stays in Entry.
            if (!FrontEnd.Instance.teamOrderWindow.HasCompleteTeam())
            {
                Singleton<MessageBoxManager>.Instance.Enqueue("DC_TEAM_INCOMPLETE".Localise(), true, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                });
            }
            else {
                // With no keys, the extra-key dialog opens and battleAfterBuy makes the Entry
                // transition retry the battle afterwards.
                if(Pit.Instance.Stamina <= 0)
                {
                    _SM.SendEvent("GetExtraKey");
                    battleAfterBuy = true;
                }
                else
                {
                    _SM.SendEvent("VS");

                    bool costLost = false;
                    if(!costLost)
                    {
                        FrontEnd.Instance.teamOrderWindow.SaveTeamOrder();
                        Pit.Instance.Enter();
                        // The rank before the fight is kept so the result screen can compare it
                        // with the new rank.
                        Pit.Instance.RankBeforeFight = Pit.Instance.Rank;
                    }
                }
            }
        }
        else if (_SM.CurrentState == "ChooseOpponent")
        {
            _SM.SendEvent("ChooseTeam");
        }
        else if (_SM.CurrentState == "VS")
        {
            FrontEnd.Instance.teamOrderWindow.SaveTeamOrder();
            Pit.Instance.Enter();
            Pit.Instance.RankBeforeFight = Pit.Instance.Rank;
        }
    }

    /// <summary>
    /// Opens the milestone rewards UI; the rewards button is the fallback when the event has no
    /// ranked rewards.
    /// </summary>
    public void ShowRewards()
    {
        Pit.Instance.milestoneRewardsController.ActivateUI(false);
    }

    /// <summary>
    /// Builds a ranked rewards window on the front-end canvas; both its back button and a click on
    /// its root Button destroy it.
    /// </summary>
    public void ShowRankedRewards()
    {
        var go = Object.Instantiate(rankedRewardPrefab);
        go.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
        RankedRewardsUI rr_ui = go.GetComponent<RankedRewardsUI>();

        rr_ui.Rewards = Pit.Instance.CurrentEvent.RankedRewards.RankedRewards;

        rr_ui.backButton.onClick.AddListener(() => { Object.Destroy(rr_ui.gameObject); });

        rr_ui.GetComponent<Button>().onClick.AddListener(() => { Object.Destroy(rr_ui.gameObject); });
    }

    /// <summary>
    /// Unranked events get the milestone rewards view instead of a leaderboard.
    /// </summary>
    public void ShowLeaderboard()
    {
        if (Pit.Instance.CurrentEvent && Pit.Instance.CurrentEvent.RankedRewards)
        {
            showLeaderboard = true;

            ZoomToMyRank();
        } else
        {
            ShowRewards();
        }
    }

    public void HideLeaderboard()
    {
        showLeaderboard = false;
    }

    /// <summary>
    /// An unranked player (-1) sees the top page; otherwise the page is requested relative to the
    /// player.
    /// </summary>
    public void ZoomToMyRank()
    {
        LeaderboardRankToShow = Pit.Instance.Rank;

        if(LeaderboardRankToShow == -1)
        {
            LeaderboardRankToShow = 0;
            PopulateLeaderboard();
        } else
        {
            PopulateLeaderboard(true);
        }
    }

    public void ZoomToTop()
    {
        LeaderboardRankToShow = 0;
        PopulateLeaderboard();
    }

    /// <summary>
    /// Advances one page and clamps it so the page ends at the known total; for example, with page
    /// size 10 and 25 players, 10 moves to 20 and is then clamped to 15.
    /// </summary>
    public void NextLeaderboardPage()
    {
        LeaderboardRankToShow += NumLeaderboardEntries;

        if(MaxKnownRank > 0 && LeaderboardRankToShow + NumLeaderboardEntries > MaxKnownRank)
        {
            LeaderboardRankToShow = MaxKnownRank - NumLeaderboardEntries;
        }

        PopulateLeaderboard();
    }

    /// <summary>
    /// Steps back one page, never below rank 0.
    /// </summary>
    public void PreviousLeaderboardPage()
    {
        LeaderboardRankToShow -= NumLeaderboardEntries;

        if(LeaderboardRankToShow < 0)
        {
            LeaderboardRankToShow = 0;
        }

        PopulateLeaderboard();
    }

    /// <summary>
    /// Jumps to the first rank of the tier one index lower, toward tier 0, and shows only rows in
    /// that tier.
    /// </summary>
    public void NextLeaderboardTier()
    {
        LeaderboardRankToShow = Pit.Instance.CurrentEvent.RankedRewards.GetRankForTier(DisplayTier - 1);

        PopulateLeaderboard(false, true);
    }

    /// <summary>
    /// Jumps to the tier one index higher; a negative rank from GetRankForTier is treated as 0.
    /// </summary>
    public void PreviousLeaderboardTier()
    {
        LeaderboardRankToShow = Pit.Instance.CurrentEvent.RankedRewards.GetRankForTier(DisplayTier + 1);

        if (LeaderboardRankToShow < 0)
        {
            LeaderboardRankToShow = 0;
        }

        PopulateLeaderboard(false, true);
    }

    /// <summary>
    /// Clears the list, then fetches a page asynchronously and rebuilds it in the callback: an up
    /// button, the rows with the player placed among them, a down button, and the reward panel for
    /// the shown tier.
    /// </summary>
    void PopulateLeaderboard(bool relative_to_player = false, bool only_display_tier = false)
    {
        foreach (Transform child in leaderboardEntries.transform)
        {
            Destroy(child.gameObject);
        }

        // Pushes the connecting indicator; the callback pops it.
        ConnectingUI.Instance.Push();
        int start = LeaderboardRankToShow;
        if (relative_to_player)
        {
            // Relative requests replace the absolute start with -2 and add rootPlayer, so the
            // range is anchored to the player rather than LeaderboardRankToShow.
            start = -2;
        }

        string URI = string.Format("v1/ranking/getrange?start={0}&count={1}", start, NumLeaderboardEntries);
        if(relative_to_player)
        {
            URI += "&rootPlayer=" + Session.Instance.PlayerId;
        }
        var request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(URI)), HTTPMethods.Get, (req, response) =>
        {
            ConnectingUI.Instance.Pop();

            LeaderboardEntries leaderboard_info = JsonConvert.DeserializeObject<LeaderboardEntries>(response.DataAsText);

            if (relative_to_player)
            {
                // A relative response also carries the player's own rank and score, which are
                // pushed into Pit and the header.
                Pit.Instance.UpdatePlayerRankAndScore(leaderboard_info.rootPlayerRank, leaderboard_info.rootPlayerScore);
                UpdateRankAndScore();
            }

            MaxKnownRank = leaderboard_info.totalPlayers;

            int rootPlayerIndx = -1;
            int indexToInsert = -1;
            // Finds the first row that has the player's rank and the row that has the player's id,
            // if any.
            for (int i = 0; i < leaderboard_info.players.Count; ++i)
            {
                if (indexToInsert == -1 && leaderboard_info.players[i].rank == Pit.Instance.Rank)
                {
                    indexToInsert = i;
                }

                if (Session.Instance.PlayerId == leaderboard_info.players[i].id)
                {
                    rootPlayerIndx = i;
                }
            }

            int currentTier = Pit.Instance.CurrentEvent.RankedRewards.GetTierForRank(Pit.Instance.Rank);
            // DisplayTier follows the page start, not the player's tier; currentTier is kept to
            // mark the player's own reward.
            DisplayTier = Pit.Instance.CurrentEvent.RankedRewards.GetTierForRank(LeaderboardRankToShow);
            if (DisplayTier < 0) DisplayTier = 0;

            // Show a place to scroll up 
            if(leaderboard_info.players.Count > 0 && leaderboard_info.players[0].rank > 0)
            {
                var up = GameObject.Instantiate(leaderboardUpButtonPrefab);
                up.transform.SetParent(leaderboardEntries.transform, false);
                var btn = up.GetComponent<Button>();
                btn.onClick.AddListener(() => { PreviousLeaderboardPage(); });
            }

            // Show actual player at his rank, if present
            if(indexToInsert != -1)
            {
                // The player's row moves to the first slot of the same rank, so ties list the
                // player first; for example, with ranks [4,5,5,6] and the player at index 2, it
                // moves to index 1.
                if (rootPlayerIndx != -1)
                {
                    var root = leaderboard_info.players[rootPlayerIndx];
                    leaderboard_info.players.RemoveAt(rootPlayerIndx);
                    leaderboard_info.players.Insert(indexToInsert, root);
                }
                else
                {
                    // If the page shows the player's rank but not the player, a row is built from
                    // local data and inserted there.
                    var root = new LeaderBoardEntry();
                    root.score = Pit.Instance.Score;
                    root.rank = Pit.Instance.Rank;
                    root.fameLevel = Session.Instance.Player.FameLevel;
                    root.name = Session.Instance.Player.PlayerName;
                    root.id = Session.Instance.PlayerId;
                    root.premiumTime = Session.Instance.Player.PremiumTimeRemaining > 0 ? true : false;
                    leaderboard_info.players.Insert(indexToInsert, root);
                }
            }

            for (int i = 0; i < leaderboard_info.players.Count; ++i)
            {
                var entry = leaderboard_info.players[i];

                // In tier mode, rows outside DisplayTier are skipped.
                if(only_display_tier && Pit.Instance.CurrentEvent.RankedRewards.GetTierForRank(entry.rank) != DisplayTier )
                {
                    continue;
                }

                GameObject leaderboard_entry = Instantiate(leaderboardEntryPrefab);

                leaderboard_entry.transform.SetParent(leaderboardEntries.transform, false);

                
                var entry_ui = leaderboard_entry.GetComponent<ArenaLeaderboardEntryUI>();
                entry_ui.playerRank.text = string.Format("#{0} :", entry.rank + 1);
                entry_ui.playerName.text = entry.name;
                entry_ui.score.text = entry.score.ToString();
                entry_ui.SetCurrentPlayer(Session.Instance.PlayerId == entry.id, entry.premiumTime);
            }

            // Show a place to scroll down 
            if (MaxKnownRank > -1 && LeaderboardRankToShow < MaxKnownRank - NumLeaderboardEntries)
            {
                var down = GameObject.Instantiate(leaderboardDownButtonPrefab);
                down.transform.SetParent(leaderboardEntries.transform, false);
                var btn = down.GetComponent<Button>();
                btn.onClick.AddListener(() => { NextLeaderboardPage(); });
            }

            // Shows the reward of the displayed tier and marks it as current when it is the
            // player's own tier.
            if (DisplayTier >= 0 && DisplayTier < Pit.Instance.CurrentEvent.RankedRewards.RankedRewards.Count)
            {
                var reward = Pit.Instance.CurrentEvent.RankedRewards.RankedRewards[DisplayTier];
                currentRankedReward.MilestoneReward = reward;
                currentRankedReward.isCurrent = (DisplayTier == currentTier);
                currentRankedReward.Populate();
                currentRankedReward.gameObject.SetActive(true);
            } else
            {
                currentRankedReward.gameObject.SetActive(false);
            }
        });

        // The request runs through the shared request manager; the list stays empty until the
        // callback runs.
        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }
        
    /// <summary>
    /// Hands the event to the event details screen and activates it.
    /// </summary>
    void ShowDetails(PitEvent pit_event)
    {
        Singleton<PitEventUI>.Instance.PitEvent = pit_event;
        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
    }

    public void ShowDetails()
    {
        ShowDetails(Pit.Instance.CurrentEvent);
    }

    public void CloseDetails()
    {
        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
    }

    public void Back()
    {
        _SM.SendEvent("Back");
    }

    /// <summary>
    /// Removes the current cards and asks the state machine to refresh; the new cards are built
    /// when ChooseOpponent is entered again.
    /// </summary>
    public void RefreshOpponents()
    {
        // Display the opponents we matched against
        foreach (Transform t in matchmakingList)
        {
            Object.Destroy(t.gameObject);
        }

        SM.SendEvent("Refresh");
    }

    /// <summary>
    /// False when no instance exists; otherwise true in any state but Inactive.
    /// </summary>
    public static bool IsActive()
    {
        return Singleton<PitUI>.Instance != null && Singleton<PitUI>.Instance.IsInstanceActive();
    }

    private bool IsInstanceActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Fetches five ranking rows around the player, then shows the result screen with the score
    /// gained and the rank before and after the fight.
    /// </summary>
    private void PullResultsAndShowCompletionScreen(bool victory)
    {
        ConnectingUI.Instance.Push();

        int start = -2;
        string URI = string.Format("v1/ranking/getrange?start={0}&count={1}&rootPlayer={2}", start, 5, Session.Instance.PlayerId);
        var request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(URI)), HTTPMethods.Get, (req, response) =>
        {
            ConnectingUI.Instance.Pop();

            LeaderboardEntries leaderboard_info = JsonConvert.DeserializeObject<LeaderboardEntries>(response.DataAsText);
            
                        GameObject go = GameObject.Instantiate(Pit.Instance.dungeonCompletionUI);
                        go.SetActive(true);
                        go.transform.SetParent(ui.transform, false);
                        DungeonCompletionUI combat_UI = go.GetComponent<DungeonCompletionUI>();
                        // Dismissing the result reinitialises the milestone controller if the
                        // event changed, then returns to matchmaking or first shows the milestone
                        // rewards.
                        combat_UI.onDismiss = delegate()
                        {
                            int prev_score = Pit.Instance.milestoneRewardsController.PreviousScore;

                            // new event
                            if(Pit.Instance.CurrentEvent == null || Pit.Instance.PlayerEvent.Id != Pit.Instance.CurrentEvent.Id )
                            {
                                Pit.Instance.milestoneRewardsController.Initialise(Pit.Instance.PlayerEvent.Milestones, prev_score, Pit.Instance.PlayerEvent.MaxScore, false);
                                Pit.Instance.milestoneRewardsController.Score = Pit.Instance.Score;
                            }

                            // Once the cap is reached, no milestone screen is shown; otherwise the
                            // milestone UI plays first and reopens the arena on close.
                            if(Pit.Instance.milestoneRewardsController.MaxScore <= prev_score)
                            {
                                _SM.SendEvent("Matchmaking");
                                Pit.Instance.ShowUI();
                            } else
                            {
                                _SM.SendEvent("Again");
                                Pit.Instance.milestoneRewardsController.OnDeactivate = delegate { Pit.Instance.ShowUI(); };
                                Pit.Instance.milestoneRewardsController.ActivateUI(false);
                            }

                            Destroy(go);
                        };
        
                        List<string> leftColumn = new List<string>();
                        List<System.Func<string>> rightColumn = new List<System.Func<string>>();
                        go.transform.SetParent(transform); // ensure it doesnt get nuked until we want it to.
                        combat_UI.Show(new List<string>(), leftColumn, rightColumn);

                        // Points come from the win or loss tables, indexed by the opponent's
                        // difficulty.
                        int score_gained = 0;
                        if(victory)
                        {
                            score_gained = Pit.Instance.winPoints[(int)Pit.Instance.Opponent.difficulty];
                        } else
                        {
                            score_gained = Pit.Instance.lossPoints[(int)Pit.Instance.Opponent.difficulty];
                        }

                        // The score before the fight is derived; for example, LastMatchPoints 120
                        // with 20 gained gives 100.
                        int previous_score = Pit.Instance.LastMatchPoints - score_gained;
                        combat_UI.SetPitInfo(score_gained, previous_score, leaderboard_info, Pit.Instance.RankBeforeFight);
        });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Auto-battle needs both a complete team and the finished CanAutoBattle onboarding step.
    /// </summary>
    bool CanAutoBattle()
    {
        if (FrontEnd.Instance.teamOrderWindow.HasCompleteTeam() == false)
            return false;

        if (Singleton<OnboardingManager>.Instance.HasCompleted("CanAutoBattle") == false)
            return false;

        return true;
    }

    /// <summary>
    /// True only if auto-battle is allowed and the toggle is on; the saved preference is not read
    /// here.
    /// </summary>
    public bool IsAutoBattle()
    {
        return CanAutoBattle() && autoBattleToggle.isOn;
    }
}

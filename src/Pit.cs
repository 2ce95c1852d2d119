/*
 * Runs the arena game mode on the client. It keeps the mode's tunable config, which is copied to
 * and from a PitConfig snapshot for patching, and it fetches the player's arena state from the
 * server into a PitPersistence. Countdowns in that state are ticked locally by callbacks that
 * receive elapsed seconds. Pull fetches the state, then OnPulled loads and instantiates PitEvent
 * objects for the player, current and next events and reschedules local notifications; when a
 * callback was passed, it also loads the screens before running that callback. ShowUI picks a
 * screen or message from the event ids, and the fight and refill methods send CommandManager
 * commands and update the cached state from the responses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BestHTTP;

public partial class Pit : Singleton<Pit>, IConfigResource
{
    /// <summary>
    /// Used as the cap by the stamina countdown, by the stamina notification and by RefillStamina,
    /// which fills stamina up to this value.
    /// </summary>
    public int MaxStamina { get{ return staminaLevels.ComputeLevelValue(0); } }
    private partial class PitConfig : ConfigBase
    {
        public int fameLevelRequired;
        public string dungeon;
        public string sceneName;
        public LevelUpDataWithBaseIntValue staminaLevels;
        public int staminaPointRefillTime;
        public LevelUpDataWithBaseIntValue staminaCost;
        public List<int> winPoints;
        public List<int> lossPoints;
        public LevelUpDataWithBaseIntValue winStreakBonus;
        public int winStreakTime;
        public int minutesBeforeWarningEventEnd;
        public int secondsBeforeWarningWinStreak;
        public int archetypeCooldownTime;
        public List<string> pitEvents;

        /// <summary>
        /// Starts pitEvents as an empty list so the field is never null on a fresh instance.
        /// </summary>
        public PitConfig()
        {
            pitEvents = new List<string>();
        }
    }

    /// <summary>
    /// The player's arena state as v1/player/pit sends it. Event fields hold PitEvent config ids
    /// (null for none); ranks are zero-based, negative for unranked.
    /// </summary>
    private partial class PitPersistence
    {
        public int stamina;
        /// <summary>
        /// Number of refills bought. ExtraStaminaCost uses it as the level for staminaCost, and
        /// RefillStamina increments it after each purchase.
        /// </summary>
        public int purchasedStamina;
        /// <summary>
        /// Counted down locally only while stamina is below MaxStamina. When it reaches zero, a
        /// Pull is triggered.
        /// </summary>
        public int secondsToMoreStamina;
        public string currentEvent;
        public string nextEvent;
        public string playerEvent;
        public int secondsToCurrentEventEnd;
        public int secondsToNextEventStart;
        public int score;
        /// <summary>
        /// The -1 defaults stay in place when the JSON has no such field, so a missing rank reads
        /// as unranked.
        /// </summary>
        public int currentEventRank = -1;
        public int playerEventRank = -1;
        public int winStreak;
        public int secondsToWinStreakEnd;
        // Seconds until each hero (by archetype id) may fight again
        public Dictionary<string, int> archetypeCooldowns = new Dictionary<string, int>();

        public PitPersistence()
        {

        }
    }

    /// <summary>
    /// Backs Id. When no ConfigId has been assigned, Id returns null.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    // Config (patched through PitConfig)
    public int fameLevelRequired;
    /// <summary>
    /// Resolved from its id through ConfigResourceManager in LoadConfig. GetConfig stores only
    /// dungeon.Id, so this must be set before a snapshot is taken.
    /// </summary>
    public PVPDungeon dungeon;
    public string sceneName;
    // Key cap is the level-0 value
    public LevelUpDataWithBaseIntValue staminaLevels;
    public int staminaPointRefillTime;
    // Gem price of a refill, by number of refills bought
    public LevelUpDataWithBaseIntValue staminaCost;
    // Points for a win or loss, indexed by the opponent's difficulty
    public List<int> winPoints = new List<int>();
    public List<int> lossPoints = new List<int>();
    public LevelUpDataWithBaseIntValue winStreakBonus;
    public int winStreakTime;
    public int minutesBeforeWarningEventEnd;
    public int secondsBeforeWarningWinStreak;
    public int archetypeCooldownTime;

    // Screens, loaded on demand while the arena is open
    public OnDemandGameObject mainUI;
    public OnDemandGameObject eventDetailUI;
    public PitOpponentUI opponentPrefab;
    public GameObject dungeonCompletionUI;
    public MilestoneRewardsController milestoneRewardsController;

    /// <summary>
    /// Null until the first Pull response arrives. Each public getter falls back to 0 while it is
    /// null. A Pull response replaces the whole object.
    /// </summary>
    private PitPersistence persistence;
    /// <summary>
    /// These three hold instantiated PitEvent copies parented under this object.
    /// CreateEventObjectIfNeeded keeps them in step with the matching ids in persistence.
    /// </summary>
    private PitEvent playerEvent;
    private PitEvent currentEvent;
    private PitEvent nextEvent;
    /// <summary>
    /// Set when a download fails in LoadUI or OnPulled. OnPulled checks it after LoadUI to decide
    /// whether to pop the connecting overlay and run the callback.
    /// </summary>
    private bool loadingError;

    // The opponent chosen for the current fight
    public Matchmaking.Opponent Opponent { get; set; }
    // Quest that sent the player to the arena, shown in team selection
    public Quest PitQuest { get; set; }
    // Set when the player quits a fight from the settings
    public bool Quit { get; set; }
    /// <summary>
    /// While true, DecrementSecondsToWinStreakEnd stops counting. Every Pull response sets it back
    /// to false.
    /// </summary>
    private bool PauseWinStreakTimer { get; set; }
    public int RankBeforeFight { get; set; }
    /// <summary>
    /// Points from the latest pit_win or pit_lose response.
    /// </summary>
    public int LastMatchPoints { get; private set; }
    /// <summary>
    /// The streak held just before OnLose sets it to zero.
    /// </summary>
    public int PreviousWinStreak { get; private set; }

    /// <summary>
    /// Fills o with the current values, creating a PitConfig when o is null. Lists and level data
    /// are assigned by reference, so the snapshot shares those objects with this component. A
    /// non-null o must be a PitConfig, because the cast below is not checked before use.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new PitConfig();
        }
        var typedO = o as PitConfig;

        typedO.fameLevelRequired = fameLevelRequired;
        typedO.dungeon = dungeon.Id;
        typedO.sceneName = sceneName;
        typedO.staminaLevels = staminaLevels;
        typedO.staminaPointRefillTime = staminaPointRefillTime;
        typedO.staminaCost = staminaCost;
        typedO.winPoints = winPoints;
        typedO.lossPoints = lossPoints;
        typedO.winStreakBonus = winStreakBonus;
        typedO.winStreakTime = winStreakTime;
        typedO.minutesBeforeWarningEventEnd = minutesBeforeWarningEventEnd;
        typedO.secondsBeforeWarningWinStreak = secondsBeforeWarningWinStreak;
        typedO.archetypeCooldownTime = archetypeCooldownTime;
    }

    /// <summary>
    /// The inverse of GetConfig. o must be a PitConfig. The dungeon id is looked up again, and the
    /// other fields take the snapshot's references directly.
    /// </summary>
    public void LoadConfig(object o)
    {
        var typedO = o as PitConfig;

        fameLevelRequired = typedO.fameLevelRequired;
        dungeon = ConfigResourceManager.Instance.GetResource<PVPDungeon>(typedO.dungeon);
        sceneName = typedO.sceneName;
        staminaLevels = typedO.staminaLevels;
        staminaPointRefillTime = typedO.staminaPointRefillTime;
        staminaCost = typedO.staminaCost;
        winPoints = typedO.winPoints;
        lossPoints = typedO.lossPoints;
        winStreakBonus = typedO.winStreakBonus;
        winStreakTime = typedO.winStreakTime;
        minutesBeforeWarningEventEnd = typedO.minutesBeforeWarningEventEnd;
        secondsBeforeWarningWinStreak = typedO.secondsBeforeWarningWinStreak;
        archetypeCooldownTime = typedO.archetypeCooldownTime;
    }

	public string Id { get { return configId != null ? configId.Value : null; } }
	/// <summary>
	/// Replaces configId with a fresh ConfigId and lets that ConfigId produce its own value.
	/// </summary>
	public void ResetId() 
	{
		configId = new ConfigId ();
		configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so every new Pit gets
	/// an id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

    /// <summary>
    /// Patches are applied right after the singleton setup, so the config values are already
    /// patched by the time Start registers the countdowns.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        ApplyConfigPatches();

        Quit = false;
    }

    /// <summary>
    /// Passes this component to the patch manager as a PitConfig target. It does nothing when no
    /// ConfigPatchManager exists yet.
    /// </summary>
    public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<PitConfig>(this);
		}
	}










	#region Persistence

	/// <summary>
	/// The setter is silently ignored before the first Pull, because there is no persistence to
	/// write to.
	/// </summary>
	public int Stamina { get{ return persistence != null ? persistence.stamina : 0; } set { if (persistence != null) { persistence.stamina = value; } } }
    public int SecondsToMoreStamina { get{ return persistence != null ? persistence.secondsToMoreStamina : 0; } }
    public int SecondsToCurrentEventEnd { get{ return persistence != null ? persistence.secondsToCurrentEventEnd : 0; } }
    public int SecondsToNextEventStart { get{ return persistence != null ? persistence.secondsToNextEventStart : 0; } }
    public int Score { get{ return persistence != null ? persistence.score : 0; } }
    public int WinStreak { get{ return persistence != null ? persistence.winStreak : 0; } }
    public int SecondsToWinStreakEnd { get{ return persistence != null ? persistence.secondsToWinStreakEnd : 0; } }

    public PitEvent CurrentEvent { get{ return currentEvent; } }
    public PitEvent NextEvent { get{ return nextEvent; } }
    public PitEvent PlayerEvent { get{ return playerEvent; } }

    /// <summary>
    /// Returns 0 when no state has been pulled yet, unlike the field's -1 default. RankString would
    /// then show "1" instead of the unranked text.
    /// </summary>
    public int Rank { get{ return persistence != null ? persistence.currentEventRank : 0; } }
    public int PlayerEventRank { get{ return persistence != null ? persistence.playerEventRank : 0; } }
    /// <summary>
    /// The rank is zero-based, so it is shown one higher. For example, Rank 0 gives "1", Rank 4
    /// gives "5", and any negative rank gives the localised unranked label.
    /// </summary>
    public string RankString
    {
        get
        {
            if (Singleton<Pit>.Instance.Rank < 0)
            {
                return "ARENA_UNRANKED".Localise();
            }
            else
            {
                return (Singleton<Pit>.Instance.Rank + 1).ToString();
            }
        }
    }

    /// <summary>
    /// Changes the current-event rank and score only. It does nothing before the first Pull.
    /// playerEventRank is left as it is.
    /// </summary>
    public void UpdatePlayerRankAndScore(int rank, int score)
    {
        if (persistence != null)
        {
            persistence.currentEventRank = rank;
            persistence.score = score;
        }
    }

	#endregion










    #region Notifications

    /// <summary>
    /// Runs after every pull. Each of the four keyed notifications is either added with a fire time
    /// worked out from the pulled counters, or removed when its condition no longer holds.
    /// </summary>
    void ScheduleNotifications()
    {
        if (persistence == null)
        {
            return;
        }

        // The stamina notification fires when the next key arrives. It is dropped once stamina is
        // at the cap.
        if (Stamina < MaxStamina)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_stamina", "You have a new key for the King's Arena!".Localise( "ARENA_NOTIFICATION_NEW_KEY" ), DateTime.Now.AddSeconds(SecondsToMoreStamina));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_stamina");
        }

        // Uses the longest remaining hero cooldown, so the notification fires when the last hero
        // is free. For example, cooldowns of 30 and 120 seconds schedule it 120 seconds out.
        int secondsToArchetypeCooldownEnd = 0;

        if (persistence.archetypeCooldowns != null)
        {
            foreach (string i in persistence.archetypeCooldowns.Keys)
            {
                secondsToArchetypeCooldownEnd = Mathf.Max(secondsToArchetypeCooldownEnd, persistence.archetypeCooldowns[i]);
            }
        }

        if (secondsToArchetypeCooldownEnd > 0)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_cooldown", "Your heroes are again ready to fight in the King's Arena!".Localise( "ARENA_NOTIFICATION_COOLDOWN" ), DateTime.Now.AddSeconds(secondsToArchetypeCooldownEnd));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_cooldown");
        }

        // The warning fires secondsBeforeWarningWinStreak before the streak runs out. For example,
        // 600 seconds left with a 120-second warning gives a notification in 480 seconds. Once
        // inside the warning window, or with no streak, the notification is removed.
        if (SecondsToWinStreakEnd > secondsBeforeWarningWinStreak && WinStreak > 0)
        {
            int secondsToNotificationEnd = SecondsToWinStreakEnd - secondsBeforeWarningWinStreak;

            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_win_streak", "Your King's Arena win streak bonus will end soon! Come back to keep it alive!".Localise( "ARENA_NOTIFICATION_WIN_STREAK" ), DateTime.Now.AddSeconds(secondsToNotificationEnd));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_win_streak");
        }

        // Applies only while the player is taking part in the running event. The warning lead is
        // given in minutes, so it is converted: 3600 seconds left with a 10-minute warning fires
        // after 3000 seconds.
        if (SecondsToCurrentEventEnd > minutesBeforeWarningEventEnd * 60 && persistence.playerEvent == persistence.currentEvent && persistence.currentEvent != null)
        {
            int secondsToNotificationEnd = SecondsToCurrentEventEnd - minutesBeforeWarningEventEnd * 60;

            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_event_end", string.Format("The King's Arena event \"{0}\" is ending soon! Come back to get better rewards while you can!".Localise( "ARENA_NOTIFICATION_EVENT_END" ), CurrentEvent.eventName.Localise()), DateTime.Now.AddSeconds(secondsToNotificationEnd));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_event_end");
        }
    }

    #endregion










    #region Update

    /// <summary>
    /// Returns the remaining seconds from the last pulled state as reduced by local ticks. It
    /// returns 0 when there is no state or no entry for this archetype. Because ticks subtract
    /// whole steps, a value can drop below zero until the next Pull replaces it.
    /// </summary>
    public int GetArchetypeCooldown(Archetype a)
    {
        if (persistence == null)
        {
            return 0;
        }

        if (!persistence.archetypeCooldowns.ContainsKey(a.Id))
        {
            return 0;
        }
        else
        {
            return persistence.archetypeCooldowns[a.Id];
        }
    }

    /// <summary>
    /// The fraction of the configured cooldown that is still left, counting down toward 0. For
    /// example, 90 seconds left of a 360-second cooldown gives 0.25. A configured time of 0 returns
    /// 0 instead of dividing.
    /// </summary>
    public float GetArchetypeCooldownPercent(Archetype a)
    {
        if (persistence == null)
        {
            return 0.0f;
        }

        if (!persistence.archetypeCooldowns.ContainsKey(a.Id))
        {
            return 0.0f;
        }
        else
        {
            if (archetypeCooldownTime == 0)
            {
                return 0.0f;
            }
            else
            {
                return (float)(persistence.archetypeCooldowns[a.Id]) / (float)(archetypeCooldownTime);
            }
        }
    }

    /// <summary>
    /// Adds a RealtimeManager to this object and registers the five countdown callbacks. Each
    /// callback receives the number of seconds that have passed.
    /// </summary>
    void Start()
    {
        RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();


        realtimeManager.Add(DecrementSecondsToMoreStamina);
        realtimeManager.Add(DecrementSecondsToCurrentEventEnd);
        realtimeManager.Add(DecrementSecondsToNextEventStart);
        realtimeManager.Add(DecrementSecondsToWinStreakEnd);
        realtimeManager.Add(DecrementArchetypeCooldowns);
    }

    /// <summary>
    /// Counts down only while stamina is below the cap. A pull requires FrontEnd to exist. This
    /// counter is gated on stamina rather than on the timer being positive, so every tick at or
    /// below zero calls Pull again until a response resets the timer.
    /// </summary>
    void DecrementSecondsToMoreStamina(int seconds)
    {
        if (persistence == null)
        {
            return;
        }

        if (persistence.stamina < MaxStamina)
        {
            persistence.secondsToMoreStamina -= seconds;

            if (persistence.secondsToMoreStamina <= 0  && FrontEnd.Instance != null)
            {
                Pull();
            }
        }
	}

	/// <summary>
	/// Counts down only while positive. Once the value reaches zero or less, the guard stops
	/// further ticks, so the pull at zero runs once per crossing.
	/// </summary>
	void DecrementSecondsToCurrentEventEnd(int seconds)
    {
        if (persistence == null)
        {
            return;
        }

        if (persistence.secondsToCurrentEventEnd > 0)
        {
            persistence.secondsToCurrentEventEnd -= seconds;

            // Once inside the warning window, any pending event-end notification is removed. With
            // a 10-minute setting, that happens at 600 seconds or less.
            if (SecondsToCurrentEventEnd <= minutesBeforeWarningEventEnd * 60)
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_event_end");
            }

            if (persistence.secondsToCurrentEventEnd <= 0 && FrontEnd.Instance != null)
            {
                Pull();
            }
        }
	}

    /// <summary>
    /// Works the same way as the event-end countdown, without any notification. Reaching zero pulls
    /// the state again so the new event can be picked up.
    /// </summary>
    void DecrementSecondsToNextEventStart(int seconds)
    {
        if (persistence == null)
        {
            return;
        }

        if (persistence.secondsToNextEventStart > 0)
        {
            persistence.secondsToNextEventStart -= seconds;

            if (persistence.secondsToNextEventStart <= 0 && FrontEnd.Instance != null)
            {
                Pull();
            }
        }
    }

    /// <summary>
    /// Halted while PauseWinStreakTimer is set. Inside the warning window the pending streak
    /// notification is removed, and reaching zero triggers a single Pull.
    /// </summary>
    void DecrementSecondsToWinStreakEnd(int seconds)
    {
        if (persistence == null)
        {
            return;
        }

        if (!PauseWinStreakTimer && persistence.secondsToWinStreakEnd > 0)
        {
            persistence.secondsToWinStreakEnd -= seconds;

            if (SecondsToWinStreakEnd <= secondsBeforeWarningWinStreak)
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_win_streak");
            }

            if (persistence.secondsToWinStreakEnd <= 0 && FrontEnd.Instance != null)
            {
                Pull();
            }
        }
    }

    /// <summary>
    /// Reduces each positive cooldown and pulls only when at least one of them crossed zero during
    /// this tick. Cooldowns that are already at zero or less are left untouched.
    /// </summary>
    void DecrementArchetypeCooldowns(int seconds)
    {
        if (persistence == null || persistence.archetypeCooldowns == null)
        {
            return;
        }

        bool modified = false;
        // Looping over a copy of the keys lets the loop write values without enumerating the
        // dictionary it is changing.
        List<string> keys = new List<string>(persistence.archetypeCooldowns.Keys);
        foreach (string i in keys)
        {
            if (persistence.archetypeCooldowns[i] > 0)
            {
                persistence.archetypeCooldowns[i] -= seconds;

                if (persistence.archetypeCooldowns[i] <= 0)
                {
                    modified = true;
                }
            }
        }


        if (modified && FrontEnd.Instance != null)
        {
            Pull();
        }
    }

	#endregion










	/// <summary>
	/// Only writes a log line and shows nothing to the player.
	/// </summary>
	public void ShowLockedMessage()
    {
        Debug.Log("locked");
    }

    /// <summary>
    /// Unity calls this with false when the app resumes. The state is pulled again only if the
    /// arena screen exists and its state machine is not in "Inactive".
    /// </summary>
    void OnApplicationPause(bool p)
    {
        if (!p)
        {
            if (Singleton<PitUI>.Instance != null)
            {
                if (Singleton<PitUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
                {
                    Pull();
                }
            }
        }
    }

    /// <summary>
    /// True when the player still holds an event and no event is running at all. For example, with
    /// playerEvent "A" and no current event this returns true, but with current event "B" it
    /// returns false.
    /// </summary>
    public bool ShouldShowEventFinished()
    {
        return persistence != null && persistence.playerEvent != persistence.currentEvent && persistence.playerEvent != null && persistence.currentEvent == null;
    }

    /// <summary>
    /// A looser form of ShouldShowEventFinished: true whenever the player holds an event other than
    /// the running one, whether or not a new event has started.
    /// </summary>
    public bool ShouldShowPreviousEventRewards()
    {
        return persistence != null && persistence.playerEvent != persistence.currentEvent && persistence.playerEvent != null;
    }

    /// <summary>
    /// Shows the fame lock message, then the cheater message. Otherwise it pulls fresh state and
    /// loads the screens, then chooses what to open from the event ids.
    /// </summary>
    public void ShowUI()
    {
        if (!IsUnlocked())
        {
            // The required fame level is shown one higher than the stored value. A stored 4
            // displays as level 5.
            MessageBoxManager.Instance.Enqueue
            (
                string.Format("The King's Arena\n\nUnlocks at Fame level {0}".Localise( "ARENA_FAME_LOCK" ), (fameLevelRequired + 1)), 
                true, 
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }
            );
        }
        else if (Singleton<Session>.Instance.Player.Cheater)
        {
            MessageBoxManager.Instance.Enqueue
            (
                "SERVER_CHEATER_ARENA_LOCKED".Localise(),
                true,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }
            );
        }
        else
        {
            // The decision is taken inside the pull callback, so the branches below see the fresh
            // state. The callback runs only if loading succeeded.
            Pull(() =>
            {
                // The arena counts as closed when no state arrived or when neither a current nor a
                // next event exists.
                if (persistence == null || (persistence.currentEvent == null && persistence.nextEvent == null))
                {
                    MessageBoxManager.Instance.Enqueue
                    (
                        "The Arena is currently closed".Localise("ARENA_CLOSED"),
                        true,
                        new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        }
                    );
                }
                else if (persistence.currentEvent == null && persistence.nextEvent != null)
                {
                    // Between events. If the player's finished event has ranked rewards, the
                    // message says points are still being counted. Otherwise it reports that the
                    // event has finished.
                    string event_end = string.Empty;
                    if (PlayerEvent != null && PlayerEvent.RankedRewards != null)
                    {
                        event_end = "ARENA_PREVIOUS_TOURNAMENT_ENDED".Localise() + "\n\n" + "ARENA_COUNTING_POINTS".Localise();
                    }
                    else
                    {
                        if (persistence.currentEvent == null && persistence.nextEvent != null)
                        {
                            event_end = "The event has finished! Don't worry though there will be a new one soon!".Localise("ARENA_EVENT_FINISHED_NEXT_EVENT");
                        }
                        else if (persistence.currentEvent == null && persistence.nextEvent == null)
                        {
                            event_end = "The event has finished!".Localise("ARENA_EVENT_FINISHED_NO_NEXT_EVENT");
                        }

                        // Adds the player's score against the event's MaxScore, for example "Final
                        // score: 340 / 500".
                        if (PlayerEvent != null)
                        {
                            event_end += "\n" + String.Format("Final score: {0} / {1}".Localise ("ARENA_FINAL_SCORE"), Singleton<Pit>.Instance.Score, PlayerEvent.MaxScore);
                        }
                    }

                    MessageBoxManager.Instance.Enqueue
                    (
                        event_end,
                        true,
                        new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonDataAction
                            (
                                "FE_OK".Localise(),
                                o =>
                                {
                                    // Without pending ranked rewards, OK resets the player's event
                                    // on the server with show_ui false, which only pulls again
                                    // afterwards.
                                    if (PlayerEvent == null || PlayerEvent.RankedRewards == null)
                                    {
                                        OnReset(false);
                                    }
                                },
                                MessageBox.ButtonData.ButtonType.Generic
                            )
                        }
                    );

                    // The event screen previews the upcoming event while the message is queued.
                    Singleton<PitEventUI>.Instance.PitEvent = NextEvent;
                    Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent( "Activate" );
                }
                else if (persistence.currentEvent != persistence.playerEvent)
                {
                    // The player holds an event other than the running one. With ranked rewards,
                    // the results are shown first. Collecting gives the reward for
                    // playerEventRank, then switches to the current event and resets, which
                    // reopens this flow through OnReset(true).
                    if (PlayerEvent && PlayerEvent.RankedRewards)
                    {
                        Singleton<PitEventUI>.Instance.PitEvent = PlayerEvent;
                        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent( "ShowResults" );
                        Singleton<PitEventUI>.Instance.OnCollectRewards = () =>
                        {
                            PlayerEvent.RankedRewards.GiveReward(persistence.playerEventRank, () =>
                            {
                                Singleton<PitEventUI>.Instance.PitEvent = CurrentEvent;
                                Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent( "Activate" );
                                OnReset(true);
                            });
                        };
                    }
                    else if (persistence.playerEvent != null)
                    {
                        // An old event with no ranked rewards is reset. OnReset(true) then calls
                        // ShowUI again once the server answers.
                        OnReset(true);
                    }
                    else
                    {
                        // The player has no event yet, so the running event is shown alongside the
                        // main arena screen.
                        Singleton<PitEventUI>.Instance.PitEvent = CurrentEvent;
                        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                        Singleton<PitUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                    }
                }
                else
                {
                    // The player is already in the running event, so the main arena screen opens
                    // directly.
                    Singleton<PitUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                }
            });
        }
    }


     

	/// <summary>
	/// Loads the main and event screens on demand and places them next to the team order window. If
	/// team order sits at sibling index 3, the main UI is inserted at 3, which pushes team order to
	/// 4, and the event UI goes to 5. If the window is not found, the index equals the child count.
	/// </summary>
	IEnumerator LoadUI()
    {
        System.GC.Collect();

        int team_order_index             = 0;
        foreach (Transform i in FrontEnd.Instance.gameModeWindows.transform)
        {
            if (i == FrontEnd.Instance.teamOrderWindow.transform)
            {
                break;
            }

            ++team_order_index;
        }

        // Finds the "NoMoreKeysPit" window so that its buttons and texts can be handed to the new
        // PitUI.
        BuyMoreKeysUI buy_more = null;
        foreach (Transform i in FrontEnd.Instance.gameModeWindows.transform)
        {
            if (i.name == "NoMoreKeysPit")
            {
                buy_more = i.GetComponent<BuyMoreKeysUI>();
                break;
            }
        }

        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
        if (Singleton<PitUI>.Instance == null)
        {
            loader.AddReference(mainUI, () =>
            {
                GameObject newGO = (GameObject)Instantiate(mainUI.GetReference());
                newGO.transform.SetParent(FrontEnd.Instance.gameModeWindows.transform, false);
                newGO.transform.SetSiblingIndex(team_order_index);

                // Wires the buy-keys controls only when both the window was found and a PitUI
                // instance exists after instantiation.
                if (buy_more && Singleton<PitUI>.Instance )
                {
                    Singleton<PitUI>.Instance.okButton          = buy_more.okButton;
                    Singleton<PitUI>.Instance.buyKeyButton      = buy_more.buyKeyButton;
                    Singleton<PitUI>.Instance.getExtraKeyUI     = buy_more.gameObject;
                    Singleton<PitUI>.Instance.getExtraKeyText   = buy_more.buyKeyText;
                    Singleton<PitUI>.Instance.keyPrice          = buy_more.keyPriceText;
                }
            });
        }
        if (Singleton<PitEventUI>.Instance == null)
        {
            loader.AddReference(eventDetailUI, () =>
            {
                GameObject newGO = (GameObject)Instantiate(eventDetailUI.GetReference());
                newGO.transform.SetParent(FrontEnd.Instance.gameModeWindows.transform, false);
                newGO.transform.SetSiblingIndex(team_order_index + 2);
            });
        }

        // Card icons are loaded for the current event. When no event is running, the next event's
        // icons are loaded instead.
        if (CurrentEvent != null)
        {
            foreach (Card cardData in CurrentEvent.Cards)
            {
                loader.AddReference(cardData.OnDemandIconImage);
            }
        }
        else if (NextEvent != null)
        {
            foreach (Card cardData in NextEvent.Cards)
            {
                loader.AddReference(cardData.OnDemandIconImage);
            }
        }

        // Update returning false means a download failed. The session state machine is told,
        // loadingError is set and the coroutine ends. Otherwise it waits a frame at a time until
        // everything has loaded.
        loader.Load();
        while (!loader.HasLoaded)
        {
            if (loader.Update())
            {
                if (loader.HasLoaded)
                {
                    break;
                }

                yield return new WaitForEndOfFrame();
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                loadingError = true;

                yield break;
            }
        }

        yield return new WaitForEndOfFrame();
    }

    public void UnloadUI(Action on_complete)
    {
        StartCoroutine(UnloadUICoroutine(on_complete));
    }

    /// <summary>
    /// Destroys both screens, so both singleton instances must exist. It then unloads their
    /// on-demand assets and the card icons for the same event LoadUI chose: current, or next when
    /// none is running.
    /// </summary>
    IEnumerator UnloadUICoroutine(Action on_complete)
    {
        Destroy(Singleton<PitUI>.Instance.gameObject);
        Destroy(Singleton<PitEventUI>.Instance.gameObject);

        mainUI          .Unload(true);
        eventDetailUI   .Unload(true);

        if (persistence != null)
        {
            if (persistence.currentEvent != null)
            {
                foreach (Card cardData in CurrentEvent.Cards)
                {
                    cardData.OnDemandIconImage.Unload(true);
                }
            }
            else if (persistence.nextEvent != null)
            {
                foreach (Card cardData in NextEvent.Cards)
                {
                    cardData.OnDemandIconImage.Unload(true);
                }
            }
        }

        // on_complete runs before the frame wait, so Enter's follow-up starts before unused assets
        // are released.
        if (on_complete != null)
        {
            on_complete();
        }

        yield return new WaitForEndOfFrame();

        Resources.UnloadUnusedAssets();
    }

    private enum EventObjectManagementAction{ None, Create, Destroy, Replace }

	/// <summary>
	/// target_id 0, 1 and 2 select the player, current and next event, and any other id behaves as
	/// if no object existed. With no new id, an existing object gives Destroy. A new id with no
	/// object gives Create. A different id gives Replace. Otherwise the result is None.
	/// </summary>
	private EventObjectManagementAction GetEventObjectManagementAction( int target_id, string new_id )
	{
		PitEvent target = null;
		EventObjectManagementAction action = EventObjectManagementAction.None;

		switch ( target_id )
		{
			case 0 : target = playerEvent;		break;
			case 1 : target = currentEvent;		break;
			case 2 : target = nextEvent;		break;
		}

		if ( new_id == null )
		{
			if ( target != null )
			{
				action = EventObjectManagementAction.Destroy;
			}
		}
		else
		{
			if ( target == null )
			{
				action = EventObjectManagementAction.Create;
			}
			else if ( target.Id != new_id )
			{
				action = EventObjectManagementAction.Replace;
			}
		}

		return action;
	}

	/// <summary>
	/// Expects persistence to be set, since Pull assigns it before starting this coroutine. Prefabs
	/// for events that will be created or replaced are downloaded first. A failed download stops
	/// the coroutine before any objects are created or notifications scheduled.
	/// </summary>
	private IEnumerator OnPulled(Action on_pulled)
	{
		OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

		if ( GetEventObjectManagementAction( 1, persistence.currentEvent ) == EventObjectManagementAction.Create || GetEventObjectManagementAction( 1, persistence.currentEvent ) == EventObjectManagementAction.Replace )
		{
			OnDemandConfigResource reference = ConfigResourceManager.Instance.GetOnDemandResource<PitEvent>( persistence.currentEvent );

			if ( reference != null )
			{
				loader.AddReference(reference);
			}
		}

		if ( GetEventObjectManagementAction( 2, persistence.nextEvent ) == EventObjectManagementAction.Create || GetEventObjectManagementAction( 2, persistence.nextEvent ) == EventObjectManagementAction.Replace )
		{
			OnDemandConfigResource reference = ConfigResourceManager.Instance.GetOnDemandResource<PitEvent>( persistence.nextEvent );

			if ( reference != null )
			{
				loader.AddReference(reference);
			}
		}

		if ( GetEventObjectManagementAction( 0, persistence.playerEvent ) == EventObjectManagementAction.Create || GetEventObjectManagementAction( 0, persistence.playerEvent ) == EventObjectManagementAction.Replace )
		{
			OnDemandConfigResource reference = ConfigResourceManager.Instance.GetOnDemandResource<PitEvent>( persistence.playerEvent );

			if ( reference != null )
			{
				loader.AddReference(reference);
			}
		}




		loader.Load();
		while (!loader.HasLoaded)
		{
			if (loader.Update())
			{
				if (loader.HasLoaded)
				{
					break;
				}

				yield return new WaitForEndOfFrame();
			}
			else
			{
				Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
				loadingError = true;

				yield break;
			}
		}




        // Runs after loading so each GetReference below returns a loaded prefab.
        CreateEventObjectIfNeeded( 1, persistence.currentEvent );
        CreateEventObjectIfNeeded( 2, persistence.nextEvent );
        CreateEventObjectIfNeeded( 0, persistence.playerEvent );
        ScheduleNotifications();



        // Screens load only on the callback path, and only then is the overlay popped, matching
        // the Push that Pull makes only when given a callback.
        if (on_pulled != null)
        {
            loadingError = false;
            yield return StartCoroutine(LoadUI());

            if (!loadingError)
            {
                ConnectingUI.Instance.Pop();
                on_pulled();
            }
        }
    }

    /// <summary>
    /// Sends a GET for the player's arena state with the session's player id and key. The optional
    /// callback runs after the state, event objects and screens are all ready.
    /// </summary>
    public void Pull(Action on_pulled = null)
	{
        if (on_pulled != null)
        {
            ConnectingUI.Instance.Push();
        }

        string request_string = string.Format("v1/player/pit?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
        HTTPRequest request = new HTTPRequest( new System.Uri(Session.Instance.GetUri(request_string)), HTTPMethods.Get, ( request_original, response ) =>
		{
            Debug.Log( response.DataAsText );
			// Replaces the whole cached state. Local countdown progress is discarded in favour of
			// the server's values.
			persistence = JsonConvert.DeserializeObject<PitPersistence>( response.DataAsText );
			PauseWinStreakTimer = false;
            // A player event id with no known on-demand resource is cleared, so later steps treat
            // the player as holding no event.
            if (persistence.playerEvent != null && ConfigResourceManager.Instance.GetOnDemandResource<PitEvent>(persistence.playerEvent) == null)
            {
                persistence.playerEvent = null;
            }
            StartCoroutine(OnPulled(on_pulled));
        });

		HTTPRequestManager.Instance.AddRequest( request );
	}

    /// <summary>
    /// Uses the same decision table as GetEventObjectManagementAction, with Replace split into
    /// destroy then create. Only a create reassigns the matching field. After a plain destroy, the
    /// field still holds the destroyed component, which Unity's null comparison reports as null
    /// once destruction completes.
    /// </summary>
    private void CreateEventObjectIfNeeded( int target_id, string new_id )
    {
        PitEvent target = null;

        switch ( target_id )
		{
			case 0 : target = playerEvent;		break;
			case 1 : target = currentEvent;		break;
			case 2 : target = nextEvent;		break;
		}

        bool destroy = false;
		bool create  = false;

		if ( new_id == null )
		{
			if ( target != null )
			{
				destroy = true;
			}
		}
		else
		{
			if ( target == null )
			{
				create = true;
			}
			else if ( target.Id != new_id )
			{
				destroy = true;
                create  = true;
            }
		}

		if ( destroy )
        {
            Destroy(target.gameObject);
            target = null;
        }

		if ( create )
		{
			OnDemandConfigResource resource = ConfigResourceManager.Instance.GetOnDemandResource<PitEvent>(new_id);
            // Nothing is created when the resource is unknown or not loaded, so the field keeps
            // its previous value.
            if (resource != null && resource.GetReference() != null)
            {
                PitEvent reference = resource.GetReference().GetComponent<PitEvent>();

                GameObject new_object = (GameObject)Instantiate(reference.gameObject);
                // The copy is parented under this object. It is a separate instance, so destroying
                // it leaves the prefab intact.
                new_object.transform.SetParent(transform);

                switch ( target_id )
		        {
			        case 0 : target = playerEvent = new_object.GetComponent<PitEvent>();		break;
			        case 1 : target = currentEvent = new_object.GetComponent<PitEvent>();		break;
			        case 2 : target = nextEvent = new_object.GetComponent<PitEvent>();		    break;
		        }

                target.InstantiateRewards();
            }
        }
    }

    /// <summary>
    /// With no keys left, the arena state machine is sent to the extra-key state. Otherwise the
    /// screens are unloaded, pit_enter is queued with the selected hero ids, and the dungeon is set
    /// up and started without waiting for the server's answer.
    /// </summary>
    public void Enter()
    {
        if (persistence.stamina <= 0)
        {
            Singleton<PitUI>.Instance.GetComponent<StateMachine>().SendEvent("GetExtraKey");
		}
		else
        {
            UnloadUI(() =>
            {
			    CommandManager.Command command = new CommandManager.Command();
			    command.cmd = "pit_enter";
                List<string> archetypes = new List<string>();
                foreach (TeamOrderWindow.TeamMember button in FrontEnd.Instance.teamOrderWindow.SelectedTeam)
                {
                    archetypes.Add(button.Archetype.Id);
                }
                command.args.Add("archetypes", archetypes);

			    CommandManager.Packet packet = new CommandManager.Packet();
			    packet.commands.Add(command);
			    // The validate callback only logs, and it accepts any response.
			    packet.validate = (command_response) =>
                {
                    Debug.Log("Server  response: " + command_response);

                    return true;
                };
            
                CommandManager.Instance.AddPacket(packet);


			    DungeonFlow.Instance.SceneName      = sceneName;
			    DungeonFlow.Instance.GameMode       = DungeonFlow.EGameMode.Pit;
                DungeonFlow.Instance.Dungeon        = dungeon;
			    DungeonFlow.Instance.PlayerTeam.Initialise(2);
                bool auto_battle = Singleton<PitUI>.Instance.IsAutoBattle();
                foreach (TeamOrderWindow.TeamMember button in FrontEnd.Instance.teamOrderWindow.SelectedTeam)
                {
                    DungeonFlow.Instance.PlayerTeam.AddTeamMember(button.Archetype, auto_battle, false);
                    BragManager.Instance.OnArchetypeChosen(button.Archetype);
                }

			    FrontEnd.Instance.StartDungeonCrawl();
			    DungeonFlow.Instance.StartDungeon();
                Quit = false;

			    Analytics.OnPitStart(auto_battle);
            });
	    }
    }

    /// <summary>
    /// The gem price of the next refill, read from staminaCost at the level equal to refills
    /// already bought. The first refill uses level 0, the second level 1. It is 0 before any pull.
    /// </summary>
    public int ExtraStaminaCost
    {
        get
        {
            return persistence != null ? staminaCost.ComputeLevelValue(persistence.purchasedStamina) : 0;
        }
    }

    /// <summary>
    /// Gems are checked locally before sending. The overlay pushed here is popped in validate.
    /// </summary>
    public void RefillStamina()
    {
		if (Singleton<Session>.Instance.Player.Gems >= ExtraStaminaCost)
        {
			ConnectingUI.Instance.Push();

			CommandManager.Command command = new CommandManager.Command();
			command.cmd = "pit_buy_attempt";

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = (command_response) => 
			{
				Debug.Log("Server  response: " + command_response);

				ConnectingUI.Instance.Pop();

				// These lines run before purchasedStamina is incremented, so ExtraStaminaCost is
				// still the price of this refill. Analytics receives the number of keys added:
				// with a cap of 5 and 1 key held, that is 4.
				Session.Instance.Player.Gems -= ExtraStaminaCost;
				Session.Instance.Player.TotalGemsSpent += ExtraStaminaCost;
                Analytics.OnRefillPitStamina(ExtraStaminaCost, MaxStamina - persistence.stamina);
				persistence.stamina = MaxStamina;
				persistence.purchasedStamina++;
				
				Singleton<PitUI>.Instance.GetComponentInChildren<StateMachine>().SendEvent( "Back" );

				return true;
			};

			CommandManager.Instance.AddPacket(packet);
		}
		else
		{
			// When there are not enough gems, the player is offered the gem shop. Declining does
			// nothing.
			MessageBoxManager.Instance.Enqueue
			(
				"NOT_ENOUGH_GEMS_USE_SHOP".Localise(),
				false,
				new List<MessageBox.ButtonData>()
				{
					new MessageBox.ButtonDataAction
					(
						"FE_YES".Localise(),
						o =>
						{
							Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "kings_arena");
						},
						MessageBox.ButtonData.ButtonType.Generic
					),
					new MessageBox.ButtonDataAction
					(
						"FE_NO".Localise(),
						o =>
						{
						},
						MessageBox.ButtonData.ButtonType.Cancel
					)
				}
			);
		}
    }

    /// <summary>
    /// The arena is also open to a player who still holds an event, whatever their fame level.
    /// </summary>
    public bool IsUnlocked()
    {
        return fameLevelRequired <= Singleton<Session>.Instance.Player.FameLevel || PlayerEvent != null;
    }

    /// <summary>
    /// Sent with SendImmediate rather than queued. The team is read from the running dungeon.
    /// </summary>
    public void OnQuit()
    {
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "pit_quit";
        List<string> archetypes = new List<string>();
        Singleton<DungeonFlow>.Instance.PlayerTeam.Members.ForEach(x => archetypes.Add(x.Archetype.Id));
        command.args.Add("archetypes", archetypes);
        
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (response) =>
        {
            return true;
        };

		CommandManager.Instance.SendImmediate(packet);
    }

    /// <summary>
    /// Sends the team, the opponent's id and difficulty, and the remaining streak seconds. The
    /// overlay is pushed after queueing and popped in validate before lambda runs.
    /// </summary>
    public void OnWin(System.Action lambda)
    {
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "pit_win";
        List<string> archetypes = new List<string>();
        Singleton<DungeonFlow>.Instance.PlayerTeam.Members.ForEach(x => archetypes.Add(x.Archetype.Id));
        command.args.Add("archetypes", archetypes);
        command.args.Add("opponent", Singleton<Pit>.Instance.Opponent.playerId);
        command.args.Add("difficulty", Singleton<Pit>.Instance.Opponent.difficulty);
        command.args.Add("secondsToWinStreakEnd", Singleton<Pit>.Instance.SecondsToWinStreakEnd);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (response) =>
        {
            Debug.Log("Server  response: " + response);

            // Reads the first command result's "resp" object. The rank from the response updates
            // playerEventRank, not the current-event rank.
            JArray json = response as JArray;

            JObject data = json[0]["resp"] as JObject;
            int points = (int)data["points"];
            int win_streak = (int)data["win_streak"];
            int rank = (int)data["rank"];
            int opponent_score = (int)data["opponent_score"];
            int opponent_rank = (int)data["opponent_rank"];

            milestoneRewardsController.IncrementScore(points);
            persistence.score += points;
            LastMatchPoints = points;
            persistence.winStreak = win_streak;
            persistence.playerEventRank = rank;

            Singleton<QuestManager>.Instance.OnPitVictory();

            Analytics.OnPitWin(opponent_rank, opponent_score);

            ConnectingUI.Instance.Pop();

            lambda();

            return true;
        };
            
        CommandManager.Instance.AddPacket(packet);
		ConnectingUI.Instance.Push();
    }

    /// <summary>
    /// Works like OnWin but without the streak seconds. The response carries no streak, because a
    /// loss sets it to zero locally.
    /// </summary>
    public void OnLose(System.Action lambda)
    {
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "pit_lose";
        List<string> archetypes = new List<string>();
        Singleton<DungeonFlow>.Instance.PlayerTeam.Members.ForEach(x => archetypes.Add(x.Archetype.Id));
        command.args.Add("archetypes", archetypes);
        command.args.Add("opponent", Singleton<Pit>.Instance.Opponent.playerId);
        command.args.Add("difficulty", Singleton<Pit>.Instance.Opponent.difficulty);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (response) =>
        {
            Debug.Log("Server  response: " + response);

            JArray json = response as JArray;

            JObject data = json[0]["resp"] as JObject;
            int points = (int)data["points"];
            int rank = (int)data["rank"];
            int opponent_score = (int)data["opponent_score"];
            int opponent_rank = (int)data["opponent_rank"];

            milestoneRewardsController.IncrementScore(points);
            persistence.score += points;
            persistence.playerEventRank = rank;
            LastMatchPoints = points;
            // Captured before the reset so that screens can still show the streak that was lost.
            PreviousWinStreak = persistence.winStreak;
            persistence.winStreak = 0;

            Singleton<QuestManager>.Instance.OnPitDefeat();

            Analytics.OnPitLose(opponent_rank, opponent_score);

            ConnectingUI.Instance.Pop();

            lambda();

            return true;
        };
            
        CommandManager.Instance.AddPacket(packet);
		ConnectingUI.Instance.Push();
    }

	/// <summary>
	/// Queues pit_reset. Once the server accepts it, show_ui chooses between ShowUI, which pulls
	/// and opens the screens, and a plain Pull.
	/// </summary>
	public void OnReset(bool show_ui)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "pit_reset";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (response) =>
		{
			Debug.Log("Server  response: " + response);

			if (show_ui)
			{
				ShowUI ();
			}
			else
			{
				Pull ();
			}

			return true;
		};

		CommandManager.Instance.AddPacket(packet);
	}
}

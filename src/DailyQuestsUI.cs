/*
 * Drives the daily quests screen from its StateMachine. Entering Active rebuilds the quest list,
 * entering ShowRewards shows the reward panel and a celebration effect, and leaving Active may
 * mark quests as seen. Quests come from DailyQuests' easy list and are looked up in QuestManager's
 * active and completed quests. They are sorted into ready-to-collect, in-progress and collected
 * groups, and each becomes a button whose selection fills the rewards layout. Collecting a quest
 * records the player's fame before and after for the rewards panel, then refreshes the list and
 * the front-end count.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

using UnityEngine.UI;

public partial class DailyQuestsUI : Singleton<DailyQuestsUI>
{
	public StateMachine SM { get { return _SM; } }
	/// <summary>
	/// Holds the buttons in the order RefreshQuests builds them; it selects the one at index 0, so
	/// a refresh needs at least one entry.
	/// </summary>
	public List< DailyQuestButton > dailyQuestButtons = new List< DailyQuestButton >();
	/// <summary>
	/// Entries are registered in Start and re-evaluated every frame in Update and on each state
	/// change, toggling each GameObject by its condition.
	/// </summary>
	public ActivationController activation = new ActivationController();
	/// <summary>
	/// While true, refreshing leaves unseen quests unseen, and the next Active-to-Inactive change
	/// marks all of today's quests as seen. After that change it is false, and refreshes mark
	/// quests seen at once. NewRewardsSet and SeenRewardsSet set it directly.
	/// </summary>
	public bool firstTime = true;

	public GameObject ui;
	public Button backButton;
	public Text expiryText;
	public GameObject easyQuestsList;
	public ScrollRect scrollRect;
	public GameObject questButtonPrefab;
	public GameObject rewardsLayout;
	/// <summary>The quest rewards panel (a QuestRewardsReceivedUI, which animates the fame bar).</summary>
	public RewardsReceivedUI rewardsReceived;
	public GameObject celebrateEffect;

	private StateMachine _SM;

	protected override void Awake()
    {
        base.Awake();
        _SM = GetComponent< StateMachine >();
    }

    void Start()
    {
        // The screen root shows only while the state machine is out of Inactive and CanShow allows
        // it; the rewards panel shows only in ShowRewards.
        activation.Add( ui, () => _SM.CurrentState != "Inactive" && CanShow(), false );
		activation.Add( rewardsReceived.gameObject, () => _SM.CurrentState == "ShowRewards", false );

		// A Button on the root and the separate back button both send Back; listeners are cleared
		// first so the wiring cannot stack duplicate handlers.
		Button backButtonComponent = ui.GetComponent< Button >();
		if( backButtonComponent != null )
		{
			backButtonComponent.onClick.RemoveAllListeners();
			backButtonComponent.onClick.AddListener( delegate{ _SM.SendEvent( "Back" ); } );
		}

		if( backButton != null )
		{
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener( delegate{ _SM.SendEvent( "Back" ); } );
		}

		int completedNum = DailyQuests.Instance.GetNumCompletedQuests();
		int totalNum = DailyQuests.Instance.GetTotalNumberOfQuests();
		FrontEnd.Instance.UpdateCompletedDailyQuests( completedNum, totalNum );
    }

    /// <summary>
    /// True only when every listed screen is closed and the onboarding step is completed; the shop,
    /// guild, bounties and guild war checks also pass when their singleton is absent.
    /// </summary>
    public bool CanShow()
    {
        return
            !CardOpeningUI.IsActive() &&
            Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive" &&
            Singleton< TavernUI >.Instance.SM.CurrentState == "Inactive" &&
			Singleton<CardManagement>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" &&
            !PitUI.IsActive() &&
            !PitEventUI.IsActive() &&
			Singleton<CatacombsUI>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<EvolutionUI>.Instance.SM.CurrentState == "Inactive" &&
			!GoldConversion.Instance.IsOpen() &&
            (Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen") &&
			Onboarding.OnboardingManager.Instance.HasCompleted( "CanShowQuestScreen" ) &&
       		(Singleton<GuildUI>.Instance == null || !Singleton<GuildUI>.Instance.IsActive()) &&
       		(Singleton<BountiesUI>.Instance == null || Singleton<BountiesUI>.Instance.StateMachine.CurrentState == "Inactive") &&
			(Singleton<GuildWarUI>.Instance == null || !Singleton<GuildWarUI>.Instance.IsActive());
    }

	public void Activate()
	{
		_SM.SendEvent( "Activate" );
	}

	public bool IsActive()
	{
		return (_SM.CurrentState != "Inactive");
	}

	public void Deactivate()
	{
		_SM.SendEvent( "Deactivate" );
	}

	void Update()
    {
        activation.Update();

        // Seconds are truncated to whole seconds, e.g. 3725.9 becomes a TimeSpan of 01:02:05 for
        // the localised format string.
        TimeSpan expiry_time = new TimeSpan( 0, 0, (int)DailyQuests.Instance.secondsToNextDailyQuests );
		// Shows the expiry text while any quest is incomplete, and the next-batch text once all
		// are completed.
		expiryText.text = string.Format( (!DailyQuests.Instance.AllQuestsCompleted() ? "DM_EXPIRE".Localise() : "DM_MORE_IN".Localise()), expiry_time );
	}

	public void OnStateMachineStateChange( StateMachine.StateChange change )
	{
		// Re-evaluates visibility before acting so it matches the new state on the same frame.
		activation.Update();

		if( change.To == "Active" )
		{
			RefreshQuests();
		}
		else if( change.To == "ShowRewards" )
		{
			// The panel is built from the "quest" received rewards before that key is cleared
			// below, so clearing must come second.
			rewardsReceived.GenerateUI( "quest" );

			GameObject celebrate_effect = (GameObject)UnityEngine.Object.Instantiate( celebrateEffect );
			celebrate_effect.transform.SetParent( transform, false );

			ReceivedRewardsManager.Instance.Clear( "quest" );
		}
		else if( change.To == "Inactive" && change.From == "Active" )
		{
			// Only the first close after a new quest set marks quests seen; the flag is cleared
			// either way.
			if( firstTime )
			{
				MarkAllQuestsAsSeen();
			}
			firstTime = false;
		}
	}

	/// <summary>
	/// Covers both easy and hard quests; ids not among active quests are skipped, and quests
	/// already seen are left alone.
	/// </summary>
	private void MarkAllQuestsAsSeen()
	{
		List<string> todaysQuests = new List<string>( DailyQuests.Instance.todayEasyQuests );
		todaysQuests.AddRange(DailyQuests.Instance.todayHardQuests);

		foreach (string quest_id in todaysQuests)
		{
			int idx = QuestManager.Instance.ActiveQuests.FindIndex(
                x => x.Id == quest_id);

			Quest quest = null;
			if (idx > -1)
			{
				quest = QuestManager.Instance.ActiveQuests[idx];
				if (!quest.Seen)
				{
					quest.MarkAsSeen();
				}
			}
		}
	}

	/// <summary>
	/// Auto complete the quests that activates premium time loot (but don't grant rewards)
	/// </summary>
	private void AutoCompleteBonusLootQuests()
	{
		// Does nothing outside premium time; otherwise fires the bonus or double loot hook on
		// today's active easy quests of those subcategories.
		if (!PremiumTime.Instance.IsPremiumTimeEnabled())
		{
			return;
		}

		foreach (string quest_id in DailyQuests.Instance.todayEasyQuests)
		{
			int idx = QuestManager.Instance.ActiveQuests.FindIndex(
				x => x.Id == quest_id);

			Quest quest = null;
			if (idx > -1)
			{
				quest = QuestManager.Instance.ActiveQuests[idx];
				if (quest.questSubcategory.Equals(Quest.ESubcategory.ActivateBonusLoot))
				{
					quest.OnBonusLootActivated();
				}
				else if (quest.questSubcategory.Equals(Quest.ESubcategory.ActivateDoubleLoot))
				{
					quest.OnDoubleLootActivated();
				}
			}
		}
	}

    /// <summary>
    /// Insertion sort that keeps list order within each group: complete but uncollected quests
    /// first, then incomplete ones, then collected ones. Example with ids a (incomplete), b
    /// (collected), c (complete, uncollected): a gives [a]; b finds no collected node to precede
    /// and is appended, [a, b]; c meets a, which is incomplete, and goes before it, giving [c, a,
    /// b].
    /// </summary>
    public LinkedList< Quest > GetSortedQuests()
    {
        LinkedList< Quest > sorted = new LinkedList< Quest >();

        // Looks an id up among active quests first, then fetches it from DailyQuests if it is in
        // the completed set; an id in neither is logged and left out.
        foreach ( string quest_id in DailyQuests.Instance.todayEasyQuests )
        {
            int idx = QuestManager.Instance.ActiveQuests.FindIndex(
                x => x.Id == quest_id );

            Quest quest = null;

            if ( idx > -1 )
            {
                quest = QuestManager.Instance.ActiveQuests[ idx ];
            }
            else if ( QuestManager.Instance.CompletedQuests.Contains( quest_id ) )
            {
                quest = DailyQuests.Instance.GetQuest( quest_id );
            }

            if ( quest == null )
            {
                Debug.LogError( "Quest with id " + quest_id + " not found on ActiveQuests or " +
                    "CompletedQuests" );
                continue;
            }

            bool added = false;

            bool quest_collected = QuestManager.Instance.CompletedQuests.Contains( quest.Id );

            for ( LinkedListNode< Quest > node = sorted.First;
                node != null && !added;
                node = node.Next )
            {
                bool other_collected = QuestManager.Instance.CompletedQuests.Contains(
                    node.Value.Id );

                // A ready quest goes before the first node that is collected or incomplete, so
                // after any earlier ready quests.
                if ( quest.Complete && quest_collected == false )
                {
                    if ( other_collected || !node.Value.Complete )
                    {
                        sorted.AddBefore( node, quest );
                        added = true;
                    }
                }
                else if ( !quest.Complete )
                {
                    // An incomplete quest goes before the first collected node, after all ready
                    // and earlier incomplete ones.
                    if ( other_collected )
                    {
                        sorted.AddBefore( node, quest );
                        added = true;
                    }
                }
            }

            // Quests that reach no insertion point, including complete and collected ones, go to
            // the end.
            if ( !added )
            {
                sorted.AddLast( quest );
            }
        }

        return sorted;
    }

    /// <summary>
    /// Runs on entering Active and after each collection. It fires the premium loot hooks, discards
    /// the old buttons, and builds one button per sorted quest.
    /// </summary>
    public void RefreshQuests()
    {
		AutoCompleteBonusLootQuests();

		dailyQuestButtons.Clear();

		foreach( Transform child in easyQuestsList.transform )
		{
			Destroy( child.gameObject );
		}

		LinkedList< Quest > sorted_quests = GetSortedQuests();

        foreach ( Quest quest in sorted_quests )
        {
            // Collected quests are set up again and flagged seen; other quests are marked seen
            // only once firstTime is false.
            if (QuestManager.Instance.CompletedQuests.Contains (quest.Id)) {
                quest.Setup();
			    quest.Seen = true; // completed quests are effectively seen
            } else 
            {
                if (!firstTime && !quest.Seen)
                {
                    quest.MarkAsSeen();
                }
            }

            if (quest.questSubcategory.Equals(Quest.ESubcategory.CompleteAll))
            {
                var objs = quest.GetComponents<ObjectiveCompleteAllDailyQuests>();
                foreach (var o in objs)
                {
                    // Sets the complete-all target to the total quest count minus one, e.g. 5
                    // quests give a target of 4.
                    o.quantity = DailyQuests.Instance.GetTotalNumberOfQuests() - 1;
                }
            }
            var button = CreateDailyQuestButton(quest, easyQuestsList.transform);
            this.dailyQuestButtons.Add(button.GetComponent<DailyQuestButton>());
        }

        // Selects the top-sorted quest; with no resolved quests this index is out of range.
        DailyQuestSelected(this.dailyQuestButtons[0]);
        // A normalized position of 1 scrolls to the top.
        scrollRect.verticalNormalizedPosition = 1.0f;
    }

    /// <summary>
    /// Highlights only the given button and replaces the rewards layout with the rewards for its
    /// quest's subcategory, skipping rewards that create no GameObject.
    /// </summary>
    void DailyQuestSelected(DailyQuestButton button)
    {
        foreach (DailyQuestButton otherButton in this.dailyQuestButtons)
        {
            otherButton.SetSelected(otherButton.Equals(button));
        }

        // Remove old children.
        foreach (Transform child in rewardsLayout.transform)
        {
            Destroy(child.gameObject);
        }

        List<RewardContainer> rewards = DailyQuests.Instance.GetRewards(button.Quest.questSubcategory);

        foreach (RewardContainer reward in rewards) {
            var go = reward.CreateRewardGO (true, false);
            if (go != null)
            {
                go.transform.localPosition = new Vector3 (0, 0, 0);
                go.transform.SetParent (rewardsLayout.transform, false);
            }
        }
    }

    GameObject CreateDailyQuestButton(Quest quest, Transform parent)
    {
        // Create the new quest icon under the provided parent
        GameObject buttonGo = Instantiate(this.questButtonPrefab);

        Quest quest_copy = quest;

		DailyQuestButton daily_quest_button = buttonGo.GetComponent< DailyQuestButton >();
		daily_quest_button.button.onClick.RemoveAllListeners();
		daily_quest_button.button.onClick.AddListener( delegate { DailyQuestSelected( daily_quest_button ); } );
		// Marks the button collected when the quest id is in the completed set, the same test the
		// sort uses.
		daily_quest_button.RewardCollected = QuestManager.Instance.CompletedQuests.Contains(quest.Id);
		daily_quest_button.Quest = quest;
        daily_quest_button.collectButton.onClick.AddListener(
		    delegate { CollectRewards( quest_copy ); } );
        if (quest.Complete)
        {
            daily_quest_button.collectButton.gameObject.AddComponent<UIPulse>();
        }

		daily_quest_button.goButton.onClick.RemoveAllListeners();

		// The go button runs the first objective's Go; a quest with no ObjectiveBase leaves it
		// with no listener.
		List< ObjectiveBase > objectives = new List< ObjectiveBase >( quest.GetComponents< ObjectiveBase >() );

		if( objectives.Count > 0 )
		{
			daily_quest_button.goButton.onClick.AddListener( delegate { objectives[ 0 ].Go(); } );
        }

        buttonGo.transform.SetParent(parent, false);
        return buttonGo;
    }

    void CollectRewards(Quest quest)
    {
		// Fame as a fractional level, FameLevel + 1 plus progress: level 3 with 50 of 200 fame
		// gives 4.25.
		float from = Session.Instance.Player.FameLevel + 1 + ( float )Session.Instance.Player.Fame / ( float )Session.Instance.Player.FameToNextLevel;
        rewardsReceived.previousFame = from;

        // The callback switches to ShowRewards, rebuilds the list so the quest moves to the
        // collected group, and updates the front-end count.
        quest.CollectRewards(() => {
			_SM.SendEvent( "ShowRewards" );
            this.RefreshQuests();

			int completedNum = DailyQuests.Instance.GetNumCompletedQuests();
			int totalNum = DailyQuests.Instance.GetTotalNumberOfQuests();
			FrontEnd.Instance.UpdateCompletedDailyQuests( completedNum, totalNum );
        });

        // Sampled again with the same formula once the CollectRewards call returns, giving the
        // panel its end value.
        from = Session.Instance.Player.FameLevel + 1 + ( float )Session.Instance.Player.Fame / ( float )Session.Instance.Player.FameToNextLevel;
        rewardsReceived.newFame = from;
    }

	/// <summary>
	/// Resets firstTime for a new quest set so the next close marks quests seen, and updates the
	/// front-end count.
	/// </summary>
	public void NewRewardsSet()
	{
        firstTime = true;

		int completedNum = DailyQuests.Instance.GetNumCompletedQuests();
		int totalNum = DailyQuests.Instance.GetTotalNumberOfQuests();
		FrontEnd.Instance.UpdateCompletedDailyQuests( completedNum, totalNum );
	}

	/// <summary>
	/// Clears firstTime so refreshes mark quests seen at once and closing no longer marks them all.
	/// </summary>
	public void SeenRewardsSet()
	{
		firstTime = false;
	}
}

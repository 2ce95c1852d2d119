/*
 * Runs the quest and achievement screen, where the current state of a StateMachine chooses which
 * view is shown. Start registers visibility rules with an ActivationController. Update re-checks
 * those rules each frame and also handles forced collection, pulses completed quest buttons, opens
 * the screen when WantsToOpen is set and shows scroll bars as needed. OnStateMachineStateChange
 * rebuilds the view being entered: it recreates the quest or achievement buttons, fills the detail
 * panels from the selected quest's objective and reward components, and sends onboarding events.
 * Button listeners call SelectQuest, CollectRewards or SelectObjective, which store the selected
 * quest in the Quest field and send events such as Details, ShowRewards or Refresh to the state
 * machine. After quest rewards are shown, the chapter bar is tweened from a saved value to the new
 * progress, and full progress opens a separate chapter rewards panel.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

// Controls the Quest UI screen.
public partial class QuestUI : Singleton<QuestUI>
{
	public GameObject ui;
	public Button backButton;
	public Button dimmerButton;
	public Text windowTitle;
	public Text loreText;

	// Tabs and lists
	public GameObject QuestsTab;
	public GameObject AchievementTab;
	public GameObject QuestRewardAlert;
	public GameObject AchievementRewardAlert;
	public GameObject questList;
	public GameObject questListContainer;
	public RectTransform questListScroll;
	public GameObject questScrollBar;
	public GameObject questButton;
	public GameObject achievementsList;
	public GameObject achievementButtonPrefab;

	// Chapter header
	public Text chapterTitle;
	public GameObject chapterProgressContainer;
	public Image chapterProgress;
	public Text chapterProgressText;
	public GameObject chapterRewardsPrefab;

	// Quest details
	public GameObject questDetails;
	public Text title;
	public Image icon;
	public Text description;
	public Text partyRequirement;
	public RectTransform objectiveList;
	public RectTransform objectiveListScrollRect;
	public GameObject objectiveScrollBar;
	public GameObject objectiveButton;
	public Transform rewardsList;
	public RewardCollection rewardCollection;

	// Achievement details
	public GameObject achievementDetails;
	public Text AchievementTitle;
	public Text AchievementDesc;
	public Text AchievementProgress;
	public Text AchievementReward;
	public Image AchievementRewardIcon;
	public Button AchievementCollectButton;
	public Button AchievementGoButton;

	// Rewards
	/// <summary>The quest rewards panel (a QuestRewardsReceivedUI, which animates the fame bar).</summary>
	public RewardsReceivedUI rewardsReceivedUI;
	public GameObject rewardTextContainer;
	public Text rewardText;
	public GameObject CelebrateEffect;

	/// <summary>
	/// Every visibility rule and view rebuild keys off this machine's state names, such as
	/// Inactive, QuestList, QuestDetails, AchievementList, AchievementDetails and ShowRewards, so
	/// renaming a state means changing the string comparisons throughout this class.
	/// </summary>
	public StateMachine SM { get; private set; }

	/// <summary>Set to open the screen as soon as nothing else blocks it.</summary>
	public bool WantsToOpen { get; set; }

	private ActivationController activation;
	/// <summary>
	/// The quest whose details are open. SelectQuest sets it, and leaving QuestDetails or entering
	/// Inactive sets it back to null. The AchievementDetails and QuestDetails branches read it
	/// without a null check, so Details must only be sent after it is assigned.
	/// </summary>
	private Quest Quest;
	private UIDesaturate backDesat;
	private CanvasGroup questDetailsCanvas;
	/// <summary>
	/// Chapter progress saved just before a quest reward is collected. It is the start value of the
	/// bar tween that runs when the list is rebuilt after ShowRewards.
	/// </summary>
	private float ChapterProgress;
	/// <summary>
	/// True while the state machine is active but the ui root is switched off, which happens when
	/// CanShow fails because another screen is open.
	/// </summary>
	private bool hidden;
	/// <summary>
	/// Remembers whether the achievement tab was the last list shown, so that an Activate or
	/// Refresh can return to it.
	/// </summary>
	private bool showingAchievements;

	public QuestUI()
	{
		// The controller is created here, not in Awake or Start, so it exists before Start adds
		// the rules and before Update calls it.
		activation = new ActivationController();
	}

	protected override bool Persistent
	{
		get { return false; }
	}

	// Set up the UI from the scene. 
	protected override void Awake()
	{
		base.Awake();
		Quest = null;
		// The StateMachine must be on this same GameObject, and the button and details references
		// must be set in the scene before Awake runs.
		SM = GetComponent<StateMachine>();
		backDesat = backButton.GetComponent<UIDesaturate>();
		questDetailsCanvas = questDetails.GetComponent<CanvasGroup>();

		// The details panel fades in through this CanvasGroup's alpha. Adding one when it is
		// missing keeps Update and the QuestDetails branch from dereferencing null.
		if (questDetailsCanvas == null)
		{
			questDetailsCanvas = questDetails.gameObject.AddComponent<CanvasGroup>();
		}
	}

	void Start()
	{
		if (Singleton<Session>.Instance.iPhoneX)
		{
			// When the session's iPhoneX flag is set, the root rect is inset by iPhoneXSpacer on
			// both the left and the right edge.
			ui.GetComponent<RectTransform>().offsetMin = new Vector2(Singleton<Session>.Instance.iPhoneXSpacer, 0);
			ui.GetComponent<RectTransform>().offsetMax = new Vector2(-Singleton<Session>.Instance.iPhoneXSpacer, 0);
		}

		// Add UI that is activeated via the Unity UI Activation system. This system
		// turns on a UI element if it's condition evaluates to true, and turns it off
		// otherwise.
		activation.Add(ui, () => SM.CurrentState != "Inactive" && SM.CurrentState != "ChapterIntro" && CanShow() );
		// The list stays visible during ShowRewards, so the rewards panel appears over the list
		// and not over an empty window.
		activation.Add(questList, () => SM.CurrentState == "QuestList" || SM.CurrentState == "ShowRewards");
		activation.Add(questListContainer, () => SM.CurrentState == "QuestList" || SM.CurrentState == "ShowRewards");
		activation.Add(QuestsTab, () => SM.CurrentState == "AchievementList");
		activation.Add(questDetails, () => SM.CurrentState == "QuestDetails");
		activation.Add(achievementsList, () => SM.CurrentState == "AchievementList");
		// The achievement tab button appears only on the quest list, and only once
		// HasAchievementQuests finds an unlocked achievement.
		activation.Add(AchievementTab, () => (SM.CurrentState == "QuestList" || SM.CurrentState == "ShowRewards") && HasAchievementQuests());
		activation.Add(achievementDetails, () => SM.CurrentState == "AchievementDetails");
		// Each alert badge shows on the opposite tab, to point at claimable rewards in the list
		// that is not currently shown.
		activation.Add(QuestRewardAlert, () => SM.CurrentState == "AchievementList" && HasQuestRewardToCollect());
		activation.Add(AchievementRewardAlert, () => SM.CurrentState == "QuestList" && HasAchievementRewardToCollect());
		activation.Add(rewardsReceivedUI.gameObject, () => SM.CurrentState == "ShowRewards" || SM.CurrentState == "ShowAchievementRewards");
		// CollectRewards sets rewardText from the quest's rewardCollectTag, or to empty when there
		// is no tag, and that switches this container on or off.
		activation.Add(rewardTextContainer, () => rewardText.text != string.Empty);

		ChapterProgress = 0;
	}
	
	// Can show the screen unless in combat, dungeon, cards etc. Also controls quest onboarding.
	public bool CanShow()
	{
		// Returns true only when none of the listed screens is open, no ShopUI instance exists and
		// the CanShowQuestScreen onboarding step is complete. The ui activation rule and the
		// WantsToOpen check in Update both depend on this.
		if (CardOpeningUI.IsActive() == false &&
			Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive" &&
			Singleton<TavernUI>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<CardManagement>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" &&
			PitUI.IsActive() == false &&
            PitEventUI.IsActive() == false &&
            Singleton<CatacombsUI>.Instance.SM.CurrentState == "Inactive" &&
            Singleton<EvolutionUI>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<GoldConversion>.Instance.IsOpen() == false &&
			Singleton<ShopUI>.Instance == null &&
			Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanShowQuestScreen"))
		{
			// GuildUI and BountiesUI may have no instance at all, and a missing instance counts
			// the same as a closed screen.
			if (Singleton<GuildUI>.Instance == null || !Singleton<GuildUI>.Instance.IsActive())
			{
				if (Singleton<BountiesUI>.Instance == null || Singleton<BountiesUI>.Instance.StateMachine.CurrentState == "Inactive")
				{
					return true;
				}
			}
		}

		return false;
	}

	// Quests have rewards to collect. Used to turn on an alert button.
	bool HasRewardToCollect()
	{
		foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
		{
			if (q.Complete)
				return true;
		}

		return false;
	}

	public bool HasQuestRewardToCollect()
	{
		foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
		{
			if (q.Complete && q.IsRegularQuest())
				return true;
		}

		return false;
	}

	// If there is a quest with forced collection, we should always collect it first and display the UI.
	public bool ShouldForceCollection()
	{
		// The check only applies once the ForceQuestCollection onboarding step is complete; before
		// that it always returns false.
		if (Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ForceQuestCollection"))
		{
			foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
			{
				if (q.Complete && q.ForceCollection)
					return true;
			}
		}

		return false;
	}

	// Achievements have rewards to collect. 
	bool HasAchievementRewardToCollect()
	{
		foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
		{
			if (q.Complete && q.IsAchievement())
				return true;
		}

		return false;
	}

	// Daily quests have rewards to collect. 
	public bool HasDailyQuestRewardToCollect()
	{
		foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
		{
			if (q.Complete && q.IsDailyQuest())
				return true;
		}

		return false;
	}

	// Epic quests / achievements.
	bool HasAchievementQuests()
	{
		// The tab stays hidden until the player completes the onboarding step named by
		// QuestManager, even if achievement quests exist.
		if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<QuestManager>.Instance.unlockAchievementTabOnboardingStep) == true)
		{
			foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
			{
				if (q.IsAchievement())
					return true;
			}
		}

		return false;
	}

	// Update the selected details per frame.
	void Update()
	{
		// Update the button state based on the state of the Unity UI activation system
		// which opens and closes the menu.
		activation.Update();

		if (SM.CurrentState == "QuestDetails")
		{
			// Fades in only once the reward collection reports it is ready, which hides the panel
			// while its content is being built. Entering QuestDetails resets alpha to 0.
			float desiredAlpha = rewardCollection.isReadyToDisplay ? 1 : 0;
			// The lerp factor is frame-rate based. At 60 fps, deltaTime × 20 ≈ 0.33, so each frame
			// closes about a third of the remaining gap to the target alpha.
			questDetailsCanvas.alpha = Mathf.Lerp(questDetailsCanvas.alpha, desiredAlpha, Time.deltaTime * 20f);
		}

		// On the quest list with a forced-collection quest waiting, the back and dimmer buttons
		// are disabled and the back button is fully desaturated, so the player must collect first.
		// In every other state both buttons stay usable.
		bool enabled = !ShouldForceCollection() || SM.CurrentState != "QuestList";

		if (dimmerButton)
		{
			dimmerButton.interactable = enabled;
		}

		backButton.interactable = enabled;

		if (backDesat)
		{
			float value = enabled ? 0f : 1f;
			backDesat.SetDesaturation(value);
		}

		QuestButton[] qbs = questList.GetComponentsInChildren<QuestButton>();

		foreach (QuestButton qb in qbs)
		{
			// The UIPulse check stops a second pulse component being added each frame. Rebuilding
			// the list destroys the buttons, so their pulses go with them.
			if (qb.Quest && qb.Quest.Complete && qb.button.GetComponent<UIPulse>() == null)
			{
				qb.button.gameObject.AddComponent<UIPulse>();
			}
		}

		bool lastHidden = hidden;

		// Switching to false after being hidden means the ui has just become visible again, for
		// example when a blocking screen closes.
		if (SM.CurrentState != "Inactive" && !ui.activeSelf)
		{
			hidden = true;
		}
		else
		{
			hidden = false;
		}

		// If this is the first frame we've been hidden, then get the quest UI to do
		// any updating required in case a quest has been collected see bug 10428.
		if (lastHidden && !hidden)
		{
			// First, back button presses when a quest is complete will not roll-back
			// completed quests.
			if (Quest && Quest.Complete)
			{
				// Back leaves the details of a quest that completed while it was open, before
				// Refresh rebuilds the list.
				SM.SendEvent("Back");
				SM.SendEvent("Refresh");
			}
			else
			{
				SM.SendEvent("Refresh");
			}
		}

		// WantsToOpen is cleared once CanShow passes, even when the screen was already open, so a
		// request made while blocked takes effect on the first frame nothing blocks it.
		if (WantsToOpen && CanShow())
		{
			if (SM.CurrentState == "Inactive")
			{
				SM.SendEvent("Activate");
			}

			WantsToOpen = false;
		}

		// Each scroll bar appears only when its content's preferred layout height is taller than
		// its viewport.
		float preferredHeight = LayoutUtility.GetPreferredHeight(questList.transform as RectTransform);
		questScrollBar.gameObject.SetActive(preferredHeight > questListScroll.rect.height);

		float objectHeight = LayoutUtility.GetPreferredHeight(objectiveList.transform as RectTransform);
		objectiveScrollBar.gameObject.SetActive(objectHeight > objectiveListScrollRect.rect.height);
	}

	void SetChapterProgress(float f)
	{
		chapterProgress.fillAmount = f;
		// The percentage is truncated, not rounded: 0.875 gives fill 0.875 and the value 87 in the
		// localised format.
		chapterProgressText.text = string.Format("QS_CHAPTER_PROGRESS".Localise(), (int)(f * 100f));

		// This is the tween update target named in the quest list rebuild. Reaching 1 opens the
		// chapter rewards panel.
		if (f >= 1)
		{
			ShowChapterRewards();
		}
	}

	// Rebuilds the quest UI whenever the state machine changes state.
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Anytime we change state, turn on/off any quest UI elements as required.
		activation.Update();

		// The onboarding events form an else-if chain, so only the first matching transition sends
		// one. For example, ShowRewards to QuestDetails would send QuestDetails and not
		// CloseQuestRewards.
		if (change.To == "QuestList" && change.From == "Inactive")
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("QuestScreen");
		}
		else if (change.To == "QuestDetails")
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("QuestDetails");
		}
		else if (change.To == "ShowRewards")
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("QuestRewards");
		}
		else if (change.From == "ShowRewards")
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CloseQuestRewards");
		}

		// Saved before the QuestList branch below clears showingAchievements, so the Activate and
		// Refresh check at the end still knows which tab was showing before this change.
		bool lastWasAchievements = showingAchievements;

		// Update the backdrop shift state.
		if (change.To == "QuestList")
		{
			if (change.From == "Inactive")
			{
				Analytics.OnNavAction("quests", "main_area", "enter");
				// Setup the chapter UI elements. We do this when opening the quest window and moving
				// back to the main menu.
				SetChapterUIElements();
			}

			windowTitle.text = "QS_TITLE".Localise();
			loreText.text = "QS_INFO".Localise();

			showingAchievements = false;

			// The list is rebuilt only on opening, on returning from rewards, or on a Refresh.
			// Coming back from QuestDetails keeps the existing buttons.
			if (change.From == "Inactive" || change.From == "ShowRewards" || change.EventTrigger == "Refresh")
			{
				// Remove any existing UI build from a previous activation.
				foreach (Transform t in questList.transform)
				{
					Destroy(t.gameObject);
				}

				// Build the UI based on the current set of Quests.
				int idx = 0;
				foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
				{
					if (q.IsRegularQuest())
					{
						GameObject button = Instantiate(questButton);
						button.transform.SetParent(questList.transform, false);

						// Copy the loop variable so each listener captures its own quest.
						Quest quest_copy = q;
						button.GetComponent<Button>().onClick.AddListener(() => SelectQuest(quest_copy));

						button.GetComponent<QuestButton>().Quest = q;

						// Both listeners are added. CollectRewards does nothing unless the quest
						// is Complete. For a completed quest, the chapter progress is saved just
						// before collecting so the later tween starts from the old value.
						QuestButton questButtonComponent = button.GetComponent<QuestButton>();			
						questButtonComponent.button.onClick.AddListener(() => 
						{
							ChapterProgress = Singleton<QuestManager>.Instance.CurrentChapterProgress;
							CollectRewards(quest_copy);
						});
		
						// Completed quests are moved to the top and keep their relative order. For
						// example, A incomplete, B complete and C complete become B, C, A.
						if (q.Complete)
						{
							button.transform.SetSiblingIndex(idx++);
						}
					}
				}

				if (change.From == "ShowRewards")
				{
					// When CurrentChapterProgress is 0, the target becomes 1 instead, so the bar
					// fills and SetChapterProgress reaches 1 and shows the chapter rewards. The
					// tween runs linearly over 1 second.
					iTween.ValueTo(gameObject, iTween.Hash("from", ChapterProgress, "to", Singleton<QuestManager>.Instance.CurrentChapterProgress != 0 ? Singleton<QuestManager>.Instance.CurrentChapterProgress : 1, "time", 1, "delay", 0, "onupdate", "SetChapterProgress", "onupdatetarget", gameObject, "easetype", iTween.EaseType.linear));
				}
			}
			else if (change.From == "QuestDetails")
			{
				// If we closed quest details, remove any quest details from the UI.
				foreach (Transform t in rewardsList)
				{
					Destroy(t.gameObject);
				}

				foreach (Transform t in objectiveList)
				{
					Destroy(t.gameObject);
				}

				// Clearing the selection here means a quest that completes later is not treated as
				// the open quest by Update's Back/Refresh handling.
				Quest = null;
			}
		}
		else if (change.To == "AchievementDetails")
		{
			AchievementTitle.text = Quest.LocalisedQuestName;
			ObjectiveBase[] objectives = Quest.GetComponents<ObjectiveBase>();

			if (objectives.Length > 0)
			{
				// Totals are summed across all objectives. Two objectives at 3 of 5 and 2 of 10
				// display "5/15", and 15 is also the argument to the description format.
				int progress = 0;
				int quantity = 0;

				foreach (ObjectiveBase o in objectives)
				{
					progress += o.Progress;
					quantity += o.quantity;
				}

				if (Quest.description != string.Empty)
				{
					// A non-empty quest description wins. Otherwise the first objective's override
					// text is used, and failing that its plain Description.
					AchievementDesc.text = string.Format(Quest.description.Localise(), quantity);
				}
				else
				{
					if (objectives[0].OverrideDescription != String.Empty)
					{
						AchievementDesc.text = objectives[0].OverrideDescription.Localise();
					}
					else
					{
						AchievementDesc.text = objectives[0].Description;
					}
				}

				AchievementProgress.text = string.Format("{0}/{1}", progress, quantity);

				Reward r = Quest.GetComponent<Reward>();

				if (r)
				{
					AchievementReward.text = r.GetReward().ToString();
					// The sprite is looked up by using the reward type's enum value as an index
					// into rewardUISprites, so that array must match the enum's order.
					AchievementRewardIcon.sprite = Globals.Instance.rewardUISprites[(int)r.rewardType];
				}

				if (Quest.Complete)
				{
					AchievementCollectButton.gameObject.SetActive(true);
					AchievementGoButton.gameObject.SetActive(false);
					// Listeners are removed first because this panel is reused each time
					// AchievementDetails is entered; otherwise clicks would stack handlers. The
					// collect lambda reads the Quest field when clicked, not when added.
					AchievementCollectButton.onClick.RemoveAllListeners();
					AchievementCollectButton.onClick.AddListener(() => CollectRewards(Quest));
				}
				else
				{
					AchievementCollectButton.gameObject.SetActive(false);
					AchievementGoButton.gameObject.SetActive(true);
					AchievementGoButton.onClick.RemoveAllListeners();
					// Go always uses the first objective, even when the achievement has several.
					AchievementGoButton.onClick.AddListener(() => objectives[0].Go());
				}
			}
		}
		else if (change.To == "AchievementList")
		{
			showingAchievements = true;

			windowTitle.text = "Achievements".Localise("QS_ACHIEVEMENTS");
			loreText.text = "Completing Achievements is a great way to earn GEMS which can be used in the store to improve your Hero's equipment.".Localise("QS_ACHIEVEMENT_INFO");

			// Remove any existing UI build from a previous activation.
			foreach (Transform t in achievementsList.transform)
			{
				Destroy(t.gameObject);
			}

			// Build the UI based on the current set of Quests.
			int idx = 0;
			foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
			{
				// Achievements already recorded in CompletedQuests are left out of the list, even
				// though they are still among ActiveQuests.
				if (q.IsAchievement() && !Singleton<QuestManager>.Instance.CompletedQuests.Contains(q.Id))
				{
					GameObject button = Instantiate(achievementButtonPrefab);
					button.transform.SetParent(achievementsList.transform, false);

					Quest quest_copy = q;

					if (q.Complete)
					{
						// For a completed achievement, both the row and its collect button collect
						// the reward. An incomplete row opens details instead, and its collect
						// button is hidden.
						button.GetComponent<Button>().onClick.AddListener(() => CollectRewards(quest_copy));
						button.GetComponent<AchievementButton>().collectButton.onClick.AddListener(() => CollectRewards(quest_copy));
					}
					else
					{
						button.GetComponent<Button>().onClick.AddListener(() => SelectQuest(quest_copy));
						button.GetComponent<AchievementButton>().collectButton.gameObject.SetActive(false);
					}

					button.GetComponent<AchievementButton>().Quest = q;
		
					if (q.Complete)
					{
						button.transform.SetSiblingIndex(idx++);
					}
				}
			}
		}
		else if (change.To == "ShowRewards")
		{
			rewardsReceivedUI.title.text = "QS_QUEST_COMPLETE".Localise();
			rewardsReceivedUI.GenerateUI("quest");

			GameObject go = Instantiate(CelebrateEffect);
			go.transform.SetParent(transform, false);

			Singleton<ReceivedRewardsManager>.Instance.Clear("quest");
		}
		else if (change.To == "QuestDetails")
		{
			// The alpha is reset so that Update fades the new details in only after the reward
			// collection is ready.
			questDetailsCanvas.alpha = 0;

			// Remove any existing quest detail UI.
			foreach (Transform t in rewardsList)
			{
				Destroy(t.gameObject);
			}

			foreach (Transform t in objectiveList)
			{
				Destroy(t.gameObject);
			}

			// Populate the quest UI from the quest details.
			title.text = Quest.LocalisedQuestName;

			// If the icon is not blank load it, otherwise we use the default.
			Sprite s = Quest.Icon;

			// A quest without an icon keeps whatever sprite the icon image already has.
			if (s)
			{
				icon.sprite = s;
			}

			description.text = Quest.description.Localise();

			// Create UI buttons for each objective in the quest.
			foreach (ObjectiveBase o in Quest.GetComponents<ObjectiveBase>())
			{
				GameObject button = Instantiate(objectiveButton);
				button.transform.SetParent(objectiveList, false);

				ObjectiveBase objective_copy = o;

				// Objectives that have reached their quantity get a button with no click handler.
				if (o.Progress < o.quantity)
				{
					button.GetComponent<Button>().onClick.AddListener(() => SelectObjective(objective_copy));
				}

				button.GetComponent<ObjectiveButton>().Objective = o;
			}

			partyRequirement.text = Quest.GetPartyRequirementDesc();

			// Rewards of the same type are summed into one entry; two gold rewards of 50 and 25
			// give a single entry of 75. Crafting materials are summed per material instead of per
			// type.
			Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
			Dictionary<PreviewableCardReward, int> previewFeederRewards = new Dictionary<PreviewableCardReward, int>();
			Dictionary<PreviewableFeederCardReward, int> previewLevelRewards = new Dictionary<PreviewableFeederCardReward, int>();
			Dictionary<CraftingMaterial, int> craftingMaterialRewards = new Dictionary<CraftingMaterial, int>();

			foreach (Reward r in Quest.GetComponents<Reward>())
			{
				if (r.rewardType == Reward.RewardType.CraftingMaterial)
				{
					if (craftingMaterialRewards.ContainsKey(r.craftingMaterial))
					{
						craftingMaterialRewards[r.craftingMaterial] += r.GetReward();
					}
					else
					{
						craftingMaterialRewards.Add(r.craftingMaterial, r.GetReward());
					}
				}
				else
				{
					if (rewards.ContainsKey(r.rewardType))
					{
						rewards[r.rewardType] += r.GetReward();
					}
					else
					{
						rewards.Add(r.rewardType, r.GetReward());
					}
				}
			}

			foreach (PreviewableCardReward r in Quest.GetComponents<PreviewableCardReward>())
			{
				if (previewFeederRewards.ContainsKey(r))
				{
					previewFeederRewards[r] += r.quantity;
				}
				else
				{
					previewFeederRewards.Add(r, r.quantity);
				}
			}

			foreach (PreviewableFeederCardReward r in Quest.GetComponents<PreviewableFeederCardReward>())
			{
				if (previewLevelRewards.ContainsKey(r))
				{
					previewLevelRewards[r] += r.quantity;
				}
				else
				{
					previewLevelRewards.Add(r, r.quantity);
				}
			}

			List<CraftingMaterialReward> craftingMaterialRewardsToNotShowIndivdiually = new List<CraftingMaterialReward>();

			// Drop-rate rewards flagged dontShowIndividualMaterials are passed to the reward
			// collection as a list. The others add each possible material unless a fixed amount
			// for it already exists.
			foreach (CraftingMaterialReward reward in Quest.GetComponents<CraftingMaterialReward>())
			{
				// Collect list of things we don't want to show individual materials for
				// so that we can call the utility class with this information
				if (reward.dontShowIndividualMaterials)
				{
					craftingMaterialRewardsToNotShowIndivdiually.Add(reward);
				}
				else
				{
					foreach (DropRateBasedReward<CraftingMaterial>.DropRate dropRate in reward.dropRates)
					{
						if (!craftingMaterialRewards.ContainsKey(dropRate.reward))
						{
							craftingMaterialRewards.Add(dropRate.reward, -1); // -1 no show the number only show the icon for potential drops
						}
					}
				}
			}

			List<PreviewableCraftingMaterialReward> previewableCraftingMaterialRewards = Quest.GetComponents<PreviewableCraftingMaterialReward>().ToList();

			// The arguments are positional, and null fills the slots this view does not use, so
			// their order must match RewardCollection.Initialise.
			rewardCollection.Initialise(rewards, previewFeederRewards, null, null, previewLevelRewards, craftingMaterialRewards, null, previewableCraftingMaterialRewards, craftingMaterialRewardsToNotShowIndivdiually, null, false, true);
		}
		else if (change.To == "Inactive")
		{
			// Closing the screen clears the reward collection, the detail rows, the selection and
			// the quest buttons, so the next Activate rebuilds from current data.
			rewardCollection.Clear();

			foreach (Transform t in rewardsList)
			{
				Destroy(t.gameObject);
			}

			foreach (Transform t in objectiveList)
			{
				Destroy(t.gameObject);
			}

			Quest = null;

			foreach (Transform t in questList.transform)
			{
				Destroy(t.gameObject);
			}

			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CloseQuestScreen");
		}

		// Should we go back to the achievements tab?
		if (change.EventTrigger == "Activate" || change.EventTrigger == "Refresh")
		{
			// On Activate or Refresh, the screen returns to the achievement tab if it was showing
			// before, unless a regular quest is waiting to be claimed.
			bool unclaimedQuests = false;
			bool unclaimedAchievements = false;

			// Check for completed quests and achievements.
			foreach (Quest q in Singleton<QuestManager>.Instance.ActiveQuests)
			{
				if (q.Complete)
				{
					if (q.IsAchievement())
					{
						unclaimedAchievements = true; 
					}
					else if (q.IsRegularQuest())
					{
						unclaimedQuests = true;
					}
				}
			}

			// If quests are complete we will not show the achievements screen - otherwise return to
			// the achievement tab if it was showing.
			if (unclaimedQuests)
			{
				lastWasAchievements = false;
			}

			// For example, collecting an achievement sends Refresh. If that transition lands on
			// QuestList, lastWasAchievements is still true, so ToggleAchievements takes the player
			// back to the achievement tab.
			if (lastWasAchievements && SM.CurrentState != "AchievementList")
			{
				SM.SendEvent("ToggleAchievements");
			}
		}
	}

    // Switches to the quest details view.
    void SelectQuest(Quest q)
	{
		Quest = q;
		
		q.MarkAsSeen();
		SM.SendEvent("Details");
	}

	// Collect the rewards. This moves to the congrats screen.
	void CollectRewards(Quest q)
	{
		// Calls for incomplete quests are ignored, which makes the collect listener that every
		// quest button gets harmless.
		if (q.Complete)
		{
			if (q.rewardCollectTag != string.Empty)
			{
				rewardText.text = q.rewardCollectTag.Localise();
			}
			else
			{
				rewardText.text = string.Empty;
			}

			if (q.IsAchievement())
			{
				q.CollectRewards();

				// Clear rewards incase there were multiple achievements.
				Singleton<ReceivedRewardsManager>.Instance.Clear("quest");

				foreach (Transform t in achievementsList.transform)
				{
					AchievementButton button = t.GetComponent<AchievementButton>();
					// A celebration effect is placed at the collected achievement's row. The
					// effect keeps its own z so that only its screen x and y move.
					if (button && button.Quest.Id == q.Id)
					{
						GameObject go = Instantiate(CelebrateEffect);
						go.transform.SetParent(transform, false);

						Vector3 pos = button.transform.position;
						pos.z = go.transform.position.z;
						go.transform.position = pos;
					}
				}
				// Achievements skip the ShowRewards panel and rebuild the list through Refresh.
				SM.SendEvent("Refresh");
			}
			else if (q.IsRegularQuest())
			{
				// Fame is encoded as level plus 1, plus the fraction toward the next level. Level
				// 4 with 30 of 120 fame gives 5.25. The values from before and after collecting
				// let the rewards panel animate the bar between them.
				float previousFame = (float)(Singleton<Session>.Instance.Player.FameLevel + 1) + ((float)(Singleton<Session>.Instance.Player.Fame) / (float)Singleton<Session>.Instance.Player.FameToNextLevel);

				rewardsReceivedUI.previousFame = previousFame;

				q.CollectRewards();

				float newFame = (float)(Singleton<Session>.Instance.Player.FameLevel + 1) + ((float)(Singleton<Session>.Instance.Player.Fame) / (float)Singleton<Session>.Instance.Player.FameToNextLevel);

				rewardsReceivedUI.newFame = newFame;

				SM.SendEvent("ShowRewards");
			}
		}
	}

	// Switches to the objective view.
	void SelectObjective(ObjectiveBase o)
	{
		o.Go();
	}

	public void ShowChapterRewards()
	{
		// Submits the current chapter number as a stat before any early return, so it is sent even
		// when there are no chapter rewards to show.
		KongregateAPI.GetAPI().Stats.Submit("Chapter", Singleton<QuestManager>.Instance.CurrentChapterNumber);

		// Create the rewards panel but don't show it immediately. Add any non-quest rewards then show the panel.
		Dictionary<Reward.RewardType, int> rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string> { "chapter" });

		Dictionary<Card, int> cardRewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string> { "chapter" });

		Dictionary<FeederCard, int> levelCardRewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string> { "chapter" });
		Dictionary<CraftingMaterial, int> cmRewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string> { "chapter" });

		// If nothing is waiting under the chapter tag, no panel is created.
		if (rewards.Count == 0 && cardRewards.Count == 0 && levelCardRewards.Count == 0 && cmRewards.Count == 0)
			return;

		GameObject go = Instantiate(chapterRewardsPrefab);
		// The panel is parented to the FrontEnd canvas and recorded as its active rewards UI, not
		// placed inside this screen.
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);

		RewardCollection rewardCollection = go.GetComponentInChildren<RewardCollection>();
		Singleton<FrontEnd>.Instance.activeRewardsReceivedUI = go;

		rewardCollection.Clear();
		rewardCollection.Initialise(rewards, null, levelCardRewards, null, null, cmRewards, cardRewards, null, null, null, true, true, true);
		rewardCollection.Layout();

		// The reveal reuses the quest rewards panel's timing and audio, so both panels animate
		// alike.
		rewardCollection.Reveal(rewardsReceivedUI.RewardAppearTime, rewardsReceivedUI.PerRewardDelay, rewardsReceivedUI.RewardAudio, rewardCollection.transform, () => { });

		// The chapter rewards have already been read into the dictionaries above, so clearing the
		// tag here does not affect this panel.
		Singleton<ReceivedRewardsManager>.Instance.Clear("chapter");
		
		// On dismiss, the header is refreshed for the new chapter, the chapter intro is shown if
		// there is a current chapter, and the panel is destroyed.
		go.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() =>
		{
			SetChapterUIElements();

			if (Singleton<QuestManager>.Instance.CurrentChapter)
			{
				Singleton<QuestManager>.Instance.CurrentChapter.ShowIntro();
			}

			Destroy(go);
		});
	}

	void SetChapterUIElements()
	{
		// With no current chapter, the title shows a coming-soon text and the progress bar
		// container is hidden.
		if (Singleton<QuestManager>.Instance.CurrentChapter != null)
		{
			chapterTitle.gameObject.SetActive(true);
			chapterProgressContainer.SetActive(true);

			chapterProgress.fillAmount = Singleton<QuestManager>.Instance.CurrentChapterProgress;
			chapterTitle.text = Singleton<QuestManager>.Instance.CurrentChapter.chapterName.Localise();
			// Uses the same truncated percentage as SetChapterProgress, but sets the bar directly
			// without a tween.
			chapterProgressText.text = string.Format("QS_CHAPTER_PROGRESS".Localise(), (int)(Singleton<QuestManager>.Instance.CurrentChapterProgress * 100f));
		}
		else
		{
			chapterTitle.gameObject.SetActive(true);
			chapterTitle.text = "CHAPTER_NAME_COMING_SOON".Localise();
			chapterProgressContainer.SetActive(false);
		}
	}
}

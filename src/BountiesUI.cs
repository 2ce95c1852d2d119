/*
 * Drives the bounty board screen: it builds a card for each cleared, available and running bounty,
 * lets the player pick a team for one bounty, and shows the bonus-loot percentage that team earns.
 * ShowUI asks BountyManager to pull data and passes Open as the callback, which fills BountyList
 * with cards; choosing a card calls OpenBountyPanel, and team changes then flow through
 * HandleArchetypeAdded/Removed into the bonus totals. Update polls ActivationController each frame
 * to toggle panels and redraws the bonus meter only when BonusLootIsDirty is set. Dispatch sends a
 * begin_bounty command and, on the server response, rebuilds the whole list through ClearUI and
 * ShowUI.
 */
using static DungeonFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine;

public partial class BountiesUI : Singleton<BountiesUI>
{
	// Reward categories under which BountyManager files a bounty's guaranteed and bonus rewards
	// with ReceivedRewardsManager; the guaranteed one is also the rewarded-video placement.
	private const string GuaranteedRewardCategory = "bounties";
	private const string BonusRewardCategory = "bounties_bonus";

	public GameObject UI;
	public Button BackButton;
	public Button DimmerButton;
	public GameObject BountyScrollRect;
	public RectTransform BountyList;
	public GameObject BountyButtonPrefab;
	public GameObject ClearedBountiesButtonPrefab;
	/// <summary>A Bounty prefab that BountyButton copies as a placeholder before real data arrives.</summary>
	public GameObject BountyPrefab;
	public GameObject ChosenBounty;
	public RectTransform ChooseTeamPanel;
	public RectTransform ChooseTeamLayout;
	public Button DispatchButton;
	public Button MoreLootButton;
	public GameObject bonusLootOn;
	public GameObject BonusLootLevel;
	public Text BonusLootLevelText;
	public Text NewBountiesText;
	public Text NewBountiesTimerText;
	public GameObject GuaranteedRewardsReceivedUIPrefab;
	public GameObject BonusRewardsReceivedUIPrefab;
	public GameObject EmptyBonusRewardsReceivedUIPrefab;

	private ActivationController ActivationController;
	private List<GameObject> CurrentBountyCards;
	private List<Archetype> Archetypes;
	private bool BonusLootIsDirty;
	/// <summary>
	/// Total bonus shown in the meter: the summed hero-level boosts plus the elemental boost, plus
	/// the video bonus when the chosen bounty is in BountyIdsWithBonusVideoWatched.
	/// </summary>
	private int BonusLootPercentage;
	/// <summary>
	/// Running sum of each selected hero's level boost; HandleArchetypeRemoved subtracts the same
	/// per-hero amount.
	/// </summary>
	private int BonusLootLevelPercentage;
	/// <summary>
	/// Recomputed from the whole team on every change rather than accumulated.
	/// </summary>
	private int BonusLootElementalPercentage;

	public StateMachine StateMachine { get; private set; }

	public bool IsOpen { get; private set; }

	/// <summary>The bounty the last rewarded video was started for.</summary>
	public string BonusLootVideoBountyId { get; private set; }

	public BountiesUI() 
	{ 
		ActivationController = new ActivationController();
		// Starts dirty so the meter is drawn the first frame the team window is open.
		BonusLootIsDirty = true;
		CurrentBountyCards = new List<GameObject>();
	}

	protected override bool Persistent
	{
		get
		{
			return false;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		StateMachine = GetComponent<StateMachine>();
		Archetypes = new List<Archetype>();
		IsOpen = false;
	}

	public void MoreLoot()
	{
		BountyButton tempBountyButton = ChosenBounty.GetComponent<BountyButton>();
		if (tempBountyButton != null)
		{
			// The id is stored before the ad starts and stays readable through the public getter.
			BonusLootVideoBountyId = tempBountyButton.Info.Id;
		}
		Shop.Instance.GetComponent<Advertising>().ShowRewardedVideo(GuaranteedRewardCategory);
		Analytics.OnBountiesAdStarts();
	}

	public bool CanShowBonusLootButton()
	{
		if (PremiumTime.Instance.IsPremiumTimeEnabled())
		{
			return false;
		}
		string bountyId = null;
		BountyButton bounty = ChosenBounty.GetComponent<BountyButton>();
		if (bounty)
		{
			bountyId = bounty.BountyId;
		}
		// The button needs an available ad, an open team window, a chosen bounty and no video
		// already watched for that bounty; premium time hides it earlier.
		if (Shop.Instance.GetComponent<Advertising>().IsAvailable()
			&& FrontEnd.Instance.teamOrderWindow.IsOpen()
			&& bountyId != null
			&& !BountyManager.Instance.BountyIdsWithBonusVideoWatched.Contains(bountyId))
		{
			return true;
		}
		return false;
	}

	private void Start()
	{
		// Each registration pairs a GameObject with a predicate that ActivationController
		// evaluates on its Update to switch that object on or off.
		ActivationController.Add(ChooseTeamPanel.gameObject, () => { return (FrontEnd.Instance.teamOrderWindow.IsOpen()) ; });
		ActivationController.Add(BountyScrollRect, () => { return StateMachine.CurrentState == "Active" && !FrontEnd.Instance.teamOrderWindow.IsOpen() ; });
		ActivationController.Add(UI, () => { return StateMachine.CurrentState != "Inactive" && !CardOpeningUI.IsActive() ; }, true);
		ActivationController.Add(MoreLootButton.gameObject, () => { return CanShowBonusLootButton(); });
		ActivationController.Add(NewBountiesTimerText.gameObject, () => { return (BountyManager.Instance != null) && (BountyManager.Instance.TimeUntilNewBounties > 0) && Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BountyIntro>() == null; });
		ActivationController.Add(NewBountiesText.gameObject, () => { return (BountyManager.Instance != null) && (BountyManager.Instance.TimeUntilNewBounties > 0) && Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BountyIntro>() == null; });
		ActivationController.Add(bonusLootOn, () =>  { return (FrontEnd.Instance.teamOrderWindow.IsOpen()) && PremiumTime.Instance.IsPremiumTimeEnabled() ; } );

		LayoutGroup layout = BountyList.GetComponent<LayoutGroup>();
		if (layout)
		{
			RectTransform canvasRect = (RectTransform)FrontEnd.Instance.FrontEndCanvas.transform;
			// Pads the list relative to a 2048-wide canvas: a 2436-wide canvas adds (2436 - 2048)
			// / 2 = 194 to each side, and a narrower canvas makes the increment negative.
			int widthDifference = (int)((canvasRect.rect.width - 2048) / 2);
			layout.padding.left += widthDifference;
			layout.padding.right += widthDifference;
		}

		// Clearing first keeps Dispatch from being attached twice if listeners were already set.
		DispatchButton.onClick.RemoveAllListeners();
		DispatchButton.onClick.AddListener(Dispatch);
		BonusLootPercentage = 0;
		BonusLootElementalPercentage = 0;
		BonusLootLevelPercentage = 0;
		IsOpen = false;
	}

	private void Update()
	{
		bool oldActive = BountyScrollRect.activeInHierarchy;
		ActivationController.Update();

		// When the scroll view has just been switched on, the list is disabled and re-enabled so
		// its components receive OnDisable and OnEnable again.
		if (!oldActive && BountyScrollRect.activeInHierarchy)
		{
			BountyList.gameObject.SetActive(false);
			BountyList.gameObject.SetActive(true);
		}

		// The meter is redrawn only while the team window is open; otherwise the dirty flag waits
		// until it opens.
		if (BonusLootIsDirty && FrontEnd.Instance.teamOrderWindow.IsOpen())
		{
            UpdateBonusLoot();
            BonusLootIsDirty = false;
        }
 	}

	public void Back()
	{
		if (FrontEnd.Instance.teamOrderWindow.IsOpen())
		{
			FrontEnd.Instance.teamOrderWindow.Close();
		}
		else
		{
			// With no team window to close, the whole screen closes after a 0.25 second delay.
			Invoke("Close", 0.25f);
		}
	}

	public void ShowUI()
	{
		BountyManager.Instance.Pull(Open);
		Vector3 pos = BountyList.transform.position;
		// Resets the list's horizontal position to zero after requesting the data.
		pos.x = 0;
		BountyList.transform.position = pos;
	}

	public GameObject GetFirstBountyCard()
	{
		if (CurrentBountyCards != null)
		{
			// Returns null when Open built only the cleared-bounties card, since that card is not
			// added to CurrentBountyCards.
			return CurrentBountyCards.FirstOrDefault();
			
		}
		return null;
	}
	public void Open()
	{
		IsOpen = true;
		CurrentBountyCards.Clear();
		ResetBonusLoot();
		GetComponent<StateMachine>().SendEvent("Activate");

		if (BountyManager.Instance.HasAnyBountiesToShow)
		{
			var clearedBounties = new List<Bounty.ActiveBountyData>(BountyManager.Instance.ActiveBounties);
			// Keeps only active bounties with no remaining time, so clearedBounties holds the
			// finished ones; the list is a copy, so BountyManager's list is untouched here.
			clearedBounties.RemoveAll(x => { long remainingTime = 0; BountyManager.Instance.TryCalculateRemainingTime(x.bountyId, x.startTime, out remainingTime); return remainingTime > 0 ; });

			foreach (var clearedBounty in clearedBounties)
			{
				// Cards are added in three passes, giving the order finished bounties, then
				// available ones, then running ones.
				GameObject bounty = Instantiate(BountyButtonPrefab);
				bounty.transform.SetParent(BountyList.transform, false);
				CurrentBountyCards.Add(bounty);

				Bounty bountyData = ConfigResourceManager.Instance.GetResource<Bounty>(clearedBounty.bountyId);
				BountyButton bountyButton = bounty.GetComponent<BountyButton>();

				if (bountyButton)
				{
					long durationInSeconds = bountyData.Duration.TimeInSeconds;
					long finishTime = clearedBounty.startTime + durationInSeconds;
					long timeRemaining = finishTime - BountyManager.Instance.ServerTimeSeconds;
					// A finished bounty gets desaturation 0 and a running one 1, e.g. start 1000
					// with duration 600 at server time 1700 gives -100 remaining, so 0.
					bool oldComplete = timeRemaining <= 0;
					bountyButton.Initialise(bountyData, false);
					bountyButton.SetActive(clearedBounty.archetypeIds, timeRemaining, clearedBounty.bonusLootPercentage);

					UIDesaturate desaturate = bounty.GetComponentInChildren<UIDesaturate>();
					if (desaturate)
					{
						desaturate.SetDesaturation(oldComplete ? 0f : 1f);
					}
				}
			}

			foreach (Bounty availableBounty in BountyManager.Instance.AvailableBounties)
			{
				GameObject bounty = Instantiate(BountyButtonPrefab);
				bounty.transform.SetParent(BountyList.transform, false);
				CurrentBountyCards.Add(bounty);

				BountyButton bountyButton = bounty.GetComponent<BountyButton>();
				if (bountyButton)
				{
					bountyButton.Initialise(availableBounty, true);
				}
			}

			// Sorts BountyManager's own list in place, soonest-finishing first, so the running
			// cards below appear in that order.
			BountyManager.Instance.ActiveBounties.Sort((first, second) => {
				long firstCompletionTime = 0;
				long secondCompletionTime = 0;
				BountyManager.Instance.TryCalculateRemainingTime(first.bountyId, first.startTime, out firstCompletionTime);
				BountyManager.Instance.TryCalculateRemainingTime(second.bountyId, second.startTime, out secondCompletionTime);
				return firstCompletionTime.CompareTo(secondCompletionTime);
			});

			// Except is evaluated lazily in the loop, after the sort, and drops the finished
			// entries already shown above.
			var remainingBounties = BountyManager.Instance.ActiveBounties.Except(clearedBounties);
			foreach (var remainingBounty in remainingBounties)
			{
				GameObject bounty = Instantiate(BountyButtonPrefab);
				bounty.transform.SetParent(BountyList.transform, false);
				CurrentBountyCards.Add(bounty);

				Bounty bountyData = ConfigResourceManager.Instance.GetResource<Bounty>(remainingBounty.bountyId);
				BountyButton bountyButton = bounty.GetComponent<BountyButton>();

				if (bountyButton)
				{
					long durationInSeconds = bountyData.Duration.TimeInSeconds;
					long finishTime = remainingBounty.startTime + durationInSeconds;
					long timeRemaining = finishTime - BountyManager.Instance.ServerTimeSeconds;
					bool oldComplete = timeRemaining <= 0;
					bountyButton.Initialise(bountyData, false);
					bountyButton.SetActive(remainingBounty.archetypeIds, timeRemaining, remainingBounty.bonusLootPercentage);

					UIDesaturate desaturate = bounty.GetComponentInChildren<UIDesaturate>();
					if (desaturate)
					{
						desaturate.SetDesaturation(oldComplete ? 0f : 1f);
					}
				}
			}
		}
		else
		{
			// With nothing to show, a single countdown card is built instead of bounty cards.
			GameObject bounty = Instantiate(ClearedBountiesButtonPrefab);
			bounty.transform.SetParent(BountyList.transform, false);
			ClearedBountiesButton bountyButton = bounty.GetComponent<ClearedBountiesButton>();

			if (bountyButton)
			{
				bountyButton.Initialise(BountyManager.Instance.TimeUntilNewBounties);
			}
		}
	}

	public void Close()
	{
		// The team window is closed before the state machine goes back, then the world map is
		// notified and the cards are removed.
		FrontEnd.Instance.teamOrderWindow.Close();
		GetComponent<StateMachine>().SendEvent("Back");
		Singleton<WorldMap>.Instance.OnTavernTapped();
		ClearBountiesFromUI();
		ResetBonusLoot();
		IsOpen = false;
	}

	private void ClearBountiesFromUI()
	{
		for(int i=0; i< BountyList.transform.childCount; i++)
		{
			// Destroy takes effect at the end of the frame, so childCount stays stable while
			// looping, and DetachChildren then empties the list at once.
			Destroy(BountyList.transform.GetChild(i).gameObject);
		}
		BountyList.transform.DetachChildren();
	}

	private void ResetBonusLoot()
	{
		BonusLootPercentage = 0;
		BonusLootElementalPercentage = 0;
		BonusLootLevelPercentage = 0;
		// Marking dirty makes Update redraw the meter at zero the next time the team window is
		// open.
		BonusLootIsDirty = true;
	}

	public void OpenBountyPanel(Bounty Info)
	{
		ResetBonusLoot();
		Archetypes.Clear();

		BountyButton bountyInfo = ChosenBounty.GetComponent<BountyButton>();
		if (bountyInfo)
		{
			// The panel card is reinitialised with the chosen bounty so later bonus calls read its
			// Info.
			bountyInfo.Initialise(Info, false);
			if (PremiumTime.Instance.IsPremiumTimeEnabled())
			{
				// During premium time the bounty is marked as if its video were watched, so
				// AddBonusVideoPercentage grants the video bonus without an ad.
				BountyManager.Instance.BountyIdsWithBonusVideoWatched.Add(bountyInfo.Info.Id);
			}
		}

		// Runs after the reset so a previously watched video still counts for this bounty.
		AddBonusVideoPercentage();

		FrontEnd.Instance.teamOrderWindow.Show(EGameMode.Bounties, Info.NumberOfHeroesRequired, Session.Instance.Player.Archetypes, DispatchButton, ChooseTeamLayout);
	}

	public void UpdateBonusLoot()
	{
		// A total of 35 shows "35%" and fills the meter to 0.35.
		BonusLootLevelText.text = string.Format("{0}%",BonusLootPercentage.ToString());
		Image levelImage = BonusLootLevel.GetComponent<Image>();
		if (levelImage)
		{
			levelImage.fillAmount = BonusLootPercentage * 0.01f;
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Re-evaluates panel visibility right away instead of waiting for the next Update.
		ActivationController.Update();

		if (change.From == "Inactive")
		{
			// Leaving the Inactive state removes any leftover cards before Open adds new ones.
			foreach (Transform child in BountyList.transform)
			{
				Destroy(child.gameObject);
			}
		}
	}

	public bool IsArchetypeInTeam(Archetype archetype)
	{
		return Archetypes != null && Archetypes.Contains(archetype);
	}

	public void AddBonusVideoPercentage()
	{
		BountyButton bountyInfo = ChosenBounty.GetComponent<BountyButton>();
		if (bountyInfo != null && bountyInfo.Info != null)
		{
			var bounty = bountyInfo.Info;

			if (BountyManager.Instance.BountyIdsWithBonusVideoWatched.Contains(bounty.Id))
			{
				// Added on top of whatever total is already set, so callers must recompute or
				// reset the total first or the bonus is counted twice.
				BonusLootPercentage += (int)BountyLoot.Instance.BonusLootVideoPercentage;
			}

			BonusLootIsDirty = true;
		}
	}

	public void ClearArchetypes()
	{
		ResetBonusLoot();
		// Reset comes first so the video bonus is the only value left in the total, and Archetypes
		// is emptied to match.
		AddBonusVideoPercentage();
		Archetypes.Clear();
	}

	public void HandleArchetypeAdded(Archetype archetype)
	{
		Archetypes.Add(archetype);

		BountyButton bountyInfo = ChosenBounty.GetComponent<BountyButton>();
		if (bountyInfo != null && bountyInfo.Info != null)
		{
			var bounty = bountyInfo.Info;
			// For example, heroes with level boosts 5 and 10 give 15; an elemental boost of 20
			// makes 35, and with a video bonus of 25 the meter shows 60.
			BonusLootLevelPercentage += BountyManager.Instance.GetPercentageBoostForHeroLevel(archetype.Level);
			// The elemental boost depends on the whole team against the bounty's elements and
			// required hero count.
			BonusLootElementalPercentage = BountyManager.Instance.GetPercentageBoostForHeroElements(bounty.Elements, Archetypes, bounty.NumberOfHeroesRequired);
			BonusLootPercentage = BonusLootLevelPercentage + BonusLootElementalPercentage;

			AddBonusVideoPercentage();

			BonusLootIsDirty = true;
		}
	}

	public void HandleArchetypeRemoved(Archetype archetype)
	{

		// The hero leaves the list before the elemental boost is recomputed, so it no longer
		// counts.
		Archetypes.Remove(archetype);

		BountyButton bountyInfo = ChosenBounty.GetComponent<BountyButton>();
		if (bountyInfo != null && bountyInfo.Info != null)
		{
			var bounty = bountyInfo.Info;
			BonusLootLevelPercentage -= BountyManager.Instance.GetPercentageBoostForHeroLevel(archetype.Level);
			BonusLootElementalPercentage = BountyManager.Instance.GetPercentageBoostForHeroElements(bounty.Elements, Archetypes, bounty.NumberOfHeroesRequired);
			BonusLootPercentage = BonusLootLevelPercentage  + BonusLootElementalPercentage;

			AddBonusVideoPercentage();

			// The total is clamped at zero after the video bonus is added, while the level sum
			// itself is left as is.
			if (BonusLootPercentage < 0)
			{
				BonusLootPercentage = 0;
			}

			BonusLootIsDirty = true;
		}
	}

	public void Dispatch()
	{
		if (!FrontEnd.Instance.teamOrderWindow.IsOpen())        // Is this order window open.
		{
			return;
		}

		if (!FrontEnd.Instance.teamOrderWindow.HasCompleteTeam())
		{
			return;
		}

		
		// Collects the archetype ids of the selected team in their selection order for the server
		// request.
		var archetypes = FrontEnd.Instance.teamOrderWindow.SelectedTeam.Select(x => x.Archetype.Id).ToList();

		// Stays empty if the chosen card has no BountyButton.
		string bountyId = string.Empty;
		BountyButton chosenBounty = ChosenBounty.GetComponent<BountyButton>();
		if (chosenBounty)
		{
			bountyId = chosenBounty.BountyId;
		}

		var beginBountyData = new Bounty.BeginBountyData
		{
			bountyId = bountyId,
			archetypeIds = archetypes
		};

		// The connecting overlay stays until the response callback pops it.
		ConnectingUI.Instance.Push();

		CommandManager.Packet packet = new CommandManager.Packet();
		CommandManager.Command c1 = new CommandManager.Command { cmd = "begin_bounty" };
		c1.args.Add("begin_bounty_data", beginBountyData);
		packet.commands.Add(c1);

		// Runs on the server response: it closes the team window, rebuilds the board, schedules a
		// local notification for when the bounty's duration ends, and re-enables the dispatch
		// button.
		packet.validate = (commandResponse) =>
		{
			ConnectingUI.Instance.Pop();
			Debug.Log("Server response: " + commandResponse);
			FrontEnd.Instance.teamOrderWindow.Close();
			BountiesUI.Instance.ClearUI();
			BountiesUI.Instance.ShowUI();
			// The notification time is local now plus the bounty duration, e.g. a 3600 second
			// bounty notifies an hour after the response.
			NotificationManager.Instance.AddLocalNotification(chosenBounty.BountyId, "DAILY_LOGIN_BOUNTIES_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(chosenBounty.Info.Duration.TimeInSeconds));
			DispatchButton.enabled = true;
			Onboarding.OnboardingManager.Instance.SendEvent("Dispatch");
			QuestManager.Instance.OnBountyStarted(bountyId, FrontEnd.Instance.teamOrderWindow.Archetypes);
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
		// Disabled until the response arrives so the same team cannot be sent twice.
		DispatchButton.enabled = false;
		
	}

	public void ClearUI()
	{
		if(FrontEnd.Instance.teamOrderWindow.IsOpen())
		{
			// With the team window open, Back only closes that window and does not schedule Close.
			Back();
		}
		BountiesUI.Instance.ClearBountiesFromUI();
		BountiesUI.Instance.ResetBonusLoot();
	}

	public void UpdateRemainingDuration()
	{
		// Seconds are truncated to int and formatted as a TimeSpan, so 3725 seconds shows as
		// 01:02:05.
		TimeSpan timeSpan = new TimeSpan(0, 0, (int)BountyManager.Instance.TimeUntilNewBounties);
		NewBountiesTimerText.text = String.Format("{0:c}", timeSpan);
	}

	public void ShowRewards(List<RewardContainer> guaranteedRewards, List<RewardContainer> bonusRewards)
	{
		GameObject temp = Instantiate(GuaranteedRewardsReceivedUIPrefab);
		RewardsReceivedUI rewardsComponent = temp.GetComponent<RewardsReceivedUI>();
		if (rewardsComponent)
		{
			temp.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
			// The panel is built from rewards filed under the category in ReceivedRewardsManager,
			// and the list only decides which bonus prefab follows.
			rewardsComponent.GenerateUI(GuaranteedRewardCategory);
			rewardsComponent.SetupDismissButtons(() =>
			{
				// Dismissing the guaranteed panel clears its category and only then opens the
				// bonus panel, so the two panels appear one after another.
				ReceivedRewardsManager.Instance.Clear(GuaranteedRewardCategory);
				Destroy(rewardsComponent.gameObject);

				// An empty bonus list shows the empty-bonus prefab, which still runs GenerateUI on
				// the bonus category.
				GameObject temp2 = bonusRewards.Count > 0 ? Instantiate(BonusRewardsReceivedUIPrefab) : Instantiate(EmptyBonusRewardsReceivedUIPrefab);
				RewardsReceivedUI bonusRewardsComponent = temp2.GetComponent<RewardsReceivedUI>();
				if (bonusRewardsComponent)
				{
					temp2.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
					bonusRewardsComponent.GenerateUI(BonusRewardCategory);
					bonusRewardsComponent.SetupDismissButtons(() =>
					{
						// The board is rebuilt only once the bounty onboarding step is complete.
						if (Session.Instance.Player.HasCompletedOnboardingStep(BountyLoot.Instance.BountyOnboardingStep))
						{
							BountiesUI.Instance.ClearUI();
							BountiesUI.Instance.ShowUI();
						}

						ReceivedRewardsManager.Instance.Clear(BonusRewardCategory);
						Destroy(bonusRewardsComponent.gameObject);
					});
				}
			});
		}
	}

	public void ShowRewards(List<RewardContainer> rewards)
	{
		GameObject temp = Instantiate(GuaranteedRewardsReceivedUIPrefab);
		RewardsReceivedUI rewardsComponent = temp.GetComponent<RewardsReceivedUI>();
		if (rewardsComponent)
		{
			temp.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
			rewardsComponent.GenerateUI(GuaranteedRewardCategory);
			rewardsComponent.SetupDismissButtons(() =>
			{
				if (Session.Instance.Player.HasCompletedOnboardingStep(BountyLoot.Instance.BountyOnboardingStep))
				{
					BountiesUI.Instance.ClearUI();
					BountiesUI.Instance.ShowUI();
				}

				ReceivedRewardsManager.Instance.Clear(GuaranteedRewardCategory);
				Destroy(rewardsComponent.gameObject);
			});
			// The category is cleared right after the panel is built, and again when it is
			// dismissed.
			ReceivedRewardsManager.Instance.Clear(GuaranteedRewardCategory);
		}
	}

	public void ShowInfoMessage()
	{
		string localisationKey = string.Empty;
		if(PremiumTime.Instance.IsPremiumTimeEnabled())
		{
			// Premium time shows the text for bonus loot that is already on; otherwise the general
			// bonus loot info is shown.
			localisationKey = "BONUS_LOOT_ON_INFO_BUTTON";
		}
		else
		{
			localisationKey = "BONUS_LOOT_INFO_BUTTON";
		}

		// Queues a message with a single OK button.
		MessageBoxManager.Instance.Enqueue(localisationKey.Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
	}
}

/*
 * Drives the boss lair screens from a StateMachine. The public open and close methods send events
 * to SM, but only from the states each method allows. OnStateMachineStateChange reacts to each
 * transition by closing the team order window, zooming the map location and sending the onboarding
 * event. An activation table built in Start shows or hides each panel from the current state, and
 * it is re-run every frame and on every transition. Awake collects the BossLairUIElements that
 * RefreshCurrentScreen refreshes when persistence loads. isOnLanding remembers whether landing or
 * hero select was entered last, which decides what stays visible behind shared popups and where
 * Back leads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using Pathfinding.Serialization.JsonFx;
using Onboarding;
using TMPro;

public partial class BossLairUI : Singleton<BossLairUI>
{
	/// <summary>
	/// Each state check guards against a null SM, so it returns false instead of throwing before
	/// Awake has run.
	/// </summary>
	public bool IsNotEnoughKeysShowing { get { return SM != null && SM.CurrentState == STATE_NOT_ENOUGH_KEYS; } }
	public bool IsSecondWindShowing { get { return SM != null && SM.CurrentState == STATE_SECOND_WIND; } }
	public bool IsLandingScreenShowing { get { return SM != null && SM.CurrentState == STATE_LANDING; } }
	public bool HasSeenOnboarding { get { return OnboardingManager.Instance.HasCompleted(ONBOARDING_DIALOGUE); } }
	/// <summary>
	/// True in any state except inactive, including the popup states.
	/// </summary>
	public bool IsShowing { get { return SM != null && SM.CurrentState != STATE_INACTIVE; } }
	public bool CanShowBossVisual
	{
		get
		{
			// True only when no other overlay, shop, popup or menu is open and the lair is closed
			// or on boss is back, landing or hero select. MessageBoxManager, CardManagement,
			// PlayerProfileUI, EvolutionUI, GoldConversion and BossLairManager are used without
			// null checks, so they must exist when this is read.
			return (ProgressEvents.Instance == null || ProgressEvents.Instance.IsShowing() == false) &&
				MessageBoxManager.Instance.IsShowingMessage() == false &&
				passiveInfoPopup.gameObject.activeInHierarchy == false &&
				GoToRelevantDungeonUI.Instance == null &&
				(DailyQuestsUI.Instance == null || DailyQuestsUI.Instance.IsActive() == false) &&
				(Catacombs.Instance == null || Catacombs.Instance.IsShowingRewards == false) &&
				(ShopUI.Instance == null || Shop.Instance.SM.CurrentState != "ShopOpen") &&
				(SpecialOfferController.Instance == null || SpecialOfferController.Instance.IsActive() == false) &&
				(SubscriptionUI.Instance == null || SubscriptionUI.Instance.IsActive() == false) &&
				(ShopUI.Instance == null || ShopUI.Instance.gachaBoxUI == null || ShopUI.Instance.gachaBoxUI.IsOpen() == false) &&
				CardManagement.Instance.SM.CurrentState == STATE_INACTIVE && PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState == STATE_INACTIVE && EvolutionUI.Instance.SM.CurrentState == STATE_INACTIVE &&
				(Settings.Instance == null || Settings.Instance.SM.CurrentState == STATE_INACTIVE) &&
				GoldConversion.Instance.IsOpen() == false &&
				(TavernUI.Instance == null || TavernUI.Instance.SM.CurrentState == STATE_INACTIVE) &&
				(BountiesUI.Instance == null || BountiesUI.Instance.StateMachine.CurrentState == STATE_INACTIVE) &&
				BossLairManager.Instance.IsShowingRewardsUI == false &&
				(SM == null || SM.CurrentState == STATE_BOSS_IS_BACK || SM.CurrentState == STATE_LANDING || SM.CurrentState == STATE_HERO_SELECT);
		}
	}
	protected override bool Persistent { get { return false; } }

	protected override void Awake()
	{
		base.Awake();

		SM = GetComponent<StateMachine>();

		// Passing true includes inactive children, so elements inside hidden panels are collected
		// as well.
		List<BossLairUIElement> uiElementsList = new List<BossLairUIElement>();
		uiElementsList.AddRange(GetComponentsInChildren<BossLairUIElement>(true));

		// Elements under rootUIs sit outside this object's hierarchy, so they are gathered
		// separately.
		for (int i = 0; i < rootUIs.Length; ++i)
		{
			uiElementsList.AddRange(rootUIs[i].GetComponentsInChildren<BossLairUIElement>(true));
		}

		uiElements = uiElementsList.ToArray();
		// The handler is static, so OnDestroy removes it to stop a destroyed instance from being
		// called.
		BossLairManager.OnPersistanceLoaded += RefreshCurrentScreen;
	}

	protected override void OnDestroy()
	{
		BossLairManager.OnPersistanceLoaded -= RefreshCurrentScreen;

		base.OnDestroy();
	}

	private void Start ()
	{
		// Each entry pairs a GameObject with a condition over the current state. uiRoot also stays
		// hidden while CardOpeningUI is active.
		activation.Add(uiRoot,					() => { return SM.CurrentState != STATE_INACTIVE && CardOpeningUI.IsActive() == false; });
		activation.Add(bossIsBackRoot,			() => { return SM.CurrentState == STATE_BOSS_IS_BACK; });
		activation.Add(landingScreen.gameObject, () => {
			// The landing screen appears only after the onboarding dialogue has been completed.
			return HasSeenOnboarding &&
				(SM.CurrentState == STATE_LANDING || SM.CurrentState == STATE_SELECT_DUNGEON || SM.CurrentState == STATE_BUY_CARD_OFFER ||
					// Allow the associated UI parts to display for longer while transitioning states
					(isOnLanding && (SM.CurrentState == STATE_NOT_ENOUGH_KEYS || SM.CurrentState == STATE_SECOND_WIND || SM.CurrentState == STATE_BOSS_LAIR_INFO || SM.CurrentState == STATE_DAMAGE_LEADERBOARD || SM.CurrentState == STATE_MILESTONE_REWARDS)));
		});
		activation.Add(heroSelectScreen.gameObject, () => {
			// This mirrors the landing rule: shared popups keep the hero select screen behind them
			// when isOnLanding is false.
			return (SM.CurrentState == STATE_HERO_SELECT ||
					SM.CurrentState == STATE_GUILD_MEMBER_SELECT ||
					SM.CurrentState == STATE_GUILD_HERO_SELECT ||
					// Allow the associated UI parts to display for longer while transitioning states
					(!isOnLanding && (SM.CurrentState == STATE_NOT_ENOUGH_KEYS || SM.CurrentState == STATE_PUSH_HERO || SM.CurrentState == STATE_BOSS_LAIR_INFO || SM.CurrentState == STATE_DAMAGE_LEADERBOARD || SM.CurrentState == STATE_MILESTONE_REWARDS)));
		});
		activation.Add(cardOfferPopup.gameObject, () => { return SM.CurrentState == STATE_BUY_CARD_OFFER; });
		activation.Add(pushHeroPopup.gameObject, () => { return SM.CurrentState == STATE_PUSH_HERO; });
		activation.Add(guildMemberSelectPopup.gameObject, () => { return SM.CurrentState == STATE_GUILD_MEMBER_SELECT; });
		activation.Add(guildHeroSelectPopup.gameObject, () => { return SM.CurrentState == STATE_GUILD_HERO_SELECT; });
		activation.Add(notEnoughKeysPopup.gameObject, () => { return SM.CurrentState == STATE_NOT_ENOUGH_KEYS; });
		activation.Add(secondWindPopup.gameObject, () => { return SM.CurrentState == STATE_SECOND_WIND; });
		activation.Add(infoPopup.gameObject, () => { return SM.CurrentState == STATE_BOSS_LAIR_INFO; });
		activation.Add(damageLeaderboardScreen.gameObject, () => { return SM.CurrentState == STATE_DAMAGE_LEADERBOARD; });
		// The bar follows the two main screens rather than a state, so it shows whenever either of
		// them is active.
		activation.Add(topButtonBar.gameObject, () => { return landingScreen.gameObject.activeInHierarchy || heroSelectScreen.gameObject.activeInHierarchy; });

		// Hook up back buttons
		for (int i = 0; i < backBtns.Length; ++i)
		{
			// Unassigned slots in backBtns are skipped rather than throwing.
			if (backBtns[i] == null) { continue; }

			backBtns[i].onClick.AddListener(() => { OnBackPressed(); });
		}
	}

	private void Update()
	{
		activation.Update();

		if (!uiRoot.activeInHierarchy) { return; }
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Applying visibility first means the panels already match the new state before the
		// handling below runs.
		activation.Update();

		if (change.To == STATE_LANDING)
		{
			isOnLanding = true;

			if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
			}

			// Check if we should automatically display the rewards UI because it hasn't been seen before
			if (BossLairManager.Instance.ShouldDisplayRewardsFirst)
			{
				SM.SendEvent("ShowRewards");
				// The flag is cleared after the event is sent, so the rewards open automatically
				// only once.
				BossLairManager.Instance.ShouldDisplayRewardsFirst = false;
			}
		}

		if (change.To == STATE_HERO_SELECT)
		{
			isOnLanding = false;
		}

		if (change.To == STATE_MILESTONE_REWARDS)
		{
			BossLairManager.Instance.ActivateRewardsUI();
		}

		// This runs whenever the lair leaves the inactive state, in other words when it opens.
		if (change.From == STATE_INACTIVE)
		{
			// Don't let the dialogue display if the catacombs are active, in case the player leaves without pressing x to close the catacombs
			if (CatacombsUI.Instance == null || CatacombsUI.Instance.SM.CurrentState == STATE_INACTIVE)
			{
				OnboardingManager.Instance.SendEvent(ONBOARDING_DIALOGUE);

				// Zoom in on the map location
				MapLocation location = WorldMap.Instance.mapLocations.Find((x) => x.location == FrontEnd.MapLocation.BossLair);

				if(location)
					location.ZoomIn();
			}
		}

		// A transition with an empty From is ignored, so only leaving a real state triggers this
		// cleanup.
		if (change.To == STATE_INACTIVE && change.From != String.Empty)
		{
			// Leaving from the landing screen keeps the team order window open.
			if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && change.From != STATE_LANDING)
			{
				// Don't close the team order window if the player has left the UI from the setup party screen in the catacombs - in that case we want to stay in the boss lair
				if (CatacombsUI.Instance == null || CatacombsUI.Instance.SM.CurrentState != "SetupParty")
				{
					Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
				}
			}

			if (change.From != STATE_HERO_SELECT)
			{
				// The cached guild hero survives only when the lair is left from hero select.
				BossLairManager.Instance.ClearCachedGuildHero();
			}

			// Don't zoom the map location out if the catacombs are now active
			if (CatacombsUI.Instance == null || CatacombsUI.Instance.SM.CurrentState == STATE_INACTIVE)
			{
				// Zoom out of the map location
				MapLocation location = WorldMap.Instance.mapLocations.Find((x) => x.location == FrontEnd.MapLocation.BossLair);

				if (location)
					location.ZoomOut(false);
			}
		}
	}

	public void OpenUI()
	{
		// Opening is ignored unless the lair is closed, so repeated calls send Activate only once.
		if (SM.CurrentState != STATE_INACTIVE) { return; }

		SM.SendEvent("Activate");
		OnboardingManager.Instance.SendEvent(ONBOARDING_DIALOGUE);
	}

	public void OpenBossIsBackUI()
	{
		if (SM.CurrentState != STATE_INACTIVE) { return; }
		SM.SendEvent("Appeared");
	}

	public void OpenPushHeroUI(Archetype archToShow, int slotIdx = -1)
	{
		// The push hero popup can only be opened from hero select. The static fields are set
		// before the event so the popup reads them when it refreshes.
		if (SM.CurrentState != STATE_HERO_SELECT) { return; }

		BossLairPushHeroPopup.archToShow = archToShow;
		BossLairPushHeroPopup.slotIdx = slotIdx;

		// Refresh keeps the state machine on hero select and re-runs its transition.
		SM.SendEvent("Refresh");
	}

	public void OpenPassiveInfoUI(ArchetypeAbilityPerformer passiveAbility)
	{
		// The static ability is prepared before SetActive, so the popup sees it when it enables.
		BossLairPassiveInfoPopup.abilityToShow = BossLairManager.Instance.GetPreppedPassive(passiveAbility);
		passiveInfoPopup.gameObject.SetActive(true);
	}

	public void OpenNotEnoughKeysUI(int slotIdx = -1, Archetype archToPlace = null)
	{
		// Allowed from hero select or landing; slotIdx -1 and a null archetype mean no particular
		// slot or hero is targeted.
		if (SM.CurrentState != STATE_HERO_SELECT && SM.CurrentState != STATE_LANDING) { return; }

		BossLairNotEnoughKeysPopup.archToPlace = archToPlace;
		BossLairNotEnoughKeysPopup.slotIdx = slotIdx;
		SM.SendEvent("NotEnoughKeys");
	}

	public void ShowNoMonstersInfoPopup()
	{
		// The message text is passed as a function, so the next event time is read when the
		// message is built, not when it is queued.
		MessageBoxManager.Instance.Enqueue(
			() => String.Format("BOSS_LAIR_NO_MONSTERS".Localise(), BossLairManager.Instance.NextBossEventTimeString),
			true,
			new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
			predicate: () => { return BossLairManager.Instance.IsBossLairAccessible; });
	}

	public void CloseUI()
	{
		if (SM.CurrentState == STATE_INACTIVE) { return; }

		SM.SendEvent("Deactivate");
	}

	public void OnBackPressed()
	{
		// On the hero select side, these popups return to the team screen through ChooseTeam.
		// Every other case, including second wind and push hero, sends Back.
		if (!isOnLanding && (SM.CurrentState == STATE_NOT_ENOUGH_KEYS || SM.CurrentState == STATE_BOSS_LAIR_INFO || SM.CurrentState == STATE_DAMAGE_LEADERBOARD || SM.CurrentState == STATE_MILESTONE_REWARDS))
		{
			SM.SendEvent("ChooseTeam");
		}
		else
		{
			SM.SendEvent("Back");
		}
	}

	public void RefreshCurrentScreen()
	{
		for (int i = 0; i < uiElements.Length; ++i)
		{
			// Only visible elements are refreshed here; hidden ones refresh themselves in OnEnable
			// when they next appear.
			if (uiElements[i].gameObject.activeInHierarchy)
			{
				uiElements[i].Refresh();
			}
		}
	}
}

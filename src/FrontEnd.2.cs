/*
 * Builds and drives the main map front end. Start wires each side button, badge and window to a
 * visibility condition in the ActivationController, and hooks click handlers onto the side
 * buttons. It then reads the state left in DungeonFlow by the last run (game mode, dungeon
 * sequence and the open-after-return flags) to pick the map entry and any result screen, and
 * clears that state so it acts only once. After that it asks each feature manager to pull fresh
 * data. Update drives the controller every frame and refreshes timer and badge texts, and
 * OnLocationTapped turns a tapped map location into the matching screen or an explanatory message
 * box.
 */
using Onboarding;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;

public partial class FrontEnd : Singleton<FrontEnd>
{
	public FrontEnd()
	{
		// Created in the instance constructor, so the controller exists before Awake and Start
		// register anything with it.
		activation = new ActivationController();
	}

	static FrontEnd()
	{
		// Runs once when the type is first used. Start clears the flag on its first run, so it
		// stays false for any later FrontEnd.
		preloadAds = true;
	}

	public GameObject activeRewardsReceivedUI { get; set; }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

	public DungeonSequence DungeonSequence
	{
		get { return dungeonSequence; }
		set { dungeonSequence = value; }
	}

	public void StartDungeonCrawl()
	{
			// Sends the event to the dungeons state machine. CanShowSideButtons hides the side
			// buttons whenever that machine is in any state other than "Inactive".
			dungeons.SendEvent("Deactivate");
	}

	protected override void Awake()
	{
		base.Awake();

        // Update only starts social authentication once this flag and Session's
        // ShouldAuthenticateSocialUser are both true.
        ReadyToAuthenticate = false;
    }

	#region Start
	private void Start()
	{
		// Sent before any registration or early return, so onboarding steps always get the event
		// even when Start stops early below.
		Onboarding.OnboardingManager.Instance.SendEventToAll("Map");

		// Each Add pairs a UI object with a condition delegate. The controller runs these
		// conditions from Update through activation.Update(), so they read live state rather than
		// the state at Start.
		activation.Add(iPhoneX, () => CanShowiPhoneX(), false);
		if (Session.Instance.iPhoneX)
		{
			// Insets the left and right layers and the onboarding layer by the session's
			// horizontal spacer. The daily quests button's bottom offset is moved by the status
			// bar value, and its horizontal offset is kept.
			iPhoneXLeft.offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0f);
			iPhoneXRight.offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0f);
			RectTransform dailyQuestsRect = dailyQuestsSideButton.GetComponent<RectTransform>();
			dailyQuestsRect.offsetMin = new Vector2(dailyQuestsRect.offsetMin.x, Session.Instance.iPhoneXStatusBar);
			OnboardingUILayer.GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0f);
			OnboardingUILayer.GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0f);
		}

		activation.Add(mailBoxSideButton, () => CanShowSideButtons() && MailBoxUI.Instance && MailBoxUI.Instance.IsValidToShow(), true);
		activation.Add(inventorySideButton, () => CanShowSideButtons(), true);
		activation.Add(heroesSideButton, () => CanShowSideButtons() && !HideHeroManagement, true);
		activation.Add(heroManagementAlert, () => ShouldShowHeroUpgradeAlert(), false);
		activation.Add(cardManagementButton, () => CanShowSideButtons() && !HideDeckManagement, true);
		activation.Add(cardManagementAlert, () => ShouldShowCardUpgradeAlert(), false);
		activation.Add(missionsSideButton, () => CanShowSideButtons(), true);
		activation.Add(missionsBadge, () => QuestManager.Instance.HasRegularRewardToCollect(), false);
		activation.Add(cardShopSideButton, () => CanShowSideButtons(), true);
		activation.Add(specialOfferSideButton, () => CanShowSideButtons() && Shop.Instance.ShouldShowSideButton(), true);
		activation.Add(guildWarsSideButton, () => CanShowSideButtons() && GuildWarController.Instance.ShouldShowGuildWarsSideButton(), true);
		activation.Add(dailyQuestsSideButton, () => CanShowSideButtons() && DailyQuests.Instance.IsActive(), false);
		activation.Add(dailyQuestsAlert, () => DailyQuests.Instance != null && DailyQuests.Instance.IsActive() &&
			(DailyQuests.Instance.ThereAreNewQuests() || DailyQuests.Instance.ThereAreRewardsToCollect()), false);
		// The header is hidden while cards are opening, while the gacha box asks for it to be
		// hidden, or while the guild or guild war UI is active. The null checks let the header
		// show when those UIs do not exist.
		activation.Add(header, () => !CardOpeningUI.IsActive() &&
			(!ShopUI.Instance || !ShopUI.Instance.gachaBoxUI.ShouldHideHeader()) &&
			(!GuildUI.Instance || !GuildUI.Instance.IsActive()) &&
			!(GuildWarUI.Instance && GuildWarUI.Instance.IsActive()), false);
		activation.Add(shopBadge, () => Shop.Instance.FreeCardPackAvailableToClaim(), false);
		activation.Add(teamOrderWindow.gameObject, () => ShouldShowTeamOrderWindow(), false);
		activation.Add(gameModeWindows, () => !CardManagement.Instance.IsOpen() && !EvolutionUI.Instance.IsActive(), false);

		// The search includes inactive children (true), so the handler is attached even if the
		// button starts hidden. Only the first Button found gets the listener, and a side button
		// with no Button is left without one.
		Button[] buttons = cardShopSideButton.GetComponentsInChildren<Button>(true);
		if (buttons.Length > 0)
			buttons[0].onClick.AddListener(() => Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "main_area"));

		buttons = specialOfferSideButton.GetComponentsInChildren<Button>(true);
		if (buttons.Length > 0)
			buttons[0].onClick.AddListener(() => Shop.Instance.ShowSpecialOffersTab());

		buttons = calendarLoginSideButton.GetComponentsInChildren<Button>(true);
		if (buttons.Length > 0)
			buttons[0].onClick.AddListener(() => DailyLogin.Instance.ForceShowLoginCalendar());

		buttons = guildWarsSideButton.GetComponentsInChildren<Button>(true);
		if (buttons.Length > 0)
			buttons[0].onClick.AddListener(() => GuildWarController.Instance.ShowBattlelog());

		buttons = dailyQuestsSideButton.GetComponentsInChildren<Button>(true);
		if (buttons.Length > 0)
			buttons[0].onClick.AddListener(() => DailyQuests.Instance.ShowUI());

		// While the ElementalFirstDungeon onboarding step exists, Start ends here. Quest
		// collection, map entry, data pulls, music and all result screens below are skipped.
		if (Onboarding.OnboardingManager.Instance.GetStep<ElementalFirstDungeon>() != null)
			return;

		if (QuestUI.Instance && QuestUI.Instance.ShouldForceCollection())
			QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");

		if (Challenges.Instance != null && Challenges.Instance.IsUnlocked())
		{
			if (Challenges.Instance.ActiveChallenge != null)
				Challenges.Instance.ActiveChallenge.InstantiateBuilding();
			Challenges.Instance.Pull(null);
		}

		// An active onboarding step that implements IDisableMapItems makes the map open in Invalid
		// mode with no sequence, whatever the last run was.
		IDisableMapItems disableMapItems = Onboarding.OnboardingManager.Instance.GetStep(typeof(IDisableMapItems)) as IDisableMapItems;
		if (disableMapItems == null)
		{
			if (DungeonFlow.Instance &&
				(DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Invalid))
			{
				// After a campaign run, or with no mode set, the stored sequence is handed to the
				// map and then reset. A later Start therefore does not replay the same return.
				WorldMap.Instance.OnEnterMap(DungeonFlow.Instance.GameMode, DungeonFlow.Instance.DungeonSequence);
				DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
				DungeonFlow.Instance.DungeonSequence = null;
			}
			else
			{
				// For any other mode, such as Pit or Catacombs, the map gets that mode but no
				// sequence. The mode is kept so the feature blocks below can still react to it.
				WorldMap.Instance.OnEnterMap(DungeonFlow.Instance.GameMode, null);
			}
		}
		else
		{
			WorldMap.Instance.OnEnterMap(DungeonFlow.EGameMode.Invalid, null);
		}

		// Only the first true flag acts, in the order card upgrade, team upgrade, guild wars
		// gacha. The gacha is deferred to the Shop block below so that it opens after the other
		// pulls. All three flags are then cleared so each request fires once.
		bool openGuildWarsGacha = false;
		if (DungeonFlow.Instance.OpenCardUpgrade)
			CardManagement.Instance.Open();
		else if (DungeonFlow.Instance.OpenTeamUpgrade)
			TavernUI.Instance.OpenUpgradeScreen(null);
		else if (DungeonFlow.Instance.OpenGuildWarsGacha)
			openGuildWarsGacha = true;

		DungeonFlow.Instance.OpenCardUpgrade = false;
		DungeonFlow.Instance.OpenTeamUpgrade = false;
		DungeonFlow.Instance.OpenGuildWarsGacha = false;

		Session.Instance.Player.PullStamina(null);
		Session.Instance.Player.PullMissions(null);
		Session.Instance.Player.PullRateGame();

		// Submits the player's FameLevel plus one as a stat. The same plus one is used wherever a
		// fame level is shown in this file.
		KongregateAPI.GetAPI().Stats.Submit("FameLevel", Session.Instance.Player.FameLevel + 1);
		KongregateAPI.GetAPI().Stats.Submit("Chapter", QuestManager.Instance.CurrentChapterNumber);

		MailBoxUI.Instance.Pull();
		GuildController.Instance.ClearDuelPlayers();
		GuildController.Instance.Pull(null, false);

		Onboarding.OnboardingManager.Instance.SendEvent("MapFromLoad");

		if (MusicManager.Instance)
			MusicManager.Instance.PlayMusic(MusicManager.MusicType.Map, true, 0f);

		if (Pit.Instance)
		{
			// After an arena run, the result screen is sent to the PitUI state machine from the
			// Pull callback, so it is shown against fresh data. If the player quit, only the mode
			// is reset. In both cases the mode is cleared so the blocks below do not match it.
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
			{
				if (!Pit.Instance.Quit)
				{
					if (DungeonFlow.Instance.Success)
						Pit.Instance.Pull(() => PitUI.Instance.GetComponent<StateMachine>().SendEvent("Victory"));
					else
						Pit.Instance.Pull(() => PitUI.Instance.GetComponent<StateMachine>().SendEvent("Defeat"));
				}
				DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
			}
			else
			{
				Pit.Instance.Pull(null);
			}
		}

		if (Catacombs.Instance)
		{
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
			{
				// Returning from the tower opens its UI with rewards shown first, in place of a
				// plain pull.
				Catacombs.Instance.ShouldDisplayRewardsFirst = true;
				Catacombs.Instance.ActivateUI(-1);
				DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
			}
			else
			{
				Catacombs.Instance.Pull(null);
			}
		}

		if (BossLairManager.Instance != null)
		{
			// Rewards are shown first only when both the mode and the manager's flag say so.
			// Otherwise the boss-is-back notice is preferred over a plain pull.
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.BossLair && BossLairManager.Instance.ShouldDisplayRewardsFirst)
			{
				BossLairManager.Instance.ActivateUI();
				DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
			}
			else if (BossLairManager.Instance.ShouldShowBossIsBackUI)
			{
				BossLairManager.Instance.ShowBossIsBackUI();
			}
			else
			{
				BossLairManager.Instance.Pull(null);
			}
			// Cleared on every map load whenever the manager exists, whichever branch ran.
			BossLairManager.Instance.HasBossCooldownBeenReduced = false;
		}

		if (Shop.Instance != null)
		{
			// The deferred guild wars gacha request opens the WarBox shop in place of the usual
			// pull with a periodic offer presentation.
			if (openGuildWarsGacha)
				Shop.Instance.OpenShop(ShopUI.ShopContentFilter.WarBox, "guild_war");
			else
				Shop.Instance.Pull(Shop.Instance.PresentPeriodicOffer, false);
		}

		if (GoldConversion.Instance != null)
			GoldConversion.Instance.Pull(null);

		if (GuildController.Instance && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel)
			OnLocationTapped(6);

		if (GuildWarController.Instance)
		{
			// After a guild war battle the battle log is shown. Otherwise announcements are pulled
			// only once the guild feature is unlocked.
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
				GuildWarController.Instance.ShowBattlelog();
			else if (GuildController.Instance.IsUnlocked())
				GuildWarController.Instance.Pull(GuildWarController.Instance.PresentPeriodicAnnouncement, false);
		}

		if (BountyManager.Instance != null)
			BountyManager.Instance.Pull(null);

		if (DailyQuests.Instance != null && DailyQuests.Instance.ShouldShowDailyQuests())
			DailyQuests.Instance.ShowUI();

		ProgressEvents.Instance.Show();
		Session.Instance.CheckForSocialAccountProgress();

		if (preloadAds)
			preloadAds = false;

		// Guarded so that, once KongIdAdded is set, later Start runs skip setting the player id.
		if (!KongIdAdded)
		{
			Session.Instance.SetKongregatePlayerId();
			KongIdAdded = true;
		}
    }
    private void Update()
    {
		// GameObject.Find runs every frame until the object is found, then the cached reference is
		// kept.
		if (this.WorldMapObjects == null) 
		  this.WorldMapObjects = GameObject.Find ("WorldMap_All");

        activation.Update();

		if (Session.Instance.ShouldAuthenticateSocialUser == true && this.ReadyToAuthenticate == true)
		{
			// The session flag is consumed before the check, so a single request leads to at most
			// one Authenticate call.
			Session.Instance.ShouldAuthenticateSocialUser = false;
			if (ShouldTryToAuthenticate() == true)
			{
				Social.localUser.Authenticate(ProcessAuthentication);
			}
		}

		// The texts are refreshed only while the objects are visible in the hierarchy, so the shop
		// is not queried for hidden elements.
		if(this.specialOfferTimeLeft.gameObject.activeInHierarchy)
		{
			this.specialOfferTimeLeft.text = Shop.Instance.GetTimedSpecialOfferRemainingTime();
		}

		if(this.specialOfferSideButtonImage.gameObject.activeInHierarchy)
		{
			this.specialOfferSideButtonImage.sprite = Shop.Instance.GetSpecialOfferSideButton();
		}

		// Written every frame, even while the card alert is hidden. That alert shows when this
		// same count is above zero.
		this.cardManagementAlertAmount.text = Session.Instance.Player.FeederCards.Count.ToString();
		
		if (this.guildWarsSideButton.gameObject.activeInHierarchy &&
			GuildWarController.Instance.GuildWarEventToAnnounce != null &&
			GuildWarController.Instance.SecondsToEventStart >= 0)
		{
			// Seconds are turned into a TimeSpan for formatting. For example, 3725 seconds format
			// as 01:02:05 inside the localised text.
			TimeSpan rewardTimeSpan = new TimeSpan(0, 0, GuildWarController.Instance.SecondsToEventStart);
			this.guildWarsButtonTitle.text = string.Format("GW_WARS_START".Localise(), rewardTimeSpan);
		}

		if(DailyQuests.Instance != null && DailyQuests.Instance.IsActive())
		{
			// The cast truncates fractional seconds. For example, 90.7 becomes 90, which prints as
			// 00:01:30.
			TimeSpan timeSpan = new TimeSpan(0, 0, (int)DailyQuests.Instance.secondsToNextDailyQuests);
			this.dailyQuestsTimer.text = string.Format("{0}", timeSpan);
		}

    }
    #endregion

    #region ActivationController
    /// <summary>
    /// Returns true as soon as any ability of any owned archetype can be acted on. A locked ability
    /// (Level -1) counts when its archetype has reached unlockLevel and enough crafting material is
    /// held for the unlock cost. Otherwise an ability counts when it is below LevelCap and the
    /// material covers GetUpgradeMaterialCost(). For example, with unlockLevel 4, archetype level
    /// 5, material 10 and cost 8, the alert is set and both loops break.
    /// </summary>
    bool ShouldShowHeroUpgradeAlert()
    {
        List<Archetype> allArchetypes = Session.Instance.Player.Archetypes;
        bool alert = false;
        for (int i = 0; i < allArchetypes.Count; i++)
        {
            List<ArchetypeAbility> abilities = allArchetypes[i].Abilities;
            for (int j = 0; j < abilities.Count; j++)
            {
                ArchetypeAbility ability = abilities[j];
                if (ability.Level == -1 && ability.unlockLevel <= ability.Archetype.Level && Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.unlockMaterialCost)
                {
                    alert = true;
                }
                else if (ability.Level < ability.LevelCap && Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.GetUpgradeMaterialCost())
                {
                    alert = true;
                }

                if (alert == true)
                    break;
            }

            if (alert == true)
                break;
        }
        return alert;
    }

    bool ShouldShowCardUpgradeAlert()
    {
        if (Session.Instance.Player.FeederCards.Count > 0)
            return true;

        return false;
    }

    /// <summary>
    /// Shows the side inset layer only when Session.Instance.iPhoneX is set and no card opening,
    /// gacha reward or letterbox is on screen.
    /// </summary>
    bool CanShowiPhoneX()
    {
        if (!Session.Instance.iPhoneX)
            return false;

        if (CardOpeningUI.IsActive())
            return false;

        if (ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward())
            return false;

        if (LetterBox.Instance && !LetterBox.Instance.IsFullyOff())
            return false;

        return true;
    }

    /// <summary>
    /// Every listed screen must be closed for side buttons to show. A full-screen feature counts as
    /// closed when its state machine reports "Inactive", and the check also fails while the bounty
    /// intro pulses the board or a challenge waits for onboarding.
    /// </summary>
    bool CanShowSideButtons()
    {
        if (CardOpeningUI.IsActive())
            return false;

        if (ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward())
            return false;

        if (dungeons && dungeons.CurrentState != "Inactive")
            return false;

        if (TavernUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            return false;

        if (PitUI.IsActive())
            return false;

        if (CatacombsUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            return false;

        if (EvolutionUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            return false;

        if (ProgressEvents.Instance.IsShowing())
            return false;

        if (LetterBox.Instance && !LetterBox.Instance.IsFullyOff())
            return false;

        if (BountiesUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            return false;

        if (Onboarding.OnboardingManager.Instance.GetStep<BountyIntro>() != null && Onboarding.OnboardingManager.Instance.GetStep<BountyIntro>().GetComponent<StateMachine>().CurrentState == "PulseBountyBoard")
            return false;

        if (Challenges.Instance != null && Challenges.Instance.WaitingForOnboardingToFinish == true)
            return false;

        return true;
    }

    bool ShouldShowTeamOrderWindow()
    {
        // Read through the singleton rather than this instance. The result is false when no team
        // order window is assigned.
        if (FrontEnd.Instance.teamOrderWindow)
            return FrontEnd.Instance.teamOrderWindow.IsOpen() && !CardOpeningUI.IsActive() && !EvolutionUI.Instance.IsActive();

        return false;
    }
    #endregion

    #region Public Methods
    public void FlashWhite()
    {
        this.Flasher.Play("FlashWhite");
        // Plays the flash immediately and sets the trigger that returns the animator to idle
        // afterwards.
        this.Flasher.SetTrigger("ToIdle");
    }

    public void BackToMainMap()
    {
        WorldMap.Instance.OnCampaignTapped();
    }

    /// <summary>
    /// Locations with no entry in the switch return false through the default case.
    /// </summary>
    public static bool IsLocationAvailable(MapLocation location)
    {
        switch (location)
        {
            case MapLocation.Campaign:
                return true;
            case MapLocation.KingsArena:
                return Pit.Instance.IsUnlocked();
            case MapLocation.DoomTower:
                return Catacombs.Instance.IsUnlocked();
            case MapLocation.Tavern:
                return true;
            case MapLocation.Gauntlet:
                return Challenges.Instance.IsUnlocked();
            case MapLocation.BossLair:
				return BossLairManager.Instance.IsBossLairUnlocked;
            case MapLocation.Apothecary:
                return Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement <= Session.Instance.Player.FameLevel; // can't find a better constant to plug into here
            case MapLocation.Guild:
                return GuildController.Instance.IsUnlocked();
            case MapLocation.Bounty:
                return BountyManager.Instance.IsUnlocked();
            case MapLocation.HeroHire:
                return true;
            default:
                return false;
        }
    }

    public void OnLocationTapped(int l)
    {
        // The caller passes an int, which is cast directly to MapLocation. Unknown values match no
        // case and do nothing.
        MapLocation location = (MapLocation)l;
        // Pop a modal for cards at duplicate limit
        if (location == MapLocation.Campaign ||
            location == MapLocation.KingsArena ||
            location == MapLocation.DoomTower)
        {
            // Entering a combat location is blocked while any archetype is over the duplicate
            // limit. The Yes button opens card management for that archetype, and the method
            // returns without navigating either way.
            Archetype limitReachedArchetype = Session.Instance.Player.GetArchetypeWithTooManyDuplicates();
            if (limitReachedArchetype != null)
            {
                MessageBoxManager.Instance.Enqueue(
                    "CARD_DUPLICATE_LIMIT_WARNING".Localise(),
                    true,
                    new List<MessageBox.ButtonData>
                    {
                        new MessageBox.ButtonDataAction("FE_YES".Localise(), o => CardManagement.Instance.Open(limitReachedArchetype, true)),
                        new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
                    });
                return;
            }
        }

        switch (location)
        {
            case MapLocation.Campaign:
                WorldMap.Instance.OnCampaignTapped();
                break;
            case MapLocation.KingsArena:
                Pit.Instance.ShowUI();
                break;
            case MapLocation.DoomTower:
                Catacombs.Instance.ActivateUI(-1);
                break;
            case MapLocation.Gauntlet:
                Challenges.Instance.ActivateUI();
                break;
            case MapLocation.BossLair:
                BossLairManager.Instance.ActivateUI();
                break;
            case MapLocation.Tavern:
                WorldMap.Instance.OnTavernTapped();
                break;
            case MapLocation.Apothecary:
                // Uses the same first artisan level requirement as IsLocationAvailable. The
                // message shows the requirement plus one, so a stored requirement of 9 is shown as
                // 10.
                if (Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement > Session.Instance.Player.FameLevel)
                {
                    MessageBoxManager.Instance.Enqueue(
                        string.Format("The Apothecary unlocks at fame level {0}".Localise("APOTHECARY_UNLOCK"),
                            Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement + 1),
                        true,
                        new List<MessageBox.ButtonData>
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        });
                    break;
                }
                EvolutionUI.Instance.Open();
                break;
            case MapLocation.Guild:
                GuildController.Instance.ShowUI();
                break;
            case MapLocation.Bounty:
                if (!BountyManager.Instance.IsUnlocked())
                {
                    // Builds a multi-line reason. The base line is followed by a line break, and
                    // each unmet condition (fame too low, required archetype missing) adds a
                    // further break plus its own line. With both unmet, the text has four breaks.
                    string reason = string.Format("BOUNTY_UNLOCK".Localise(), BountyManager.Instance.FameLevelRequired + 1);
                    reason += "\r\n";
                    if (Session.Instance.Player.FameLevel < BountyManager.Instance.FameLevelRequired)
                    {
                        reason += "\r\n";
                        reason += string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), BountyManager.Instance.FameLevelRequired + 1);
                    }
                    if (!Session.Instance.Player.HasArchetype(BountyManager.Instance.BountyOnboardingArchetype))
                    {
                        reason += "\r\n";
                        reason += "BOUNTY_UNLOCK_REQUIRE_BROM".Localise();
                    }
                    MessageBoxManager.Instance.Enqueue(
                        reason,
                        true,
                        new List<MessageBox.ButtonData>
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
                        });
                }
                else
                {
                    // If the onboarding event is not taken (SendEvent returns false), the bounty
                    // UI opens directly.
                    if (!Onboarding.OnboardingManager.Instance.SendEvent("BountyOnboarding"))
                    {
                        BountiesUI.Instance.ShowUI();
                    }
                }
                break;
            case MapLocation.HeroHire:
                // Compares counts only. For example, 12 available archetypes and 12 owned ones
                // show the all-hired message, and 13 available open the hire screen.
                if (ArchetypeManager.Instance.GetAvailableArchetypes().Count <= Session.Instance.Player.Archetypes.Count)
                {
                    MessageBoxManager.Instance.Enqueue(
                        "TAVERN_ALL_HIRED".Localise(),
                        true,
                        new List<MessageBox.ButtonData>
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        });
                }
                else
                {
                    TavernUI.Instance.OpenHireScreen();
                }
                break;
        }
    }
    #endregion

    #region Social
    /*
     * The Unity implementation for Google has been deprecated in favour of the Google Play Game Services Plugin from May 2017.
     * https://github.com/playgameservices/play-games-plugin-for-unity
     * The new plugin needs to be implemented if we want to re-enable the built in Social Achievements feature
     */
    bool ShouldTryToAuthenticate()
    {
        return false;
    }

    /// <summary>
    /// On success, logs and requests achievements, which are handed to ProcessLoadedAchievements.
    /// On failure, it only logs.
    /// </summary>
    void ProcessAuthentication(bool success)
    {
        if (success)
        {
            Debug.Log("Authenticated, checking achievements");
            Social.LoadAchievements(ProcessLoadedAchievements);
        }
        else
        {
            Debug.Log("Social Failed to authenticate");
        }
    }

    void ProcessLoadedAchievements(IAchievement[] achievements)
    {
        if (achievements.Length == 0)
            Debug.Log("Error: no achievements found");
        else
            Debug.Log("Got " + achievements.Length + " achievements");
    }


    /// <summary>
    /// Retries authentication when the app resumes, and only if ShouldTryToAuthenticate allows it.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (!pause && ShouldTryToAuthenticate())
        {
            Social.localUser.Authenticate(ProcessAuthentication);
        }
    }
    #endregion

    #region Side button highlight
    public void CreateSideButtonHightlight(GameObject button)
    {
        Transform parent = button.transform;
        // A button with exactly two children gets the highlight under its second child. Any other
        // button gets it directly under its own transform.
        if (button.transform.childCount == 2)
        {
            parent = button.transform.GetChild(1);
        }

        GameObject goButtonHighlight = GameObject.Instantiate(SideButtonHighlightPrefab);
        // Passing false keeps the prefab's local position, rotation and scale relative to the new
        // parent.
        goButtonHighlight.transform.SetParent(parent, false);
    }

    public void DestroySideButtonHightlight(GameObject button)
    {
        // Only the first ParticleSystemAutoDestroy found under the button is shut down. When none
        // is found, nothing happens.
        ParticleSystemAutoDestroy destroy = button.GetComponentInChildren<ParticleSystemAutoDestroy>();
        if (destroy)
        {
            destroy.ShutDown();
        }
    }
    #endregion

    #region Daily Quests

    public void UpdateCompletedDailyQuests(int completed, int total)
    {
        // Prints the counts as given. For example, 2 and 5 show as "2/5".
        dailyQuestsCompleted.text = string.Format("{0}/{1}", completed, total);
    }

    #endregion
}

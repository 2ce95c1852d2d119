/*
 * Runs the world-map front end. Start registers a show/hide condition for each side button, badge,
 * header and window with an ActivationController, and wires the first Button under several side
 * buttons to open their feature. It then reads the return state that DungeonFlow holds (game mode,
 * success, open-upgrade flags), sends the player to the matching screen, clears those values so a
 * later map load does not act on them again, and asks each feature manager to pull fresh data.
 * Update runs every frame: it drives the activation controller, refreshes timers and counters, and
 * starts social authentication when requested. OnLocationTapped sends map taps to each feature,
 * and IsLocationAvailable applies the matching unlock rules.
 */
using System.Collections.Generic;
using Onboarding;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;
using System.Linq;
using TMPro;
using System;

public class FrontEnd : Singleton<FrontEnd>
{
    /// <summary>
    /// The numbering is what OnLocationTapped(int) casts back, so Campaign is 0 and the values that
    /// follow run from Apothecary = 1 to BossLair = 9; reordering members changes which screen an
    /// int opens.
    /// </summary>
    public enum MapLocation
    {
        // A map item that stands for no location.
        None = -1,
        Campaign = 0,
        Apothecary,
        DoomTower,
        Gauntlet,
        Tavern,
        KingsArena,
        Guild,
        Bounty,
        HeroHire,
        BossLair,

        // Earlier names of the same locations, still used by objective code.
        BattleTower = DoomTower,
        /// <summary>
        /// TownAlley is 6, the same as Guild, so it opens the guild UI.
        /// </summary>
        TownAlley = Guild
    }

    /// <summary>
    /// Location numbers for OnLocationTapped(int), under their earlier names.
    /// </summary>
    public static class Locations
    {
        /// <summary>
        /// CARD_GALLERY is 1, so passing it to OnLocationTapped takes the Apothecary path,
        /// including its fame-level gate.
        /// </summary>
        public const int CARD_GALLERY = (int)MapLocation.Apothecary;
    }

    public Canvas FrontEndCanvas;
    public Canvas BGCanvas;

    public Canvas OverlayCanvas;

    public StateMachine dungeons;
    public DungeonsUI dungeonsUI;

	public GameObject missionsSideButton;
	public GameObject missionsBadge;

    public GameObject mailBoxSideButton;

	public GameObject inventorySideButton;

    /// <summary>
    /// Read by the cardManagementButton condition; while true, that button's condition is false
    /// even when the other side buttons can show.
    /// </summary>
    public bool HideDeckManagement { get; set; }
    public GameObject cardManagementButton;
    public GameObject cardManagementAlert;
    public TextMeshProUGUI cardManagementAlertAmount;

    /// <summary>
    /// Read by the heroesSideButton condition in the same way as HideDeckManagement.
    /// </summary>
    public bool HideHeroManagement { get; set; }
    public GameObject heroesSideButton;
    public GameObject heroManagementAlert;

    public StateMachine missions;

    public GameObject cardShopSideButton;

    public GameObject header;
    public GameObject shopBadge;
	public GameObject specialOfferSideButton;
	public TextMeshProUGUI specialOfferTimeLeft;
	public Image specialOfferSideButtonImage;

    public GameObject calendarLoginSideButton;

    public GameObject activeRewardsReceivedUI { get; set; }

    public GameObject guildWarsSideButton;
    public TextMeshProUGUI guildWarsButtonTitle;

    public GameObject dailyQuestsSideButton;
    public TextMeshProUGUI dailyQuestsTimer;
    public TextMeshProUGUI dailyQuestsCompleted;
    public GameObject dailyQuestsAlert;

    public GameObject gameModeWindows;

    public TeamOrderWindow teamOrderWindow;

	public Animator Flasher;

    public Sprite lockedDungeonIcon;
    /// <summary>
    /// Looked up by name in Update until found, because the object may not exist yet when this
    /// component starts.
    /// </summary>
    GameObject WorldMapObjects;

    public Transform ShopUILayer;
    public Transform OnboardingUILayer;

    public GameObject SideButtonHighlightPrefab;

    public Onboarding.OnboardingStep authenticationPrerequisiteStep;

    /// <summary>
    /// Holds every object and condition registered in Start; Update calls its Update each frame.
    /// </summary>
    ActivationController activation = new ActivationController();
    Archetype.Class archetypeClass;
	DungeonSequence dungeonSequence;

    [SerializeField] GameObject iPhoneX;
    [SerializeField] RectTransform iPhoneXLeft;
    [SerializeField] RectTransform iPhoneXRight;

	private static bool preloadAds = true;

    /// <summary>
    /// Update starts social authentication only when this is true and Session also asks for it;
    /// Awake sets it to false.
    /// </summary>
    public bool ReadyToAuthenticate { get; set; }

    protected override bool Persistent
    {
        get { return false; }
    }

	public DungeonSequence DungeonSequence
	{
		get
		{
			return dungeonSequence;
		}

		set
		{
			dungeonSequence = value;
		}
	}

	/// <summary>
	/// Sends "Deactivate" to the dungeons state machine. CanShowSideButtons keeps the side buttons
	/// hidden while that machine is in any state other than "Inactive".
	/// </summary>
	public void StartDungeonCrawl()
	{
		dungeons.SendEvent("Deactivate");
	}

    protected override void Awake()
    {
        // base.Awake runs first so the singleton base is set up before this class adds its own
        // state.
        base.Awake();

        ReadyToAuthenticate = false;
    }

    /// <summary>
    /// Static, so it keeps its value across map scene loads and the player id is set at most once
    /// per run of the app.
    /// </summary>
    private static bool KongIdAdded = false;

    void Start()
    {
        // Sent before the early return at the ElementalFirstDungeon check, so onboarding steps get
        // "Map" even when the rest of Start is skipped.
        Onboarding.OnboardingManager.Instance.SendEventToAll("Map");

        activation.Add(iPhoneX,
            () => CanShowiPhoneX(),
            false);

        // The spacer moves the left container's left edge and the right container's right edge
        // inward by the same amount. For example, a spacer of 44 gives offsetMin.x = 44 and
        // offsetMax.x = -44. The onboarding layer is inset the same way.
        if (Session.Instance.iPhoneX)
        {
            iPhoneXLeft.offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0);
            iPhoneXRight.offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0);
            // Only the y of offsetMin changes, so the daily quests button keeps its horizontal
            // inset and its lower edge moves up by iPhoneXStatusBar.
            dailyQuestsSideButton.GetComponent<RectTransform>().offsetMin = new Vector2(dailyQuestsSideButton.GetComponent<RectTransform>().offsetMin.x, Session.Instance.iPhoneXStatusBar);
            OnboardingUILayer.GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0f);
            OnboardingUILayer.GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0f);
        }

        // The MailBoxUI instance is tested before IsValidToShow is called, so the condition is
        // simply false when the mailbox UI is absent.
        activation.Add(mailBoxSideButton,
            () => CanShowSideButtons() &&
                Singleton<MailBoxUI>.Instance &&
                Singleton<MailBoxUI>.Instance.IsValidToShow(),
            true);

        activation.Add(inventorySideButton, 
            () => CanShowSideButtons(),
            true);

        activation.Add(heroesSideButton, 
            () => CanShowSideButtons() && !HideHeroManagement,
            true);

        // Badges and alerts do not use CanShowSideButtons; they depend only on whether there is
        // something to act on.
        activation.Add(heroManagementAlert,
            () => ShouldShowHeroUpgradeAlert(),
            false);

        activation.Add(cardManagementButton,
            () => CanShowSideButtons() && !HideDeckManagement,
            true);

        activation.Add(cardManagementAlert,
            () => ShouldShowCardUpgradeAlert(),
            false);

        activation.Add(missionsSideButton,
            () => CanShowSideButtons(),
            true);

        activation.Add(missionsBadge,
            () => Singleton<QuestManager>.Instance.HasRegularRewardToCollect(),
            false);

		activation.Add(cardShopSideButton,
			() => CanShowSideButtons(),
			true);

        activation.Add(specialOfferSideButton,
            () => CanShowSideButtons() && Singleton<Shop>.Instance.ShouldShowSideButton(),
            true);

        activation.Add(guildWarsSideButton,
            () => CanShowSideButtons() && Singleton<GuildWarController>.Instance.ShouldShowGuildWarsSideButton(),
            true);

        activation.Add(dailyQuestsSideButton, 
            () => CanShowSideButtons() && Singleton<DailyQuests>.Instance.IsActive(),
            false);

        // Checks that DailyQuests exists before calling into it. The alert needs the feature to be
        // active and at least one of two things: new quests or rewards to collect.
        activation.Add(dailyQuestsAlert,
            () => Singleton<DailyQuests>.Instance != null && Singleton<DailyQuests>.Instance.IsActive() &&
            (Singleton<DailyQuests>.Instance.ThereAreNewQuests() || Singleton<DailyQuests>.Instance.ThereAreRewardsToCollect()),
            false);

		// The header follows its own rules, separate from the side buttons: it hides during card
		// opening, when the gacha box asks to hide it, or while the guild or guild war UI is
		// active.
		activation.Add(header,
            () => !CardOpeningUI.IsActive() &&
            !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.ShouldHideHeader()) &&
            !(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.IsActive()) &&
            !(Singleton<GuildWarUI>.Instance && Singleton<GuildWarUI>.Instance.IsActive()),
			false);

        activation.Add(shopBadge,
            () => Singleton<Shop>.Instance.FreeCardPackAvailableToClaim(),
            false);

		activation.Add(teamOrderWindow.gameObject,
            () => ShouldShowTeamOrderWindow(),
			false);

		// The game mode windows hide while card management or the evolution UI is open.
		activation.Add(gameModeWindows,
            () => !Singleton<CardManagement>.Instance.IsOpen() && !Singleton<EvolutionUI>.Instance.IsActive(),
			false);

        // GetComponentsInChildren(true) also finds inactive children, so the listener is attached
        // even if the button starts hidden; only the first Button found gets it.
        Button[] buttons = cardShopSideButton.GetComponentsInChildren<Button>(true);
        if (buttons.Length > 0)
        {
            buttons[0].onClick.AddListener(() =>
            {
                Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "main_area");
            });
        }

        buttons = specialOfferSideButton.GetComponentsInChildren<Button>(true);
        if (buttons.Length > 0)
        {
            buttons[0].onClick.AddListener(() =>
            {
                Singleton<Shop>.Instance.ShowSpecialOffersTab();
            });
        }
        
        buttons = calendarLoginSideButton.GetComponentsInChildren<Button>(true);
        if (buttons.Length > 0)
        {
            buttons[0].onClick.AddListener(() =>
            {
                Singleton<DailyLogin>.Instance.ForceShowLoginCalendar();
            });
        }

        buttons = guildWarsSideButton.GetComponentsInChildren<Button>(true);
        if (buttons.Length > 0)
        {
            buttons[0].onClick.AddListener(() =>
            {
                Singleton<GuildWarController>.Instance.ShowBattlelog();
            });
        }
        
        buttons = dailyQuestsSideButton.GetComponentsInChildren<Button>(true);
        if (buttons.Length > 0)
        {
            buttons[0].onClick.AddListener(() =>
            {
                Singleton<DailyQuests>.Instance.ShowUI();
            });
        }

        // While the ElementalFirstDungeon onboarding step exists, Start stops here. The quest,
        // challenge and world-map entry work below does not run, and neither do the server pulls,
        // music or mode routing.
        if (OnboardingManager.Instance.GetStep<Onboarding.ElementalFirstDungeon>() != null)
        {
            return;
        }

        if (QuestUI.Instance && QuestUI.Instance.ShouldForceCollection())
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
        }

		if (Singleton<Challenges>.Instance != null && Singleton<Challenges>.Instance.IsUnlocked())
		{
			if(Singleton<Challenges>.Instance.ActiveChallenge != null)
			{
				Singleton<Challenges>.Instance.ActiveChallenge.InstantiateBuilding();
			}
			
			Singleton<Challenges>.Instance.Pull();
		}

        // When an onboarding step that disables map items is present, the map is entered in
        // Invalid mode with no sequence, and any return mode in DungeonFlow is ignored here.
        Onboarding.IDisableMapItems disableMapItems = OnboardingManager.Instance.GetStep(typeof(Onboarding.IDisableMapItems)) as Onboarding.IDisableMapItems;
        if (disableMapItems == null)
        {
            // Only the Campaign and Invalid modes are consumed here: their sequence is passed on
            // and then cleared. Other modes are passed with a null sequence and left set so the
            // feature blocks below can react to them.
            if (DungeonFlow.Instance &&
                (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Invalid))
            {
                Singleton<WorldMap>.Instance.OnEnterMap(DungeonFlow.Instance.GameMode, DungeonFlow.Instance.DungeonSequence);
                DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
                DungeonFlow.Instance.DungeonSequence = null;
            }
            else
                Singleton<WorldMap>.Instance.OnEnterMap(DungeonFlow.Instance.GameMode, null);
        }
        else
        {
            Singleton<WorldMap>.Instance.OnEnterMap(DungeonFlow.EGameMode.Invalid, null);
        }

        bool openGuildWarsShop = false;

        // Only the first true flag acts, in order: card upgrade, team upgrade, guild wars gacha.
        // The guild wars shop is opened later, in the Shop block, in place of the periodic offer
        // pull.
        if (DungeonFlow.Instance.OpenCardUpgrade)
        {
            CardManagement.Instance.Open();
        }
        else if (DungeonFlow.Instance.OpenTeamUpgrade)
        {
            Singleton<TavernUI>.Instance.OpenUpgradeScreen(null);
        }
        else if (DungeonFlow.Instance.OpenGuildWarsGacha)
        {
            openGuildWarsShop = true;
        }

        // All three flags are cleared whichever one acted, so the same request is not repeated on
        // the next map load.
        DungeonFlow.Instance.OpenCardUpgrade = false;
        DungeonFlow.Instance.OpenTeamUpgrade = false;
        DungeonFlow.Instance.OpenGuildWarsGacha = false;

        Session.Instance.Player.PullStamina();
        Session.Instance.Player.PullMissions();
		Session.Instance.Player.PullRateGame();
		// Once the pull has answered, a player past the rating gate who answered "later" is asked again.
		OnboardingManager.Instance.PromptForRatingIfAppropriate(1f);

        // Submits FameLevel + 1, the same offset that the unlock messages below add to fame
        // requirements. For example, a FameLevel of 4 is submitted as 5.
        KongregateAPI.GetAPI().Stats.Submit("FameLevel", Session.Instance.Player.FameLevel + 1);
        KongregateAPI.GetAPI().Stats.Submit("Chapter", QuestManager.Instance.CurrentChapterNumber);

        Singleton<MailBoxUI>.Instance.Pull();

        Singleton<GuildController>.Instance.ClearDuelPlayers();
        Singleton<GuildController>.Instance.Pull();

        OnboardingManager.Instance.SendEvent("MapFromLoad");

		if (MusicManager.Instance)
		{
			MusicManager.Instance.PlayMusic(MusicManager.MusicType.Map);
		}

        // On a return from the Pit, the player is shown Victory or Defeat once the pull completes,
        // unless they quit; if they quit, nothing is pulled. The mode is reset either way, so the
        // checks further down no longer see Pit.
        if (Pit.Instance)
        {
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
            {
                if (!Pit.Instance.Quit)
                {
                    if (DungeonFlow.Instance.Success)
                    {
                        Pit.Instance.Pull(() =>
                        {
                            PitUI.Instance.GetComponent<StateMachine>().SendEvent("Victory");
                        });
                    }
                    else
                    {
                        Pit.Instance.Pull(() =>
                        {
                            PitUI.Instance.GetComponent<StateMachine>().SendEvent("Defeat");
                        });
                    }

                }

                DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
            }
            else
            {
                Pit.Instance.Pull();
            }
        }

        if (Catacombs.Instance)
        {
            // Returning from the Catacombs shows the rewards first and resets the mode; any other
            // visit only pulls.
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
            {
                Catacombs.Instance.ShouldDisplayRewardsFirst = true;
                Catacombs.Instance.ActivateUI(-1);
                DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
            }
            else
            {
                Catacombs.Instance.Pull();
            }
        }

        if (BossLairManager.Instance != null)
        {
            // The priority is rewards on return, then the boss-is-back screen, and only then a
            // plain pull. The cooldown-reduced flag is cleared on every map load.
            if ((DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.BossLair && BossLairManager.Instance.ShouldDisplayRewardsFirst))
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
                BossLairManager.Instance.Pull();
            }

            BossLairManager.Instance.HasBossCooldownBeenReduced = false;
        }

        // openGuildWarsShop comes from the OpenGuildWarsGacha flag read above. When it is set, the
        // war box shop opens and the periodic offer is not pulled.
        if (Shop.Instance != null)
        {
            if (openGuildWarsShop)
            {
                Shop.Instance.OpenShop(ShopUI.ShopContentFilter.WarBox, "guild_war");
            }
            else
            {
                Shop.Instance.Pull(Shop.Instance.PresentPeriodicOffer);
            }
        }

        if (GoldConversion.Instance != null)
        {
            GoldConversion.Instance.Pull();
        }

        // GuildDuel is not one of the three modes checked for duplicates in OnLocationTapped, so
        // this goes straight to GuildController.ShowUI. The mode is not reset here.
        if (GuildController.Instance && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            OnLocationTapped((int) MapLocation.Guild);
        }

        if (GuildWarController.Instance)
        {
            // After a guild war battle the battle log is shown. Otherwise the periodic
            // announcement is pulled, but only once the guild is unlocked.
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                GuildWarController.Instance.ShowBattlelog();
            }
            else if (GuildController.Instance.IsUnlocked())
            {
                GuildWarController.Instance.Pull(GuildWarController.Instance.PresentPeriodicAnnouncement);
            }
        }

        if (BountyManager.Instance != null)
        {
            BountyManager.Instance.Pull();
        }

        //check daily quests
        if(DailyQuests.Instance != null && DailyQuests.Instance.ShouldShowDailyQuests())
        {
            DailyQuests.Instance.ShowUI();
        }
        //IMPORTANT MAKE SURE THIS GOES AFTER THE DAILY QUEST REFRESH
        ProgressEvents.Instance.Show();

        Session.Instance.CheckForSocialAccountProgress();

		if (preloadAds)
		{
			preloadAds = false;
		}

        if (!KongIdAdded)
        {
            // Guarded by the static KongIdAdded, so this happens on the first map load only.
            Session.Instance.SetKongregatePlayerId();
            KongIdAdded = true;
        }
    }
	
	void Update()
    {
        // GameObject.Find is repeated each frame only while the field is still null.
        if(WorldMapObjects == null)
        {
            WorldMapObjects = GameObject.Find("WorldMap_All");
        }

        activation.Update();

        // ShouldAuthenticateSocialUser is cleared before ShouldTryToAuthenticate is checked, so
        // one request leads to at most one attempt.
        if(Session.Instance.ShouldAuthenticateSocialUser && ReadyToAuthenticate)
        {
            Session.Instance.ShouldAuthenticateSocialUser = false;
            if (ShouldTryToAuthenticate())
            {
                Social.localUser.Authenticate(ProcessAuthentication);
            }
        }

		// The special offer text and sprite are refreshed only while the side button is visible in
		// the hierarchy.
		if(specialOfferTimeLeft.gameObject.activeInHierarchy)
			specialOfferTimeLeft.text = Shop.Instance.GetTimedSpecialOfferRemainingTime();

		if(specialOfferSideButtonImage.gameObject.activeInHierarchy)
			specialOfferSideButtonImage.sprite = Shop.Instance.GetSpecialOfferSideButton();

        cardManagementAlertAmount.text = Session.Instance.Player.FeederCards.Count.ToString();

        // Example: with SecondsToEventStart = 3725, the TimeSpan prints as 01:02:05 inside the
        // localised "GW_WARS_START" string. A negative value leaves the previous title in place.
        if ((guildWarsSideButton.gameObject.activeInHierarchy) && (GuildWarController.Instance.GuildWarEventToAnnounce != null) && (GuildWarController.Instance.SecondsToEventStart >= 0))
        {
            TimeSpan timeSpan = new TimeSpan(0, 0, GuildWarController.Instance.SecondsToEventStart);
            guildWarsButtonTitle.text = String.Format(StringExtension.Localise("GW_WARS_START"), timeSpan);
        }

        if (DailyQuests.Instance != null && DailyQuests.Instance.IsActive())
        {
            // The cast to int drops the fraction, so 59.9 seconds is shown as 00:00:59.
            TimeSpan timeSpan = new TimeSpan(0, 0, (int) DailyQuests.Instance.secondsToNextDailyQuests);
            dailyQuestsTimer.text = $"{timeSpan}";
        }
    }

    /// <summary>
    /// Returns true as soon as any ability of any owned archetype can be acted on. That is either
    /// unlocking it (Level -1, archetype level at least unlockLevel, enough material for
    /// unlockMaterialCost) or upgrading it (below LevelCap, enough material for
    /// GetUpgradeMaterialCost). With no archetypes or abilities it returns false.
    /// </summary>
    bool ShouldShowHeroUpgradeAlert()
    {
        List<Archetype> archetypes = Session.Instance.Player.Archetypes;
        bool showAlert = false;
        for (int i = 0; i < archetypes.Count; i++)
        {
            List<ArchetypeAbility> abilities = archetypes[i].Abilities;
            for (int a = 0; a < abilities.Count; a++)
            {
                ArchetypeAbility ability = abilities[a];
                if (ability.Level == -1 && ability.unlockLevel <= ability.Archetype.Level && Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.unlockMaterialCost)
                {
                    showAlert = true;
                }
                else if (ability.Level < ability.LevelCap && Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.GetUpgradeMaterialCost())
                {
                    showAlert = true;
                }


                // Once showAlert is true, the inner and then the outer loop stop, so no further
                // material lookups run.
                if (showAlert)
                {
                    break;
                }
            }

            if (showAlert)
            {
                break;
            }
        }

        return showAlert;
    }

    /// <summary>
    /// This is also the number shown in cardManagementAlertAmount each frame, so the alert appears
    /// exactly when that count is above zero.
    /// </summary>
    bool ShouldShowCardUpgradeAlert()
    {
        return Session.Instance.Player.FeederCards.Count > 0;
    }

    /// <summary>
    /// A shorter form of CanShowSideButtons. It is false when the device flag is off, during card
    /// opening, while the gacha box shows a reward, or while the letterbox is not fully off.
    /// </summary>
    bool CanShowiPhoneX()
    {
        if (!Session.Instance.iPhoneX)
        {
            return false;
        }

        if (CardOpeningUI.IsActive())
        {
            return false;
        }

        if (Singleton<ShopUI>.Instance &&
            Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward())
        {
            return false;
        }
            
        if (LetterBox.Instance &&
            !LetterBox.Instance.IsFullyOff())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The side buttons show only when no full-screen feature is in the way. Any of these makes it
    /// false: card opening, a gacha reward, a dungeon, tavern, catacombs, evolution or bounty state
    /// machine outside "Inactive", an active Pit UI, showing progress events, a letterbox not fully
    /// off, or the listed onboarding conditions.
    /// </summary>
    bool CanShowSideButtons()
    {
        if (CardOpeningUI.IsActive())
        {
            return false;
        }

        if (Singleton<ShopUI>.Instance &&
            Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward())
        {
            return false;
        }

        if (dungeons && dungeons.CurrentState != "Inactive")
        {
            return false;
        }

        if (TavernUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        if (PitUI.IsActive())
        {
            return false;
        }

        if (CatacombsUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        if (EvolutionUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        if (ProgressEvents.Instance.IsShowing())
        {
            return false;
        }

        if (LetterBox.Instance &&
            !LetterBox.Instance.IsFullyOff())
        {
            return false;
        }

        if (BountiesUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        //Need to hide the side buttons when you hit the bounty board during onboarding
        if (OnboardingManager.Instance.GetStep<BountyIntro>() != null && OnboardingManager.Instance.GetStep<BountyIntro>().GetComponent<StateMachine>().CurrentState == "PulseBountyBoard")
        {
            return false;
        }

        // Challenges can hold the side buttons hidden while it waits for onboarding to finish.
        if (Singleton<Challenges>.Instance != null && Singleton<Challenges>.Instance.WaitingForOnboardingToFinish)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads teamOrderWindow through FrontEnd.Instance, not this instance. It returns false when
    /// the window is missing, and true only while the window is open and neither card opening nor
    /// evolution is active.
    /// </summary>
    bool ShouldShowTeamOrderWindow()
    {
        if (FrontEnd.Instance.teamOrderWindow)
        {
            return FrontEnd.Instance.teamOrderWindow.IsOpen() &&
                !CardOpeningUI.IsActive() &&
                !EvolutionUI.Instance.IsActive();
        }

        return false;
    }

    #region external calls
    public void FlashWhite()
	{
		// The ToIdle trigger is set straight after Play so the animator can move back from the
		// flash as soon as its transitions allow.
		Flasher.Play("FlashWhite");
		Flasher.SetTrigger("ToIdle");
	}

	public void BackToMainMap()
    {
        Singleton<WorldMap>.Instance.OnCampaignTapped();
    }

    #endregion

    /// <summary>
    /// Returns true for Campaign, Tavern and HeroHire without conditions. The other listed
    /// locations ask their own manager. Apothecary compares the first artisan level's fame
    /// requirement with the player's FameLevel. None, or any number without a case, gives false.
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
                return Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement <= Session.Instance.Player.FameLevel;
            case MapLocation.Guild:
                return GuildController.Instance.IsUnlocked();
            case MapLocation.Bounty:
                return BountyManager.Instance.IsUnlocked();
            case MapLocation.HeroHire:
                return true;
        }

        return false;
    }

    /// <summary>
    /// A typed entry point that casts to int and shares the int overload's checks.
    /// </summary>
    public void OnLocationTapped(MapLocation l)
    {
        OnLocationTapped((int)l);
    }

    public void OnLocationTapped(int l)
    {
        MapLocation mapLocation = (MapLocation)l;
        // Before Campaign, KingsArena or DoomTower opens, an archetype with too many duplicates
        // turns the tap into a prompt. Yes opens card management on that archetype; No only closes
        // the prompt. In both cases the location itself does not open.
        if((mapLocation == MapLocation.Campaign || mapLocation == MapLocation.KingsArena || mapLocation == MapLocation.DoomTower) && Session.Instance.Player.GetArchetypeWithTooManyDuplicates() != null)
        {
            Archetype duplicateArchetype = Session.Instance.Player.GetArchetypeWithTooManyDuplicates();
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("CARD_DUPLICATE_LIMIT_WARNING"), true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), delegate(MessageBox.ButtonData o)
                    {
                        CardManagement.Instance.Open(duplicateArchetype, true);
                    }
                ),
                new MessageBox.ButtonData(StringExtension.Localise("FE_NO"), MessageBox.ButtonData.ButtonType.Cancel)
            });
        }
        else
        {
            switch (mapLocation)
            {
                case MapLocation.Campaign:
                    Singleton<WorldMap>.Instance.OnCampaignTapped();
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
                    Singleton<WorldMap>.Instance.OnTavernTapped();
                    break;
                case MapLocation.Apothecary:
                    // Uses the same rule as IsLocationAvailable. The message shows the requirement
                    // plus one: a requirement of 4 is shown as fame level 5.
                    if (Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement > Session.Instance.Player.FameLevel)
                    {
                        Singleton<MessageBoxManager>.Instance.Enqueue(String.Format(StringExtension.Localise("The Apothecary unlocks at fame level {0}", "APOTHECARY_UNLOCK"), (Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement + 1)), true, new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                        });
                    }
                    else
                    {
                        EvolutionUI.Instance.Open();
                    }
                    break;
                case MapLocation.Guild:
                    GuildController.Instance.ShowUI();
                    break;
                case MapLocation.Bounty:
                    // Each missing condition adds its own line after a blank line. Example: with
                    // FameLevelRequired 9, a player at fame 5 without the onboarding archetype
                    // gets the unlock text for 10, then the fame-level line for 10, then the
                    // archetype line.
                    if (!BountyManager.Instance.IsUnlocked())
                    {
                        string message = String.Format(StringExtension.Localise("BOUNTY_UNLOCK"), BountyManager.Instance.FameLevelRequired + 1);
                        message += "\r\n";

                        if (Session.Instance.Player.FameLevel < BountyManager.Instance.FameLevelRequired)
                        {
                            message += "\r\n";
                            message += String.Format(StringExtension.Localise("BOUNTY_UNLOCK_FAME_LEVEL"), BountyManager.Instance.FameLevelRequired + 1);
                        }

                        if (!Session.Instance.Player.HasArchetype(BountyManager.Instance.BountyOnboardingArchetype))
                        {
                            message += "\r\n";
                            message += StringExtension.Localise("BOUNTY_UNLOCK_REQUIRE_BROM");
                        }

                        Singleton<MessageBoxManager>.Instance.Enqueue(message, true, new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                        });
                    }
                    else if (!OnboardingManager.Instance.SendEvent("BountyOnboarding"))
                    {
                        Singleton<BountiesUI>.Instance.ShowUI();
                    }
                    break;
                case MapLocation.HeroHire:
                    // Uses <=, so once the player owns as many archetypes as are available, the
                    // hire screen is replaced by the all-hired message.
                    if (ArchetypeManager.Instance.GetAvailableArchetypes().Count <= Session.Instance.Player.Archetypes.Count)
                    {
                        Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("TAVERN_ALL_HIRED"), true, new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                        });
                    }
                    else
                    {
                        TavernUI.Instance.OpenHireScreen();
                    }
                    break;
            }
        }
    }

    #region Social

    bool ShouldTryToAuthenticate()
    {
        return false;
    }

    private void ProcessAuthentication(bool success)
    {
        if (success)
        {
            Debug.Log("Authenticated, checking achievements");

            // Request loaded achievements, and register a callback to process them in the
            // Action<IAchievement[]>
            Social.LoadAchievements(ProcessLoadedAchievements);
        }
        else
        {
            Debug.Log("Social Failed to authenticate");
        }
    }

    void ProcessLoadedAchievements(IAchievement[] achievements)
    {
        // Only logs the number of achievements loaded; an empty array is logged as an error.
        if (achievements.Length == 0)
        {
            Debug.Log("Error: no achievements found");
        }
        else
        {
            Debug.Log("Got " + achievements.Length + " achievements");
        }
    }

    void OnApplicationPause(bool pause)
    {
        // Runs on resume only (pause is false), and uses the same ShouldTryToAuthenticate check as
        // Update.
        if (!pause)
        {
            if (ShouldTryToAuthenticate())
            {
                Social.localUser.Authenticate(ProcessAuthentication);
            }
        }
    }
    #endregion
    
    public void CreateSideButtonHightlight(GameObject button)
    {
        Transform parentTransform = button.transform;
        // For a button with exactly two children, the highlight goes under the second child;
        // otherwise it goes under the button itself.
        if (button.transform.childCount == 2)
        {
            parentTransform = button.transform.GetChild(1);
        }

        GameObject highlight = Instantiate<GameObject>(SideButtonHighlightPrefab);
        // Passing false to SetParent keeps the prefab's local position, rotation and scale under
        // the new parent, not its world placement.
        highlight.transform.SetParent(parentTransform, false);
    }

    public void DestroySideButtonHightlight(GameObject button)
    {
        // The highlight is found by its ParticleSystemAutoDestroy component.
        // GetComponentInChildren searches the whole subtree, so it is found under either parent
        // that Create may have used. If none is present, nothing happens.
        Component highlight = button.GetComponentInChildren<ParticleSystemAutoDestroy>();
        if (highlight)
        {
            (highlight as ParticleSystemAutoDestroy).ShutDown();
        }
    }

    public void UpdateCompletedDailyQuests(int completed, int total)
    {
        // Writes completed over total; for example, 3 and 5 show as 3/5.
        dailyQuestsCompleted.text = $"{completed}/{total}";
    }
}

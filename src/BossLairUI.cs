/*
 * Drives the boss lair screens from the current state string of a StateMachine, kept static in SM
 * so other screens can send it events. Start registers each screen or popup with an
 * ActivationController under a predicate on that state, and the controller is re-evaluated every
 * frame and on each state change. isOnLanding records whether the player last entered the landing
 * screen or hero select, which decides the base screen left visible under shared popups and where
 * Back leads. Awake gathers every BossLairUIElement so RefreshCurrentScreen can update the visible
 * ones when boss lair data finishes loading.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BossLairUI : Singleton<BossLairUI>
{
    const string ONBOARDING_DIALOGUE = "OpenBossLair";

    const string STATE_INACTIVE = "Inactive";
    const string STATE_BOSS_IS_BACK = "BossIsBackPopup";
    const string STATE_LANDING = "LandingScreen";
    const string STATE_NOT_ENOUGH_KEYS = "NotEnoughKeysPopup";
    const string STATE_SECOND_WIND = "SecondWindPopup";
    const string STATE_BOSS_LAIR_INFO = "BossLairInfoPopup";
    const string STATE_SELECT_DUNGEON = "SelectDungeonPopup";
    const string STATE_BUY_CARD_OFFER = "BuyCardOfferPopup";
    const string STATE_DAMAGE_LEADERBOARD = "DamageLeaderboardScreen";
    public const string STATE_MILESTONE_REWARDS = "MilestoneRewardsScreen";
    const string STATE_HERO_SELECT = "HeroSelectScreen";
    const string STATE_PUSH_HERO = "PushHeroPopup";
    const string STATE_GUILD_MEMBER_SELECT = "GuildMemberSelectPopup";
    const string STATE_GUILD_HERO_SELECT = "GuildHeroSelectPopup";

    public static StateMachine SM;

    [SerializeField]
    GameObject uiRoot;
    [SerializeField]
    Button[] backBtns;
    [SerializeField]
    BossLairTopButtonBarLayer topButtonBar;
    [SerializeField]
    GameObject bossIsBackRoot;
    [SerializeField]
    BossLairLandingScreen landingScreen;
    [SerializeField]
    BossLairDamageLeaderboardScreen damageLeaderboardScreen;
    [SerializeField]
    BossLairHeroSelectScreen heroSelectScreen;
    [SerializeField]
    BossLairNotEnoughKeysPopup notEnoughKeysPopup;
    [SerializeField]
    BossLairPushHeroPopup pushHeroPopup;
    [SerializeField]
    BossLairPassiveInfoPopup passiveInfoPopup;
    [SerializeField]
    SecondWindPopup secondWindPopup;
    [SerializeField]
    BossLairInfoPopup infoPopup;
    [SerializeField]
    BossLairCardOfferPopup cardOfferPopup;
    [SerializeField]
    BossLairGuildMemberSelectPopup guildMemberSelectPopup;
    [SerializeField]
    BossLairGuildHeroSelectPopup guildHeroSelectPopup;
    [SerializeField]
    GameObject[] rootUIs;

    ActivationController activation = new ActivationController();
    BossLairUIElement[] uiElements;
    bool isOnLanding = true;

    protected override bool Persistent { get { return false; } }

    public bool IsNotEnoughKeysShowing
    {
        // The SM null checks in this and the later state properties make them return false before
        // Awake has assigned the state machine.
        get { return SM != null && SM.CurrentState == STATE_NOT_ENOUGH_KEYS; }
    }

    public bool IsSecondWindShowing
    {
        get { return SM != null && SM.CurrentState == STATE_SECOND_WIND; }
    }

    public bool IsLandingScreenShowing
    {
        get { return SM != null && SM.CurrentState == STATE_LANDING; }
    }

    public bool HasSeenOnboarding
    {
        get { return Onboarding.OnboardingManager.Instance.HasCompleted(ONBOARDING_DIALOGUE); }
    }

    public bool IsShowing
    {
        get { return SM != null && SM.CurrentState != STATE_INACTIVE; }
    }

    public bool CanShowBossVisual
    {
        get
        {
            // True only when none of the listed overlays is open and the lair itself is inactive
            // or in the boss-is-back, landing or hero select state; any single open overlay makes
            // it false.
            return (ProgressEvents.Instance == null || !ProgressEvents.Instance.IsShowing())
                     && (!MessageBoxManager.Instance.IsShowingMessage() && !passiveInfoPopup.gameObject.activeInHierarchy && GoToRelevantDungeonUI.Instance == null)
                     && (DailyQuestsUI.Instance == null || !DailyQuestsUI.Instance.IsActive())
                     && (Catacombs.Instance == null || !Catacombs.Instance.IsShowingRewards)
                     && (ShopUI.Instance == null || Shop.Instance.SM.CurrentState != "ShopOpen")
                     && (SpecialOfferController.Instance == null || !SpecialOfferController.Instance.IsActive())
                     && (SubscriptionUI.Instance == null || !SubscriptionUI.Instance.IsActive())
                     && !(ShopUI.Instance != null && ShopUI.Instance.gachaBoxUI != null && ShopUI.Instance.gachaBoxUI.IsOpen())
                     && (CardManagement.Instance.SM.CurrentState == STATE_INACTIVE && PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState == STATE_INACTIVE && EvolutionUI.Instance.SM.CurrentState == STATE_INACTIVE)
                     && (Settings.Instance == null || Settings.Instance.SM.CurrentState == STATE_INACTIVE)
                     && !GoldConversion.Instance.IsOpen()
                     && (TavernUI.Instance == null || TavernUI.Instance.SM.CurrentState == STATE_INACTIVE)
                     && (BountiesUI.Instance == null || BountiesUI.Instance.StateMachine.CurrentState == STATE_INACTIVE)
                     && !BossLairManager.Instance.IsShowingRewardsUI
                     && (SM == null || SM.CurrentState == STATE_BOSS_IS_BACK || SM.CurrentState == STATE_LANDING || SM.CurrentState == STATE_HERO_SELECT);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // The subscription is to a static event, so OnDestroy removes it; otherwise the event
        // would keep calling RefreshCurrentScreen on a destroyed instance.
        BossLairManager.OnPersistanceLoaded += RefreshCurrentScreen;

        SM = GetComponent<StateMachine>();

        var uiList = new List<BossLairUIElement>();
        // Passing true includes inactive children, so screens that are hidden now are still
        // refreshed once they become visible.
        uiList.AddRange(GetComponentsInChildren<BossLairUIElement>(true));
        for (int i = 0; i < rootUIs.Length; i++)
        {
            // Elements under rootUIs sit outside this object's hierarchy and would not be found by
            // the call above.
            uiList.AddRange(rootUIs[i].GetComponentsInChildren<BossLairUIElement>(true));
        }
        uiElements = uiList.ToArray();
    }

    protected override void OnDestroy()
    {
        BossLairManager.OnPersistanceLoaded -= RefreshCurrentScreen;

        base.OnDestroy();
    }

    void Start()
    {
        // The whole UI stays hidden while CardOpeningUI is active, even in a non-inactive state.
        activation.Add(uiRoot, () => SM.CurrentState != STATE_INACTIVE && !CardOpeningUI.IsActive());
        activation.Add(bossIsBackRoot, () => SM.CurrentState == STATE_BOSS_IS_BACK);
        // The landing screen also needs completed onboarding; popups reachable from both bases
        // keep it underneath only when they were opened from landing, and the second wind popup
        // only ever sits on it.
        activation.Add(landingScreen.gameObject, () => HasSeenOnboarding && (SM.CurrentState == STATE_LANDING || SM.CurrentState == STATE_SELECT_DUNGEON || SM.CurrentState == STATE_BUY_CARD_OFFER || (isOnLanding && (SM.CurrentState == STATE_NOT_ENOUGH_KEYS || SM.CurrentState == STATE_SECOND_WIND || SM.CurrentState == STATE_BOSS_LAIR_INFO || SM.CurrentState == STATE_DAMAGE_LEADERBOARD || SM.CurrentState == STATE_MILESTONE_REWARDS))));
        // Mirrors the landing rule: shared popups opened from hero select keep that screen
        // underneath, and the push hero and guild selection popups only ever sit on it.
        activation.Add(heroSelectScreen.gameObject, () => SM.CurrentState == STATE_HERO_SELECT || SM.CurrentState == STATE_GUILD_MEMBER_SELECT || SM.CurrentState == STATE_GUILD_HERO_SELECT || (!isOnLanding && (SM.CurrentState == STATE_NOT_ENOUGH_KEYS || SM.CurrentState == STATE_PUSH_HERO || SM.CurrentState == STATE_BOSS_LAIR_INFO || SM.CurrentState == STATE_DAMAGE_LEADERBOARD || SM.CurrentState == STATE_MILESTONE_REWARDS)));
        activation.Add(cardOfferPopup.gameObject, () => SM.CurrentState == STATE_BUY_CARD_OFFER);
        activation.Add(pushHeroPopup.gameObject, () => SM.CurrentState == STATE_PUSH_HERO);
        activation.Add(guildMemberSelectPopup.gameObject, () => SM.CurrentState == STATE_GUILD_MEMBER_SELECT);
        activation.Add(guildHeroSelectPopup.gameObject, () => SM.CurrentState == STATE_GUILD_HERO_SELECT);
        activation.Add(notEnoughKeysPopup.gameObject, () => SM.CurrentState == STATE_NOT_ENOUGH_KEYS);
        activation.Add(secondWindPopup.gameObject, () => SM.CurrentState == STATE_SECOND_WIND);
        activation.Add(infoPopup.gameObject, () => SM.CurrentState == STATE_BOSS_LAIR_INFO);
        activation.Add(damageLeaderboardScreen.gameObject, () => SM.CurrentState == STATE_DAMAGE_LEADERBOARD);

        // The top bar has no state of its own and shows whenever either base screen is visible.
        activation.Add(topButtonBar.gameObject, () => landingScreen.gameObject.activeInHierarchy || heroSelectScreen.gameObject.activeInHierarchy);

        for (int i = 0; i < backBtns.Length; i++)
        {
            if (backBtns[i] == null)
                continue;
            backBtns[i].onClick.AddListener(delegate{OnBackPressed();});
        }
    }

    void Update()
    {
        activation.Update();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Visibility is updated first so the objects match the new state before the handlers below
        // run.
        activation.Update();

        if (change.To == STATE_LANDING)
        {
            isOnLanding = true;

            if (FrontEnd.Instance.teamOrderWindow.IsOpen())
            {
                FrontEnd.Instance.teamOrderWindow.Close();
            }

            // The flag is cleared right after sending, so pending rewards open automatically only
            // once.
            if (BossLairManager.Instance.ShouldDisplayRewardsFirst)
            {
                SM.SendEvent("ShowRewards");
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

        // Focusing the lair on the world map is skipped while the catacombs UI is open, so the two
        // screens do not both move the map.
        if (change.From == STATE_INACTIVE)
        {
            if (CatacombsUI.Instance == null || CatacombsUI.Instance.SM.CurrentState == STATE_INACTIVE)
            {
                Onboarding.OnboardingManager.Instance.SendEvent(ONBOARDING_DIALOGUE);
                var mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.BossLair);
                if (mapLocation)
                    mapLocation.ZoomIn();
            }
        }
        // Transitions with an empty From are skipped, so only leaving a real state counts as
        // closing the UI.
        if (change.To == STATE_INACTIVE && change.From != "")
        {
            // The team order window is left open when closing from landing, or when the catacombs
            // UI is in SetupParty.
            if (FrontEnd.Instance.teamOrderWindow.IsOpen() && change.From != STATE_LANDING)
            {
                if (CatacombsUI.Instance == null || CatacombsUI.Instance.SM.CurrentState != "SetupParty")
                {
                    FrontEnd.Instance.teamOrderWindow.Close();
                }
            }

            // A cached guild hero is kept only when the UI closes straight from hero select.
            if (change.From != STATE_HERO_SELECT)
            {
                BossLairManager.Instance.ClearCachedGuildHero();
            }

            if (CatacombsUI.Instance == null || CatacombsUI.Instance.SM.CurrentState == STATE_INACTIVE)
            {
                var mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.BossLair);
                if (mapLocation)
                    mapLocation.ZoomOut(false);
            }
        }
    }

    public void OpenUI()
    {
        // Does nothing unless the UI is inactive, so repeated calls do not resend Activate.
        if (SM.CurrentState != STATE_INACTIVE)
            return;

        SM.SendEvent("Activate");
        Onboarding.OnboardingManager.Instance.SendEvent(ONBOARDING_DIALOGUE);
    }

    public void OpenBossIsBackUI()
    {
        if (SM.CurrentState != STATE_INACTIVE)
            return;

        SM.SendEvent("Appeared");
    }

    public void OpenPushHeroUI(Archetype archToShow, int slotIdx = -1)
    {
        // Only valid in hero select; the archetype and slot, with -1 as the default slot, are
        // stored in statics on the popup before the Refresh event.
        if (SM.CurrentState != STATE_HERO_SELECT)
            return;

        BossLairPushHeroPopup.archToShow = archToShow;
        BossLairPushHeroPopup.slotIdx = slotIdx;
        SM.SendEvent("Refresh");
    }

    public void OpenPassiveInfoUI(ArchetypeAbilityPerformer passiveAbility)
    {
        BossLairPassiveInfoPopup.abilityToShow = BossLairManager.Instance.GetPreppedPassive(passiveAbility);
        // Bypasses the state machine, which is why CanShowBossVisual checks this popup separately.
        passiveInfoPopup.gameObject.SetActive(true);
    }

    public void OpenNotEnoughKeysUI(int slotIdx = -1, Archetype archToPlace = null)
    {
        // Allowed from landing or hero select only, matching the two bases that can sit under this
        // popup.
        if (SM.CurrentState != STATE_HERO_SELECT && SM.CurrentState != STATE_LANDING)
            return;

        BossLairNotEnoughKeysPopup.archToPlace = archToPlace;
        BossLairNotEnoughKeysPopup.slotIdx = slotIdx;
        SM.SendEvent("NotEnoughKeys");
    }

    public void ShowNoMonstersInfoPopup()
    {
        MessageBoxManager.Instance.Enqueue(() => string.Format("BOSS_LAIR_NO_MONSTERS".Localise(), BossLairManager.Instance.NextBossEventTimeString), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, ()=>BossLairManager.Instance.IsBossLairAccessible);
    }

    public void CloseUI()
    {
        if (SM.CurrentState == STATE_INACTIVE)
            return;

        SM.SendEvent("Deactivate");
    }

    public void OnBackPressed()
    {
        // Popups opened from hero select send ChooseTeam to return there; every other case uses
        // the generic Back event.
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
        for (int i = 0; i < uiElements.Length; i++)
        {
            // Inactive elements are skipped because BossLairUIElement refreshes itself again in
            // OnEnable.
            if (uiElements[i].gameObject.activeInHierarchy)
            {
                uiElements[i].Refresh();
            }
        }
    }
}

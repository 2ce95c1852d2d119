/*
 * Keeps the client's view of guild war events in step with the game server and sends the player's
 * war actions back to it. GET requests (Pull, PullEventData, and the rank, leaderboard and winners
 * queries) fill the three event slots, the current war, the countdowns, the ranks and the
 * hero-request list. Command packets send battle results, sign-ups, key purchases, hero requests
 * and donations, then update local counters from the response. OnPulled is the central step: it
 * downloads any new event assets, swaps the event slots, copies the response into properties and
 * reschedules local notifications. Countdowns ticked through a RealtimeManager close stale screens
 * and pull again when they reach zero, and the tuning fields round-trip through GuildWarConfig in
 * GetConfig and LoadConfig.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Linq;

using AdvancedInspector;


/// <summary>
/// <para>The GuildWarController is in charge of storing the data pulled from the server, like an event
/// or a player's guild for war, and of communicating information with the server.</para>
/// <para>We also have GuildWarEvent which stores the static data about the different events.</para>
/// </summary>
public partial class GuildWarController : Singleton<GuildWarController>, IConfigResource
{
    /// <summary>
    /// Empty; runtime state is reset in Awake, which also applies config patches after that reset.
    /// </summary>
    public GuildWarController()
    {
    }

    /// <summary>
    /// Linear scan of eventIntensities that returns the first entry whose intensity matches, so if
    /// two entries share an intensity the later one is never returned.
    /// </summary>
    public GuildWarController.IntensityProperties GetIntensityProperties(GuildWarController.Intensity intensity)
    {
        foreach (GuildWarController.IntensityProperties intensityProperties in this.eventIntensities)
        {
            if (intensityProperties.intensity.Equals(intensity))
            {
                return intensityProperties;
            }
        }
        // Returns null when no entry matches, so callers must check before reading the result.
        return null;
    }

    // Inspector-set screens
    public GameObject eventPopUpPrefab;
    /// <summary>
    /// InstantiateRewardsUI and InstantiateRewardWheelUI clone these onto the active canvas and
    /// keep the clones so the countdown handlers can destroy them when the event phase changes.
    /// </summary>
    public GameObject rewardsUIPrefab;
    public GameObject rewardWheelUIPrefab;
    // Show the periodic announcement every N sessions
    public int showAnnouncementEveryNSessions = 1;
    /// <summary>
    /// Searched by GetIntensityProperties; an empty list makes every lookup return null.
    /// </summary>
    public List<GuildWarController.IntensityProperties> eventIntensities = new List<GuildWarController.IntensityProperties>();

    /// <summary>
    /// Backs the Id property; ResetId replaces it with a fresh ConfigId whose value is regenerated.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    // Config (patched through GuildWarConfig)
    public int announcementSecondsBeforeEventStart;
    /// <summary>
    /// The points values are only copied to and from GuildWarConfig; EndBattle takes the battle
    /// score from the server response rather than computing it from these fields.
    /// </summary>
    public int pointsForWinning;
    public int pointsForLosing;
    public int pointsForDefensiveWin;
    public int guildWinBonusPointsPercentage;
    public GuildWarController.PointsNamedMember namedGuildMemberBonusPoints;
    public GuildWarController.PointsStrikes strikesPointsLoss;
    public GuildWarController.PointsHealth healthBonusPoints;
    public GuildWarController.PointsTurns turnsBonusPoints;
    public GuildWarController.PointsFameLevel fameLevelPoints;
    // War battle: dungeon, battle scene and team size
    public PVPDungeon dungeon;
    public string sceneName;
    public int partySize;
    /// <summary>
    /// Price of one battle key in gems; PurchaseBattleKeys multiplies it by the key count, so a
    /// price of 20 and a count of 3 cost 60 gems.
    /// </summary>
    public int battleKeyGemsCost;
    // Buff given to heroes of the active event's element
    public GuildWarController.ElementalAbilityDictionary elementalBuffs = new GuildWarController.ElementalAbilityDictionary();
    public int minSpinsPerGuildMember;
    public int maxSpinsPerGuildMember;
    public int numSpinsContributedPerMember;
    // Seconds between two hero requests
    public long archetypeRequestCooldown;
    public int maxArchetypeDonationsPerWar;
    public int useDonatedArchetypeKeyCost;
    public int battleKeyCost;
    /// <summary>
    /// These notify offsets are read by OnPulled when it schedules or removes the local
    /// notifications for the event, each war and hero requests.
    /// </summary>
    public int secondsAfterEventStartToNotify;
    public int secondsBeforeNotifyingAboutRewards;
    public int secondsBeforeAskingAboutDeclaration;
    public int secondsBeforeStartOfEventNotify;
    public int secondsAfterWarStartedToNotify;
    public int secondsToNotifyAboutNextWar;
    public int secondsBeforeWarEndToNotify;
    /// <summary>
    /// Read by CanBuyBattleKeys; GuildWarConfig stores it under the differently named
    /// secondsBeforeEndOfWarPurchasingNotPermitted, and GetConfig and LoadConfig map one to the
    /// other.
    /// </summary>
    public long secondsBeforeWarEndPurchasingNotPermitted;
    public int maxBattleLogEntries;
    public int maxDonationLogEntries;
    public int guildPointsResetInterval;
    public int minScoreForSpins;

    // Event slots: running, announced, and the previous one whose results are still shown
    public GuildWarEvent ActiveGuildWarEvent { get; private set; }
    /// <summary>
    /// The slot helpers address these by index: 1 is ActiveGuildWarEvent, 2 is
    /// GuildWarEventToAnnounce and 0 is PreviousGuildWarEvent. Each is a clone parented under this
    /// object and is destroyed when the server names another event or none.
    /// </summary>
    public GuildWarEvent GuildWarEventToAnnounce { get; private set; }
    public GuildWarEvent PreviousGuildWarEvent { get; private set; }

    // The war being fought, and the last war seen (kept for EndBattle after a pull drops it)
    public GuildWar CurrentGuildWar { get; private set; }
    /// <summary>
    /// SetUpCurrentWar sets both war properties to the same object, but OnPulled clears only
    /// CurrentGuildWar when a response has no currentWar, so this one still holds the last war's id
    /// for EndBattle.
    /// </summary>
    public GuildWar CachedGuildWar { get; private set; }

    // Countdowns in seconds; -1 when not running
    public int SecondsToEventStart { get; private set; }
    public int SecondsToEventEnd { get; private set; }
    public int SecondsToEndOfWar { get; private set; }
    public int SecondsToNextWar { get; private set; }
    public int SecondsToAnnounceWinners { get; private set; }
    /// <summary>
    /// Not registered with the RealtimeManager in Start, so unlike the other countdowns it only
    /// changes when OnPulled copies it from a response.
    /// </summary>
    public int SecondsToNextEventStart { get; private set; }
    public int SecondsToNextArchetypeRequest { get; private set; }

    /// <summary>
    /// Set from each full pull (false when the key is missing) and set to true by a successful
    /// EventSignUp.
    /// </summary>
    public bool SignedUp { get; private set; }
    /// <summary>
    /// Updated only when the response carries the key; otherwise the previous value stays.
    /// </summary>
    public bool JoinedGuildDuringEvent { get; private set; }
    /// <summary>
    /// Set to true after the periodic branch of PresentPeriodicAnnouncement shows the popup; Awake
    /// leaves it at its default false.
    /// </summary>
    public bool HasShownPeriodicAnnouncement { get; private set; }

    // Zero-based guild rank in the event; -1 unknown
    public long Rank { get; private set; }
    /// <summary>
    /// -1 both when the key is missing and when it is present with a null value.
    /// </summary>
    public long EventScore { get; private set; }
    /// <summary>
    /// 0 when the response omits the key.
    /// </summary>
    public int NumSignedUpGuilds { get; private set; }
    /// <summary>
    /// First source for GetRemainingSpins; OnSpinPerformed lowers its spin count locally until the
    /// next pull replaces the whole object.
    /// </summary>
    public GuildWar.GuildWarGuildMemberScore PlayerScore { get; private set; }

    // Zero-based rank of this player in their guild; -1 unknown
    public int RankWithinGuild { get; private set; }
    /// <summary>
    /// GetRankInfo uses RankWithinGuild as an index into this list, so entry n must be the member
    /// ranked n.
    /// </summary>
    public List<GuildRankingEntry> GuildMembersRanks { get; private set; }
    public List<GuildRankingEntry> OpponentGuildMembersRanks { get; private set; }
    public List<LeaderboardEntry> LeaderboardEntries { get; private set; }
    /// <summary>
    /// Filled by GetEventWinners and set to null when the response has no eventWinners key.
    /// </summary>
    public List<LeaderboardEntry> EventWinners { get; private set; }
    // First zero-based rank of the leaderboard page to fetch
    public int LeaderboardRankToShow { get; set; }

    /// <summary>
    /// Replaced wholesale on every full pull, appended to by RequestArchetype and edited in place
    /// by DonateArchetype.
    /// </summary>
    public List<GuildWar.GuildWarArchetypeRequest> ArchetypeRequests { get; private set; }
    // The guildmate whose donated hero this player may use
    public Player Donor { get; private set; }
    /// <summary>
    /// OnPulled compares this with the incoming donor_id to decide whether the Donor object must be
    /// replaced.
    /// </summary>
    public string DonorId { get; private set; }

    /// <summary>
    /// Created on demand by the first Pull, and created again on a later Pull while it is still
    /// null, for example when no canvas existed the first time.
    /// </summary>
    private GuildWarEventPopUp eventPopUp;
    /// <summary>
    /// True while a getwinners request is in flight; GetEventWinners ignores calls until the
    /// response callback clears it.
    /// </summary>
    private bool pullingWinners;

    // Bonuses the server reported for the last war battle
    private bool currentBattleDidCompleteBrag;
    /// <summary>
    /// Filled by EndBattle's response handler: the brag scores are 0 and their flags false when the
    /// server omits brag_bonus or brag_card_bonus.
    /// </summary>
    private int currentBattleBragScore;
    private bool currentBattleDidUseBragCard;
    private int currentBattleBragCardScore;
    private int currentBattlePlayerScore;

    /// <summary>
    /// These hold clones made from the prefabs; the countdown handlers and
    /// DeactivateEventPopUpAndRewardWheel destroy them when the phase changes.
    /// </summary>
    public GameObject RewardsUIInstance { get; set; }

    public GameObject RewardWheelUIInstance { get; set; }

    /// <summary>
    /// Destroyed by DecrementSecondsToEndOfWar when the war ends.
    /// </summary>
    public GameObject BattleKeysPopupInstance { get; set; }

    /// <summary>
    /// Copies every tuning field into a GuildWarConfig, creating one when the caller passes null;
    /// ref lets the caller receive that new object. A non-null object of another ConfigBase type
    /// casts to null and the first assignment then throws.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new GuildWarController.GuildWarConfig();
        }
        GuildWarController.GuildWarConfig guildWarConfig = o as GuildWarController.GuildWarConfig;
        guildWarConfig.announcementSecondsBeforeEventStart = this.announcementSecondsBeforeEventStart;
        guildWarConfig.pointsForWinning = this.pointsForWinning;
        guildWarConfig.pointsForLosing = this.pointsForLosing;
        guildWarConfig.pointsForDefensiveWin = this.pointsForDefensiveWin;
        guildWarConfig.guildWinBonusPointsPercentage = this.guildWinBonusPointsPercentage;
        guildWarConfig.namedGuildMemberBonusPoints = this.namedGuildMemberBonusPoints;
        guildWarConfig.strikesPointsLoss = this.strikesPointsLoss;
        guildWarConfig.healthBonusPoints = this.healthBonusPoints;
        guildWarConfig.turnsBonusPoints = this.turnsBonusPoints;
        guildWarConfig.fameLevelPoints = this.fameLevelPoints;
        // Only the dungeon's id is stored; LoadConfig turns it back into a PVPDungeon.
        guildWarConfig.dungeon = this.dungeon.Id;
        guildWarConfig.sceneName = this.sceneName;
        guildWarConfig.partySize = this.partySize;
        guildWarConfig.battleKeyGemsCost = this.battleKeyGemsCost;
        // Built fresh on each call, so buff ids from an earlier save do not linger; each ability
        // is stored as the string ConfigBase.Save returns for it.
        guildWarConfig.elementalBuffIds = new Dictionary<Card.ECardElement, string>();
        foreach (KeyValuePair<Card.ECardElement, ArchetypeAbility> keyValuePair in this.elementalBuffs)
        {
            guildWarConfig.elementalBuffIds.Add(keyValuePair.Key, ConfigBase.Save(keyValuePair.Value));
        }
        guildWarConfig.minSpinsPerGuildMember = this.minSpinsPerGuildMember;
        guildWarConfig.maxSpinsPerGuildMember = this.maxSpinsPerGuildMember;
        guildWarConfig.numSpinsContributedPerMember = this.numSpinsContributedPerMember;
        guildWarConfig.archetypeRequestCooldown = this.archetypeRequestCooldown;
        guildWarConfig.maxArchetypeDonationsPerWar = this.maxArchetypeDonationsPerWar;
        guildWarConfig.useDonatedArchetypeKeyCost = this.useDonatedArchetypeKeyCost;
        guildWarConfig.battleKeyCost = this.battleKeyCost;
        guildWarConfig.secondsAfterEventStartToNotify = this.secondsAfterEventStartToNotify;
        guildWarConfig.secondsBeforeNotifyingAboutRewards = this.secondsBeforeNotifyingAboutRewards;
        guildWarConfig.secondsBeforeAskingAboutDeclaration = this.secondsBeforeAskingAboutDeclaration;
        guildWarConfig.secondsBeforeStartOfEventNotify = this.secondsBeforeStartOfEventNotify;
        guildWarConfig.secondsAfterWarStartedToNotify = this.secondsAfterWarStartedToNotify;
        guildWarConfig.secondsToNotifyAboutNextWar = this.secondsToNotifyAboutNextWar;
        guildWarConfig.secondsBeforeWarEndToNotify = this.secondsBeforeWarEndToNotify;
        // Same value under two names: secondsBeforeWarEndPurchasingNotPermitted on the controller,
        // secondsBeforeEndOfWarPurchasingNotPermitted on the config.
        guildWarConfig.secondsBeforeEndOfWarPurchasingNotPermitted = this.secondsBeforeWarEndPurchasingNotPermitted;
        guildWarConfig.maxBattleLogEntries = this.maxBattleLogEntries;
        guildWarConfig.maxDonationLogEntries = this.maxDonationLogEntries;
        guildWarConfig.guildPointsResetInterval = this.guildPointsResetInterval;
        guildWarConfig.minScoreForSpins = this.minScoreForSpins;
    }
    
    /// <summary>
    /// Reverse of GetConfig: the argument must be a GuildWarConfig, or the cast yields null and the
    /// first read throws. Ids saved as strings are resolved back into a dungeon and abilities.
    /// </summary>
    public void LoadConfig(object o)
    {
        GuildWarController.GuildWarConfig guildWarConfig = o as GuildWarController.GuildWarConfig;
        this.announcementSecondsBeforeEventStart = guildWarConfig.announcementSecondsBeforeEventStart;
        this.pointsForWinning = guildWarConfig.pointsForWinning;
        this.pointsForLosing = guildWarConfig.pointsForLosing;
        this.pointsForDefensiveWin = guildWarConfig.pointsForDefensiveWin;
        this.guildWinBonusPointsPercentage = guildWarConfig.guildWinBonusPointsPercentage;
        this.namedGuildMemberBonusPoints = guildWarConfig.namedGuildMemberBonusPoints;
        this.strikesPointsLoss = guildWarConfig.strikesPointsLoss;
        this.healthBonusPoints = guildWarConfig.healthBonusPoints;
        this.turnsBonusPoints = guildWarConfig.turnsBonusPoints;
        this.fameLevelPoints = guildWarConfig.fameLevelPoints;
        // Resolves the saved id through ConfigResourceManager, the reverse of GetConfig's
        // dungeon.Id.
        this.dungeon = Singleton<ConfigResourceManager>.Instance.GetResource<PVPDungeon>(guildWarConfig.dungeon);
        this.sceneName = guildWarConfig.sceneName;
        this.partySize = guildWarConfig.partySize;
        this.battleKeyGemsCost = guildWarConfig.battleKeyGemsCost;
        // Replaced rather than merged, so elements that are missing from the config lose their
        // buff.
        this.elementalBuffs = new GuildWarController.ElementalAbilityDictionary();
        foreach (KeyValuePair<Card.ECardElement, string> keyValuePair in guildWarConfig.elementalBuffIds)
        {
            this.elementalBuffs.Add(keyValuePair.Key, ConfigBase.Load<ArchetypeAbility>(keyValuePair.Value));
        }
        this.minSpinsPerGuildMember = guildWarConfig.minSpinsPerGuildMember;
        this.maxSpinsPerGuildMember = guildWarConfig.maxSpinsPerGuildMember;
        this.numSpinsContributedPerMember = guildWarConfig.numSpinsContributedPerMember;
        this.archetypeRequestCooldown = guildWarConfig.archetypeRequestCooldown;
        this.maxArchetypeDonationsPerWar = guildWarConfig.maxArchetypeDonationsPerWar;
        this.useDonatedArchetypeKeyCost = guildWarConfig.useDonatedArchetypeKeyCost;
        this.battleKeyCost = guildWarConfig.battleKeyCost;
        this.secondsAfterEventStartToNotify = guildWarConfig.secondsAfterEventStartToNotify;
        this.secondsBeforeNotifyingAboutRewards = guildWarConfig.secondsBeforeNotifyingAboutRewards;
        this.secondsBeforeAskingAboutDeclaration = guildWarConfig.secondsBeforeAskingAboutDeclaration;
        this.secondsBeforeStartOfEventNotify = guildWarConfig.secondsBeforeStartOfEventNotify;
        this.secondsAfterWarStartedToNotify = guildWarConfig.secondsAfterWarStartedToNotify;
        this.secondsToNotifyAboutNextWar = guildWarConfig.secondsToNotifyAboutNextWar;
        this.secondsBeforeWarEndToNotify = guildWarConfig.secondsBeforeWarEndToNotify;
        this.secondsBeforeWarEndPurchasingNotPermitted = guildWarConfig.secondsBeforeEndOfWarPurchasingNotPermitted;
        this.maxBattleLogEntries = guildWarConfig.maxBattleLogEntries;
        this.maxDonationLogEntries = guildWarConfig.maxDonationLogEntries;
        this.guildPointsResetInterval = guildWarConfig.guildPointsResetInterval;
        this.minScoreForSpins = guildWarConfig.minScoreForSpins;
    }
    /// <summary>
    /// Does nothing when no ConfigPatchManager exists; Awake calls it last so patches land on top
    /// of the freshly reset state.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GuildWarController.GuildWarConfig>(this, false);
        }
    }

    /// <summary>
    /// Null when configId has never been assigned.
    /// </summary>
    public string Id
    {
        get
        {
            return ((this.configId == null) ? null : this.configId.Value);
        }
    }

    /// <summary>
    /// Replaces the id object instead of editing it, then lets ResetValue generate the new value.
    /// </summary>
    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// Unity sends Reset when the component is added or reset in the editor, which gives a new
    /// controller its own id.
    /// </summary>
    private void Reset()
    {
        this.ResetId();
    }

    //Event brag
    public string EventBragId
    {
        // Uses Unity's overloaded null test, so a destroyed event object also yields the empty
        // string, which EndBattle then passes to the brag checks.
        get
        {
            return (!(this.ActiveGuildWarEvent == null)) ? this.ActiveGuildWarEvent.eventBrag.Id : string.Empty;
        }
    }

    //Battle Keys
    public bool CanBuyBattleKeys
    {
        // Compares the remaining war time with the cutoff. With a cutoff of 300, 301 seconds left
        // gives true and 300 gives false. Outside a war the countdown is -1, so the answer is
        // false for any cutoff of -1 or more.
        get
        {
            return (long)SecondsToEndOfWar > secondsBeforeWarEndPurchasingNotPermitted;
        }
    }

    /// <summary>
    /// Resets runtime state to its sentinels: -1 for countdowns and ranks, null for rank and
    /// leaderboard lists, and an empty ArchetypeRequests list. SecondsToNextEventStart and
    /// OpponentGuildMembersRanks are not touched, so they hold their defaults of 0 and null until
    /// the first pull or ranking request.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        GuildWarEventToAnnounce = null;
		ActiveGuildWarEvent = null;
		PreviousGuildWarEvent = null;
		CurrentGuildWar = null;
        CachedGuildWar = null;
		SecondsToEventStart = -1;
		SecondsToEventEnd = -1;
		SecondsToEndOfWar = -1;
		SecondsToNextWar = -1;
        SecondsToAnnounceWinners = -1;
		SignedUp = false;
		Rank = -1;
        EventScore = -1;
        RankWithinGuild = -1;
        GuildMembersRanks = null;
        LeaderboardEntries = null;
        EventWinners = null;
        PlayerScore = null;
        NumSignedUpGuilds = 0;
        // An empty list rather than null, so the Find calls in RequestArchetype work before the
        // first pull.
        SecondsToNextArchetypeRequest = -1;
        ArchetypeRequests = new List<GuildWar.GuildWarArchetypeRequest>();
        Donor = null;
        DonorId = null;
        RewardsUIInstance = null;
        RewardWheelUIInstance = null;
        JoinedGuildDuringEvent = false;

        // Runs after the reset so patched tuning values are in place before Start registers the
        // countdowns.
        this.ApplyConfigPatches();
    }

    /// <summary>
    /// Only the guild war battle mode counts as valid for this controller.
    /// </summary>
    public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
    {
        return gameMode == DungeonFlow.EGameMode.GuildWarBattle;
    }

    /// <summary>
    /// Returns a list with at most one ability: the buff for the active event's element, if
    /// elementalBuffs holds one.
    /// </summary>
    public List<ArchetypeAbility> GetActiveEventStaticBuffs()
    {
        List<ArchetypeAbility> buffs = new List<ArchetypeAbility>();

        // Dereferences ActiveGuildWarEvent, so callers must only use this while an event is
        // active.
        if (this.elementalBuffs.ContainsKey(ActiveGuildWarEvent.eventElement))
        {
            buffs.Add(this.elementalBuffs[ActiveGuildWarEvent.eventElement]);
        }

        return buffs;
    }

    /// <summary>
    /// Local bookkeeping only; EndBattle calls it and then overwrites BattleKeys with the server's
    /// count in the same response handler.
    /// </summary>
    public void SpendBattleKeyOnClient()
    {
        Singleton<Session>.Instance.Player.BattleKeys -= 1;
        Singleton<Session>.Instance.Player.TotalBattleKeysSpent += 1;
    }

    /// <summary>
    /// Deducts gems and adds keys locally first, then queues a purchase_battle_keys command whose
    /// validator checks that the server charged the same price. For example, a key price of 20 and
    /// a count of 3 give an expected cost of 60, and the packet is valid only if the server's cost
    /// is also 60.
    /// </summary>
    public void PurchaseBattleKeys(int count = 1) //count is the amount of keys to purchase
    {
        int cost = battleKeyGemsCost * count;

        // Without enough gems, no state changes and a message box offers to open the gem shop
        // instead.
        if (Singleton<Session>.Instance.Player.Gems >= cost) //confirm player has enough gems to purchase keys
        {
            //update player's gems locally and update player counter for gems spent, update battle keys counter for purchased as well
            Singleton<Session>.Instance.Player.Gems -= cost;
            Singleton<Session>.Instance.Player.TotalGemsSpent += cost;
            Singleton<Session>.Instance.Player.BattleKeys += count;
            Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar += count;
            Singleton<Session>.Instance.Player.TotalBattleKeysBought += count;
            
            CommandManager.Command command = new CommandManager.Command() {
                cmd = "purchase_battle_keys",
                args = new Dictionary<string, object>() {
                    { "count", count }
                }
            };

            // Paired with the Pop inside the validator, so the connecting overlay stays up until
            // the server answers.
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            // The CommandManager decides what a false return means; the mismatch is only logged
            // here.
            packet.validate = response => {
                Debug.Log("Server response: " + response);
                JArray responseArray = response as JArray;
                // Expects the response to be a JSON array whose first element's resp object
                // carries an integer cost.
                JObject responseObject = responseArray[0]["resp"] as JObject;
                int costFromServer = (int)responseObject["cost"];
                if (costFromServer != cost) {
                    Debug.Log("Expected: " + cost + ", Server: " + costFromServer);
                }
                // Analytics records the count and the client's expected cost even when the
                // server's cost differs.
                Analytics.OnGuildWarBuyKeys(count, cost);

                Singleton<ConnectingUI>.Instance.Pop();
                // Refreshes the war screen through its own coroutine only while it is open.
                if (Singleton<GuildWarUI>.Instance && Singleton<GuildWarUI>.Instance.IsActive()) {
                    StartCoroutine(Singleton<GuildWarUI>.Instance.OnKeysPurchased());
                }

                return costFromServer == cost; //packet valid if server's cost equals client's cost
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
        else
        {
            // The Yes button opens the gem section of the shop and the No button just closes the
            // box.
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("NOT_ENOUGH_GEMS_USE_SHOP"), false, new List<MessageBox.ButtonData> {
                new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), o => Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "main_area")),
                new MessageBox.ButtonDataAction(StringExtension.Localise("FE_NO"), o => { }, MessageBox.ButtonData.ButtonType.Cancel)
            });
        }
    }
    
    /// <summary>
    /// Registers the six ticking countdowns with a RealtimeManager added to this object; each
    /// callback receives the seconds that have passed. SecondsToNextEventStart is not registered.
    /// </summary>
    void Start()
    {
        RealtimeManager rm = gameObject.AddComponent<RealtimeManager>();
        rm.Add(DecrementSecondsToEventStart);
        rm.Add(DecrementSecondsToEventEnd);
        rm.Add(DecrementSecondsToEndOfWar);
        rm.Add(DecrementSecondsToNextWar);
        rm.Add(DecrementSecondsToAnnounceWinners);
        rm.Add(DecrementSecondsToNextArchetypeRequest);
    }
    
    /// <summary>
    /// All countdown handlers follow one pattern: -1 means idle, only positive values are
    /// decremented, and on reaching zero or below the value is set back to -1 before the refresh so
    /// the refresh runs once. For example, 5 with a 3-second tick becomes 2, and the next tick sets
    /// -1 and pulls. A value of exactly 0 from the server is neither idle nor positive, so it just
    /// stays.
    /// </summary>
    void DecrementSecondsToNextArchetypeRequest(int seconds)
    {
        // -1 marks the countdown as idle.
        if (SecondsToNextArchetypeRequest == -1) return;

        // Only positive values count down, so a 0 from the server never fires the refresh.
        if(SecondsToNextArchetypeRequest > 0)
        {
            SecondsToNextArchetypeRequest -= seconds;
            if (SecondsToNextArchetypeRequest <= 0)
            {
                SecondsToNextArchetypeRequest = -1;
                // While the war screen is open it takes the full Pull. Otherwise the lighter
                // PullEventData call is used. Neither passes an action, so neither shows the
                // connecting overlay.
                if (Singleton<GuildWarUI>.Instance != null
                    && Singleton<GuildWarUI>.Instance.IsActive())
                {
                    Pull(null, true);
                }
                else
                {
                    PullEventData();
                }
            }
        }
    }

    /// <summary>
    /// When the event starts, resets the front-end button title, closes the event popup and reward
    /// screens, which still show pre-event data, and then pulls to get the running event.
    /// </summary>
    void DecrementSecondsToEventStart(int seconds)
    {
        if (SecondsToEventStart == -1) return;

        if(SecondsToEventStart > 0)
        {
            SecondsToEventStart -= seconds;
            if (SecondsToEventStart <= 0)
            {
                // Set before the teardown and pull so a second tick cannot refire this block.
                SecondsToEventStart = -1; //stop decrementing

                // The front end may not exist, for example during a battle scene, so the title is
                // only set when both it and its label are present.
                if(Singleton<FrontEnd>.Instance != null
                    && Singleton<FrontEnd>.Instance.guildWarsButtonTitle != null)
                {
                    Singleton<FrontEnd>.Instance.guildWarsButtonTitle.text = StringExtension.Localise("GUILD_WARS_TITLE");
                }

                //If it's currently open, close the event PopUp
                if (eventPopUp != null && eventPopUp.Active) {
                    eventPopUp.Deactivate();
                }

                if(RewardsUIInstance != null)
                {
                    Destroy(RewardsUIInstance.gameObject);
                }

                if (RewardWheelUIInstance != null)
                {
                    Destroy(RewardWheelUIInstance.gameObject);
                }

                if (Singleton<GuildWarUI>.Instance != null
                    && Singleton<GuildWarUI>.Instance.IsActive())
                {
                    Pull(null, true);
                }
                else
                {
                    PullEventData();
                }
            }
        }
    }

    /// <summary>
    /// When the event ends, closes the war screen itself as well as the popup and reward screens.
    /// Because the war screen has just been closed, it always refreshes through PullEventData
    /// instead of choosing between pulls.
    /// </summary>
    void DecrementSecondsToEventEnd(int seconds)
    {
        if (SecondsToEventEnd == -1) return;

        if(SecondsToEventEnd > 0)
        {
            SecondsToEventEnd -= seconds;
            if (SecondsToEventEnd <= 0)
            {
                // Unity's bool conversion on the instance treats a destroyed screen as absent.
                if (Singleton<GuildWarUI>.Instance && Singleton<GuildWarUI>.Instance.IsActive()) {
                    Singleton<GuildWarUI>.Instance.Deactivate();
                }
                if (eventPopUp != null && eventPopUp.Active)
                {
                    eventPopUp.Deactivate();
                }
                if (RewardsUIInstance != null)
                {
                    Destroy(RewardsUIInstance);
                }
                if (RewardWheelUIInstance != null)
                {
                    Destroy(RewardWheelUIInstance);
                }

                // Unlike the other handlers, the idle marker is set after the teardown and just
                // before the pull.
                SecondsToEventEnd = -1; //stop decrementing
                
                // Always the lighter endpoint, because the full war screen was closed above.
                PullEventData();
            }
        }
    }

    /// <summary>
    /// When a war ends, closes the key purchase popup and the donation screen, tells the war screen
    /// the war ended, and pulls so any winners show up.
    /// </summary>
    void DecrementSecondsToEndOfWar(int seconds)
    {
        if (SecondsToEndOfWar == -1) return;

        if(SecondsToEndOfWar > 0)
        {
            SecondsToEndOfWar -= seconds;
            if (SecondsToEndOfWar <= 0)
            {
                // Set before the UI callbacks so a callback that reads the countdown sees the war
                // as over.
                SecondsToEndOfWar = -1; //stop decrementing

                //Close battleKeysPopUp if it's open
                if(BattleKeysPopupInstance != null)
                {
                    Destroy(BattleKeysPopupInstance);
                }
                
                // The donation screen is closed before OnWarEnded runs, so the war screen handles
                // the end with that screen already gone.
                if (Singleton<GuildWarUI>.Instance != null)
                {
                    Singleton<GuildWarUI>.Instance.CloseArchetypeDonationUI();
                }
                if (Singleton<GuildWarUI>.Instance)
                {
                    Singleton<GuildWarUI>.Instance.OnWarEnded();
                }

                //After a war ends we should pull to see if there's any winners
                if(Singleton<GuildWarUI>.Instance != null
                    && Singleton<GuildWarUI>.Instance.IsActive())
                {
                    Pull(null, true);
                }
                else
                {
                    PullEventData();
                }
            }
        }
    }

    /// <summary>
    /// When a cooldown ends and the next war begins, this pulls so CurrentGuildWar and the war
    /// countdown describe the new war.
    /// </summary>
    void DecrementSecondsToNextWar(int seconds)
    {
        if (SecondsToNextWar == -1) return;

        if(SecondsToNextWar > 0)
        {
            SecondsToNextWar -= seconds;
            if (SecondsToNextWar <= 0)
            {
                SecondsToNextWar = -1;
                if (Singleton<GuildWarUI>.Instance != null
                    && Singleton<GuildWarUI>.Instance.IsActive())
                {
                    Pull(null, true);
                }
                else
                {
                    PullEventData();
                }
            }
        }
    }

    /// <summary>
    /// When the winners announcement time arrives, closes the popup and reward screens so they
    /// cannot show the old phase, then pulls the new state.
    /// </summary>
    void DecrementSecondsToAnnounceWinners(int seconds)
    {
        if (SecondsToAnnounceWinners == -1) return;

        if(SecondsToAnnounceWinners > 0)
        {
            SecondsToAnnounceWinners -= seconds;
            if (SecondsToAnnounceWinners <= 0)
            {
                SecondsToAnnounceWinners = -1; //stop decrementing

                //On every announcement, close the pop up and the rewards UI currently active
                //We need to close the rewardUI cause otherwise they could pull rewards of an event
                //That we don't want to show the info for!
                if (eventPopUp != null && eventPopUp.Active) {
                    eventPopUp.Deactivate();
                }
                if (RewardsUIInstance != null)
                {
                    Destroy(RewardsUIInstance);
                }
                if (RewardWheelUIInstance != null)
                {
                    Destroy(RewardWheelUIInstance);
                }

                //When we are in the sign up dialog, refresh the dialog as well
                if (Singleton<GuildWarUI>.Instance != null
                    && Singleton<GuildWarUI>.Instance.IsActive())
                {
                    Pull(null, true);
                }
                else
                {
                    PullEventData();
                }
            }
        }
    }

    /// <summary>
    /// Picks a parent canvas in this order: the front end's canvas, then the game's main canvas,
    /// then any Canvas in the scene. Returns null without creating anything when none is found.
    /// SetParent with worldPositionStays false keeps the prefab's local layout under the canvas.
    /// </summary>
    public GameObject InstantiateUI(GameObject prefab)
    {
        Canvas canvas = null;
        if(Singleton<FrontEnd>.Instance)
        {
            canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
        }
        else if (Game.Instance)
        {
            canvas = Game.Instance.MainCanvas;
        }
        else
        {
            canvas = FindObjectOfType<Canvas>();
        }
        // Unity's bool conversion makes a missing or destroyed canvas false here.
        if(canvas)
        {
            GameObject ui = GameObject.Instantiate(prefab);
            // false keeps the prefab's local position and scale instead of preserving its world
            // placement.
            ui.transform.SetParent(canvas.transform, false);
            return ui;
        }
        return null;
    }

    /// <summary>
    /// Leaves eventPopUp null when InstantiateUI finds no canvas; Pull retries on its next call.
    /// </summary>
    void InstantiateEventPopUp()
    {
        GameObject eventPopUpObj = InstantiateUI(eventPopUpPrefab);

        if(eventPopUpObj)
        {
            eventPopUp = eventPopUpObj.GetComponent<GuildWarEventPopUp>();
        }
    }


    /// <summary>
    /// Decision table for one event slot (1 active, 2 to announce, 0 previous) given the id the
    /// server now reports. A null id with a filled slot gives Destroy, an empty slot with an id
    /// gives Create, a filled slot with a different id gives Replace, and anything else gives None.
    /// For example, slot 1 holding event A with new_id B gives Replace. OnPulled uses it to decide
    /// which assets to download.
    /// </summary>
    EventObjectManagementAction GetEventObjectManagementAction(int target_id, string new_id)
    {
        GuildWarEvent target = null;

        // Any other index leaves target null, which turns every non-null id into Create.
        switch (target_id)
        {
            case 1:
                target = this.ActiveGuildWarEvent;
                break;
            case 2:
                target = this.GuildWarEventToAnnounce;
                break;
            case 0:
                target = this.PreviousGuildWarEvent;
                break;
        }

        EventObjectManagementAction result = EventObjectManagementAction.None;

        // A missing id means the server no longer reports an event for this slot.
        if (new_id == null)
        {
            // Delete the event if that is the active one
            if (target != null)
            {
                result = EventObjectManagementAction.Destroy;
            }
        }
        else if (target == null)
        {
            result = EventObjectManagementAction.Create;
        }
        else if (target.Id != new_id)
        {
            result = EventObjectManagementAction.Replace;
        }

        return result;
    }


    /// <summary>
    /// Applies the same decision table as GetEventObjectManagementAction, and must stay in step
    /// with it. It destroys the slot's object and clears the slot, then clones the downloaded
    /// reference event under this controller. If the on-demand reference is not loaded, the slot
    /// stays null, even after a Replace has already destroyed the old event.
    /// </summary>
    void CreateEventObjectIfNeeded(int target_id, string new_id)
    {
        GuildWarEvent target = null;

        switch (target_id)
        {
            case 1:
                target = this.ActiveGuildWarEvent;
                break;
            case 2:
                target = this.GuildWarEventToAnnounce;
                break;
            case 0:
                target = this.PreviousGuildWarEvent;
                break;
        }

        bool destroyExisting = false;
        bool createNew = false;

        if (new_id == null)
        {
            // Delete the event if that is the active one
            if (target != null)
            {
                destroyExisting = true;
            }
        }
        else if (target == null)
        {
            createNew = true;
        }
        else if (target.Id != new_id)
        {
            destroyExisting = true;
            createNew = true;
        }

        // Unity delays the actual destroy until the end of the frame, but the slot is cleared at
        // once so nothing reads the dying event.
        if (destroyExisting)
        {
            // target is non-null here, because destroyExisting is only set when the slot was
            // filled.
            Destroy(target.gameObject);
            switch (target_id)
            {
                case 1:
                    target = null; GuildWarEvent activeGuildWarEvent = null; this.ActiveGuildWarEvent = activeGuildWarEvent;
                    break;
                case 2:
                    target = null; GuildWarEvent guildWarEventToAnnounce = null; this.GuildWarEventToAnnounce = guildWarEventToAnnounce;
                    break;
                case 0:
                    target = null; GuildWarEvent previousGuildWarEvent = null; this.PreviousGuildWarEvent = previousGuildWarEvent;
                    break;
            }
        }

        // OnPulled loads the references through its loader before calling this, so GetReference is
        // expected to return the loaded object.
        if (createNew)
        {
            // The clone is a separate object, so changes made to it, such as the rewards built
            // below, do not touch the shared reference.
            OnDemandConfigResource onDemandResource = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(new_id);
            if (onDemandResource != null && onDemandResource.GetReference() != null)
            {
                GuildWarEvent referenceEvent = onDemandResource.GetReference().GetComponent<GuildWarEvent>();
                GameObject eventClone = Instantiate(referenceEvent.gameObject);
                // Parenting under the controller keeps the clone alive across scenes only as long
                // as this object is.
                eventClone.transform.SetParent(transform);

                switch (target_id)
                {
                    case 1:
                        GuildWarEvent activeGuildWarEvent = eventClone.GetComponent<GuildWarEvent>(); this.ActiveGuildWarEvent = activeGuildWarEvent;
                        target = this.ActiveGuildWarEvent;
                        break;
                    case 2:
                        GuildWarEvent guildWarEventToAnnounce = eventClone.GetComponent<GuildWarEvent>(); this.GuildWarEventToAnnounce = guildWarEventToAnnounce;
                        target = this.GuildWarEventToAnnounce;
                        break;
                    case 0:
                        GuildWarEvent previousGuildWarEvent = eventClone.GetComponent<GuildWarEvent>(); this.PreviousGuildWarEvent = previousGuildWarEvent;
                        target = this.PreviousGuildWarEvent;
                        break;
                }

                // Each new event builds its rewards once here; a slot whose id did not change
                // keeps the rewards it already built.
                target.InstantiateRewards();
            }
        }
    }

    /// <summary>
    /// <para>We got the data from the server, so Deserialize it and add any relevant information to this
    /// controller</para>
    /// <para>If we are on a coroutine, since downloading assets can't happen on the same frame.</para>
    /// <para>This is more of a single time action, we cycle once, verify data, and then wait</para>
    /// <para>until the next time we need to pull to verify.</para>
    /// </summary>
    IEnumerator OnPulled(Dictionary<string, object> data, System.Action action, bool connecting_ui)
    {
        // Runs in three phases: download the assets for any slot that will be created or replaced,
        // swap the slot objects, then copy every response field into properties and reschedule
        // notifications. The phases must stay in this order, because CreateEventObjectIfNeeded can
        // only clone references that are already loaded.
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        // A missing key gives a null id, which makes the slot's event be destroyed further down.
        string activeGuildWarEventId = !data.ContainsKey("activeGuildWarEvent") ? (null) : (data["activeGuildWarEvent"].ToString());
        // Only Create and Replace need a download; Destroy and None need no assets.
        if (GetEventObjectManagementAction(1, activeGuildWarEventId) == EventObjectManagementAction.Create || GetEventObjectManagementAction(1, activeGuildWarEventId) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource onDemandResource = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(activeGuildWarEventId);
            if (onDemandResource != null)
            {
                loader.AddReference(onDemandResource, null);
            }
        }

        string guildWarEventToAnnounceId = !data.ContainsKey("guildWarEventToAnnounce") ? (null) : (data["guildWarEventToAnnounce"].ToString());
        if (GetEventObjectManagementAction(2, guildWarEventToAnnounceId) == EventObjectManagementAction.Create || GetEventObjectManagementAction(2, guildWarEventToAnnounceId) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource onDemandResource = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(guildWarEventToAnnounceId);
            if (onDemandResource != null)
            {
                loader.AddReference(onDemandResource, null);
            }
        }

        string previousGuildWarEventId = !data.ContainsKey("previousGuildWarEvent") ? (null) : (data["previousGuildWarEvent"].ToString());
        if (GetEventObjectManagementAction(0, previousGuildWarEventId) == EventObjectManagementAction.Create || GetEventObjectManagementAction(0, previousGuildWarEventId) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource onDemandResource = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(previousGuildWarEventId);
            if (onDemandResource != null)
            {
                loader.AddReference(onDemandResource, null);
            }
        }

        // Starts the downloads for every reference queued above, possibly none, in which case
        // HasLoaded lets the wait loop below end at once.
        loader.Load();
        bool download_failed = false;

        // Wait for the reference to load
        while (!loader.HasLoaded)
        {
            // Update returning false means the download failed. The session state machine is told,
            // and the coroutine ends before any slot or property changes, so the previous state
            // stays.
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
                // Failed to load
                Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                download_failed = true;
                yield break;
            }
        }

        // Order of the three calls does not matter, since each touches only its own slot.
        CreateEventObjectIfNeeded(1, activeGuildWarEventId);
        CreateEventObjectIfNeeded(2, guildWarEventToAnnounceId);
        CreateEventObjectIfNeeded(0, previousGuildWarEventId);

		// Registers the active event's brag each time, whether the event is new or kept.
		if (ActiveGuildWarEvent != null && Singleton<BragManager>.Instance != null) {
			Singleton<BragManager>.Instance.RegisterBrag (ActiveGuildWarEvent.eventBrag);
		}

		//Apparently JSON sometimes doesn't transfer nulls appropiately, when that happens, we just invalidate data.
		if (data.ContainsKey ("rank")) {
			// Rank is zero-based, so -1 is free to mean unknown, which GetGuildRewardsTier checks.
			Rank = Convert.ToInt64 (data ["rank"].ToString ());
		} else {
			Rank = -1;
		}

        // The extra null test turns an explicit JSON null into -1 instead of failing in the
        // conversion.
        if (data.ContainsKey ("eventScore") && data["eventScore"] != null) {
            EventScore = Convert.ToInt64 (data["eventScore"].ToString ());
        } else {
            EventScore = -1;
        }

        // currentWar requires guilds, members and scores in the same response; a missing one makes
        // the indexer throw KeyNotFoundException.
        if(data.ContainsKey("currentWar"))
        {
            SetUpCurrentWar(
                data["currentWar"].ToString(),
                data["guilds"].ToString(),
                data["members"].ToString(),
                data["scores"].ToString()
            );
        }
        else
        {
            CurrentGuildWar = null;
        }

        if(data.ContainsKey("signedUp"))
        {
            // The direct bool cast requires a JSON boolean; a string or number value would throw.
            SignedUp = (bool)data["signedUp"];
        }
        else
        {
            SignedUp = false;
        }

        // The server's count overrides whatever local key arithmetic was done since the last pull.
        if (data.ContainsKey("battleKeys"))
        {
            Singleton<Session>.Instance.Player.BattleKeys = Convert.ToInt32(data["battleKeys"]);
        }

        if (data.ContainsKey("joinedGuildDuringEvent"))
        {
            JoinedGuildDuringEvent = Convert.ToBoolean(data["joinedGuildDuringEvent"]);
        }

        if (data.ContainsKey("battleKeysPurchasedCurrentWar"))
        {
            Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar = Convert.ToInt32(data["battleKeysPurchasedCurrentWar"]);
        }

        // Reset to 0 when absent. EndBattle compares the next server total with this value to
        // decide whether a key was just awarded.
        if (data.ContainsKey("battleKeysAwardedCurrentBrag"))
        {
            Singleton<BragManager>.Instance.TotalBattleKeysAwarded = Convert.ToInt32(data["battleKeysAwardedCurrentBrag"]);
        }
        else
        {
            Singleton<BragManager>.Instance.TotalBattleKeysAwarded = 0;
        }

        if(data.ContainsKey("playerScore"))
        {
            PlayerScore = JsonConvert.DeserializeObject<GuildWar.GuildWarGuildMemberScore>(data["playerScore"].ToString());
        }
        else
        {
            PlayerScore = null;
        }

        if(data.ContainsKey("numSignedUpGuilds"))
        {
            NumSignedUpGuilds = Convert.ToInt32(data["numSignedUpGuilds"]);
        }
        else
        {
            NumSignedUpGuilds = 0;
        }

		// Every countdown is overwritten on each full pull; a missing key sets -1, which stops its
		// RealtimeManager tick.
		SecondsToEventStart = !data.ContainsKey ("secondsToEventStart") ? (-1) : (Convert.ToInt32 (data ["secondsToEventStart"]));
		SecondsToEventEnd = !data.ContainsKey ("secondsToEventEnd") ? (-1) : (Convert.ToInt32 (data ["secondsToEventEnd"]));
		SecondsToAnnounceWinners = !data.ContainsKey ("secondsToAnnounceWinners") ? (-1) : (Convert.ToInt32 (data ["secondsToAnnounceWinners"]));
		SecondsToNextEventStart = !data.ContainsKey ("secondsToNextEventStart") ? (-1) : (Convert.ToInt32 (data ["secondsToNextEventStart"]));
        SecondsToNextArchetypeRequest = !data.ContainsKey("seconds_to_archetype_request") ? (-1) : (Convert.ToInt32(data["seconds_to_archetype_request"]));
        SecondsToEndOfWar = !data.ContainsKey ("secondsToEndOfWar") ? (-1) : (Convert.ToInt32 (data ["secondsToEndOfWar"]));
        SecondsToNextWar = !data.ContainsKey ("secondsToNextWar") ? (-1) : (Convert.ToInt32 (data ["secondsToNextWar"]));
        
        // Starts empty so a missing key clears the old requests instead of keeping them.
        ArchetypeRequests = new List<GuildWar.GuildWarArchetypeRequest>();
        if (data.ContainsKey("archetype_requests"))
        {
            ArchetypeRequests = JsonConvert.DeserializeObject<List<GuildWar.GuildWarArchetypeRequest>>(data["archetype_requests"].ToString());
        }

        // The donor is another player whose hero this player may use. When the donor id changes,
        // the old Donor is destroyed only while the war screen is closed. While it is open, the
        // old Donor is kept, and the new one is not loaded because Donor is still set. The new
        // donor is built from the matchmaking player prefab and assigned only after its
        // deserialization finishes.
        if (data.ContainsKey("donor") && data.ContainsKey("donor_id"))
        {
            string donorId = data["donor_id"].ToString();
            // Only a different id triggers the swap; the same donor keeps its existing object.
            if(Donor != null && DonorId != donorId)
            {
                //We half to kick the other player out in case it's an ongoing battle
                if (Singleton<GuildWarUI>.Instance == null || !Singleton<GuildWarUI>.Instance.IsActive())
                {
                    Destroy(Donor.gameObject);
                    Donor = null;
                    DonorId = null;
                }
            }

            // Empty strings in either key mean the server has no usable donor, so nothing is
            // created.
            if (Donor == null && data["donor"].ToString() != string.Empty && data["donor_id"].ToString() != string.Empty)
            {
                GameObject player_go = Instantiate(Singleton<Matchmaking>.Instance.playerPrefab.gameObject);
                player_go.transform.SetParent(this.transform);

                // Waits for deserialization before Donor is assigned, so other code never sees a
                // half-loaded donor.
                yield return player_go.GetComponent<Player>().Deserialize(data["donor"].ToString());

                Donor = player_go.GetComponent<Player>();
                DonorId = donorId;
            }
        }
        else
        {
            // Without both keys, any existing donor is destroyed and both fields are cleared.
            if (Donor != null)
            {
                Destroy(Donor.gameObject);
            }
            Donor = null;
            DonorId = null;
        }

		if (data.ContainsKey ("guildForWarEvent")) {
			Singleton<Session>.Instance.Player.GuildForWarEvent = data ["guildForWarEvent"].ToString ();
		}

        // Each notification id is either scheduled relative to DateTime.Now or removed, so a pull
        // always replaces the previous schedule. For example, a next event 7200 s away with a 3600
        // s announcement lead fires the announcement in 3600 s.
        if ((PreviousGuildWarEvent != null || ActiveGuildWarEvent != null)
            && this.SecondsToNextEventStart >= announcementSecondsBeforeEventStart)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_event_announce", StringExtension.Localise("GW_NOTIFICATION_01"), DateTime.Now.AddSeconds(this.SecondsToNextEventStart - this.announcementSecondsBeforeEventStart));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_event_announce");
        }

        // Seconds to the relevant start: the next event if known, otherwise the current event.
        // When both are -1, any non-negative lead removes the two start notifications below.
        int totalTime = SecondsToNextEventStart == -1 ? SecondsToEventStart : SecondsToNextEventStart;

        // Fires secondsBeforeAskingAboutDeclaration before the start, e.g. 10000 s to the start
        // with a 3600 s lead fires in 6400 s.
        if (totalTime >= secondsBeforeAskingAboutDeclaration)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_declare", StringExtension.Localise("GW_NOTIFICATION_03"), DateTime.Now.AddSeconds(totalTime - secondsBeforeAskingAboutDeclaration));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_declare");
        }

        if (totalTime >= secondsBeforeStartOfEventNotify)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_event_starting_soon", StringExtension.Localise("GW_NOTIFICATION_04"), DateTime.Now.AddSeconds(totalTime - secondsBeforeStartOfEventNotify));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_event_starting_soon");
        }

        // Schedules the notification that comes a fixed time after the event starts. With an
        // active event, elapsed time is duration minus SecondsToEventEnd. For example, with a
        // duration of 86400, 86000 s left and a 600 s offset, 400 s have passed, so it fires in
        // 200 s. Past the offset the value stays 0 and the notification is removed.
        long secondsToStartEventStartNotification = 0;

        if (ActiveGuildWarEvent != null)
        {
            // The duration is narrowed to int to match the int countdowns it is compared with.
            int eventDurationSeconds = (int)ActiveGuildWarEvent.EventDurationSeconds;
            if (SecondsToEventEnd > eventDurationSeconds - secondsAfterEventStartToNotify)
            {
                secondsToStartEventStartNotification = secondsAfterEventStartToNotify - (eventDurationSeconds - SecondsToEventEnd);
            }
        }
        else if(totalTime >= 0)
        {
            // No active event: fire at the next start plus the offset.
            secondsToStartEventStartNotification = totalTime + secondsAfterEventStartToNotify;
        }

        if (secondsToStartEventStartNotification > 0)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_started", StringExtension.Localise("GW_NOTIFICATION_05"), DateTime.Now.AddSeconds(secondsToStartEventStartNotification));
        }
        else
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_started");
        }

        // The war notifications need an active event, a guild and a sign-up. When this test fails,
        // the six notifications inside keep whatever schedule they had.
        if (ActiveGuildWarEvent != null && Singleton<GuildController>.Instance.PlayerGuild != null && SignedUp)
        {
            // Only when the next war begins before the event ends, and far enough ahead to give
            // the lead time.
            if (SecondsToNextWar > secondsToNotifyAboutNextWar && SecondsToNextWar < SecondsToEventEnd)
            {
                Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_new_war_starting_soon", StringExtension.Localise("GW_NOTIFICATION_06"), DateTime.Now.AddSeconds(SecondsToNextWar - secondsToNotifyAboutNextWar));
            }
            else
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_new_war_starting_soon");
            }
            // Either the war is in cooldown, where it fires the offset after the next war starts,
            // or a war began less than offset seconds ago. For example, with a 3600 s war, 3500 s
            // left and a 300 s offset, 100 s have passed, so it fires in 200 s.
            if (IsCooldownTime() || SecondsToEndOfWar > ActiveGuildWarEvent.warDurationSeconds - secondsAfterWarStartedToNotify)
            {
                // Only meaningful in the war branch; during cooldown SecondsToEndOfWar is not
                // positive and the other formula is used.
                long warElapsedTimeSeconds = ActiveGuildWarEvent.warDurationSeconds - SecondsToEndOfWar;
                long secondsToNewWarNotification = IsCooldownTime() ?
                    SecondsToNextWar + secondsAfterWarStartedToNotify :
                    secondsAfterWarStartedToNotify - warElapsedTimeSeconds;
                Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_new_war_started", StringExtension.Localise("GW_NOTIFICATION_07"), DateTime.Now.AddSeconds(secondsToNewWarNotification));
            }
            else
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_new_war_started");
            }
            // Fires secondsBeforeWarEndToNotify before the war ends, e.g. 1800 s left with a 600 s
            // lead fires in 1200 s.
            if (SecondsToEndOfWar > secondsBeforeWarEndToNotify)
            {
                Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_war_ending", StringExtension.Localise("GW_NOTIFICATION_08"), DateTime.Now.AddSeconds(SecondsToEndOfWar - secondsBeforeWarEndToNotify));
            }
            else
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_war_ending");
            }

            //Show the notification to request on the front end
            if(SecondsToNextArchetypeRequest > 0 && SecondsToNextArchetypeRequest < SecondsToEndOfWar)
            {
                // An open request is one the player made that has no donor or no hero yet; with
                // one pending, the reminder to request again is dropped.
                GuildWar.GuildWarArchetypeRequest request = ArchetypeRequests.Find(x => x.requesterId == Singleton<Session>.Instance.PlayerId && (x.donorId == null || x.archetypeId == null));

                //Only show notification if we don't have an active archetype request
                if (request == null)
                {
                    Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_archetype_request", StringExtension.Localise("GW_NOTIFICATION_11"), DateTime.Now.AddSeconds(SecondsToNextArchetypeRequest));
                }
                else
                {
                    Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_archetype_request");
                }
            }
            else
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_archetype_request");
            }

            //Rewards
            if (SecondsToNextEventStart >= 0)
            {
                // Counts back from the next event's start by both the announcement lead and the
                // rewards lead. For example, 10000 - 3600 - 600 gives 5800 s.
                long secondsToNotifieRewards = SecondsToNextEventStart - announcementSecondsBeforeEventStart - secondsBeforeNotifyingAboutRewards;
                Singleton<NotificationManager>.Instance.AddLocalNotification("guild_wars_rewards", StringExtension.Localise("GW_NOTIFICATION_12"), DateTime.Now.AddSeconds(secondsToNotifieRewards));
            }
            else
            {
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("guild_wars_rewards");
            }
        }

        // Rebuilds the battlelog only when the war screen is showing that state and its crests are
        // loaded.
        if(Singleton<GuildWarUI>.Instance
            && Singleton<GuildWarUI>.Instance.IsActive()
            && Singleton<GuildWarUI>.Instance.CrestIconsLoaded()
            && Singleton<GuildWarUI>.Instance.SM.CurrentState == "Battlelog")
        {
            Singleton<GuildWarUI>.Instance.SetupBattlelog();
        }

        // Matches Pull, which pushes the connecting overlay only when an action is given with
        // connecting_ui, so push and pop stay balanced.
        if (!download_failed && action != null && connecting_ui)
        {
            Singleton<ConnectingUI>.Instance.Pop();
            action.Invoke();
        }
    }

    public void PullEventData()
    {
        // Uses the geteventdata endpoint with no action, so it never shows the connecting overlay
        // and runs no callback, but its response still goes through OnPulled.
        Pull(string.Format("v1/guildwars/geteventdata?player={0}&sessionKey={1}",
            Singleton<Session>.Instance.PlayerId,
            Singleton<Session>.Instance.SessionKey),

            null,
            true //connectingUI
            );
    }

    /// <summary>
    /// <para>Pull information from the server.</para>
    /// <para>This only gets one event from the server, especifically if the event is active.</para>
    /// </summary>
    public void Pull(Action action = null, bool connecting_ui = true)
    {
        // The full get endpoint; the action runs at the end of OnPulled once the response is
        // processed.
        Pull(string.Format("v1/guildwars/get?player={0}&sessionKey={1}",
            Singleton<Session>.Instance.PlayerId,
            Singleton<Session>.Instance.SessionKey),

            action,
            connecting_ui
            );
    }
    
    /// <summary>
    /// <para>Pull information from the server.</para>
    /// <para>This only gets one event from the server, especifically if the event is active.</para>
    /// </summary>
    private void Pull(string uri, Action action, bool connecting_ui)
    {
        // The overlay is shown only when there is an action to run at the end; OnPulled pops it
        // under the same test.
        if (action != null && connecting_ui)
        {
            Singleton<ConnectingUI>.Instance.Push();
        }

        // The popup is made here so it exists before any phase handler or ShowEventPopUp needs it.
        if (eventPopUp == null)
        {
            InstantiateEventPopUp();
        }
        

        // Session.GetUri turns the relative path into the full server address.
        HTTPRequest request = new HTTPRequest(
            new Uri(Singleton<Session>.Instance.GetUri(uri)),
            HTTPMethods.Get,
            (req, response) =>
            {
                Debug.Log("PullGuildWars results:");
                Debug.Log(response.DataAsText);
                // Newtonsoft leaves nested objects and arrays as tokens in this dictionary, which
                // is why OnPulled calls ToString on values and deserializes them again.
                Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
                
                // Processed on a coroutine because OnPulled may have to wait frames for asset
                // downloads.
                StartCoroutine(OnPulled(data, action, connecting_ui));
            });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request);
    }

    public void PresentPeriodicAnnouncement()
    {
        // There's nothing to show if the player doesn't have guilds yet
        if(!Singleton<GuildController>.Instance.IsUnlocked()) { return; }

        //If there's no event running, then we don't need to present the announcement
        if (GuildWarEventToAnnounce == null
            && ActiveGuildWarEvent == null
            && PreviousGuildWarEvent == null)
        {
            Debug.Log("No active war event or guild war event to announce right now");
            return;
        }
        
        //Don't show announcement in login or card opening
        //Don't show if we are not actually logged in, or when the card opening is still active
        bool isPlayerAtLoginScreen = Singleton<EvoOnboardingUI>.Instance != null && Singleton<EvoOnboardingUI>.Instance.PlayerCurrentlyOnOnboarding();
        // Any card-opening state other than Inactive counts as busy.
        bool isCardOpeningActive = Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive";
        // Quietly skips this call; a later call can still show the announcement.
        if (isPlayerAtLoginScreen || isCardOpeningActive) {
            return;
        }

        // Don't show any announcements while fragments onboarding
        if (Singleton<Session>.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding())
        {
            return;
        }

        //If an event to announce was set, that overrides everything else
        if (Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null
            && Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners > 0
            || Singleton<GuildWarController>.Instance.GuildWarEventToAnnounce != null)
        {
            //Don't overlap with the daily login or with gacha, we try showing them later
            bool isDailyLoginOpen = Singleton<DailyLoginUI>.Instance != null && Singleton<DailyLogin>.Instance.CanShowDailyLoginCalendar();
            // Reached when the test above holds, and since && binds tighter than ||, that test
            // reads as: an active event with the winners countdown running, or an event to
            // announce. In those cases the popup waits for the daily login calendar and for gacha
            // sessions.
            if(isDailyLoginOpen)
            {
                return;
            }

            // Gacha sessions are those where the session number is a multiple of
            // showGachaEveryNSessions, e.g. session 6 with every 3 sessions is skipped.
            if (Singleton<Session>.Instance.SessionNumber % Singleton<Shop>.Instance.showGachaEveryNSessions == 0)
            {
                return;
            }
        }

        //Always warn about the end of an event if the end announcement hasn't expire, in addition to the periodic announcement
        if (Singleton<GuildWarController>.Instance.PreviousGuildWarEvent != null && Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners == -1)
        {
            // Winners already announced: the popup shows on every call while the player has spins
            // left, and is not limited by HasShownPeriodicAnnouncement.
            if (this.GetRemainingSpins() > 0)
            {
                ShowEventPopUp();
            }
        }
        else if (!HasShownPeriodicAnnouncement)
        {
            //There's a minimum guild level to participate in the war
            //We want to inform the player that they can join a guild to then compete in the event
            if (Singleton<Session>.Instance.SessionNumber % showAnnouncementEveryNSessions == 0)
            {
                // Runs when the session number is a multiple of showAnnouncementEveryNSessions,
                // e.g. session 6 with every 3; a setting of 0 makes the modulo throw
                // DivideByZeroException.
                ShowEventPopUp();
                HasShownPeriodicAnnouncement = true;
            }
        }
    }

    public void ShowEventPopUp()
    {
        // There's nothing to show if the player doesn't have guilds yet
        if(!Singleton<GuildController>.Instance.IsUnlocked()) { return; }
            
        //If there's no event running, then we don't need to present the announcement
        if (GuildWarEventToAnnounce == null
            && ActiveGuildWarEvent == null
            && PreviousGuildWarEvent == null)
        {
            Debug.Log("No active or past war event or guild war event to announce right now");
            return;
        }
        
        // Picks the popup screen from the slots and countdowns. With && before ||, the first test
        // means a running active event or any event to announce. For example, an active event with
        // SecondsToEventEnd -1 and SecondsToAnnounceWinners 120 shows ShowEndOfEvent.
        if (eventPopUp != null)
        {
            //Announce the next event
            if (Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null
                && Singleton<GuildWarController>.Instance.SecondsToEventEnd > 0
                || Singleton<GuildWarController>.Instance.GuildWarEventToAnnounce != null)
            {
                // Main screen for a running event or an upcoming one.
                eventPopUp.SM.SendEvent("ShowMainScreen");
            }
            //Announce past event winners
            else if (Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null
                && Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners > 0)
            {
                // The event is over but its winners are not announced yet.
                eventPopUp.SM.SendEvent("ShowEndOfEvent");
            }
            else if (Singleton<GuildWarController>.Instance.PreviousGuildWarEvent != null)
            {
                // Only the previous event is left, so its winners are shown.
                eventPopUp.SM.SendEvent("ShowWinnersAnnounced");
            }
            else
            {
                Debug.LogError("No announcement to show!");
            }

        }
        else
        {
            Debug.LogError("Event Pop Up not instantiated!");
        }
    }

    bool SetUpCurrentWar(string guild_war, string guilds, string members, string scores)
    {
        // Both war properties point at the new war before the participant check, so even when the
        // check fails they hold the new war with no guild data on its participants.
        GuildWar war = JsonConvert.DeserializeObject<GuildWar>(guild_war);
        CachedGuildWar = war;
        CurrentGuildWar = war;

        List<Guild> guildInfo = JsonConvert.DeserializeObject<List<Guild>>(guilds);
        Dictionary<string, List<GuildMember>> guildMembers = JsonConvert.DeserializeObject<Dictionary<string, List<GuildMember>>>(members);
        Dictionary<string, Dictionary<string, GuildWar.GuildWarGuildMemberScore>> guildMemberScores = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, GuildWar.GuildWarGuildMemberScore>>>(scores);

        // Each participant must have exactly one guild record; on a mismatch the war is kept
        // without guild details and false is returned.
        if (CurrentGuildWar.participants.Count != guildInfo.Count)
        {
            Debug.LogError("Mismatch between participants in war and number of guilds returned. Participants: " + CurrentGuildWar.participants.Count + " Guilds: " + guildInfo.Count);
            return false;
        }

        //Assign guild infos to the guild IDs
        for (int index = 0; index < guildInfo.Count; ++index)
        {
            // Matches each guild record to its participant by guild id; the break stops at the
            // first match.
            foreach(GuildWar.GuildWarParticipant p in CurrentGuildWar.participants)
            {
                if(guildInfo[index].id == p.guildId)
                {
                    p.guild = guildInfo[index];
                    // guildMembers must hold an entry for every participant's guild, or the
                    // indexer throws.
                    p.guild.SetMembers(guildMembers[p.guildId]);
                    // Scores are optional per guild, so participants without an entry keep their
                    // existing scores.
                    if (guildMemberScores.ContainsKey(p.guildId)) {
                        p.scores = guildMemberScores[p.guildId];
                    }
                    break;
                }
            }
        }

        return true;
    }

    void OpenGuildWarUI()
    {
        // Only opens the war screen for signed-up players; used as the callback of ShowBattlelog's
        // pull.
        if(Singleton<GuildWarUI>.Instance && SignedUp)
        {
            Singleton<GuildWarUI>.Instance.SM.SendEvent("Activate");
        }
    }
    
    public void ShowBattlelog()
    {
        // Always pulls first with an action, so the overlay shows and the screen opens on fresh
        // data.
        if(ThereIsAnActiveGuildWarEvent() && SignedUp)
        {
            Pull(OpenGuildWarUI, true);
        }
        else
        {
            Pull(ShowEventPopUp, true);
        }
    }

    public bool ShouldShowGuildWarsSideButton() {
        // The side button needs guilds unlocked and at least one filled event slot.
        return Singleton<GuildController>.Instance.IsUnlocked()
               && (ActiveGuildWarEvent != null || GuildWarEventToAnnounce != null || PreviousGuildWarEvent != null);
    }

    public bool ThereIsAnActiveGuildWarEvent()
    {
        // Also requires a running end countdown, so once it reaches -1 the event stops counting as
        // active even before a pull clears the slot.
        return ActiveGuildWarEvent != null
            && SecondsToEventEnd > 0;
    }
    
    public bool ThereIsAPreviousGuildWarEvent()
    {
        return PreviousGuildWarEvent != null;
    }

    public bool IsWarTime()
    {
        //If there's no event running, we're certainly not in a war
        if(!ThereIsAnActiveGuildWarEvent()) { return false; }

        // Positive time left in the current war means a battle can be fought now.
        return SecondsToEndOfWar > 0;
    }

    public bool IsCooldownTime()
    {
        //If there's no event running, we're certainly not cooling down
        if(!ThereIsAnActiveGuildWarEvent()) { return false; }

        //Cooldown is happening when the seconds to get to the end of the war are zero
        //While the seconds to next war are still above zero.
        return SecondsToEndOfWar <= 0 && SecondsToNextWar > 0;
    }
    
    public void EndBattle(bool win, int health, int turns, System.Action action)
    {
        // Sends the battle result as a guild_war_battle_end command and waits for the response
        // before pulling. The player must still be in a guild, or nothing is sent and the action
        // never runs.
        if (Singleton<GuildController>.Instance.PlayerGuild == null)
        {
            Debug.LogError("GuildWarController - EndBattle: Player has left the Guild!!");
            return;
        }

        // Popped inside the validator once the server answers.
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Command command = new CommandManager.Command() {
            cmd = "guild_war_battle_end",
        };
        command.args.Add("guildId", Singleton<GuildController>.Instance.PlayerGuild.id);
        command.args.Add("opponentId", Singleton<GuildController>.Instance.opponentPlayer.playerId);
        command.args.Add("win", win);
        command.args.Add("health", health);
        command.args.Add("turns", turns);
        // Read from CachedGuildWar, so the result can still be sent after a pull has cleared
        // CurrentGuildWar; at least one war must have been set up.
        command.args.Add("war", CachedGuildWar.id);

        // Add names of archetypes
        List<string> own_archetypes = new List<string>();
        string donated_archetype = null;

        // Heroes are split by owner: those under this player's object go to own_archetypes and any
        // other is the donated one. If several are not this player's, only the last one is
        // reported.
        foreach (CombatTeamMember member in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
        {
            if (member.Archetype == null)
            {
                continue;
            }

            // Donor heroes live under the Donor object, which OnPulled parents under this
            // controller rather than under the session player.
            if (member.Archetype.GetComponentInParent<Player>() == Singleton<Session>.Instance.Player)
            {
                own_archetypes.Add(member.Archetype.Id);
            }
            else
            {
                // A hero owned by anyone else is treated as donated.
                donated_archetype = member.Archetype.Id;
            }
        }

        // An empty list is still sent when the team has no heroes of this player's own.
        command.args.Add("own_archetypes", own_archetypes);
        
        // The donated key is only sent when a borrowed hero took part.
        if (donated_archetype != null)
        {
            command.args.Add("donated_archetype", donated_archetype);
        }
        
        // Submit brag if it is completed
        if (win && Singleton<BragManager>.Instance.IsBragCompleted(EventBragId))
        {
            // The brag is claimed only on a win with the brag already completed; the server
            // answers with the brag bonus fields read below.
            command.args.Add("bragId", EventBragId);
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // Always returns true; a failed battle end is only logged.
        packet.validate = response => {
            Debug.Log("Server  response: " + response);
            JArray responseArray = response as JArray;
            JObject responseObject = responseArray[0]["resp"] as JObject;
            // Without a resp object, the score and key updates are skipped but quests, analytics
            // and the pull below still run.
            if (responseObject != null)
            {
                bool success = (bool)responseObject["success"];
                if (success)
                {
                    JToken brag_token;
                    // A missing brag_bonus means no brag bonus: flag false and score 0.
                    if (!responseObject.TryGetValue("brag_bonus", out brag_token))
                    {
                        currentBattleDidCompleteBrag = false;
                        currentBattleBragScore = 0;
                    }
                    else
                    {
                        currentBattleDidCompleteBrag = true;
                        currentBattleBragScore = (int)brag_token;
                    }

                    JToken brag_card_token;
                    if (!responseObject.TryGetValue("brag_card_bonus", out brag_card_token))
                    {
                        currentBattleDidUseBragCard = false;
                        currentBattleBragCardScore = 0;
                    }
                    else
                    {
                        currentBattleDidUseBragCard = true;
                        currentBattleBragCardScore = (int)brag_card_token;
                    }
                    
                    // The server's score for this battle, kept for the result screens.
                    currentBattlePlayerScore = (int)responseObject["score"];
                    
                    // Adjusts the local counters, then BattleKeys is overwritten with the server's
                    // count a few lines below.
                    SpendBattleKeyOnClient();

                    JToken totalGuildPointsEarned;
                    if (responseObject.TryGetValue("totalGuildPointsEarned", out totalGuildPointsEarned))
                    {
                        Debug.Log("totalGuildPointsEarned: " + (int)totalGuildPointsEarned);
                        Singleton<Session>.Instance.Player.TotalGuildPointsEarned = (int)totalGuildPointsEarned;
                    }

                    JToken guildPointsBalance;
                    if (responseObject.TryGetValue("guildPointsBalance", out guildPointsBalance))
                    {
                        Debug.Log("guildPointsBalance: " + (int)guildPointsBalance);
                        Singleton<Session>.Instance.Player.GuildPointsBalance = (int)guildPointsBalance;
                    }

                    // The server's count is the final word on keys.
                    Singleton<Session>.Instance.Player.BattleKeys = (int)responseObject["battleKeys"];

                    if (win && Singleton<BragManager>.Instance.IsBragCompleted(EventBragId))
                    {
                        // A key counts as awarded when the server's total differs from the value
                        // stored by the last pull; the stored total is then updated to the new
                        // value.
                        Singleton<BragManager>.Instance.WasAwardedBattleKey = Singleton<BragManager>.Instance.TotalBattleKeysAwarded != (int)responseObject["totalAwarded"];
                        Singleton<BragManager>.Instance.TotalBattleKeysAwarded = (int)responseObject["totalAwarded"];
                    }
                }
                else
                {
                    Debug.LogError("Couldn't end current battle!!");
                }
            }

            // Quests and analytics record the result whether or not the server accepted it.
            if (win)
            {
                Singleton<QuestManager>.Instance.OnGuildWarBattleWin();
                Analytics.OnGuildWarBattleWin();
            }
            else
            {
                Singleton<QuestManager>.Instance.OnGuildWarBattleLose();
                Analytics.OnGuildWarBattleLose();
            }
            
            // Pops the overlay pushed before sending, before Pull pushes its own for the action.
            Singleton<ConnectingUI>.Instance.Pop();
            // Refreshes all war state and runs the caller's action after OnPulled finishes.
            Pull(action, true);

            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    public void EventSignUp(System.Action action = null)
    {
        // Needs a guild to sign up; without one nothing is sent and the action never runs.
        if (Singleton<GuildController>.Instance.PlayerGuild == null)
        {
            Debug.LogError("GuildWarController - Sign up: Can't sign up if player doesn't belong to a guild!!");
            return;
        }

        CommandManager.Command command = new CommandManager.Command() {
            cmd = "guild_war_event_sign_up",
        };
        command.args.Add("guildId", Singleton<GuildController>.Instance.PlayerGuild.id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = response => {
            Debug.Log("Server  response: " + response);
            JArray responseArray = response as JArray;
            JObject responseObject = responseArray[0]["resp"] as JObject;
            // The response's success flag is a JSON boolean; the direct cast requires that type.
            bool success = (bool)responseObject["success"];
            if (success)
            {
                // SignedUp is set and the action is run only on success; a failure is only logged.
                SignedUp = true;
                if(action != null)
                {
                    action();
                }
            }
            else
            {
                Debug.LogError("Couldn't sign up for the event!!");
            }

            // Returns true even on failure, so the packet counts as handled either way.
            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    /// <summary>
    /// <para>When the current war finishes due to a victory</para>
    /// </summary>
    public void OnWin(int health, int turns, System.Action action)
    {
        // A win; all work happens in EndBattle.
        EndBattle(true, health, turns, action);
    }

    /// <summary>
    /// <para>When the current war finishes due to a loss</para>
    /// </summary>
    public void OnLose(int health, int turns, System.Action action)
    {
        // A loss; all work happens in EndBattle.
        EndBattle(false, health, turns, action);
    }

    /// <summary>
    /// <para>Gets the guild that the player belongs to, given their player ID</para>
    /// </summary>
    public Guild GetPlayerGuild(string player_id)
    {
        // Needs a current war; it searches each participant's guild members for the id and returns
        // the first guild that has it.
        if (CurrentGuildWar == null)
        {
            Debug.LogError("Trying to get a player's guild when there's no current war");
            return null;
        }

        foreach (GuildWar.GuildWarParticipant participant in CurrentGuildWar.participants)
        {
            // Relies on SetUpCurrentWar having attached a guild with members to each participant.
            int guildMemberIndex = participant.guild.members.FindIndex(x => x.playerId == player_id);
            if(guildMemberIndex >= 0)
            {
                return participant.guild;
            }
        }

        Debug.LogError("Player doesn't belong to the your guild or the opponent's");
        return null;
    }

    /// <summary>
    /// <para>Gets the name of the player, given their ID</para>
    /// </summary>
    public string GetPlayerName(string player_id)
    {
        // The Find below cannot miss, because GetPlayerGuild only returns a guild whose members
        // include the id.
        Guild guild = GetPlayerGuild(player_id);

        if(guild == null)
        {
            return string.Empty;
        }

        // Name of the member found in that guild.
        GuildMember guildMember = guild.members.Find(x => x.playerId == player_id);

        return guildMember.name;
    }

    /// <summary>
    /// <para>In order for a guild to battle, it needs at least the minimum number of players the event requires</para>
    /// </summary>
    public bool GuildHasNumberOfPlayersRequired()
    {
        if (Singleton<GuildController>.Instance.PlayerGuild == null)
        {
            Debug.LogError("Player doesn't belong to a guild!");
            return false;
        }

        GuildWarEvent relevantEvent = GetRelevantEvent();

        if(relevantEvent == null)
        {
            Debug.LogError("No active event or event to announce!");
            return false;
        }

        // Compares the guild's current member count with the minimum of the event from
        // GetRelevantEvent, e.g. 8 members against a minimum of 10 gives false.
        return Singleton<GuildController>.Instance.PlayerGuild.members.Count >= relevantEvent.GetMinPlayersGuild();
    }

    /// <summary>
    /// <para>Gets the active one, the upcoming one or the previous one (in this order)</para>
    /// </summary>
    public GuildWarEvent GetRelevantEvent()
    {
        // Priority order is active, then upcoming, then previous; null when all three slots are
        // empty.
        if(ActiveGuildWarEvent != null)
        {
            return ActiveGuildWarEvent;
        }
        else if(GuildWarEventToAnnounce != null)
        {
            return GuildWarEventToAnnounce;
        }
        return PreviousGuildWarEvent;
    }

    public void InstantiateRewardsUI()
    {
        // Kept so the countdown handlers can destroy it later; null when no canvas was found.
        RewardsUIInstance = InstantiateUI(rewardsUIPrefab);
    }

    public GameObject InstantiateRewardWheelUI()
    {
        // Also returned so the caller can set up the wheel it just made.
        RewardWheelUIInstance = InstantiateUI(rewardWheelUIPrefab);
        return RewardWheelUIInstance;
    }

    /// <summary>
    /// <para>Pulls the ranking of our guild's members, and our rank within the guild</para>
    /// </summary>
    public void GetGuildRank(System.Action action = null)
    {
        // Runs without the connecting overlay; the response overwrites this player's rank within
        // the guild and the member list.
        string uri = String.Format("v1/guildwars/getmyguildmembersrange?player={0}&sessionKey={1}",
            Singleton<Session>.Instance.PlayerId,
            Singleton<Session>.Instance.SessionKey);

        // The callback replaces both values even when keys are missing, using -1 and null.
        HTTPRequest request = new HTTPRequest(
            new Uri(Singleton<Session>.Instance.GetUri(uri)),
            HTTPMethods.Get,
            (req, response) =>
            {
                Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

                // Zero-based index into GuildMembersRanks, read by GetRankInfo.
                if(data.ContainsKey("rankWithinGuild"))
                {
                    RankWithinGuild = Convert.ToInt32(data["rankWithinGuild"].ToString());
                }
                else
                {
                    RankWithinGuild = -1;
                }

                if(data.ContainsKey("ranks"))
                {
                    GuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
                }
                else
                {
                    GuildMembersRanks = null;
                }

                if (action != null)
                {
                    action();
                }
            });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request);
    }

    /// <summary>
    /// <para>Pulls the ranking of the opponent guild's members</para>
    /// </summary>
    public void GetOpponentGuildRank(string guild_id, System.Action action = null)
    {
        string uri = string.Format("v1/guildwars/getguildmembersrange?player={0}&sessionKey={1}&guildId={2}",
            Singleton<Session>.Instance.PlayerId,
            Singleton<Session>.Instance.SessionKey,
            guild_id);

        HTTPRequest request = new HTTPRequest(
            new Uri(Singleton<Session>.Instance.GetUri(uri)),
            HTTPMethods.Get,
            (req, response) =>
            {
                Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

                if (data.ContainsKey("ranks"))
                {
                    OpponentGuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
                }
                else
                {
                    OpponentGuildMembersRanks = null;
                }

                if (action != null)
                {
                    action();
                }
            });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request);
    }

    //Gets information about the player from the rank list (if available)
    public GuildRankingEntry GetRankInfo()
    {
        // Bounds check on the zero-based rank: with 3 entries, rank 3 returns null.
        if (GuildMembersRanks != null && RankWithinGuild >= 0 && RankWithinGuild < GuildMembersRanks.Count)
        {
            return GuildMembersRanks[RankWithinGuild];
        }

        return null;
    }
    
    //Gets remaining spins of the player (if available)
    public int GetRemainingSpins()
    {
        if (PlayerScore != null)
        {
            // Negative server values are shown as 0, e.g. -2 becomes 0.
            return PlayerScore.numSpinsRemaining < 0 ? 0 : PlayerScore.numSpinsRemaining;
        }
        
        // A back up option 
        GuildRankingEntry rankInfo = GetRankInfo();

        // Used only when PlayerScore is missing; the same clamp to 0 applies.
        if(rankInfo != null)
        {
            return rankInfo.remainingSpins < 0 ? 0 : rankInfo.remainingSpins;
        }

        return 0;
    }

    public void OnSpinPerformed()
    {
        // Local change only; the next pull replaces PlayerScore, and GetRemainingSpins clamps any
        // negative result.
        if (PlayerScore != null)
        {
            PlayerScore.numSpinsRemaining--;
        }
    }
    
    public GuildWarEventRewardsTier GetGuildRewardsTier()
    {
        GuildWarEvent relevantEvent = GetRelevantEvent();
        
        // A -1 Rank means unknown, so there is no tier to look up.
        if (relevantEvent != null && Rank != -1)
        {
            // Rank is narrowed to int for the event's tier table.
            int tier = relevantEvent.GetTierForRank((int)Rank);
            return relevantEvent.GetRelevantRewardsTier(tier);
        }

        return null;
    }

    public int GetGuildRewardsTierNumber()
    {
        GuildWarEvent relevantEvent = GetRelevantEvent();

        if (relevantEvent != null && Rank != -1)
        {
            return relevantEvent.GetTierForRank((int)Rank);
        }

        return -1;
    }

    public GuildWarEventRewardsTier GetRewardsTier(int tier)
    {
        GuildWarEvent relevantEvent = GetRelevantEvent();

        // Unity's bool conversion also treats a destroyed event as missing.
        if (relevantEvent)
        {
            return relevantEvent.GetRelevantRewardsTier(tier);
        }

        return null;
    }

    public void GetLeaderboard(int numLeaderboardEntries, bool relative_to_guild = false, System.Action action = null)
    {
        // Needs the war screen, which shows the result; without it nothing is requested and the
        // action never runs.
        if (Singleton<GuildWarUI>.Instance == null)
        {
            Debug.LogError("GuildWarUI is not instantiated!");
            return;
        }

        // Falls back to the normal view when the player has no war guild to center on.
        if (relative_to_guild && Singleton<Session>.Instance.Player.GuildForWarEvent == null)
        {
            relative_to_guild = false;
        }


        // '-1' will find the leaderboard around the player's position
        // '-2' will find the leaderboard inside the player's guild
        int rankToShow = LeaderboardRankToShow;

        // -2 asks for the view inside the player's guild, and rootGuild names that guild below.
        if (relative_to_guild)
        {
            rankToShow = -2;
        }

        // For example, LeaderboardRankToShow 20 and 10 entries request start=20&count=10.
        string uri = String.Format("v1/guildwars/getrange?player={0}&sessionKey={1}&start={2}&count={3}",
            Singleton<Session>.Instance.PlayerId,
            Singleton<Session>.Instance.SessionKey,
            rankToShow,
            numLeaderboardEntries
            );

        // Added only for the guild view so the server knows which guild to center on.
        if (relative_to_guild)
        {
            uri += "&rootGuild=" + Singleton<Session>.Instance.Player.GuildForWarEvent;
        }

        HTTPRequest request = new HTTPRequest(
            new Uri(Singleton<Session>.Instance.GetUri(uri)),
            HTTPMethods.Get,
            (req, response) =>
            {
                Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

                // The leaderboard call also refreshes the guild's event Rank.
                if (data.ContainsKey("rank"))
                {
                    Rank = Convert.ToInt64(data["rank"].ToString());
                }
                else
                {
                    Rank = -1;
                }

                if (data.ContainsKey("leaderboardEntries"))
                {
                    LeaderboardEntries = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(data["leaderboardEntries"].ToString());
                }
                else
                {
                    LeaderboardEntries = null;
                }

                if (action != null)
                {
                    action();
                }
            });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request);
    }

    /// <summary>
    /// <para>Onces the player quits the battle, we notify the server that they've done so</para>
    /// </summary>
    public void OnQuit()
    {
        // Tells the server the battle was quit, reporting only the borrowed hero, if any. With no
        // validator attached, the response is not checked here.
        CommandManager.Command command = new CommandManager.Command() {
            cmd = "guid_war_battle_quit"
        };

        // Add names of archetypes
        string donated_archetype = null;

        // Same ownership test as EndBattle; only a hero not owned by this player is reported.
        foreach (CombatTeamMember member in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
        {
            if (member.Archetype == null)
            {
                continue;
            }

            // If several heroes are not this player's, the last one wins.
            if (member.Archetype.GetComponentInParent<Player>() != Singleton<Session>.Instance.Player)
            {
                donated_archetype = member.Archetype.Id;
            }
        }

        if (donated_archetype != null)
        {
            command.args.Add("donated_archetype", donated_archetype);
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // Sent immediately rather than queued.
        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    string NextRequestString()
    {
        // Turns the cooldown seconds into a TimeSpan for the localized message, e.g. 125 seconds
        // format as 00:02:05.
        var ts = new TimeSpan(0, 0, SecondsToNextArchetypeRequest);
        // Passed uncalled to the message box in RequestArchetype.
        return string.Format(StringExtension.Localise("GW_REQUEST_HERO_DENIED_WAIT_REQUEST"), ts);
    }
    
    public void RequestArchetype()
    {
        // If there is an active request, display an error
        if (ArchetypeRequests.Find(x => x.requesterId == Singleton<Session>.Instance.PlayerId && (x.donorId == null || x.archetypeId == null)) != null)
        {
            // First check: a request of this player's that has no donor or no hero yet is still
            // open.
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_REQUEST_HERO_DENIED_ACTIVE_REQUEST"), true,
                new List<MessageBox.ButtonData> {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"))
                });
        }
        // If there is a donated archetype, display an error
        else if (ArchetypeRequests.Find(x => x.requesterId == Singleton<Session>.Instance.PlayerId && x.donorId != null && x.archetypeId != null && x.used == false) != null)
        {
            // Second check: a donated hero this player has not used yet blocks a new request.
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_REQUEST_HERO_DENIED_HAVE_HERO"), true,
                new List<MessageBox.ButtonData> {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"))
                });
        }
        // If the player is on cooldown, display an error
        else if (SecondsToNextArchetypeRequest > 0)
        {
            // Third check: the cooldown is still running; the lambda reports when it has run out.
            Singleton<MessageBoxManager>.Instance.Enqueue(NextRequestString, true,
                new List<MessageBox.ButtonData> {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"))
                }, () => SecondsToNextArchetypeRequest <= 0);
        }
        // Else request an archetype
        else
        {
            // All checks passed, so a new request is sent. On success it is added locally and the
            // cooldown restarts from archetypeRequestCooldown.
            CommandManager.Command command = new CommandManager.Command() {
                cmd = "guild_war_request_archetype",
            };
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = response => {
                JArray responseArray = response as JArray;
                JObject responseObject = responseArray[0]["resp"] as JObject;
                bool success = (bool)responseObject["success"];
                if (success)
                {
                    GuildWar.GuildWarArchetypeRequest request = JsonConvert.DeserializeObject<GuildWar.GuildWarArchetypeRequest>(responseObject["request"].ToString());
                    // Added locally so the checks above see it before the next pull.
                    this.ArchetypeRequests.Add(request);

                    // Restarts the countdown that DecrementSecondsToNextArchetypeRequest ticks;
                    // reaching zero triggers a pull.
                    this.SecondsToNextArchetypeRequest = (int)this.archetypeRequestCooldown;
                    
                    //If the request UI is open, add the new request to the list and refresh it
                    if (Singleton<GuildWarUI>.Instance != null
                        && Singleton<GuildWarUI>.Instance.IsActive()
                        && Singleton<GuildWarUI>.Instance.SM.CurrentState == "Battlelog")
                    {
                        // Starts the log's index at 0 for the new entry; the method may update it
                        // through ref.
                        int requestIndex = 0;
                        Singleton<GuildWarUI>.Instance.AddArchetypeRequestLog(request, ref requestIndex);
                    }
                }
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }
    
    public List<string> DonatedArchetypes
    {
        get {
            // Collects the hero ids this player has given to any request in the current list,
            // whether or not they were used.
            List<string> archetypes = new List<string>();
            // A fresh list on each read, so changing it does not affect ArchetypeRequests.
            List<GuildWar.GuildWarArchetypeRequest> requests = ArchetypeRequests.FindAll(x => x.donorId == Singleton<Session>.Instance.PlayerId);
            foreach (GuildWar.GuildWarArchetypeRequest request in requests) {
                archetypes.Add(request.archetypeId);
            }
            return archetypes;
        }
    }

    public void DonateArchetype(string requester_id, string archetype_id)
    {
        // Asks the server to give a hero to a guildmate's request; on success the matching local
        // request records this player as donor.
        CommandManager.Command command = new CommandManager.Command() {
            cmd = "guild_war_donate_archetype",
        };
        command.args.Add("requester", requester_id);
        command.args.Add("archetype", archetype_id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = response => {
            JArray responseArray = response as JArray;
            JObject responseObject = responseArray[0]["resp"] as JObject;
            bool success = (bool)responseObject["success"];
            if (success)
            {
                // The request's timestamp is used as its key to find the local copy.
                long timestamp = (long)responseObject["request_timestamp"];
                // If no local request has that timestamp, nothing changes until the next pull.
                GuildWar.GuildWarArchetypeRequest request = ArchetypeRequests.Find(x => x.timeStamp == timestamp);
                if (request != null)
                {
                    request.donorId = Singleton<Session>.Instance.PlayerId;
                    request.archetypeId = archetype_id;
                }
            }
            
            // Returns true whether or not the donation succeeded.
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    /// <summary>
    /// <para>Do not allow the player to leave the guild while signed up for an announced event or while its winners are still being announced</para>
    /// </summary>
    public bool LeavingGuildForbidden
    {
        get
        {
            // Forbidden only while signed up and either an event is waiting to be announced or the
            // winners countdown is still running.
            return Singleton<GuildWarController>.Instance.SignedUp
                && (Singleton<GuildWarController>.Instance.GuildWarEventToAnnounce != null
                || Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners > 0);
        }
    }

    /// <summary>
    /// <para>Do not allow the player to delete the guild while a previous GUILD WAR event is still kept</para>
    /// </summary>
    public bool DeletingGuildForbidden
    {
        get
        {
            // Forbidden while signed up and the previous event's slot is still filled.
            return Singleton<GuildWarController>.Instance.SignedUp
                && Singleton<GuildWarController>.Instance.PreviousGuildWarEvent != null;
        }
    }

    /// <summary>
    /// <para>Do not allow the player to promote (or demote) members of the guild while the guild war event is active</para>
    /// </summary>
    public bool ChangingMemberPositionForbidden
    {
        get
        {
            // Forbidden while signed up with an event in the active slot.
            return Singleton<GuildWarController>.Instance.SignedUp
                && Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null;
        }
    }

    /// <summary>
    /// <para>Pulls from the server the winners of the current event</para>
    /// <para>and the rank of the player</para>
    /// </summary>
    public void GetEventWinners(System.Action action = null)
    {
        // Needs the war screen; without it nothing is requested and the action is dropped.
        if (Singleton<GuildWarUI>.Instance == null)
        {
            Debug.LogError("GuildWarUI is not instantiated!");
            return;
        }

        // While a request is in flight, further calls are ignored, and their actions are never
        // run.
        if (!pullingWinners)
        {
            // Cleared only in the response callback below.
            pullingWinners = true;
            Singleton<ConnectingUI>.Instance.Push();
            string uri = String.Format("v1/guildwars/getwinners?player={0}&sessionKey={1}",
                Singleton<Session>.Instance.PlayerId,
                Singleton<Session>.Instance.SessionKey
                );

            HTTPRequest request = new HTTPRequest(
                new Uri(Singleton<Session>.Instance.GetUri(uri)),
                HTTPMethods.Get,
                (req, response) =>
                {
                    // Pops the overlay pushed when the request was sent.
                    Singleton<ConnectingUI>.Instance.Pop();
                    Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

                    //Apparently JSON sometimes doesn't transfer nulls appropiately, when that happens, we just invalidate data.
                    if (data.ContainsKey("rank"))
                    {
                        Rank = Convert.ToInt64(data["rank"].ToString());
                    }
                    else
                    {
                        Rank = -1;
                    }

                    if (data.ContainsKey("eventWinners"))
                    {
                        EventWinners = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(data["eventWinners"].ToString());
                    }
                    else
                    {
                        EventWinners = null;
                    }

                    if (data.ContainsKey("rankWithinGuild"))
                    {
                        RankWithinGuild = Convert.ToInt32(data["rankWithinGuild"].ToString());
                    }
                    else
                    {
                        RankWithinGuild = -1;
                    }

                    if (data.ContainsKey("ranks"))
                    {
                        GuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
                    }
                    else
                    {
                        GuildMembersRanks = null;
                    }

                    // Cleared after all fields are copied, so a call made from the action can
                    // start a new request.
                    pullingWinners = false;

                    if (action != null)
                    {
                        action();
                    }
                });

            // The request is queued through HTTPRequestManager instead of being sent directly.
            Singleton<HTTPRequestManager>.Instance.AddRequest(request);
        }
    }
    
    public bool IsEventPopUpActive()
    {
        // False when the popup was never made.
        return eventPopUp != null && eventPopUp.Active;
    }

    public void DeactivateEventPopUpAndRewardWheel()
    {
        // eventPopUp must exist, as no null test is made here before Deactivate.
        eventPopUp.Deactivate();
        if (RewardWheelUIInstance != null)
        {
            UnityEngine.Object.Destroy(RewardWheelUIInstance);
        }
    }

    /// <summary>
    /// A concrete, non-generic subclass that can carry Serializable and be the type of the
    /// elementalBuffs field.
    /// </summary>
    [Serializable]
    public class ElementalAbilityDictionary : UDictionary<Card.ECardElement, ArchetypeAbility> { }

    /// <summary>
    /// These point classes hold no fields, so GetConfig and LoadConfig only pass their references
    /// along.
    /// </summary>
    [Serializable]
    public class PointsNamedMember
    {
    }

    [Serializable]
    public class PointsStrikes
    {
    }

    [Serializable]
    public class PointsHealth
    {
    }

    [Serializable]
    public class PointsTurns
    {
    }

    /// <summary>
    /// How strongly an event weighs on guilds (guessed order, weakest first).
    /// </summary>
    public enum Intensity
    {
        /// <summary>
        /// Matched through Equals in GetIntensityProperties.
        /// </summary>
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Imported with "using static" by the war screens; holds no members of its own.
    /// </summary>
    public static class ControllerHelpers
    {
    }

    [Serializable]
    public partial class PointsFameLevel
    {
        // Points for beating a player above (true) or below this player's fame level
        public bool above;
        /// <summary>
        /// Read through HasMaxNumLevels.
        /// </summary>
        public bool hasMaxNumLevels;

        public PointsFameLevel()
        {
            // Both flags start true when an instance is created by this constructor.
            above = true;
            hasMaxNumLevels = true;
        }
        public bool HasMaxNumLevels()
        {
            // Returns the field as it stands.
            return this.hasMaxNumLevels;
        }
    }

    [Serializable]
    public partial class IntensityProperties
    {
        /// <summary>
        /// The key GetIntensityProperties matches on.
        /// </summary>
        public GuildWarController.Intensity intensity;
    }

    /// <summary>
    /// One line of the war battlelog.
    /// </summary>
    public partial class LogItemMessage
    {
        public enum MessageType
        {
            /// <summary>
            /// Battle is the default the constructor sets.
            /// </summary>
            Battle,
            Brag,
            ArchetypeRequest,
            Info
        }

        /// <summary>
        /// Which kind of line this is; defaults to Battle.
        /// </summary>
        public MessageType messageType;
        public string message;
        // Crest of the guild the line is about; -1 when none
        public int crest_bg;
        /// <summary>
        /// -1 in all three crest fields means no crest is drawn, as the constructor sets.
        /// </summary>
        public int crest_bgBorder;
        public int crest_icon;
        // Milliseconds since 1970 (UTC); 0 when the line has no time
        public long timestamp;
        // The hero request of an ArchetypeRequest line
        public GuildWar.GuildWarArchetypeRequest request;
        // When set, rebuilds the text every frame (e.g. a countdown)
        public Func<string> dynamicMessage;

        public LogItemMessage() {
            // Starts as Battle with an empty message and no crest; timestamp stays 0 and request
            // and dynamicMessage stay null.
            messageType = MessageType.Battle;
            message = string.Empty;
            crest_bg = -1;
            crest_bgBorder = -1;
            crest_icon = -1;
        }
    }

    /// <summary>
    /// A guild member's line of the war ranking within their guild.
    /// </summary>
    public partial class GuildRankingEntry {
        /// <summary>
        /// Deserialized from the ranks arrays of the rank and winners responses.
        /// </summary>
        public string id;
        public string name;
        public int fameLevel;
        public EGuildPosition position;
        // Zero-based
        public int rank;
        public int score;
        public int wins;
        public int losses;
        public int defensiveWins;
        public int strikes;
        public int totalSpins;
        /// <summary>
        /// Can be negative from the server; GetRemainingSpins clamps it to 0.
        /// </summary>
        public int remainingSpins;
    }

    /// <summary>
    /// A guild's line of the event leaderboard.
    /// </summary>
    public class LeaderboardEntry { 
        /// <summary>
        /// Deserialized from the leaderboard and winners responses.
        /// </summary>
        public string id;
        public string name;
        // Zero-based
        public int rank;
        /// <summary>
        /// Long, unlike the int scores of guild members.
        /// </summary>
        public long score;
        public int wins;
        public int losses;
        public int crest_bg;
        public int crest_bgBorder;
        public int crest_icon;
    }

    private partial class GuildWarConfig : ConfigBase
    {
        /// <summary>
        /// Serialized copy of the controller's tuning: GetConfig fills it and LoadConfig reads it
        /// back.
        /// </summary>
        public int announcementSecondsBeforeEventStart;
        public int pointsForWinning;
        public int pointsForLosing;
        public int pointsForDefensiveWin;
        public int guildWinBonusPointsPercentage;
        public GuildWarController.PointsNamedMember namedGuildMemberBonusPoints;
        public GuildWarController.PointsStrikes strikesPointsLoss;
        public GuildWarController.PointsHealth healthBonusPoints;
        public GuildWarController.PointsTurns turnsBonusPoints;
        public GuildWarController.PointsFameLevel fameLevelPoints;
        /// <summary>
        /// The dungeon's id, resolved by LoadConfig.
        /// </summary>
        public string dungeon;
        public string sceneName;
        public int partySize;
        public int battleKeyGemsCost;
        /// <summary>
        /// Element to saved ability id, built by GetConfig from elementalBuffs and loaded back by
        /// LoadConfig.
        /// </summary>
        public Dictionary<Card.ECardElement, string> elementalBuffIds = new Dictionary<Card.ECardElement, string>();
        public int minSpinsPerGuildMember;
        public int maxSpinsPerGuildMember;
        public int numSpinsContributedPerMember;
        public long archetypeRequestCooldown;
        public int maxArchetypeDonationsPerWar;
        public int useDonatedArchetypeKeyCost;
        public int battleKeyCost;
        public int secondsAfterEventStartToNotify;
        public int secondsBeforeNotifyingAboutRewards;
        public int secondsBeforeAskingAboutDeclaration;
        public int secondsBeforeStartOfEventNotify;
        public int secondsAfterWarStartedToNotify;
        public int secondsToNotifyAboutNextWar;
        public int secondsBeforeWarEndToNotify;
        /// <summary>
        /// Copied to and from secondsBeforeWarEndPurchasingNotPermitted on the controller.
        /// </summary>
        public long secondsBeforeEndOfWarPurchasingNotPermitted;
        public int maxBattleLogEntries;
        public int maxDonationLogEntries;
        public int guildPointsResetInterval;
        public int minScoreForSpins;
    }
}

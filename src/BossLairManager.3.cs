/*
 * Runs the client side of the boss-lair mode. It copies its inspector-set tuning to and from a
 * BossLairConfig, pulls the player's lair state and current event from the server into fields, and
 * sends battle, purchase and chat commands whose response handlers write the server's values back.
 * Pull is the hub: it rebuilds bossEvent, runs CopyFromPersistence, schedules local notifications
 * and prepares the cached boss combatant that the health, damage and battle-setup code read.
 * Per-second countdowns registered in Start call Pull again when a key, cooldown or event timer
 * reaches zero. Awake has to run first, because it applies config patches and fetches the
 * milestone controller that milestone setup needs.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using BestHTTP;

//
// Central manager script to handle logic for the Boss Lair feature
// This includes:
// - Co-ordinating UI
// - Stickly bits like getting/setting to the persistence object
// - Packing and sending requests
// - Fetching the boss on behalf of other scripts
//
[AdvancedInspector(InspectDefaultItems = true)]
public partial class BossLairManager : Singleton<BossLairManager>, IConfigResource
{
    #region Consts
    private const string LOG_PREFIX = "BossLair: ";
    /// <summary>
    /// Because this is a compile-time false constant, every if (DO_DEBUG) block below is skipped,
    /// including the verbose logging in the battle and pull paths.
    /// </summary>
    private const bool DO_DEBUG = false;

    /// <summary>
    /// SendChatMessage drops a message when less than this four-hour gap has passed since the
    /// stored timestamp for its type. For example, a BOSS_DEFEATED message three hours after the
    /// last one is not published.
    /// </summary>
    private static readonly TimeSpan CHAT_MESSAGE_INTERVAL = new TimeSpan(4, 0, 0);
    private static readonly string[] MONTH_NAMES = { "January", "Febuary", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
    private static readonly string[] EXCLUDED_PREFAB_SUFFIXES = { "_ANNIVERSARY", "_XMAS", "_DRAGONBOAT", "_EASTER" };
    #endregion

    #region Serialized fields
    //
    // Config data
    //
    public Boss[] allBosses;
    /// <summary>
    /// GetActiveEventStaticBuffs looks up the event's battleground element here, so an element with
    /// no entry contributes no buff. LoadConfig replaces the whole dictionary with a
    /// GuildWarController.ElementalAbilityDictionary.
    /// </summary>
    public Dictionary<Card.ECardElement, ArchetypeAbility> elementalBuffs;

    /// <summary>
    /// GetBossPassiveAbility searches this array linearly by Id and returns the first match.
    /// </summary>
    public ArchetypeAbilityPerformer[] allBossPassiveAbilities;
    /// <summary>
    /// GetConfig writes an empty id for a null entry. LoadConfig keeps a null slot when a lookup
    /// fails and, unlike the other arrays, logs nothing.
    /// </summary>
    public Reward[] bossXPPerLevel;
    /// <summary>
    /// GetBossAura searches these by Id. LoadConfig rebuilds them from config.allBossAuraIds.
    /// </summary>
    public ArchetypeAbilityPerformer[] auraAbilities;
    /// <summary>
    /// When set, a fresh instance is parented under every boss combatant that PrepAndCacheBoss
    /// builds.
    /// </summary>
    public ArchetypeAbilityPerformer furyAbility;
    /// <summary>
    /// This is only instantiated onto the boss when the event enables debuff resistance,
    /// resistancePerLevel has entries, and no existing Immune child lists 20 or more effects.
    /// </summary>
    public ArchetypeAbilityPerformer debuffResistanceAbility;

    public Recurrence eventFrequency;

    /// <summary>
    /// The score of each entry marks a milestone boss level. MaxBossLevel is the highest score, and
    /// NextMilestoneReward matches bossLevel + 1 against these scores.
    /// </summary>
    public MilestoneReward[] bossRewards;

    public RecurrenceAvailability recurrenceAvailability;

    /// <summary>
    /// ActivateUI adds one when it shows this in the locked message, so a stored 4 is displayed as
    /// level 5.
    /// </summary>
    public int fameLevelRequired; // Fame Level (zero-based)

    //key
    public int keyGainInterval;
    public int maxKeys;
    /// <summary>
    /// BuyExtraKeys multiplies this by the number of keys asked for. Buying 3 keys at 10 gems each
    /// needs at least 30 gems locally before the command is sent.
    /// </summary>
    public int gemCostPerKey;

    // buy bosslair offer
    public int maxCardOffers;
    /// <summary>
    /// CardOfferGemCost adds one of these five per-rarity prices for each weakness card. A Common
    /// card and a Rare card cost commonOfferGemCostPerCard + rareOfferGemCostPerCard.
    /// </summary>
    public int commonOfferGemCostPerCard;
    public int uncommonOfferGemCostPerCard;
    public int rareOfferGemCostPerCard;
    public int superRareOfferGemCostPerCard;
    public int legendaryOfferGemCostPerCard;

    // buy second wind
    public int secondWindCost = 0;

    // Rewards
    public string bossCombatLevelUpCurveId;
    /// <summary>
    /// GetConfig and LoadConfig go through bossXPPerLevel rather than this array.
    /// </summary>
    public string[] bossXPPerLevelIds;

    /// <summary>
    /// BossMaxHealth multiplies the base health by the entry for the current bossLevel. The index
    /// is clamped, so levels past the end reuse the last entry.
    /// </summary>
    public int[] encountersPerLevel;
    /// <summary>
    /// PrepAndCacheBoss writes the entry for the clamped bossLevel into the DefenseUp percentage.
    /// With {0, 5, 10} and bossLevel 7 it uses 10.
    /// </summary>
    public int[] resistancePerLevel;

    /// <summary>
    /// LoadConfig resolves these HealthData resources from ids, and GetConfig writes them back as
    /// ids.
    /// </summary>
    public HealthData[] bossHPArchetypes;

    public string[] bossRewardIds;

    // Summary
    private string weaknessBuffTemplateId;
    private CardStatsModifier weaknessBuffTemplate;

    // Hero pushes
    public int minionsNumBase = 20;
    public int minionsNumPerBossLevel = 5;
    public int minionsNumMax = 20;
    public int bossCooldownMinsBase;
    public int bossCooldownMinsPerBossLevel = 30;
    public float minionInstantCompleteModifier = 0.25f;
    public float minionInstantCompleteMaxChance = 0.2f;
    //
    public int heroCooldownBase;
    /// <summary>
    /// GetArchetypeCooldownTime adds this, multiplied by bossLevel, to heroCooldownBase, together
    /// with heroCooldownPerGemPush for each earlier push of that archetype. The result is in
    /// minutes.
    /// </summary>
    public int heroCooldownPerBossMilestone;
    public int heroCooldownPerGemPush;
    /// <summary>
    /// GetGemCostToPushArchetype starts from this base and adds heroPushGemsPerPush for each
    /// earlier push, plus one gem per started heroPushMinsPerGem minutes of remaining cooldown.
    /// </summary>
    public int heroPushGemCostBase;
    public int heroPushGemsPerPush;
    public float heroPushMinsPerGem;
    #endregion

    #region Public methods:: Config fetching and patching
    // Hook to get id before Awake
    public string Id
    {
        // This gives null until a ConfigId exists, for example after ResetId has run.
        get { return configId != null ? configId.Value : null; }
    }
    
    /// <summary>
    /// A new ConfigId replaces any earlier one, and its value is reset, so Id changes after this
    /// call.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new instance
    /// gets its own id.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// This packs the inspector references into a serialisable config by storing each resource's
    /// Id. LoadConfig reverses the packing. When the caller passes null, a new BossLairConfig is
    /// created and returned through the ref.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new BossLairConfig();
        }

        BossLairConfig config = o as BossLairConfig;

        // One list is reused for several id arrays. ToArray copies it each time, so each Clear
        // between sections keeps the ids of one section out of the next.
        List<string> idList = new List<string>();
        for (int i = 0; i < allBosses.Length; i++)
        {
            idList.Add(allBosses[i].Id);
        }
        config.allBossesIds = idList.ToArray();
        idList.Clear();

        config.elementalBuffIds = new Dictionary<Card.ECardElement, string>();
        foreach (KeyValuePair<Card.ECardElement, ArchetypeAbility> buffPair in elementalBuffs)
        {
            config.elementalBuffIds.Add(buffPair.Key, ConfigBase.Save(buffPair.Value));
        }

        for (int i = 0; i < allBossPassiveAbilities.Length; i++)
        {
            idList.Add(allBossPassiveAbilities[i].Id);
        }
        config.allBossPassiveBuffIds = idList.ToArray();
        idList.Clear();

        for (int i = 0; i < auraAbilities.Length; i++)
        {
            idList.Add(auraAbilities[i].Id);
        }
        config.allBossAuraIds = idList.ToArray();

        // An empty string stands for "no ability". LoadConfig turns it back into null through
        // IsNullOrEmpty.
        config.furyAbilityId = furyAbility != null ? furyAbility.Id : string.Empty;
        config.debuffResistanceAbilityId = debuffResistanceAbility != null ? debuffResistanceAbility.Id : string.Empty;

        config.bossEvents = allBossEvents;

        config.recurrenceAvailability = recurrenceAvailability.Id;

        config.fameLevelRequried = fameLevelRequired;
        config.keyGainInterval = keyGainInterval;
        config.maxKeys = maxKeys;
        config.gemCostPerKey = gemCostPerKey;
        config.maxCardOffers = maxCardOffers;
        config.commonOfferGemCostPerCard = commonOfferGemCostPerCard;
        config.uncommonOfferGemCostPerCard = uncommonOfferGemCostPerCard;
        config.rareOfferGemCostPerCard = rareOfferGemCostPerCard;
        config.superRareOfferGemCostPerCard = superRareOfferGemCostPerCard;
        config.legendaryOfferGemCostPerCard = legendaryOfferGemCostPerCard;
        config.secondWindCost = secondWindCost;
        config.bossCombatLevelUpCurve = bossCombatLevelUpCurve;
        config.bossXPPerLevelIds = new string[bossXPPerLevel.Length];
        for (int i = 0; i < bossXPPerLevel.Length; i++)
        {
            // Null XP rewards keep their slot as an empty id, so the index to level mapping
            // survives a round trip.
            config.bossXPPerLevelIds[i] = bossXPPerLevel[i] != null ? bossXPPerLevel[i].Id : string.Empty;
        }
        config.resistancePerLevel = resistancePerLevel;
        config.encountersPerLevel = encountersPerLevel;

        // The aura ids were still in the list after the aura section, so this clear keeps them out
        // of bossHPArchetypes.
        idList.Clear();
        for (int i = 0; i < bossHPArchetypes.Length; i++)
        {
            idList.Add(bossHPArchetypes[i].Id); 
        }
        config.bossHPArchetypes = idList.ToArray();

        config.bossRewardIds = new string[bossRewards.Length];
        for (int i = 0; i < bossRewards.Length; i++)
        {
            config.bossRewardIds[i] = bossRewards[i].Id;
        }

        config.minionsNumBase = minionsNumBase;
        config.minionsNumPerBossLevel = minionsNumPerBossLevel;
        config.minionsNumMax = minionsNumMax;
        config.bossCooldownMinsBase = bossCooldownMinsBase;
        config.bossCooldownMinsPerBossLevel = bossCooldownMinsPerBossLevel;
        config.minionInstantCompleteModifier = minionInstantCompleteModifier;
        config.minionInstantCompleteMaxChance = minionInstantCompleteMaxChance;

        config.heroCooldownBase = heroCooldownBase;
        config.heroCooldownPerBossMilestone = heroCooldownPerBossMilestone;
        config.heroCooldownPerGemPush = heroCooldownPerGemPush;
        config.heroPushGemCostBase = heroPushGemCostBase;
        config.heroPushGemsPerPush = heroPushGemsPerPush;
        config.heroPushMinsPerGem = heroPushMinsPerGem;
    }

    /// <summary>
    /// This rebuilds every resource reference from the ids in a BossLairConfig through
    /// ConfigResourceManager. A missing resource is logged and its slot stays null. Scalar values
    /// are copied straight across.
    /// </summary>
    public void LoadConfig(object o)
    {
        BossLairConfig config = o as BossLairConfig;

        // Get boss prefabs
        allBosses = new Boss[config.allBossesIds.Length];
        // Each boss id resolves to a Boss resource. GetBoss later compares against these entries'
        // Ids.
        for (int i = 0; i < allBosses.Length; i++)
        {
            allBosses[i] = Singleton<ConfigResourceManager>.Instance.GetResource<Boss>(config.allBossesIds[i]);
            if (allBosses[i] == null)
            {
                Debug.LogError("Cannot find Boss with id " + config.allBossesIds[i]);
            }
        }

        // Buff abilities go through ConfigBase.Load rather than the resource manager, matching
        // ConfigBase.Save in GetConfig.
        elementalBuffs = new GuildWarController.ElementalAbilityDictionary();
        foreach (KeyValuePair<Card.ECardElement, string> buffPair in config.elementalBuffIds)
        {
            elementalBuffs.Add(buffPair.Key, ConfigBase.Load<ArchetypeAbility>(buffPair.Value));
        }

        // Get ability prefabs
        allBossPassiveAbilities = new ArchetypeAbilityPerformer[config.allBossPassiveBuffIds.Length];
        for (int i = 0; i < allBossPassiveAbilities.Length; i++)
        {
            allBossPassiveAbilities[i] = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbilityPerformer>(config.allBossPassiveBuffIds[i]);
            if (allBossPassiveAbilities[i] == null)
            {
                Debug.LogError("Cannot find ArchetypeAbilityPerformer with id " + config.allBossPassiveBuffIds[i]);
            }
        }
        
        // A config without XP ids yields an empty array rather than null.
        bossXPPerLevel = new Reward[config.bossXPPerLevelIds != null ? config.bossXPPerLevelIds.Length : 0];
        if (config.bossXPPerLevelIds != null)
        {
            for (int i = 0; i < config.bossXPPerLevelIds.Length; i++)
            {
                bossXPPerLevel[i] = Singleton<ConfigResourceManager>.Instance.GetResource<Reward>(config.bossXPPerLevelIds[i]);
            }
        }

        // Get aura prefabs
        auraAbilities = new ArchetypeAbilityPerformer[config.allBossAuraIds.Length];
        for (int i = 0; i < auraAbilities.Length; i++)
        {
            auraAbilities[i] = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbilityPerformer>(config.allBossAuraIds[i]);
            if (auraAbilities[i] == null)
            {
                Debug.LogError("Cannot find ArchetypeAbilityPerformer with id " + config.allBossAuraIds[i]);
            }
        }
        
        // An empty or missing id clears the fury ability, so PrepAndCacheBoss stops adding it.
        if (string.IsNullOrEmpty(config.furyAbilityId))
        {
            furyAbility = null;
        }
        else
        {
            furyAbility = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbilityPerformer>(config.furyAbilityId);
        }

        if (string.IsNullOrEmpty(config.debuffResistanceAbilityId))
        {
            debuffResistanceAbility = null;
        }
        else
        {
            debuffResistanceAbility = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbilityPerformer>(config.debuffResistanceAbilityId);
        }

        // Get reward prefabs
        bossRewards = new MilestoneReward[config.bossRewardIds.Length];
        for (int i = 0; i < bossRewards.Length; i++)
        {
            bossRewards[i] = Singleton<ConfigResourceManager>.Instance.GetResource<MilestoneReward>(config.bossRewardIds[i]);
            if (bossRewards[i] == null)
            {
                Debug.LogError("Cannot find MilestoneReward with id " + config.bossRewardIds[i]);
            }
        }

        // Only one RecurrenceAvailability is resolved, by the id GetConfig stored.
        recurrenceAvailability = Singleton<ConfigResourceManager>.Instance.GetResource<RecurrenceAvailability>(config.recurrenceAvailability);
        if (recurrenceAvailability == null)
        {
            Debug.LogError("Cannot find RecurrenceAvailability with id " + config.recurrenceAvailability);
        }

        fameLevelRequired = config.fameLevelRequried;
        keyGainInterval = config.keyGainInterval;
        maxKeys = config.maxKeys;
        gemCostPerKey = config.gemCostPerKey;
        commonOfferGemCostPerCard = config.commonOfferGemCostPerCard;
        uncommonOfferGemCostPerCard = config.uncommonOfferGemCostPerCard;
        rareOfferGemCostPerCard = config.rareOfferGemCostPerCard;
        superRareOfferGemCostPerCard = config.superRareOfferGemCostPerCard;
        legendaryOfferGemCostPerCard = config.legendaryOfferGemCostPerCard;
        secondWindCost = config.secondWindCost;
        bossCombatLevelUpCurve = config.bossCombatLevelUpCurve;
        encountersPerLevel = config.encountersPerLevel;
        resistancePerLevel = config.resistancePerLevel;

        heroCooldownBase = config.heroCooldownBase;
        heroCooldownPerBossMilestone = config.heroCooldownPerBossMilestone;
        heroCooldownPerGemPush = config.heroCooldownPerGemPush;
        heroPushGemCostBase = config.heroPushGemCostBase;
        heroPushGemsPerPush = config.heroPushGemsPerPush;
        heroPushMinsPerGem = config.heroPushMinsPerGem;

        // Each HP archetype id resolves to a HealthData resource. A failed lookup is logged and
        // leaves null.
        bossHPArchetypes = new HealthData[config.bossHPArchetypes.Length];
        for (int i = 0; i < bossHPArchetypes.Length; i++)
        {
            bossHPArchetypes[i] = Singleton<ConfigResourceManager>.Instance.GetResource<HealthData>(config.bossHPArchetypes[i]);
            if (bossHPArchetypes[i] == null)
            {
                Debug.LogError("Cannot find MilestoneReward with id " + config.bossHPArchetypes[i]);
            }
        }
    }

    /// <summary>
    /// This is skipped when no ConfigPatchManager instance exists. Awake calls it before patching
    /// each boss.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BossLairConfig>(this);
        }
    }

    private partial class BossLairConfig : ConfigBase
    {
        public BossLairConfig() : base () {}
    }
    #endregion

    #region Persistence::Boss lair persistence
    private partial class BossLairPersistence
    {
        public BossLairPersistence() { }
    }

    /// <summary>
    /// This mirrors the server's lair record into the manager's fields and supplies defaults where
    /// arrays are missing. It then initialises milestones and raises OnPersistanceLoaded. Pull
    /// calls it after every successful fetch.
    /// </summary>
    private void CopyFromPersistence(BossLairPersistence bossLairPersistence)
    {
        //key
        lairKeys = bossLairPersistence.numKeys;
        timeTillNextKey = bossLairPersistence.timeTillNextKey + 1; //added one second to prevent uis flickering when saving client

        

        //boss

        bossLevel = bossLairPersistence.bossLevel;

        bossHealth = bossLairPersistence.bossHealth;

        bossTimeLeft = bossLairPersistence.timeTillBossEnds;
        // The extra second here matches the key timer. A server value of 0 becomes 1, so
        // DecrementNextBossEventTimeSeconds still fires once more and pulls again.
        timeTillNextBoss = bossLairPersistence.timeTillNextBoss + 1;

        // Cannot have a cooldown of 1
        cooldownRemaining = bossLairPersistence.cooldownTimeRemaining <= 0 ? 0 : bossLairPersistence.cooldownTimeRemaining + 1;

        // This keeps the server's reference as-is. Nothing in this method copies it.
        lastArchetypesUsed = bossLairPersistence.lastArchetypesUsed;

        // A missing list becomes empty, so HasUsedGuildMember can call Contains without a null
        // check.
        if (bossLairPersistence.guildMembersUsed == null)
        {
            guildMembersUsed = new List<string>();
        }
        else
        {
            // This is a fresh copy, so the quote stripping below does not alter the deserialised
            // persistence object.
            guildMembersUsed = new List<string>(bossLairPersistence.guildMembersUsed);

            // strip left over quotes from the ids
            for (int i = 0; i < guildMembersUsed.Count; i++)
            {
                // Every double quote is removed, so a stored "\"abc\"" becomes abc and matches the
                // plain ids passed to HasUsedGuildMember.
                guildMembersUsed[i] = guildMembersUsed[i].Replace("\"", string.Empty);
            }
        }

        if (bossLairPersistence.chatMessageTimestamps == null)
        {
            // The default has three zeroed slots. LastChatMessageOfType reads a zero tick count as
            // the earliest DateTime, so an empty slot never blocks a message.
            chatMessageTimestamps = new long[3];
        }
        else
        {
            chatMessageTimestamps = bossLairPersistence.chatMessageTimestamps;
        }

        if (bossLairPersistence.archetypeCooldownTimestamps == null)
        {
            // Fifteen slots cover every index GetIndexFromClassAndElement can return: three class
            // bands of five elements, 0 to 14.
            archetypeCooldownTimestamps = new long[15];
        }
        else
        {
            archetypeCooldownTimestamps = bossLairPersistence.archetypeCooldownTimestamps;
        }

        if (bossLairPersistence.archetypeTimesPushed == null)
        {
            // This uses the same fifteen-slot layout as the cooldown timestamps, indexed by class
            // and element.
            archetypeTimesPushed = new int[15];
        }
        else
        {
            archetypeTimesPushed = bossLairPersistence.archetypeTimesPushed;
        }

        // NumMinionsKilled exposes this value as received from the server.
        minionsDefeated = bossLairPersistence.minionsDefeated;

        //offers
        cardOffersBought = bossLairPersistence.cardOffersBought;

        //second wind
        hasBoughtSecondWind = bossLairPersistence.hasBoughtSecondWind;

        //server time
        serverTime = bossLairPersistence.serverTime;

        // This does nothing after the first call unless Pull has cleared hasInitMilestoneRewards
        // for a new event.
        InitialiseMilestoneRewards();

        // Listeners run after every field above has been set, so they see the complete new state.
        if (OnPersistanceLoaded != null)
        {
            OnPersistanceLoaded();
        }
    }
    #endregion

    #region Public properties
    //
    // Is rewards UI currently being shown
    //
    public bool IsShowingRewardsUI
    {
        // This relies on UnityEngine.Object's implicit bool conversion: true while the rewards UI
        // instance exists, false once the dismiss callback destroys it and sets the field to null.
        get { return rewards_ui; }
    }

    //
    // Should we display the 'boss is back' UI overlay?
    //
    public bool ShouldShowBossIsBackUI
    {
        // Reading this property can set shouldShowBossIsBackUI through TestShouldShowBossIsBackUI.
        // Only the first Pull and ShowBossIsBackUI clear it again.
        get
        {
            TestShouldShowBossIsBackUI();
            return shouldShowBossIsBackUI && !HasCompletedBossEvent;
        }
    }

    //
    // Are we allowed to buy any more Card Offers
    //
    public bool CanBuyCardOffer
    {
        // The purchase allowance is compared with the count that the server returns after each
        // offer purchase.
        get { return cardOffersBought < maxCardOffers; }
    }

    //
    // Gets the next milestone reward, or null if there isn't one
    //
    public MilestoneReward NextMilestoneReward
    {
        // After second wind, the last reward in the array is returned. Otherwise the reward whose
        // score is bossLevel + 1 is returned: at bossLevel 4, the one scored 5. When no score
        // matches, the result is null.
        get
        {
            if (hasBoughtSecondWind)
            {
                return bossRewards[bossRewards.Length - 1];
            }

            for (int i = 0; i < bossRewards.Length; i++)
            {
                if (bossLevel + 1 == bossRewards[i].score)
                {
                    return bossRewards[i];
                }
            }

            return null;
        }
    }

    //
    // Is boss lair visible?  ie icon displayed in world map
    //
    public bool IsBossLairVisbile
    {
        // This returns true unconditionally, so each check combined with it depends only on its
        // other terms.
        get { return true; }
    }

    //
    // Is boss lair accessible? (ie boss is in chains and still visible)
    //
    public bool IsBossLairAccessible
    {
        // Access needs an event and a positive remaining time. Once
        // DecrementBossEventTimeLeftSeconds drives bossTimeLeft to zero, this turns false.
        get { return IsBossLairVisbile && bossEvent != null && bossTimeLeft > 0; }
    }

    //
    // Has the Boss Lair pulled at least once
    //
    public bool HasBossLairPulledAtLeastOnce
    {
        // This is set true at the end of every Pull response and never cleared here.
        get { return hasPulledAtLeastOnce; }
    }

    //
    // Id of the boss lair event this client is using
    //
    public string BossEventId
    {
        // With no event the result is an empty string, not null.
        get { return bossEvent != null ? bossEvent.eventId : string.Empty; }
    }

    //
    // Has this player finished the last boss of this event
    //
    public bool HasCompletedBossEvent
    {
        // With MaxBossLevel 20, the event counts as complete at bossLevel 20, or at 21 once second
        // wind is bought.
        get
        {
            if (!hasBoughtSecondWind)
            {
                return bossLevel >= MaxBossLevel;
            }

            // Second wind adds another boss level at the end
            return bossLevel >= MaxBossLevel + 1;
        }
    }
    
    //
    // The active boss event
    //
    public BossEvent CurrBossEvent
    {
        get { return bossEvent; }
    }

    //
    // Determines whether or not the UI shows a button to enter the boss lair
    //
    public bool IsBossLairUnlocked
    {
        get
        {
            // This also requires IsBossLairAccessible, so a high-fame player still sees no button
            // between events.
            return Session.Instance.Player.FameLevel >= fameLevelRequired && IsBossLairAccessible;
        }
    }

    //
    // Current level the boss is fighting at
    //
    public int BossCombatLevel
    {
        get
        {
            // The level index is capped at MaxBossLevel - 1, so with a maximum of 20 both
            // bossLevel 19 and 20 read override 19. An override is floored and raised to at least
            // 1. A level with no override gives 1.
            int levelIndex = Mathf.Min(MaxBossLevel - 1, bossLevel);
            if (bossCombatLevelUpCurve.overrides.ContainsKey(levelIndex))
            {
                return Mathf.Max(1, Mathf.FloorToInt(bossCombatLevelUpCurve.overrides[levelIndex]));
            }
            return 1;
        }
    }

    //
    // Amount of damage taken since the start of the battle.  This will then be sent up to the server at the end of the battle 
    //
    public int BossDamageTaken
    {
        get { return bossDamageTaken; }
    }

    //
    // Amount of damage per turn the boss does
    //
    public int BossDamagePerTurn
    {
        get
        {
            // This is zero until PrepAndCacheBoss has built the combatant and deck.
            if (preparedBossCombatant == null || preparedBossDeck == null || preparedBossDeck.Length == 0)
            {
                return 0;
            }

            float totalDamage = 0;
            int totalCards = 0;

            foreach (Card card in preparedBossDeck)
            {
                if (card == null)
                {
                    continue;
                }
                // This writes the level onto the cached card instances themselves, so their values
                // stay at the combat level after the getter returns.
                card.Level = BossCombatLevel;
                int rawDamage = 0;
                int scalar = 0;
                bool critting = false;
                card.GetValue(ref rawDamage, ref scalar, ref critting);
                int notches = Singleton<CardSpeeds>.Instance.GetNotches(card);

                // rawDamage and notches are both ints, so the division truncates before the sum:
                // 25 damage over 2 notches adds 12.
                totalDamage += rawDamage / Mathf.Max(1, notches);
                ++totalCards;
            }
            
            // The sum is divided by the full deck length, null slots included. For a deck of 4
            // with one empty slot and per-card values 12, 10 and 8, the result is 30 / 4 = 7.5,
            // floored to 7.
            return Mathf.FloorToInt(totalDamage /= preparedBossDeck.Length);
        }
    }

    //
    // Max health per boss level
    //
    public int BossMaxHealth
    {
        // This is the base health for the combat level, times the encounter count for bossLevel,
        // plus the boss's per-level bonus.
        get
        {
            Boss boss = GetCurrentBoss();
            if (preparedBossCombatant == null || boss == null)
            {
                return 0;
            }

            // For example, a healthBonusPerLevel of 50.5 at combat level 10 floors to 505.
            int bossHealthPerLevel = Mathf.FloorToInt(boss.healthBonusPerLevel * BossCombatLevel);
            //No boss should have 0 encounters, default to 1
            int encounters = 1;
            // With a base of 1000 from HealthData, 3 encounters and a 505 bonus, the maximum is 3
            // × 1000 + 505 = 3505.
            if (encountersPerLevel != null && encountersPerLevel.Length > 0)
            {
                encounters = encountersPerLevel[Mathf.Clamp(bossLevel, 0, encountersPerLevel.Length - 1)];
            }
            // The health curve comes from the prepared instance, so event changes applied to it
            // are included.
            HealthData healtdata = preparedBossCombatant.gameObject.GetComponent<HealthData>();
            int baseHealth = healtdata.GetHealth(BossCombatLevel) * encounters;
            return baseHealth + bossHealthPerLevel;
        }
    }

    //
    // Current boss health
    //
    public int BossCurrHealth
    {
        // A stored health of 0 is read as "not yet damaged" and falls back to the full maximum.
        get { return bossHealth != 0 ? bossHealth : BossMaxHealth; }
    }

    //
    // Max boss level
    //
    public int MaxBossLevel
    {
        // The highest milestone score gives the last boss level. With no rewards this is 0.
        get
        {
            int maxBossLevel = 0;
            for (int i = 0; i < bossRewards.Length; i++)
            {
                maxBossLevel = Mathf.Max(maxBossLevel, bossRewards[i].score);
            }
            return maxBossLevel;
        }
    }

    //
    // Gem cost of the card offer
    //
    public int CardOfferGemCost
    {
        get
        {
            // Without an event or weakness cards, the offer costs nothing.
            if (bossEvent == null || bossEvent.specialWeaknesses == null || bossEvent.specialWeaknesses.Length == 0)
            {
                return 0;
            }

            int totalCost = 0;
            for (int i = 0; i < bossEvent.specialWeaknesses.Length; i++)
            {
                if (bossEvent.specialWeaknesses[i].card == null)
                {
                    continue;
                }

                // Rarities not listed in the switch, and null cards, add nothing to the total.
                switch (bossEvent.specialWeaknesses[i].card.CardRarity)
                {
                    case Card.ECardRarity.Common: totalCost += commonOfferGemCostPerCard; break;
                    case Card.ECardRarity.Uncommon: totalCost += uncommonOfferGemCostPerCard; break;
                    case Card.ECardRarity.Rare: totalCost += rareOfferGemCostPerCard; break;
                    case Card.ECardRarity.SuperRare: totalCost += superRareOfferGemCostPerCard; break;
                    case Card.ECardRarity.SSRare: totalCost += legendaryOfferGemCostPerCard; break;
                }
            }
            return totalCost;
        }
    }

    //
    // A list of the boss weakness cards for this event
    //
    public List<SpecialWeakness> BossWeaknessCards
    {
        // The list is a new copy, so callers can change it without touching the event's array. The
        // caller needs a non-null bossEvent.
        get { return new List<SpecialWeakness>(bossEvent.specialWeaknesses); }
    }

    //
    // Number of boss lair 'tokens'
    //
    public int NumBossLairKeys
    {
        get { return lairKeys; }
    }

    //
    // Time until the next token is awarded
    //
    public int TimeTillNextKey
    {
        get { return timeTillNextKey; }
    }

    //
    // Current boss level
    //
    public int CurrBossLevel
    {
        get { return bossLevel; }
    }

    //
    // Number of minions killed this boss battle
    //
    public int NumMinionsKilled
    {
        get { return minionsDefeated; }
    }

    //
    // Is second wind valid for purchasing now
    //
    public bool IsSecondWindAvalible
    {
        get
        {
            // Second wind can only be bought at exactly bossLevel 20, with a positive cost, and
            // only once.
            return secondWindCost > 0 && !hasBoughtSecondWind && bossLevel == 20;
        }
    }

    //
    // Has the guild hero been assigned
    //
    public bool HasAssignedGuildHero
    {
        get { return chosenGuildHero != null; }
    }

    //
    // The guild hero that will be assisting in the next battle
    //
    public Archetype GuildHero
    {
        get { return chosenGuildHero; }
    }

    //
    // The player who lent the hero for the upcoming battle
    //
    public GuildMember GuildPlayerDonor
    {
        get { return chosenGuildMember; }
    }

    //
    // Is the boss in the cooldown state
    //
    public bool IsBossOnCooldown
    {
        get { return cooldownRemaining > 0; }
    }

    //
    // Time until next key arrives displayable as a string
    //
    public string TimeTillNextKeyString
    {
        // The "c" format prints constant TimeSpan text: 3725 seconds shows as 01:02:05. A negative
        // remaining time is clamped to zero first.
        get { return string.Format("{0:c}", new TimeSpan(0, 0, Mathf.Max(0, timeTillNextKey))); }
    }

    //
    // Time until boss event ends displayable as a string
    //
    public string BossEventTimeLeftString
    {
        // Negative values clamp to zero, so an expired event shows a zero span instead of a
        // negative one.
        get { return RealtimeManager.TimeSpanToString(new TimeSpan(0, 0, Mathf.Max(0, bossTimeLeft))); }
    }

    //
    // Time until the next boss event starts displayable as a string
    //
    public string NextBossEventTimeString
    {
        get { return RealtimeManager.TimeSpanToString(new TimeSpan(0, 0, Mathf.Max(0, timeTillNextBoss))); }
    }

    //
    // Time until boss 'returns' again after this one is done with
    //
    public string BossCooldownTimeString
    {
        get { return string.Format("{0:c}", new TimeSpan(0, 0, Mathf.Max(0, cooldownRemaining))); }
    }

    //
    // Are we still getting card info from the server for weaknesses
    //
    public bool AreAnyWeaknessCardsLoading
    {
        // No event means nothing is loading. Callers such as ShowRewardsUI wait while any weakness
        // card is still loading.
        get
        {
            if (bossEvent == null)
            {
                return false;
            }

            for (int i = 0; i < bossEvent.specialWeaknesses.Length; i++)
            {
                if (bossEvent.specialWeaknesses[i].IsLoading)
                {
                    return true;
                }
            }
            return false;
        }
    }

    //
    // The localized name of the current boss
    //
    public string BossLocName
    {
        // The name depends on the event's boss element when an event exists, and on Neutral
        // otherwise.
        get
        {
            Boss boss = GetCurrentBoss();
            if (boss == null)
            {
                return string.Empty;
            }

            if (CurrBossEvent != null)
            {
                return boss.GetLocName(CurrBossEvent.bossElement);
            }

            return boss.GetLocName(Card.ECardElement.Neutral);
        }
    }

    /// <summary>
    /// This counts the two player team slots plus the guild hero. Battle requires one lair key per
    /// counted hero, so two heroes and a guild hero need 3 keys.
    /// </summary>
    public int NumAssignedHeroes
    {
        get
        {
            int numAssignedHeroes = 0;
            if (FrontEnd.Instance && FrontEnd.Instance.teamOrderWindow.IsTeamSlotFilled(0))
                ++numAssignedHeroes;
            if (FrontEnd.Instance && FrontEnd.Instance.teamOrderWindow.IsTeamSlotFilled(1))
                ++numAssignedHeroes;
            if (Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
                ++numAssignedHeroes;
            return numAssignedHeroes;
        }
    }
    #endregion

    #region Unity events
    /// <summary>
    /// Patches apply to the manager first and then to each configured boss, before Start registers
    /// any timers.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        ApplyConfigPatches();
        for (int i = 0; i < allBosses.Length; i++)
        {
            allBosses[i].ApplyConfigPatches();
        }

        // The true argument includes inactive children in the search.
        weaknessBuffTemplate = GetComponentInChildren<CardStatsModifier>(true);
        milestoneRewardsController = GetComponent<MilestoneRewardsController>();
    }

    /// <summary>
    /// A RealtimeManager is added at runtime, and each registered callback receives elapsed whole
    /// seconds. Together they drive the key, cooldown and event countdowns and the local server
    /// clock.
    /// </summary>
    void Start()
    {
        RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(DecrementSecondsToNextKey);
        realtimeManager.Add(DecrementCooldownSeconds);
        realtimeManager.Add(DecrementBossEventTimeLeftSeconds);
        realtimeManager.Add(DecrementNextBossEventTimeSeconds);
        realtimeManager.Add(IncrementServerTime);
    }

    /// <summary>
    /// Clearing room 0 removes the combatant entry that Battle added, so the dungeon does not keep
    /// the boss after the manager is gone.
    /// </summary>
    protected override void OnDestroy()
    {
        DungeonBase.Room room = bossLairDungeon.GetRoom(0);
        room.combatants.Clear();

        base.OnDestroy();
    }
    #endregion

    #region Battle interface
    //
    // Is this the boss combatant
    //
    public bool IsBossCombatant(Combatant potentialBossCombatant)
    {
        // The match is by Id, so any combatant sharing the prepared boss's Id counts as the boss.
        return preparedBossCombatant != null && potentialBossCombatant.Id == preparedBossCombatant.Id;
    }

    //
    // Given an archetype ability performer from the boss template, get our current instance of the prepared boss
    //
    public ArchetypeAbilityPerformer GetPreppedPassive(ArchetypeAbilityPerformer prefabPassive)
    {
        // This maps an ability prefab to the instance living under the prepared boss by comparing
        // Ids. It returns null when no boss is prepared or nothing matches.
        if (preparedBossCombatant == null)
        {
            return null;
        }

        ArchetypeAbilityPerformer[] abilityPerformers = preparedBossCombatant.GetComponentsInChildren<ArchetypeAbilityPerformer>();
        for (int i = 0; i < abilityPerformers.Length; i++)
        {
            if (abilityPerformers[i].Id != prefabPassive.Id)
            {
                continue;
            }
            return abilityPerformers[i];
        }

        return null;
    }

    //
    // Has this guild member's hero already been used
    //
    public bool HasUsedGuildMember(string guildMemberId)
    {
        // Ids have their quotes stripped when loaded from persistence, so callers pass plain ids.
        return guildMembersUsed.Contains(guildMemberId);
    }

    //
    // Percentage damage modifier for a hero's attack card against the current boss
    //
    public float GetDamageModifier(string playerHeroAttackCardId)
    {
        // A result of 100 means unmodified damage. The first weakness whose cardId matches the
        // attack card supplies its percentBoost, for example 150.
        if (bossEvent == null || bossEvent.specialWeaknesses == null || bossEvent.specialWeaknesses.Length == 0)
        {
            return 100f;
        }

        for (int i = 0; i < bossEvent.specialWeaknesses.Length; i++)
        {
            if (playerHeroAttackCardId == bossEvent.specialWeaknesses[i].cardId)
            {
                return bossEvent.specialWeaknesses[i].percentBoost;
            }
        }

        return 100f;
    }

    //
    // Static buffs granted by the battleground element of the active event
    //
    public List<ArchetypeAbility> GetActiveEventStaticBuffs()
    {
        // The list holds at most one buff, the one for the event's battleground element. An empty
        // list means no event or no buff for that element.
        List<ArchetypeAbility> buffs = new List<ArchetypeAbility>();
        if (bossEvent != null && elementalBuffs.ContainsKey(bossEvent.battlegroundElement))
        {
            buffs.Add(elementalBuffs[bossEvent.battlegroundElement]);
        }
        return buffs;
    }

    //
    // The boss of the active event, or null if there isn't one
    //
    public Boss GetCurrentBoss()
    {
        if (bossEvent == null)
        {
            return null;
        }

        return GetBoss(bossEvent.bossConfigId);
    }

    /// <summary>
    /// This is a linear search by Id that returns the first match, or null when no boss has that
    /// id.
    /// </summary>
    public Boss GetBoss(string bossConfigId)
    {
        for (int i = 0; i < allBosses.Length; i++)
        {
            if (allBosses[i].Id == bossConfigId)
            {
                return allBosses[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Like GetBoss, this returns the first passive with the id, or null.
    /// </summary>
    public ArchetypeAbilityPerformer GetBossPassiveAbility(string bossPassiveAbilityConfigId)
    {
        for (int i = 0; i < allBossPassiveAbilities.Length; i++)
        {
            if (allBossPassiveAbilities[i].Id == bossPassiveAbilityConfigId)
            {
                return allBossPassiveAbilities[i];
            }
        }
        return null;
    }

    public ArchetypeAbilityPerformer GetBossAura(string bossAuraConfigId)
    {
        for (int i = 0; i < auraAbilities.Length; i++)
        {
            if (auraAbilities[i].Id == bossAuraConfigId)
            {
                return auraAbilities[i];
            }
        }
        return null;
    }
    #endregion

    #region Battle events
    //
    // Damage inflicted onto the boss by the players party
    //
    public void OnBossDamageTaken(int damage)
    {
        if (DO_DEBUG)
        {
            Debug.Log(LOG_PREFIX + "OnBossDamageTaken [" + damage + "]");
        }
        // Damage builds up across the whole battle. Battle resets it to zero, and the defeat and
        // victory commands send the total.
        bossDamageTaken += damage;
    }

    //
    // Party got destroyed in a boss battle, sets the health back after the fight and then executes
    // the action (typically to calc rewards and do summary fight report scene)
    //
    public void OnDungeonFailed(System.Action action, int bossRemainingHealth, bool isSurrender = false)
    {
        // The connecting overlay pushed here is popped inside the server response handler. Until
        // the server answers, the UI stays blocked.
        ConnectingUI.Instance.Push();

        // The remaining health is stored before the reply, so BossCurrHealth reflects the fight
        // right away.
        bossHealth = bossRemainingHealth;

        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "bosslair_heroesdefeated";
        command.args.Add("damage", bossDamageTaken);
        command.args.Add("bossHealth", bossRemainingHealth);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // This handler runs once the server replies. It posts chat, records analytics, unblocks
        // the UI and then calls the caller's action.
        packet.validate = delegate(object response)
        {
            Debug.Log("Server  response: " + response);

            // A surrender posts no "boss victorious" guild message. Both outcomes still pass
            // through the chat throttle in SendChatMessage.
            if (!isSurrender)
            {
                SendChatMessage(new List<string> { BOSS_VICTORIOUS_CHAT_MESSAGE, Session.Instance.Player.PlayerName, BossLocName }, BossLairManager.EChatMessageType.BOSS_VICTORIOUS);
            }

            Analytics.OnBossLairBattleOver(isSurrender ? "surrender" : "lose");

            ConnectingUI.Instance.Pop();
            if (action != null)
                action();
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    //
    // Party successfully won the boss battle.  Sets the boss level back after the fight and then executes
    // the action (typically to calc rewards and do summary fight report scene)
    //
    public void OnDungeonComplete(System.Action action)
    {
        // The caller's action runs only after the server confirms the victory and the new boss
        // level has been applied.
        ConnectingUI.Instance.Push();

        // NOTE: For debugging purposes, prevent boss damage from going to 0 which will cause the server to put
        // debug/invalid damage in for us
        CommandManager.Command command = new CommandManager.Command();

        command.cmd = "bosslair_bossdefeated";
        // Damage of 0 is sent as 1.
        command.args.Add("damage", Mathf.Max(1, bossDamageTaken));

        if (DO_DEBUG)
        {
            Debug.Log(LOG_PREFIX + "Boss damage taken [" + bossDamageTaken + "]");
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // This reads the new cooldown and boss level from the reply, moves the milestone bar,
        // rebuilds the boss for the new level and then runs the action.
        packet.validate = delegate (object response)
        {
            Debug.Log("Server  response: " + response);

            if (chosenGuildMember != null && chosenGuildHero != null)
            {
                SendChatMessage(new List<string> { BOSS_DEFEATED_WITH_ALLY_CHAT_MESSAGE, Session.Instance.Player.PlayerName, BossLocName, chosenGuildMember.name }, BossLairManager.EChatMessageType.BOSS_DEFEATED_WITH_ALLY);
            }
            else
            {
                SendChatMessage(new List<string> { BOSS_DEFEATED_CHAT_MESSAGE, Session.Instance.Player.PlayerName, BossLocName }, BossLairManager.EChatMessageType.BOSS_DEFEATED);
            }

            Analytics.OnBossLairBattleOver("win");

            // Command replies are an array whose first element holds the result object under
            // "resp".
            JObject respJson = (JObject) ((JArray)response)[0]["resp"];
            JToken jtoken = null;

            if (respJson.TryGetValue("cooldownTimeRemaining", out jtoken))
            {
                cooldownRemaining = (int)respJson["cooldownTimeRemaining"];
            }

            int numBossBattlesWon = 0;

            // The server's bossLevel is the new count of bosses beaten. A missing or zero value
            // leaves level and milestones unchanged.
            if (respJson.TryGetValue("bossLevel", out jtoken))
            {
                numBossBattlesWon = (int)respJson["bossLevel"];
            }

            // Update boss level and Progress bar
            if (numBossBattlesWon != 0)
            {
                // second wind adds a 21st reward which
                // attached to the last reward, so
                // make sure we're using that master
                // list if we have second wind, otherwise
                // just use the current list
                if (hasBoughtSecondWind)
                {
                    // With second wind, the controller is reset to the previous level so the
                    // increment below starts from it. With bossLevel 20 and a reply of 21, it
                    // resets to 19 and then moves by 1.
                    milestoneRewardsController.Initialise(new List<MilestoneReward> (bossRewards), bossLevel - 1, MaxBossLevel, true);
                    milestoneRewardsController.Score = bossLevel - 1;
                } 

                // The bar moves by the gap between the server level and the old local one. A reply
                // of 6 with bossLevel 5 moves it by one.
                milestoneRewardsController.IncrementScore(numBossBattlesWon - bossLevel);

                // Changing bossLevel makes PrepAndCacheBoss see a level mismatch, so it rebuilds
                // the combatant with the new health.
                bossLevel = numBossBattlesWon;

                // Update the health now boss levels have changed
                PrepAndCacheBoss();
            }

            ConnectingUI.Instance.Pop();
            // Unlike the defeat path, action is called without a null check, so callers must pass
            // one.
            action();

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    /// <summary>
    /// The snapshot taken here is what TestShouldShowBossIsBackUI compares against when the player
    /// returns.
    /// </summary>
    public void OnBattleStarted()
    {
        TestShouldShowBossIsBackUI();
        wasBossAvailableAtTheStartOfTheLastBattle = IsBossLairVisbile && !IsBossOnCooldown;
    }

    //
    // A minion combatant has been killed so use a boss lair minion
    // In ordee for this to happen, the boss must be in cooldown otherwise we
    // ignore completely
    //
    public void OnMonsterKilled(Combatant killer, Combatant c)
    {
        // Minion kills only count while the boss is on cooldown. At other times no command is
        // sent.
        if (cooldownRemaining <= 0)
        {
            return;
        }

        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "bosslair_miniondefeated";
        command.args.Add("minionConfigId", c.Id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = delegate(object response)
        {
            Debug.Log("Server  response: " + response);

            // Each kill can shorten the cooldown. The reply carries the new remaining time and
            // whether it dropped.
            JObject respJson = (JObject)((JArray)response)[0]["resp"];
            JToken jtoken = null;

            // Rescheduling keeps the local "boss returned" notification in step with the server's
            // cooldown.
            if (respJson.TryGetValue("cooldownTimeRemaining", out jtoken))
            {
                cooldownRemaining = (int)respJson["cooldownTimeRemaining"];
                OnBossCooldownUpdated();
            }

            if (respJson.TryGetValue("didDecreaseCooldown", out jtoken))
            {
                if ((bool) respJson["didDecreaseCooldown"])
                {
                    // This is set on any reduction, even one that leaves time on the clock.
                    HasBossCooldownBeenReduced = true;

                    // When the kill ends the cooldown, a toast is shown and a new boss is pulled
                    // at once instead of waiting for the countdown tick.
                    if (cooldownRemaining <= 0)
                    {
                        if (ToastNotifier.Instance != null)
                        {
                            ToastNotifier.Instance.AddToast("BL_TOAST_MESSAGE".Localise());
                        }

                        // Request new boss from server
                        Pull();
                    }
                }
            }

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }
    #endregion

    #region Public purchases
    public void BuySecondWind()
    {
        // The gem check is local. The server still decides the purchase and returns the new gem
        // count.
        if (Session.Instance.Player.Gems < secondWindCost)
        {
            ShowNotEnoughGemsPopup();
        }
        else
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command();

            command.cmd = "bosslair_bosslairsecondwind";

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = delegate (object response)
            {
                Debug.Log("Server  response: " + response);
                JObject respJson = (JObject)((JArray)response)[0]["resp"];
                JToken jtoken = null;

                if (respJson.TryGetValue("gems", out jtoken))
                {
                    int newGems = (int)respJson["gems"];
                    // Spending is the drop in gems: 500 before and 450 after adds 50 to
                    // TotalGemsSpent.
                    Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - newGems;
                    Session.Instance.Player.Gems = newGems;
                }

                Analytics.OnBuyBossLairSecondWind(secondWindCost);

                // The current lair screen closes before the state is refreshed.
                Singleton<BossLairUI>.Instance.OnBackPressed();
                ConnectingUI.Instance.Pop();

                // The empty callback is still non-null, so Pull shows the connecting overlay for
                // the duration of the request.
                Pull(() =>
                {
                });

                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    public void ShowBossIsBackUI()
    {
        // The flag is cleared and the availability snapshot retaken only after fresh data arrives,
        // so the next check compares against the current state.
        Pull(() =>
        {
            shouldShowBossIsBackUI = false;
            wasBossAvailableAtTheStartOfTheLastBattle = IsBossLairVisbile && !IsBossOnCooldown;

            if (BossLairUI.SM != null)
            {
                Singleton<BossLairUI>.Instance.OpenBossIsBackUI();
            }
        });
    }
    #endregion

    #region Private methods
    //
    // Prepare and cache a combatant for the boss so we can display it where needed,
    // eg. new states
    //
    private void PrepAndCacheBoss()
    {
        // Nothing is rebuilt when there is no event or when the cached boss already matches
        // bossLevel. Pull clears the cache on an event change, so a new event always rebuilds.
        if (bossEvent == null || (preparedBossCombatant != null && preparedBossCombatantLevel == bossLevel))
        {
            return;
        }
        
        // An event naming a boss that is not in allBosses leaves nothing prepared.
        Boss boss = GetCurrentBoss();
        if (boss == null)
        {
            return;
        }

        // The old combatant, its cards and room 0 are cleared before the new one is built.
        if (preparedBossCombatant != null)
        {
            ClearCachedBoss();
        }

        // Create boss combatant
        preparedBossCombatant = boss.GetBossCombatant(bossLevel, MaxBossLevel, bossEvent.bossElement);

        // Add event changes
        if (bossEvent.auraAbility != null)
        {
            // Each added ability is instantiated, parented under the boss, and given identity
            // local scale, position and rotation so it sits on the combatant.
            GameObject auraAbility = Instantiate(bossEvent.auraAbility.gameObject);

            auraAbility.transform.parent = preparedBossCombatant.transform;
            auraAbility.transform.localScale = Vector3.one;
            auraAbility.transform.localPosition = Vector3.zero;
            auraAbility.transform.localRotation = Quaternion.identity;
        }

        // The fury ability is added to every prepared boss whenever it is configured.
        if (furyAbility != null)
        {
            GameObject furyAbilityGO = Instantiate(furyAbility.gameObject);

            furyAbilityGO.transform.parent = preparedBossCombatant.transform;
            furyAbilityGO.transform.localScale = Vector3.one;
            furyAbilityGO.transform.localPosition = Vector3.zero;
            furyAbilityGO.transform.localRotation = Quaternion.identity;
        }

        // Resistance depends on the ability, the event flag and the per-level table all being
        // present.
        if (debuffResistanceAbility != null && bossEvent.doUseDebuffResistance && resistancePerLevel != null && resistancePerLevel.Length > 0)
        {
            Immune[] immunes = preparedBossCombatant.GetComponentsInChildren<Immune>(true);
            bool alreadyHasImmune = false;
            for(int i = 0; i < immunes.Length; ++i)
            {
                // Only an Immune listing 20 or more effects counts as existing resistance. Smaller
                // Immune components do not stop DefenseUp from being added.
                if(immunes[i].ImmuneToEffects.Length < 20)
                {
                    continue;
                }

                alreadyHasImmune = true;
                break;
            }

            // An already highly immune boss gets no extra resistance. Otherwise the DefenseUp
            // percentage follows resistancePerLevel.
            if (!alreadyHasImmune)
            {
                GameObject defenseUp = Instantiate(debuffResistanceAbility.gameObject);
                defenseUp.transform.parent = preparedBossCombatant.transform;
                defenseUp.transform.localScale = Vector3.one;
                defenseUp.transform.localPosition = Vector3.zero;
                defenseUp.transform.localRotation = Quaternion.identity;

                DefenseUp defenseUpComponent = defenseUp.GetComponentInChildren<DefenseUp>(true);
                // The level is clamped, so bosses past the table's end use its last entry.
                defenseUpComponent.PercentageValue = resistancePerLevel[Mathf.Clamp(bossLevel, 0, resistancePerLevel.Length - 1)];
            }
        }

        // Event-specific changes are applied after every added ability is attached, so they see
        // the complete combatant.
        bossEvent.ApplyEventChangesToBoss(preparedBossCombatant);

        // Call CardEffects to spawn add effects
        CardEffectBase[] cardEffects = preparedBossCombatant.GetComponentsInChildren<CardEffectBase>(true);
        // Every effect, inactive ones included, gets its creation call with only the owner, before
        // the deck is built.
        foreach (CardEffectBase cardEffect in cardEffects)
        {
            cardEffect.OnCreated(preparedBossCombatant, null, null);
        }
        // Parent and hide away
        preparedBossCombatant.gameObject.transform.parent = gameObject.transform;

        // The deck has one slot per card prefab. A null prefab leaves a null slot, which
        // BossDamagePerTurn skips.
        preparedBossDeck = new Card[preparedBossCombatant.CardPrefabs.Count];

        // create instances of cards
        for (int i = 0; i < preparedBossDeck.Length; ++i)
        {
            // Card instances are parented under the manager and deactivated. They only serve as
            // data for display values.
            if (preparedBossCombatant.CardPrefabs[i] == null)
            {
                continue;
            }

            GameObject cardObj = Instantiate(preparedBossCombatant.CardPrefabs[i]);
            cardObj.transform.SetParent(transform);
            cardObj.transform.localPosition = Vector3.zero;
            cardObj.gameObject.SetActive(false);

            preparedBossDeck[i] = cardObj.GetComponent<Card>();
        }

        // The stored level lets the next call skip rebuilding until bossLevel changes.
        preparedBossCombatantLevel = bossLevel;
    }

    //
    // Clears the cached boss combatant eg. when changing levels
    //
    private void ClearCachedBoss()
    {
        // Destroying the combatant and every card instance keeps rebuilt bosses from piling up
        // under the manager.
        if (preparedBossCombatant != null)
        {
            Destroy(preparedBossCombatant.gameObject);
        }

        if (preparedBossDeck != null)
        {
            for (int i = 0; i < preparedBossDeck.Length; i++)
            {
                if (preparedBossDeck[i] != null)
                {
                    Destroy(preparedBossDeck[i].gameObject);
                }
            }
            preparedBossDeck = null;
        }

        // Nulling the reference makes PrepAndCacheBoss rebuild on its next call.
        preparedBossCombatant = null;

        // Room 0 still holds the combatant entry from the last Battle, so it is emptied along with
        // the cache.
        DungeonBase.Room room = bossLairDungeon.GetRoom(0);
        room.combatants.Clear();
    }

    void TestShouldShowBossIsBackUI()
    {
        // This can only set the flag to true. It does so when the lair is unlocked, at least one
        // pull has happened, the boss was unavailable when the last battle started, and the boss
        // is now off cooldown.
        if (IsBossLairUnlocked && hasPulledAtLeastOnce && !wasBossAvailableAtTheStartOfTheLastBattle && IsBossLairVisbile && !IsBossOnCooldown)
        {
            shouldShowBossIsBackUI = true;
        }
    }

    #endregion

    #region Realtime updaters

    void DecrementSecondsToNextKey(int seconds)
    {
        // Once at zero or below, the timer stops, so crossing zero triggers only one Pull until
        // the server sends a new time.
        if (timeTillNextKey <= 0)
        {
            return;
        }

        // A tick can overshoot. With 3 seconds left and a 5-second tick, the value becomes -2 and
        // the Pull below fires.
        timeTillNextKey -= seconds;

        // Without a FrontEnd nothing is pulled, and the timer stays at or below zero.
        if (timeTillNextKey <= 0 && FrontEnd.Instance != null)
        {
            // Request new key count from server
            Pull();
        }
    }

    void DecrementCooldownSeconds(int seconds)
    {
        // The countdown stops at zero, so only the tick that ends the cooldown reaches the refresh
        // and Pull.
        if (cooldownRemaining <= 0)
        {
            return;
        }

        cooldownRemaining -= seconds;

        if (cooldownRemaining <= 0 && FrontEnd.Instance != null)
        {
            // A visible landing screen is refreshed first, so it stops showing the cooldown while
            // the new boss loads.
            if (BossLairUI.SM != null && Singleton<BossLairUI>.Instance.IsLandingScreenShowing)
            {
                Singleton<BossLairUI>.Instance.RefreshCurrentScreen();
            }

            // Request new boss from server
            Pull();
        }
    }

    void DecrementBossEventTimeLeftSeconds(int seconds)
    {
        if (bossTimeLeft <= 0)
        {
            return;
        }

        bossTimeLeft -= seconds;

        // When the event time runs out, an open lair UI is closed and reopened through ActivateUI.
        // Otherwise a new event is pulled.
        if (bossTimeLeft <= 0 && FrontEnd.Instance != null)
        {
            if (BossLairUI.SM != null && Singleton<BossLairUI>.Instance.IsShowing)
            {
                Singleton<BossLairUI>.Instance.CloseUI();
                // With bossTimeLeft at zero, IsBossLairAccessible is false, so for an eligible
                // player ActivateUI shows the no-monsters popup rather than pulling.
                ActivateUI();
            }
            else
            {
                // re-request the boss
                Pull();
            }
        }
    }

    void DecrementNextBossEventTimeSeconds(int seconds)
    {
        if (timeTillNextBoss <= 0)
        {
            return;
        }

        timeTillNextBoss -= seconds;

        // When the countdown ends, the new event is fetched. CopyFromPersistence then restarts the
        // timer from the server's value.
        if (timeTillNextBoss <= 0 && FrontEnd.Instance != null)
        {
            // Request new boss from server
            Pull();
        }
    }

    //
    // Increment server time (by a number of seconds)
    // This will be used for timestamping events and calculating other small things like archetype
    // cooldowns. The client should try to minimise doing these calculations except for display purposes
    // only because the server is authoratative.
    //
    void IncrementServerTime(int seconds)
    {
        // The server time is kept in milliseconds, so a 2-second tick adds 2000. The archetype
        // cooldown timestamps are compared against it.
        serverTime += seconds * 1000;
    }
    #endregion

    #region Private coroutines
    
    IEnumerator GiveRewardCard(SpecialWeakness cardToGive, List<Card.CardPersistence> persistances)
    {
        // The card is polled once per frame until its data has loaded, and only then handed to
        // RewardContainer with the bought card persistences.
        while (cardToGive.IsLoading)
        {
            yield return new WaitForEndOfFrame();
        }

        // We're safe!  Time to create reward card
        RewardContainer.GiveRewardCard(cardToGive.card, BOSS_LAIR_REWARDS_CATEGORY, 1, persistances);
    }

    //
    // Waits for all assets to be loaded on weakness cards and then shows rewards UI
    //
    IEnumerator ShowRewardsUI()
    {
        // The rewards UI waits for every weakness card, not just one, before it is built.
        while (AreAnyWeaknessCardsLoading)
        {
            yield return new WaitForEndOfFrame();
        }

        // Big long wait for yamlreader to process reward card info
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        // This pop matches the push in BuyOfferCards on the success path.
        ConnectingUI.Instance.Pop();
        Singleton<BossLairUI>.Instance.OnBackPressed();

        // Show rewards UI
        if (Singleton<Globals>.Instance.specialOfferRewardsUIPrefab)
        {
            // The prefab is optional. Without it no rewards UI is shown and rewards_ui stays
            // unchanged.
            GameObject rewards_ui_go = Instantiate (Singleton<Globals>.Instance.specialOfferRewardsUIPrefab);
            rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
            if (rewards_ui)
            {
                rewards_ui.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);

                rewards_ui.GenerateUI(new List<string> { BOSS_LAIR_REWARDS_CATEGORY });
                // Dismissing the UI destroys it, nulls rewards_ui so IsShowingRewardsUI turns
                // false, and clears the boss-lair reward category.
                rewards_ui.SetupDismissButtons(delegate ()
                {
                    Destroy(rewards_ui_go);
                    rewards_ui = null;

                    // Clearing the category keeps these rewards out of the next rewards UI built
                    // for the same category.
                    Singleton<ReceivedRewardsManager>.Instance.Clear(BOSS_LAIR_REWARDS_CATEGORY);
                });
            }
        }
    }
    #endregion

    #region Server requests
    
    //
    // Request the latest boss information (tied to the beginning of each battle to maintain consitancy)
    // The UI should not allow anything other than retrieval of this information and battle initiation
    //
    public void Pull(Action onComplete = null)
    {
        // The overlay is only shown when a callback is given. The response handler pops it under
        // the same condition, so pushes and pops stay paired.
        if (onComplete != null)
        {
            ConnectingUI.Instance.Push();
        }

        if (DO_DEBUG)
        {
            Debug.Log(LOG_PREFIX + "Pulling persistance and event config from server");
        }

        // The player id and session key go in the query string of a GET to the player's boss-lair
        // endpoint.
        string endPoint = string.Format("v1/player/bosslair?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);

        // This handler rebuilds bossEvent, copies persistence, reschedules notifications, resets
        // caches on an event change and refreshes UI. It then raises OnBossEventLoaded and finally
        // runs onComplete.
        var pullRequest = new HTTPRequest(new Uri(Session.Instance.GetUri(endPoint)), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response) {
            if (onComplete != null)
            {
                ConnectingUI.Instance.Pop();
            }

            Debug.Log(LOG_PREFIX + "Raw pull result:\n" + response.DataAsText);
            
            // This is cached so we can check if the boss has changed 
            string oldBossEventId = bossEvent != null ? bossEvent.eventId : string.Empty;

            // Create new empty ScriptableObject and load the JSON into that, note you cannot use a regular object as the EAvailability
            // class subclasses ScriptableObject and so uses ScriptableObject equals() for some of its properties
            bossEvent = ScriptableObject.CreateInstance<BossEvent>();

            // The body is parsed twice: once here for the event object and once below for the
            // persistence fields at the top level.
            JObject json = JsonConvert.DeserializeObject<JObject>(response.DataAsText);

            // The as cast gives null when "currentBossEvent" is missing or not an object.
            JObject bossEventJson = json["currentBossEvent"] as JObject;

            // Are we scheduled for an event?
            bossEvent.LoadFromJson(bossEventJson);

            // Ok so if there's no boss config id or no eventId then the event isn't valid, treat as null
            if (string.IsNullOrEmpty(bossEvent.bossConfigId) || string.IsNullOrEmpty(bossEvent.eventId))
            {
                // An event without a boss config id or an event id is dropped, which makes the
                // lair inaccessible.
                bossEvent = null;
            }

            // Copy metrics to persistance
            BossLairPersistence bossLairPersistence = JsonConvert.DeserializeObject<BossLairPersistence>(response.DataAsText);
            // Persistence is copied whether or not an event exists, so keys and timers still
            // update between events.
            CopyFromPersistence(bossLairPersistence);

            // Both local notifications are rescheduled from the freshly copied cooldown and
            // next-event time.
            OnBossCooldownUpdated();
            OnBossEventUpdated();

            // Has the boss event id changed at all?  If it has then reset some things (eg weaknesses of boss)
            if (bossEvent != null && oldBossEventId != bossEvent.eventId)
            {
                // Need to reset milestone rewards
                hasInitMilestoneRewards = false;
                // Clearing the flag first lets InitialiseMilestoneRewards run again for the new
                // event.
                InitialiseMilestoneRewards();

                // The cached boss belongs to the old event, so it is removed. The following
                // PrepAndCacheBoss builds the new one.
                ClearCachedBoss();
            }
            // This also runs when the event is unchanged, and rebuilds only if the boss level
            // changed.
            PrepAndCacheBoss();


            // This shouldn't actually happen as we will do everything client side for schedules but just in case let's default to a null
            if (bossEvent == null || string.IsNullOrEmpty(bossEvent.eventId))
            {
                if (DO_DEBUG)
                {
                    Debug.LogError(LOG_PREFIX + "BossEvent was null after pull!");
                }
                bossEvent = null;
            }
            
            // Workout some variables before we declare you've pulled down.
            if (!hasPulledAtLeastOnce)
            {
                // This step is really important as otherwise client devices stat off with wasBossAvailableAtTheStartOfTheLastBattle as FALSE
                // and then shouldShowBossIsBackUI just goes mad flipping btweeen true/false depending on the cooldown
                shouldShowBossIsBackUI = false;
                // Before the first pull this snapshot was never taken, so it is set here from the
                // current cooldown.
                wasBossAvailableAtTheStartOfTheLastBattle = IsBossLairVisbile && !IsBossOnCooldown;
            }

            // From here on, TestShouldShowBossIsBackUI may start setting the "boss is back" flag.
            hasPulledAtLeastOnce = true;

            // Open screens and the world-map icon refresh before listeners and the caller's
            // callback run.
            if (BossLairUI.Instance != null && BossLairUI.Instance.IsShowing)
            {
                BossLairUI.Instance.RefreshCurrentScreen();
            }

            if (WorldMap.Instance != null)
            {
                WorldMap.Instance.SetBossLairVisible(IsBossLairVisbile);
            }

            if (OnBossEventLoaded != null)
                OnBossEventLoaded();

            if (onComplete != null)
                onComplete();


        });

        // The request is queued with the HTTP request manager, and the handler above runs when it
        // completes.
        Singleton<HTTPRequestManager>.Instance.AddRequest(pullRequest);
    }

    //
    // Buy more lair keys (tokens) to enter boss battles (not that last one - the server has it though)
    //
    public void BuyExtraKeys(int numKeysToBuy)
    {
        // The local check uses count times unit price. The server still decides the purchase and
        // returns the real gem total.
        if (Session.Instance.Player.Gems < numKeysToBuy * gemCostPerKey)
        {
            ShowNotEnoughGemsPopup();
        }
        else
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command();

            command.cmd = "bosslair_bosslairbuykey";

            // The server replies with the new key count and next-key time, which overwrite the
            // local values.
            command.args.Add("numKeys", numKeysToBuy);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = delegate(object response)
            {
                Debug.Log("Server  response: " + response);
                JObject respJson = (JObject)((JArray)response)[0]["resp"];
                JToken jtoken = null;

                if (respJson.TryGetValue("keys", out jtoken))
                {
                    lairKeys = (int)respJson["keys"];
                }

                if (respJson.TryGetValue("timeTillNextKey", out jtoken))
                {
                    timeTillNextKey = (int)respJson["timeTillNextKey"];
                }

                if (respJson.TryGetValue("gems", out jtoken))
                {
                    int newGems = (int)respJson["gems"];
                    Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - newGems;
                    Session.Instance.Player.Gems = newGems;
                }

                // Analytics records the locally computed cost, not the difference in gems.
                Analytics.OnBuyBossLairKey(numKeysToBuy * gemCostPerKey, numKeysToBuy);

                BossLairNotEnoughKeysPopup.OnKeyPurchaseComplete();

                ConnectingUI.Instance.Pop();

                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    //
    // Buy an extra hero push - makes hero purchaseable again
    //
    public void BuyPushHero(List<Archetype> archetypes)
    {
        // The cost is summed over every archetype. One on a 5-gem cooldown and one already free
        // add up to 5.
        int gemCost = 0;
        List<string> archetypeIds = new List<string>();

        for (int i = 0; i < archetypes.Count; i++)
        {
            // A free archetype adds 0, but its id is still sent to the server.
            gemCost += GetGemCostToPushArchetype(archetypes[i]);
            archetypeIds.Add(archetypes[i].Id);
        }

        if (Session.Instance.Player.Gems < gemCost)
        {
            ShowNotEnoughGemsPopup();
        }
        else
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "bosslair_bosslairbuyheropush";
            // The whole id list goes in one command. The reply returns the updated cooldown and
            // push arrays.
            command.args.Add("archetypes", archetypeIds);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = delegate (object response)
            {
                Debug.Log("Server  response: " + response);
                JObject respJson = (JObject)((JArray)response)[0]["resp"];
                JToken jtoken = null;

                if (respJson.TryGetValue("gems", out jtoken))
                {
                    int newGems = (int)respJson["gems"];
                    Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - newGems;
                    Session.Instance.Player.Gems = newGems;
                }

                if (respJson.TryGetValue("archetypeCooldownTimestamps", out jtoken))
                {
                    JArray archetypeCooldownTimestampsJson = (JArray) respJson["archetypeCooldownTimestamps"];
                    // Arrays grow to the server's length but never shrink. Slots beyond the reply
                    // keep their earlier values.
                    if (archetypeCooldownTimestamps == null || archetypeCooldownTimestamps.Length < archetypeCooldownTimestampsJson.Count)
                    {
                        archetypeCooldownTimestamps = new long[archetypeCooldownTimestampsJson.Count];
                    }
                    int i = 0;
                    foreach (JToken val in archetypeCooldownTimestampsJson)
                    {
                        archetypeCooldownTimestamps[i] = val.Value<long>();
                        ++i;
                    }
                }

                if (respJson.TryGetValue("archetypeTimesPushed", out jtoken))
                {
                    JArray archetypeTimesPushedJson = (JArray)respJson["archetypeTimesPushed"];
                    if (archetypeTimesPushed == null || archetypeTimesPushed.Length < archetypeTimesPushedJson.Count)
                    {
                        archetypeTimesPushed = new int[archetypeTimesPushedJson.Count];
                    }
                    int i = 0;
                    foreach (JToken val in archetypeTimesPushedJson)
                    {
                        archetypeTimesPushed[i] = val.Value<int>();
                        ++i;
                    }
                }

                // Analytics gets the cost computed before the purchase.
                Analytics.OnBuyBossLairBuyHeroPush(gemCost);

                BossLairPushHeroPopup.OnPushHeroComplete();
                ConnectingUI.Instance.Pop();
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    //
    // Buys the card offer that allows players to mark cards based on weaknesses with higher
    // order messages
    //
    public void BuyOfferCards()
    {
        // The gem check uses the current offer price summed from the weakness card rarities.
        if (Session.Instance.Player.Gems < CardOfferGemCost)
        {
            ShowNotEnoughGemsPopup();
        }
        else
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "bosslair_buyoffercards";

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = delegate(object response)
            {
                Debug.Log("Server  response: " + response);

                JObject respJson = (JObject)((JArray) response)[0]["resp"];
                JToken jtoken = null;

                // A reply without "result" counts as failed, which takes the back-out branch.
                bool result = false;
                if (respJson.TryGetValue("result", out jtoken))
                {
                    result = (bool) respJson["result"];
                }

                if (respJson.TryGetValue("gems", out jtoken))
                {
                    int newGems = (int)respJson["gems"];
                    Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - newGems;
                    Session.Instance.Player.Gems = newGems;
                }

                if (result)
                {
                    // Each added card token is serialised back to text and deserialised as a
                    // CardPersistence for the reward coroutine.
                    JArray cardsJson = (JArray) respJson["added_cards"];
                    List<Card.CardPersistence> persistances = new List<Card.CardPersistence>();
                    foreach (JToken token in cardsJson)
                    {
                        persistances.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(token)));
                    }
                    
                    // The enum value of the rarest weakness card is reported to analytics. Every
                    // weakness card here needs a loaded card reference.
                    int highestRarity = 0;

                    List<SpecialWeakness> weaknesses = BossWeaknessCards;
                    for (int i = 0; i < weaknesses.Count; i++)
                    {
                        // Do stuff to find the cards..kick it all off
                        StartCoroutine(GiveRewardCard(weaknesses[i], persistances));

                        // Every coroutine receives the same full persistence list and waits for
                        // its own card to load.
                        highestRarity = Mathf.Max(highestRarity, (int) weaknesses[i].card.CardRarity);
                    }
                    //Currently card_offers_bought maxes out at 1, start us off at 0
                    if (respJson.TryGetValue("cardOffersBought", out jtoken))
                    {
                        cardOffersBought = (int)respJson["cardOffersBought"];
                    }

                    // The cost is read again at reply time from the same weakness cards.
                    Analytics.OnBuyBossLairBuyCardOffer(CardOfferGemCost, (Card.ECardRarity)highestRarity);

                    Singleton<BossLairUI>.Instance.RefreshCurrentScreen();
                    // The coroutine pops the connecting overlay, so the success and failure paths
                    // each pop once.
                    StartCoroutine(ShowRewardsUI());
                }
                else
                {
                    // On failure the screen closes and the overlay is popped directly.
                    Singleton<BossLairUI>.Instance.OnBackPressed();

                    ConnectingUI.Instance.Pop();
                }

                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    //
    // Initiate a battle with the lair boss
    //
    public void Battle(bool doesWantAutoBattle)
    {
        // One key is needed per assigned hero. With too few keys, the keys UI opens and nothing is
        // sent.
        if (lairKeys < NumAssignedHeroes)
        {
            Singleton<BossLairUI>.Instance.OpenNotEnoughKeysUI();

            return;
        }
        
        // Only allow battle if we're not cooling down
        if (cooldownRemaining > 0)
        {
            return;
        }
        // This makes sure the room gets a combatant matching the current boss level.
        PrepAndCacheBoss();

        #region Initialise battle
        // Room 0 is emptied first, so only the one boss entry is present.
        DungeonBase.Room room = bossLairDungeon.GetRoom(0);
        room.combatants.Clear();

        DungeonBase.CombatantData combatantData = new DungeonBase.CombatantData();
        combatantData.combatant = preparedBossCombatant;
        // The boss enters at the combat level from BossCombatLevel, limited to one in the room.
        combatantData.levelOffset = BossCombatLevel;
        combatantData.maxInRoom = 1;
        room.combatants.Add(combatantData);

        DungeonFlow.Instance.Dungeon = bossLairDungeon;
        DungeonFlow.Instance.SceneName = bossEvent.sceneName;
        DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.BossLair;

        DungeonFlow.Instance.PlayerTeam.Initialise(2); // We need two slots!
        int numHeroes = 0;
        // Only the player's own heroes go into "archetypes". The guild hero is reported through
        // guildMemberUsed instead.
        List<string> archetypesUsed = new List<string>();
        // Each team slot is added only if present and non-null, so an empty first slot still lets
        // the second one in.
        if (FrontEnd.Instance.teamOrderWindow.SelectedTeam.Count > 0 && FrontEnd.Instance.teamOrderWindow.SelectedTeam[0] != null)
        {
            archetypesUsed.Add(FrontEnd.Instance.teamOrderWindow.SelectedTeam[0].Archetype.Id);
            DungeonFlow.Instance.PlayerTeam.AddTeamMember(FrontEnd.Instance.teamOrderWindow.SelectedTeam[0].Archetype, doesWantAutoBattle, isGuildHero:false);
            ++numHeroes;
        }
        if (FrontEnd.Instance.teamOrderWindow.SelectedTeam.Count > 1 && FrontEnd.Instance.teamOrderWindow.SelectedTeam[1] != null)
        {
            archetypesUsed.Add(FrontEnd.Instance.teamOrderWindow.SelectedTeam[1].Archetype.Id);
            DungeonFlow.Instance.PlayerTeam.AddTeamMember(FrontEnd.Instance.teamOrderWindow.SelectedTeam[1].Archetype, doesWantAutoBattle, isGuildHero:false);
            ++numHeroes;
        }
        // The guild hero comes from AssignGuildHero and is flagged so the team can treat it apart
        // from the player's own heroes.
        if (HasAssignedGuildHero)
        {
            DungeonFlow.Instance.PlayerTeam.AddTeamMember(chosenGuildHero, doesWantAutoBattle, isGuildHero:true);
            ++numHeroes;
        }

        // The damage counter restarts for the new fight. OnBossDamageTaken adds to it and the
        // end-of-battle commands report it.
        bossDamageTaken = 0;
        #endregion
        
        // Increment battle count on server
        CommandManager.Command command = new CommandManager.Command();
        // The server spends the keys and starts the archetype cooldowns. The reply carries the new
        // key count, used guild members and cooldown timestamps.
        command.cmd = "bosslair_started"; 
        command.args.Add("archetypes", archetypesUsed);
        if (HasAssignedGuildHero)
        {
            command.args.Add("guildMemberUsed", chosenGuildMember.playerId); 
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = delegate (object response)
        {
            if (DO_DEBUG)
            {
                Debug.Log(LOG_PREFIX + "Server  response: " + response);
            }
            JObject respJson = (JObject) ((JArray)response)[0]["resp"];
            JToken jtoken = null;
                    
            // Key values in the reply replace the local ones once it arrives, which may be after
            // the dungeon has already started.
            if (respJson.TryGetValue("keys", out jtoken))
            {
                lairKeys = (int)respJson["keys"];
            }
            
            if (respJson.TryGetValue("timeTillNextKey", out jtoken))
            {
                timeTillNextKey = (int)respJson["timeTillNextKey"];
            }

            if (respJson.TryGetValue("guildHeroesUsed", out jtoken))
            {
                // The value is read from "guildHeroesUsed". The comma-separated string becomes
                // the list of used members.
                guildMembersUsed = new List<string>(jtoken.ToString().Split(','));
            }

            if (respJson.TryGetValue("archetypeCooldownTimestamps", out jtoken))
            {
                JArray archetypeCooldownTimestampsJson = (JArray)respJson["archetypeCooldownTimestamps"];
                if (archetypeCooldownTimestamps == null || archetypeCooldownTimestamps.Length < archetypeCooldownTimestampsJson.Count)
                {
                    archetypeCooldownTimestamps = new long[archetypeCooldownTimestampsJson.Count];
                }
                int i = 0;
                foreach (JToken val in archetypeCooldownTimestampsJson)
                {
                    archetypeCooldownTimestamps[i] = val.Value<long>();
                    ++i;
                }
            }

            // Analytics gets the auto-battle choice and the number of heroes that actually joined.
            Analytics.OnBossLairEnter(doesWantAutoBattle, numHeroes);

            return true;
        };
        
        Singleton<CommandManager>.Instance.AddPacket(packet);

        // The dungeon starts right after queuing the command, without waiting for the server to
        // reply.
        Singleton<FrontEnd>.Instance.StartDungeonCrawl();
        Singleton<DungeonFlow>.Instance.StartDungeon();
    }
    #endregion

    #region Totally out of place hacks
    /// <summary>
    /// Shows the OK/Cancel prompt
    /// </summary>
    void ShowNotEnoughGemsPopup()
    {
        // The popup offers to open the gems shop, tagged with the boss-lair rewards category. "No"
        // just closes it.
        Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(),
                                              false,
                                              new List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate(MessageBox.ButtonData o)
                {
                    Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, BOSS_LAIR_REWARDS_CATEGORY);
                },
                                MessageBox.ButtonData.ButtonType.Generic),

                new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate(MessageBox.ButtonData o)
                {
                }, MessageBox.ButtonData.ButtonType.Cancel)
            });
    }

    /// <summary>
    /// The guard flag makes this run only once per event. Pull resets the flag when the event id
    /// changes.
    /// </summary>
    void InitialiseMilestoneRewards()
    {
        if (hasInitMilestoneRewards)
        {
            return;
        }

        // The milestone bar gets the full reward list and starts at the current boss level, with
        // MaxBossLevel as its end.
        milestoneRewardsController.Initialise(new List<MilestoneReward>(bossRewards), bossLevel, MaxBossLevel, true);
        milestoneRewardsController.Score = bossLevel;

        hasInitMilestoneRewards = true;
    }

    /// <summary>
    /// A cooldown of 1800 seconds schedules the notice 30 minutes from now. No cooldown, or a
    /// finished event, removes any pending notice.
    /// </summary>
    void OnBossCooldownUpdated()
    {
        // Use Notification manager to schedule a notification if we're in a cooldown
        if (cooldownRemaining > 0 && !HasCompletedBossEvent)
        {
            Singleton<NotificationManager>.Instance.AddLocalNotification("bosslair_cooldown", "BOSS_LAIR_NOTIFICATION_BOSS_RETURNED".Localise(), DateTime.Now.AddSeconds(cooldownRemaining));
        }
        else
        {
            // Cleanup
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("bosslair_cooldown");
        }
    }

    /// <summary>
    /// The "next boss" notice is scheduled timeTillNextBoss seconds ahead, re-adding it under the
    /// same key each time this runs.
    /// </summary>
    void OnBossEventUpdated()
    {
        // Add notification to tell people when the next boss is arriving
        Singleton<NotificationManager>.Instance.AddLocalNotification("bosslair_nextboss", "BOSS_LAIR_NOTIFICATION_NEW_BOSS".Localise(), DateTime.Now.AddSeconds(timeTillNextBoss));
    }

    /// <summary>
    /// Stored values are DateTime tick counts. A missing array or slot returns a fixed long-past
    /// date, so the interval check lets the message through.
    /// </summary>
    DateTime LastChatMessageOfType(EChatMessageType type)
    {
        if (chatMessageTimestamps == null || chatMessageTimestamps.Length <= (int)type)
            return new DateTime(1984, 5, 19);
        return new DateTime(chatMessageTimestamps[(int)type]);
    }

    /// <summary>
    /// A message goes out only when the player has a guild and the type's last send is at least
    /// four hours old. It is published to chat, and then its timestamp is recorded on the server.
    /// </summary>
    void SendChatMessage(List<string> message, EChatMessageType messageType)
    {
        if (Singleton<GuildController>.Instance.PlayerGuild == null)
            return;

        // The last send time comes from the server-provided timestamps, indexed by the message
        // type's integer value.
        DateTime lastMessageTime = LastChatMessageOfType(messageType);

        // prevent this message spammed
        if (DateTime.Now < lastMessageTime + CHAT_MESSAGE_INTERVAL)
        {
            return;
        }

        // Let it pass from the chat interface to the Server then back to chatserver for everyones benefit
        Chat.PublishMessageWithData(message, "info");


        CommandManager.Command command = new CommandManager.Command();

        command.cmd = "bosslair_chatmessage";

        command.args.Add("messageType", (int)messageType);
        // The timestamp is local DateTime ticks, the same unit LastChatMessageOfType reads back.
        command.args.Add("messageTS", DateTime.Now.Ticks);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // Local timestamps update only from this reply, so a second message of the same type sent
        // before it arrives is not yet blocked.
        packet.validate = delegate(object response)
        {
            Debug.Log("Server  response: " + response);

            JObject respJson = (JObject)((JArray)response)[0]["resp"];
            JToken jtoken = null;

            if (respJson.TryGetValue("chatMessageTimestamps", out jtoken))
            {
                JArray chatMessageTimestampsJson = (JArray) respJson["chatMessageTimestamps"];
                // The array grows to the server's length if needed. Missing local slots would
                // otherwise break the indexed writes below.
                if (chatMessageTimestamps == null || chatMessageTimestamps.Length < chatMessageTimestampsJson.Count)
                {
                    chatMessageTimestamps = new long[chatMessageTimestampsJson.Count];
                }
                int i = 0;
                foreach (JToken val in chatMessageTimestampsJson)
                {
                    chatMessageTimestamps[i] = val.Value<long>();
                    ++i;
                }
            }

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    #endregion

    #region Hero Push-related methods
    /// <summary>
    /// The result is a cooldown in minutes. With base 60, 10 per milestone at bossLevel 3, and 30
    /// per push after 2 pushes, it is 60 + 30 + 60 = 150.
    /// </summary>
    int GetArchetypeCooldownTime (Archetype arch)
    {
        // Only the archetype's first element picks the slot, together with its class.
        int archetypeCooldownIndex = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);

        int cooldownMins = heroCooldownBase;
        cooldownMins += heroCooldownPerBossMilestone * bossLevel;
        cooldownMins += heroCooldownPerGemPush * archetypeTimesPushed[archetypeCooldownIndex];

        return cooldownMins;
    }

    //
    // Get the time this hero's cooldown will end at
    //
    long GetArchetypeCooldown(Archetype arch)
    {
        // The result is the end of this hero's cooldown as a server-time timestamp in
        // milliseconds.
        if (archetypeCooldownTimestamps == null)
        {
            // With no timestamps loaded, the cooldown ends now, so GetArchetypeCooldownSeconds
            // gives 0.
            return serverTime;
        }

        int archetypeCooldownIndex = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);
        return archetypeCooldownTimestamps[archetypeCooldownIndex];
    }

    //
    // Slot of an archetype in the cooldown arrays: five elements for each class
    //
    static int GetIndexFromClassAndElement(Archetype.Class archClass, Card.ECardElement element)
    {
        // Ranged plus Air gives 5 + 2 = 7. A class other than Ranged or Melee stays in band 0, and
        // an element not listed adds 0.
        int index = 0;
        if (archClass == Archetype.Class.Ranged)
        {
            index += 5;
        }
        else if (archClass == Archetype.Class.Melee)
        {
            index += 10;
        }

        if (element == Card.ECardElement.Earth)
        {
            index += 1;
        }
        else if (element == Card.ECardElement.Air)
        {
            index += 2;
        }
        else if (element == Card.ECardElement.Spirit)
        {
            index += 3;
        }
        else if (element == Card.ECardElement.Water)
        {
            index += 4;
        }

        return index;
    }
    
    //
    // Get the number of seconds when this archetype is free for battle after being used
    //
    public int GetArchetypeCooldownSeconds(Archetype arch)
    {
        // Milliseconds become whole seconds, and past end times clamp to 0. An end 60,000 ms ahead
        // of serverTime gives 60.
        return Mathf.FloorToInt(Mathf.Max(0, 0.001f * (GetArchetypeCooldown(arch) - serverTime)));
    }

    //
    // Get the number of times archetype has been pushed (used)
    //
    public int GetArchetypeTimesPushed(Archetype arch)
    {
        if (archetypeTimesPushed == null)
        {
            return 0;
        }

        int archetypeCooldownIndex = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);
        return archetypeTimesPushed[archetypeCooldownIndex];
    }

    //
    // What is the gem cost to exceed the cooldown and use this archetype again
    //
    public int GetGemCostToPushArchetype(Archetype arch)
    {
        // A hero that is already free costs nothing to push.
        int cooldown = GetArchetypeCooldownSeconds(arch);
        if (cooldown <= 0)
        {
            return 0;
        }

        int archetypeCooldownIndex = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);
        // With base 5, 2 per push after 1 push, 1500 seconds left and 5 minutes per gem: 25
        // minutes over 5 rounds up to 5, so the cost is 5 + 2 + 5 = 12.
        int cost = heroPushGemCostBase;

        if (archetypeTimesPushed != null)
        {
            // Without push counts, only the base and time parts are charged.
            cost += heroPushGemsPerPush * archetypeTimesPushed[archetypeCooldownIndex];
        }
        // Each gem can only last heroPushMinsPerGem minutes minimum
        cost += Mathf.CeilToInt((float)cooldown/60.0f / heroPushMinsPerGem);

        return cost;
    }
    
    //
    // Gets the cooldown of free/busy units as a decimal for representing as a fill bar
    //
    public float GetArchetypeCooldownAsDecimal(Archetype arch)
    {
        // This combines the configured cooldown length with the remaining seconds to fill a bar,
        // where 1 means the hero is free.
        int cooldownTime = GetArchetypeCooldownTime(arch);
        int cooldownSeconds = GetArchetypeCooldownSeconds(arch);

        // A zero configured length would divide by zero, so the bar is full when no time remains
        // and empty otherwise.
        if (cooldownTime == 0)
        {
            return cooldownSeconds == 0 ? 1.0f : 0.0f;
        }
        
        // The ratio is clamped to 0..1 before being inverted, so an overlong remainder shows an
        // empty bar instead of a negative one.
        return 1.0f - Mathf.Clamp01(((float)cooldownSeconds) / ((float)cooldownTime));
    }

    //
    // When a hero is assigned, cache their archetype, player data and guild member that they came from
    // so we only have to do minimal lifting when going into battle
    //
    public void AssignGuildHero(GuildMember guildMember, Player playerData, Archetype guildHero)
    {
        // Handle being called back to back
        if (cachedPlayerData != null && cachedPlayerData != playerData)
        {
            // A different earlier Player object is destroyed, so switching donors does not leave
            // the old one under the manager.
            Destroy(cachedPlayerData.gameObject);
            cachedPlayerData = null;
        }

        // Passing null, as ClearCachedGuildHero does, leaves no player data cached.
        cachedPlayerData = playerData;
        if (cachedPlayerData != null)
        {
            // The player data is parented under the manager, so it lives as long as the cache.
            cachedPlayerData.transform.parent = transform;
        }

        chosenGuildMember = guildMember;
        chosenGuildHero = guildHero;

        // Listeners are told on every assignment, clears included.
        if (OnGuildHeroChanged != null)
        {
            OnGuildHeroChanged();
        }
    }

    //
    // Clears the guild hero from cache
    //
    public void ClearCachedGuildHero()
    {
        // Clearing goes through the normal assignment, so the earlier player data is destroyed and
        // OnGuildHeroChanged fires.
        AssignGuildHero(null, null, null);
    }

    #endregion

    #region Public methods
    
    //
    // Activates the Boss Lair UI in response to a UI button click.  Checks persitance data to see if the game
    // has pulled anything down from the server, if it hasn't then it pulls the event and prompts UI on completion
    // if it has, it prompts UI right away.
    //
    public void ActivateUI()
    {
        // Check the fame level is high enough
        if (fameLevelRequired > Session.Instance.Player.FameLevel)
        {
            // The localised template is filled with the level shown to the player, one higher than
            // the zero-based field.
            MessageBoxManager.Instance.Enqueue(String.Format("BOSS_LAIR_FAME_LOCKED".Localise(), fameLevelRequired + 1), true, new List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            });
        }
        else if (!IsBossLairAccessible)
        {
            // Is the boss chained
            Singleton<BossLairUI>.Instance.ShowNoMonstersInfoPopup();
        }
        else
        {
            // Fresh data is pulled before opening, and the UI opens only when BossLairUI.SM is
            // non-null once the reply arrives.
            Pull(() =>
            {
                if (BossLairUI.SM != null)
                {
                    Singleton<BossLairUI>.Instance.OpenUI();
                }
            });
        }
    }

    // 
    // Activates the rewards UI from the landing screen if there are any rewards
    //
    public void ActivateRewardsUI()
    {
        // The milestone controller fetched in Awake decides what rewards UI to show.
        milestoneRewardsController.ActivateUI();
    }
    #endregion
}

/*
 * Runs the client side of the boss lair mode. It keeps boss, ability and reward settings that it
 * writes to and reads from a BossLairConfig, pulls the player's lair state from the server into
 * private fields, and queues command packets for key, hero push, card offer and second wind
 * purchases and for battle start and end. Pull rebuilds the current BossEvent and copies a
 * BossLairPersistence from one response, then PrepAndCacheBoss builds one boss combatant and card
 * deck per boss level, which Battle places in room 0 of the lair dungeon. Five tick handlers
 * registered in Start count down key, cooldown and event timers and pull again when one expires.
 * Server replies in each validate callback overwrite local keys, gems and cooldown timestamps with
 * the server's values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The boss lair manager is responsible for managing everything to do with bosses.
/// It contains a record of all bosses loaded into it, the logic for the boss event and manages all
/// communication with the server for boss lair. It also keeps a record of of all the persistance data
/// for boss lair. 
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class BossLairManager : Singleton<BossLairManager>, IConfigResource
{
	#region Public vars
	// publicly editable variables
	public int minionsNumBase = 20;
	/// <summary>
	/// GetConfig writes these minion and cooldown tuning values into BossLairConfig alongside
	/// minionsNumBase.
	/// </summary>
	public int minionsNumPerBossLevel = 5;
	public int minionsNumMax = 20;
	public int bossCooldownMinsPerBossLevel = 30;
	public float minionInstantCompleteModifier = 0.25f;
	public float minionInstantCompleteMaxChance = 0.2f;

	/// <summary>
	/// Prepended to lair log lines. DO_DEBUG gates only some of them; the raw pull result and most
	/// server responses are logged regardless.
	/// </summary>
	public static readonly string LOG_PREFIX = "BossLair: ";
	public static readonly bool DO_DEBUG = false;
	/// <summary>
	/// Reward category shared by GiveRewardCard, the rewards screen in ShowRewardsUI and the clear
	/// done when that screen is dismissed, so all three must use the same value.
	/// </summary>
	[HideInInspector]
	public const string BOSS_LAIR_REWARDS_CATEGORY = "bosslair";

	/// <summary>
	/// Raised at the end of each Pull response, after state, the cached boss and any open UI have
	/// been refreshed.
	/// </summary>
	[HideInInspector]
	public static System.Action OnBossEventLoaded;
	/// <summary>
	/// Raised by CopyFromPersistence once all server fields are copied, which is before Pull
	/// compares event ids or prepares the boss.
	/// </summary>
	[HideInInspector]
	public static System.Action OnPersistanceLoaded;
	/// <summary>
	/// Raised by every AssignGuildHero call, including the clear done through ClearCachedGuildHero.
	/// </summary>
	[HideInInspector]
	public static System.Action OnGuildHeroChanged;
	#endregion

	#region Private vars
	/// <summary>
	/// Backs the IConfigResource Id; Reset gives a newly added component a fresh value.
	/// </summary>
	[SerializeField]	private ConfigId configId;
	/// <summary>
	/// Only handed through to the config by GetConfig; the live event comes from the server in
	/// Pull.
	/// </summary>
	[HideInInspector]	public BossEvent[] allBossEvents;

	// boss data - constants
	public Boss[] allBosses;
	/// <summary>
	/// Each of these arrays is saved as a list of ids by GetConfig and resolved back through
	/// ConfigResourceManager in LoadConfig; GetBossPassiveAbility searches this one by Id.
	/// </summary>
	public ArchetypeAbilityPerformer[] allBossPassiveAbilities;
	/// <summary>
	/// Searched by GetBossAura; the aura that PrepAndCacheBoss attaches comes from the current
	/// BossEvent instead.
	/// </summary>
	public ArchetypeAbilityPerformer[] auraAbilities;
	/// <summary>
	/// When set, PrepAndCacheBoss instantiates a copy under each boss it builds; saved as an empty
	/// id when null.
	/// </summary>
	public ArchetypeAbilityPerformer furyAbility;
	/// <summary>
	/// Attached only when the event enables debuff resistance, resistancePerLevel has entries and
	/// the boss has no Immune component listing 20 or more effects.
	/// </summary>
	public ArchetypeAbilityPerformer debuffResistanceAbility;
	/// <summary>
	/// Milestone rewards keyed by score. The highest score among them is MaxBossLevel, and
	/// NextMilestoneReward picks the one whose score is one above the current level.
	/// </summary>
	public MilestoneReward[] bossRewards;
	/// <summary>
	/// Saved and loaded by id; GetConfig reads its Id, so it must be set before saving.
	/// </summary>
	public RecurrenceAvailability recurrenceAvailability;
	/// <summary>
	/// Maps a battleground element to a static buff; GetActiveEventStaticBuffs returns the one for
	/// the current event's element.
	/// </summary>
	[Inspect, Expandable] public GuildWarController.ElementalAbilityDictionary elementalBuffs;
	/// <summary>
	/// Compared with the player's FameLevel by IsBossLairUnlocked and ActivateUI; ActivateUI's
	/// locked message shows this value plus one.
	/// </summary>
	public int fameLevelRequired;
	/// <summary>
	/// Carried through the config only; key timing in this class comes from the server's
	/// timeTillNextKey.
	/// </summary>
	public long keyGainInterval;
	public int maxKeys;
	/// <summary>
	/// BuyExtraKeys multiplies this by the number of keys, both for the local gem check and for the
	/// analytics amount.
	/// </summary>
	public int gemCostPerKey;
	/// <summary>
	/// CanBuyCardOffer compares cardOffersBought with this cap.
	/// </summary>
	public int maxCardOffers;
	/// <summary>
	/// Per-card gem prices by rarity, summed by CardOfferGemCost over the event's weakness cards;
	/// SSRare cards use the legendary price.
	/// </summary>
	public int commonOfferGemCostPerCard;
	public int uncommonOfferGemCostPerCard;
	public int rareOfferGemCostPerCard;
	public int superRareOfferGemCostPerCard;
	public int legendaryOfferGemCostPerCard;
	/// <summary>
	/// A cost of zero or less hides the second wind offer in IsSecondWindAvalible.
	/// </summary>
	public int secondWindCost;
	/// <summary>
	/// Its overrides map a clamped boss level to the combat level returned by BossCombatLevel; a
	/// level with no override falls back to 1.
	/// </summary>
	public LevelUpData bossCombatLevelUpCurve;
	/// <summary>
	/// Null slots are saved as empty ids, and a config without ids loads as an empty array.
	/// </summary>
	public Reward[] bossXPPerLevel;
	/// <summary>
	/// Multiplier on base health in BossMaxHealth, indexed by boss level clamped into the array.
	/// </summary>
	public int[] encountersPerLevel;
	/// <summary>
	/// Percentage given to the DefenseUp inside the debuff resistance object, indexed by boss level
	/// clamped into the array.
	/// </summary>
	public float[] resistancePerLevel;
	/// <summary>
	/// One entry per Boss.EBossHPArchetype value, saved and loaded by id.
	/// </summary>
	[Collection(typeof(Boss.EBossHPArchetype))]	public HealthData[] bossHPArchetypes;
	public int bossCooldownMinsBase;
	[NonSerialized]	public bool ShouldDisplayRewardsFirst;
	/// <summary>
	/// Found among this object's children in Awake, inactive ones included, and kept out of Unity
	/// and JSON serialization.
	/// </summary>
	[NonSerialized, Newtonsoft.Json.JsonIgnore]	public CardStatsModifier weaknessBuffTemplate;
	/// <summary>
	/// GetArchetypeCooldownTime adds these: base, plus per-milestone times boss level, plus
	/// per-push times pushes. With base 600, 60 per milestone at level 5 and 120 per push after 2
	/// pushes, the total is 600 + 300 + 240 = 1140 seconds.
	/// </summary>
	public int heroCooldownBase;
	public int heroCooldownPerBossMilestone;
	public int heroCooldownPerGemPush;
	/// <summary>
	/// GetGemCostToPushArchetype starts from the base, adds gems per earlier push, then one gem per
	/// heroPushMinsPerGem minutes of cooldown left, rounded up.
	/// </summary>
	public int heroPushGemCostBase;
	public int heroPushGemsPerPush;
	public int heroPushMinsPerGem;

	/// <summary>
	/// Room 0 of this dungeon receives the prepared boss in Battle and is emptied by
	/// ClearCachedBoss and OnDestroy.
	/// </summary>
	[SerializeField]
	private Dungeon bossLairDungeon;

	/// <summary>
	/// One entry per Globals.ESeasonalEventType value.
	/// </summary>
	[SerializeField]
	[Collection(typeof(Globals.ESeasonalEventType))]
	public BossLairSeasonalEventData[] seasonalEventData;

	//public member vars for toast logic. OPT avoid these
	public bool HasBossCooldownBeenReduced = false;

	[HideInInspector]
	public const string BOSS_ABILITY_PREFABS_FOLDER = "Assets/Prefabs/Game/BossLair/PassiveAbilities/";
	/// <summary>
	/// Localisation keys placed first in the chat message lists built by OnDungeonFailed and
	/// OnDungeonComplete, followed by the player and boss names.
	/// </summary>
	private const string BOSS_DEFEATED_CHAT_MESSAGE = "BL_BOSS_DEFEATED_CHAT_MESSAGE";
	private const string BOSS_DEFEATED_WITH_ALLY_CHAT_MESSAGE = "BL_BOSS_DEFEATED_WITH_ALLY_CHAT_MESSAGE";
	private const string BOSS_VICTORIOUS_CHAT_MESSAGE = "BL_BOSS_VICTORIOUS_CHAT_MESSAGE";
	private const int DEFAULT_NUM_PASSIVE_ABILITIES = 2;
	private const string BOSS_PREFABS_FOLDER = "Assets/Prefabs/Game/BossLair/Bosses/";
	private const string BOSS_AURA_PREFABS_FOLDER = "Assets/Prefabs/Game/BossLair/Auras/";
	private const string BOSS_EVENTS_FOLDER_PATH = "Assets/Prefabs/Game/BossLair/BossEvents/";
	private const string BOSS_EVENT_PREFAB_PATH_TEMPLATE = "Assets/Prefabs/Game/BossLair/BossEvents/{0}/{1}_{2}/";
	private const string BOSS_EVENT_PREFAB_NAME_TEMPLATE = "Week_{0}";
	private const string GUILD_WARS_FOLDER_PATH = "Assets/Prefabs/Game/Guild/GuildWars/";
	public const string CONFIG_MANAGER_PREFAB_LOCATION = "Assets/Prefabs/Game/Globals/ConfigResourceManager.prefab";

	/// <summary>
	/// Taken from this GameObject in Awake; initialised once per event and set up again when a win
	/// arrives after a second wind.
	/// </summary>
	private MilestoneRewardsController milestoneRewardsController;
	/// <summary>
	/// Rebuilt from JSON on every Pull and set to null when the server sends no boss config id or
	/// event id; most getters treat null as no active event.
	/// </summary>
	private BossEvent bossEvent;
	
	// boss data - persistance
	// player and boss
	private int lairKeys = 0;
	/// <summary>
	/// The countdowns below are in seconds, are lowered by the tick handlers registered in Start,
	/// and trigger a Pull when they reach zero.
	/// </summary>
	private int timeTillNextKey = 0;
	/// <summary>
	/// Current milestone score against the boss; it also drives combat level, encounters,
	/// resistance and hero cooldown length.
	/// </summary>
	private int bossLevel = 0;
	/// <summary>
	/// Zero stands for full health, which BossCurrHealth turns into BossMaxHealth.
	/// </summary>
	private int bossHealth = 0;
	/// <summary>
	/// While above zero, Battle returns without starting and OnMonsterKilled reports each kill to
	/// the server to shorten it.
	/// </summary>
	private int cooldownRemaining = 0;
	private int bossTimeLeft = 0;
	private int timeTillNextBoss = 0;

	// guild hero
	private string[] lastArchetypesUsed = null;
	/// <summary>
	/// Player ids of guild members whose heroes were already used; quote characters are stripped on
	/// load so Contains matches plain ids.
	/// </summary>
	private List<string> guildMembersUsed;

	// runtime
	// dungeon
	private int bossDamageTaken = 0; // player damage taken is racked and saved locally (to be submitted on dungeon complete).
	/// <summary>
	/// Compared with maxCardOffers by CanBuyCardOffer and replaced from the server after a
	/// successful offer purchase.
	/// </summary>
	private int cardOffersBought = 0;
	private int minionsDefeated = 0;
	/// <summary>
	/// Boss level the cached combatant was built for; PrepAndCacheBoss rebuilds only when this
	/// differs from bossLevel.
	/// </summary>
	private int preparedBossCombatantLevel = 0;
	/// <summary>
	/// Cached boss instance, parented under this manager and kept until ClearCachedBoss destroys
	/// it.
	/// </summary>
	private Combatant preparedBossCombatant;
	/// <summary>
	/// Inactive card instances cloned from the boss's card prefabs and used by BossDamagePerTurn; a
	/// slot stays null where the prefab was null.
	/// </summary>
	private Card[] preparedBossDeck;
	/// <summary>
	/// Set while the rewards screen is open and cleared by its dismiss button; IsShowingRewardsUI
	/// converts it to bool through Unity's object test.
	/// </summary>
	private RewardsReceivedUI rewards_ui;
	// sub states
	private bool hasInitMilestoneRewards = false;
	/// <summary>
	/// Stays false until the first Pull response, which TestShouldShowBossIsBackUI needs before it
	/// can set its flag.
	/// </summary>
	private bool hasPulledAtLeastOnce = false;
	/// <summary>
	/// Set by TestShouldShowBossIsBackUI and cleared only by the first Pull and by
	/// ShowBossIsBackUI.
	/// </summary>
	private bool shouldShowBossIsBackUI = false;
	/// <summary>
	/// Whether the boss was fightable at the last battle start or boss-is-back check; the
	/// boss-is-back flag is set only when this is false and the boss is now off cooldown.
	/// </summary>
	private bool wasBossAvailableAtTheStartOfTheLastBattle = false;
	/// <summary>
	/// Raises the completion level by one past MaxBossLevel and makes NextMilestoneReward return
	/// the last reward.
	/// </summary>
	private bool hasBoughtSecondWind = false;

	/// <summary>
	/// DateTime ticks of the last chat post for each EChatMessageType, indexed by the enum's int
	/// value.
	/// </summary>
	private long[] chatMessageTimestamps;
	/// <summary>
	/// NUM_TYPES gives the array length used when the server sends no chat timestamps.
	/// </summary>
	private enum EChatMessageType : int
	{
		BOSS_DEFEATED,
		BOSS_DEFEATED_WITH_ALLY,
		BOSS_VICTORIOUS,
		NUM_TYPES
	}
	/// <summary>
	/// Minimum gap between two chat posts of the same type.
	/// </summary>
	private static readonly TimeSpan CHAT_MESSAGE_INTERVAL = new TimeSpan(4, 0, 0); // 4 hours

	// archetypes 
	private long[] archetypeCooldownTimestamps;
	/// <summary>
	/// Both archetype arrays use the slot from GetIndexFromClassAndElement, 15 in all; cooldown
	/// timestamps are in server milliseconds.
	/// </summary>
	private int[] archetypeTimesPushed;
	/// <summary>
	/// Server clock in milliseconds, copied on each pull and advanced by IncrementServerTime, so
	/// cooldown timestamps can be compared between pulls.
	/// </summary>
	private long serverTime = 0;

	// server-stored data that is local copied
	private GuildMember chosenGuildMember = null;
	/// <summary>
	/// Donor player object, reparented under this manager and destroyed when a different one
	/// replaces it.
	/// </summary>
	private Player cachedPlayerData = null;
	/// <summary>
	/// Hero lent by a guild member; when set Battle adds it as an extra team member and
	/// NumAssignedHeroes counts it.
	/// </summary>
	private Archetype chosenGuildHero;
	#endregion

	#region IConfigResource
	/// <summary>
	/// 
	/// </summary>
	public string Id
	{
		// Null until a ConfigId exists.
		get { return configId == null ? null : configId.Value; }
	}

	/// <summary>
	/// 
	/// </summary>
	public void ResetId()
	{
		// Creates a new id object and generates its value, so this manager no longer carries its
		// previous id.
		configId = new ConfigId();
		configId.ResetValue();
	}

	// When first added to an object, always create a unique Id
	private void Reset()
	{
		ResetId();
	}

	/// <summary>
	/// Serialisable snapshot of the settings: references are held as id strings, while numbers,
	/// arrays and boss events are held as they are.
	/// </summary>
	private class BossLairConfig : ConfigBase
	{
		public string[] allBossesIds;
		public string[] allBossPassiveBuffIds;
		public string[] allBossAuraIds;
		public string furyAbilityId, debuffResistanceAbilityId;
		public BossEvent[] bossEvents;
		public string[] bossRewardIds;
		public string recurrenceAvailability;
		public Dictionary<Card.ECardElement, string> elementalBuffIds;
		public int fameLevelRequried;
		public long keyGainInterval;
		public int maxKeys;
		public int gemCostPerKey;
		public int maxCardOffers;
		public int commonOfferGemCostPerCard;
		public int uncommonOfferGemCostPerCard;
		public int rareOfferGemCostPerCard;
		public int superRareOfferGemCostPerCard;
		public int legendaryOfferGemCostPerCard;
		public int secondWindCost;
		public LevelUpData bossCombatLevelUpCurve;
		public string[] bossXPPerLevelIds;
		public int[] encountersPerLevel;
		public string[] bossHPArchetypes;
		public float[] resistancePerLevel;
		public int minionsNumBase;
		public int minionsNumPerBossLevel;
		public int minionsNumMax;
		public int bossCooldownMinsBase;
		public int bossCooldownMinsPerBossLevel;
		public float minionInstantCompleteModifier;
		public float minionInstantCompleteMaxChance;
		public int heroCooldownBase;
		public int heroCooldownPerBossMilestone;
		public int heroCooldownPerGemPush;
		public int heroPushGemCostBase;
		public int heroPushGemsPerPush;
		public int heroPushMinsPerGem;
	}

	/// <summary>
	/// Fills a BossLairConfig from the current values, creating one when o is null; o must
	/// otherwise already be a BossLairConfig, since any other type casts to null.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		if(o == null)
		{
			o = new BossLairConfig();
		}

		BossLairConfig config = o as BossLairConfig;
		
		
		// One list is reused for several arrays; ToArray copies it each time, so the Clear calls
		// do not empty arrays already stored.
		List<string> tempIds = new List<string>();
		for (int i = 0; i < allBosses.Length; ++i)
		{
			tempIds.Add(allBosses[i].Id);
		}
		config.allBossesIds = tempIds.ToArray();
		
		tempIds.Clear();
		config.elementalBuffIds = new Dictionary<Card.ECardElement, string>();
		// Elemental buffs are stored through ConfigBase.Save per ability rather than as plain ids.
		foreach (KeyValuePair<Card.ECardElement, ArchetypeAbility> kvp in elementalBuffs)
		{
			config.elementalBuffIds.Add(kvp.Key,ConfigBase.Save(kvp.Value));
		}
		
		for (int i = 0; i < allBossPassiveAbilities.Length; ++i)
		{
			tempIds.Add(allBossPassiveAbilities[i].Id);
		}
		config.allBossPassiveBuffIds = tempIds.ToArray();

		tempIds.Clear();
		for (int i = 0; i < auraAbilities.Length; ++i)
		{
			tempIds.Add(auraAbilities[i].Id);
		}
		config.allBossAuraIds = tempIds.ToArray();

		// A missing fury or resistance ability is stored as an empty id, which LoadConfig reads
		// back as null.
		config.furyAbilityId = furyAbility == null ? string.Empty : furyAbility.Id;
		config.debuffResistanceAbilityId = debuffResistanceAbility == null ? string.Empty : debuffResistanceAbility.Id;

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
		// Null reward slots become empty ids so the array keeps its length and order.
		config.bossXPPerLevelIds = new string[bossXPPerLevel.Length];
		for (int i = 0; i < bossXPPerLevel.Length; ++i)
		{
			config.bossXPPerLevelIds[i] = bossXPPerLevel[i] == null ? string.Empty : bossXPPerLevel[i].Id;
		}
		config.resistancePerLevel = resistancePerLevel;
		config.encountersPerLevel = encountersPerLevel;

		tempIds.Clear();
		for (int i = 0; i < bossHPArchetypes.Length; ++i)
		{
			tempIds.Add(bossHPArchetypes[i].Id);
		}
		config.bossHPArchetypes = tempIds.ToArray();
		
		config.bossRewardIds = new string[bossRewards.Length];
		for (int i = 0; i < bossRewards.Length; ++i)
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
	/// Reverses GetConfig: each id array is resolved through ConfigResourceManager into a new array
	/// of the same length, and an id that is not found leaves a null slot and, for most lists, logs
	/// an error. o must be a BossLairConfig.
	/// </summary>
	public void LoadConfig(object o)
	{
		BossLairConfig config = o as BossLairConfig;
		
		//Load all bosses
		allBosses = new Boss[config.allBossesIds.Length];
		for (int i = 0; i < allBosses.Length; ++i)
		{
			allBosses[i] = ConfigResourceManager.Instance.GetResource<Boss>(config.allBossesIds[i]);
			if(allBosses[i] == null)
			{
				Debug.LogError("Cannot find Boss with id " + config.allBossesIds[i]);
			}
		}
		
		// The dictionary is rebuilt from scratch, so buffs not in the config are dropped.
		elementalBuffs = new GuildWarController.ElementalAbilityDictionary();
		foreach (KeyValuePair<Card.ECardElement, string> kvp in config.elementalBuffIds)
		{
			elementalBuffs.Add(kvp.Key,ConfigBase.Load<ArchetypeAbility>( kvp.Value ));
		}
		
		//Load all boss passive abilities
		allBossPassiveAbilities = new ArchetypeAbilityPerformer[config.allBossPassiveBuffIds.Length];
		for (int i = 0; i < allBossPassiveAbilities.Length; ++i)
		{
			allBossPassiveAbilities[i] = ConfigResourceManager.Instance.GetResource<ArchetypeAbilityPerformer>(config.allBossPassiveBuffIds[i]);
			
			if(allBossPassiveAbilities[i] == null)
			{
				Debug.LogError("Cannot find ArchetypeAbilityPerformer with id " + config.allBossPassiveBuffIds[i]);
			}
		}

		// A config without bossXPPerLevelIds gives an empty array; unresolved ids here leave null
		// slots without a log.
		bossXPPerLevel = new Reward[config.bossXPPerLevelIds == null ? 0 : config.bossXPPerLevelIds.Length];
		if (config.bossXPPerLevelIds != null)
		{
			for (int i = 0 ; i < config.bossXPPerLevelIds.Length ; i++)
			{
				bossXPPerLevel[i] = ConfigResourceManager.Instance.GetResource<Reward>(config.bossXPPerLevelIds[i]);
			}
		}

		//Load all boss aura abilities
		auraAbilities = new ArchetypeAbilityPerformer[config.allBossAuraIds.Length];
		for (int i = 0; i < auraAbilities.Length; ++i)
		{
			auraAbilities[i] = ConfigResourceManager.Instance.GetResource<ArchetypeAbilityPerformer>(config.allBossAuraIds[i]);
			
			if(auraAbilities[i] == null)
			{
				Debug.LogError("Cannot find ArchetypeAbilityPerformer with id " + config.allBossAuraIds[i]);
			}
		}

		//load fury
		if (string.IsNullOrEmpty(config.furyAbilityId))
		{
			furyAbility = null;
		}
		else
		{
			furyAbility = ConfigResourceManager.Instance.GetResource<ArchetypeAbilityPerformer>(config.furyAbilityId);
		}

		//load debuff resistance
		if (string.IsNullOrEmpty(config.debuffResistanceAbilityId))
		{
			debuffResistanceAbility = null;
		}
		else
		{
			debuffResistanceAbility = ConfigResourceManager.Instance.GetResource<ArchetypeAbilityPerformer>(config.debuffResistanceAbilityId);
		}
		
		//Load all boss rewards
		bossRewards = new MilestoneReward[config.bossRewardIds.Length];
		for (int i = 0; i < bossRewards.Length; ++i)
		{
			bossRewards[i] = ConfigResourceManager.Instance.GetResource<MilestoneReward>(config.bossRewardIds[i]);
			if(bossRewards[i] == null)
			{
				Debug.LogError("Cannot find MilestoneReward with id " + config.bossRewardIds[i]);
			}
		}
		
		recurrenceAvailability = ConfigResourceManager.Instance.GetResource<RecurrenceAvailability>(config.recurrenceAvailability);
		if(recurrenceAvailability == null)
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

		// Health archetypes are resolved in the same order as the enum-indexed array they were
		// saved from.
		bossHPArchetypes = new HealthData[config.bossHPArchetypes.Length];
		for (int i = 0; i < bossHPArchetypes.Length; ++i)
		{
			bossHPArchetypes[i] = ConfigResourceManager.Instance.GetResource<HealthData>(config.bossHPArchetypes[i]);
			if( bossHPArchetypes[i] == null )
			{
				Debug.LogError("Cannot find MilestoneReward with id " + config.bossHPArchetypes[i]);
			}
		}
	}

	public void ApplyConfigPatches()
	{
		// Patches are applied only when a ConfigPatchManager instance exists.
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BossLairConfig>(this, false);
		}
	}

	#endregion

	
	/// <summary>
	/// Patches this manager's settings, then each boss's own settings, before looking up
	/// components; every entry of allBosses must be set, since each one is dereferenced.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();

		for (int i = 0; i < allBosses.Length; i++)
		{
			allBosses[i].ApplyConfigPatches();
		}

		weaknessBuffTemplate = GetComponentInChildren<CardStatsModifier>(true);
		milestoneRewardsController = GetComponent<MilestoneRewardsController>();

	}
	
	private void Start()
	{
		// Each registered handler receives a count of elapsed seconds from the RealtimeManager
		// added to this object.
		RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
		realtimeManager.Add(DecrementSecondsToNextKey);
		realtimeManager.Add(DecrementCooldownSeconds);
		realtimeManager.Add(DecrementBossEventTimeLeftSeconds);
		realtimeManager.Add(DecrementNextBossEventTimeSeconds);
		realtimeManager.Add(IncrementServerTime);
	}
	
	/// <summary>
	/// Empties room 0 so the dungeon keeps no reference to the boss combatant, which is a child of
	/// this object and goes with it.
	/// </summary>
	protected override void OnDestroy()
	{
		DungeonBase.Room bossLairRoom = bossLairDungeon.GetRoom(0);
		bossLairRoom.combatants.Clear();

		base.OnDestroy();
	}

	#region Getters and Setters

	/// <summary>
	/// 
	/// </summary>
	public bool IsShowingRewardsUI { get { return rewards_ui; } }

	/// <summary>
	/// 
	/// </summary>
	public bool ShouldShowBossIsBackUI
	{
		// Reading this can set the flag, so it has a side effect; it reports false once the event
		// is completed.
		get
		{
			TestShouldShowBossIsBackUI();
			return shouldShowBossIsBackUI && !HasCompletedBossEvent;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public bool CanBuyCardOffer { get { return cardOffersBought < maxCardOffers; } }

	/// <summary>
	/// 
	/// </summary>
	public MilestoneReward NextMilestoneReward
	{
		// After a second wind the last reward in the array is next. Otherwise it returns the
		// reward whose score equals bossLevel + 1, so level 4 gives the reward with score 5, or
		// null when none matches.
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

	/// <summary>
	/// Vistable == can see the icon for it (includes greyed out).
	/// </summary>
	public bool IsBossLairVisbile
	{
		// Always true, so each check that uses it depends only on its other conditions.
		get
		{
			return true;
		}
	}

	/// <summary>
	/// accessible == can click on it.
	/// </summary>
	public bool IsBossLairAccessible
	{
		get
		{
			// Needs a loaded event with seconds left; it does not look at cooldownRemaining.
			return IsBossLairVisbile && bossEvent != null && bossTimeLeft > 0;//within correct week and not in cooldown.
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public bool HasBossLairPulledAtLeastOnce
	{
		get
		{
			return hasPulledAtLeastOnce;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public string BossEventId
	{
		get
		{
			return bossEvent != null ? bossEvent.eventId : string.Empty;
		}
	}

	/// <summary>
	/// Gets whether the player has defeated the boss in it's final level.
	/// </summary>
	public bool HasCompletedBossEvent
	{
		get
		{
			// A second wind raises the completion level by one: with MaxBossLevel 20 the event is
			// complete at level 20, or at 21 after buying it.
			if (!hasBoughtSecondWind)
			{
				return bossLevel >= MaxBossLevel;
			}
			else
			{
				return bossLevel >= MaxBossLevel + 1;
			}
		}
	}

	/// <summary>
	/// Current boss event that's currently loaded. Can be null if this is false.
	/// </summary>
	public BossEvent CurrBossEvent { get { return bossEvent; } }

	/// <summary>
	/// 
	/// </summary>
	public bool IsBossLairUnlocked
	{
		get
		{
			return (Session.Instance.Player.FameLevel >= fameLevelRequired && IsBossLairAccessible);//has reached the fame level required and there is a boss event.
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public int BossCombatLevel
	{
		get
		{
			// The key is capped one below MaxBossLevel, so with max 20 at level 20 the curve is
			// read at 19. A missing override, or one below 1, gives combat level 1.
			int scoreClamped = Mathf.Min(MaxBossLevel - 1, bossLevel);//clamp to not reach the requirements for the final reward. TASK300226
			if (bossCombatLevelUpCurve.overrides.ContainsKey(scoreClamped))
			{
				return Mathf.Max(1, Mathf.FloorToInt(bossCombatLevelUpCurve.overrides[scoreClamped]));
			}

			return 1;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public int BossDamageTaken { get { return bossDamageTaken; } }

	/// <summary>
	/// 
	/// </summary>
	public int BossDamagePerTurn
	{
		get
		{
			// Returns 0 until a boss and a non-empty deck are prepared.
			if (preparedBossCombatant == null || preparedBossDeck == null || preparedBossDeck.Length == 0)
			{
				return 0;
			}
			
			float averageDamage = 0f;
			int numCalculated = 0;
			foreach (Card card in preparedBossDeck)
			{
				if (card == null)
				{
					continue;
				}

				// sets as level of boss
				card.Level = BossCombatLevel;

				int cardAttack = 0;
				int ignoreA = 0;
				bool ignoreB = false;
				// Only the attack output is used; the other two are discarded.
				card.GetValue(ref cardAttack, ref ignoreA, ref ignoreB);
				int numNotches = Singleton<CardSpeeds>.Instance.GetNotches(card);
				// Attack is spread over the card's notches from CardSpeeds, with at least 1 as
				// divisor; an attack of 12 on 3 notches adds 4.
				averageDamage += cardAttack / Mathf.Max(1, numNotches);
				++numCalculated;
			}

			// The sum is divided by the full deck length, null slots included, and floored.
			return Mathf.FloorToInt(averageDamage /= preparedBossDeck.Length);
		}
	}

	/// <summary>
	/// Bosses don't have cpu intelligence, so instead, their health is scaled based on the encounter number.
	/// </summary>
	public int BossMaxHealth 
	{
		get
		{
			// Total is base health at the combat level times the encounters for this boss level,
			// plus healthBonusPerLevel times combat level, floored. Base 1000, 3 encounters and a
			// bonus of 50 at combat level 10 give 3000 + 500 = 3500.
			Boss currentBoss = GetCurrentBoss();
			if (preparedBossCombatant == null || currentBoss == null)
			{
				return 0;
			}

			int healthFromTuples = Mathf.FloorToInt(currentBoss.healthBonusPerLevel * BossCombatLevel);//calculate from min max data

			int encounters = 1;
			if (encountersPerLevel != null && encountersPerLevel.Length > 0)
			{
			    // The boss level is clamped into the array, so levels past its end reuse the last
			    // entry.
			    encounters = encountersPerLevel[Mathf.Clamp(bossLevel, 0, encountersPerLevel.Length - 1)];
			}

			// Base health comes from the HealthData on the prepared boss, so this returns 0 until
			// one is prepared.
			HealthData bosshealthdata = preparedBossCombatant.gameObject.GetComponent<HealthData>();
			int totalBossHealth = bosshealthdata.GetHealth(BossCombatLevel) * encounters;//calculate based on level 
			return totalBossHealth + healthFromTuples;
		}
	}

	/// <summary>
	/// Bosses don't support health saving. This doesn't work well with the level scaling.
	/// </summary>
	public int BossCurrHealth 
	{
		get { return bossHealth == 0 ? BossMaxHealth : bossHealth; } // support for full health
	}

	/// <summary>
	/// 
	/// </summary>
	public int MaxBossLevel
	{
		get
		{
			// Highest score among bossRewards, recomputed on every read; 0 when there are no
			// rewards.
			int maxLevel = 0;
			for (int i = 0; i < bossRewards.Length; ++i)
			{
				maxLevel = Mathf.Max(maxLevel, bossRewards[i].score);
			}
			return maxLevel;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public int CardOfferGemCost
	{
		get
		{
			// Zero when there is no event or no weaknesses.
			if (bossEvent == null || bossEvent.specialWeaknesses == null || bossEvent.specialWeaknesses.Length == 0)
			{
				return 0;
			}

			int gemsCost = 0;
			// Adds one price per weakness with a card: one Rare and two Common cost the rare price
			// plus twice the common price. Rarities not listed add nothing.
			for (int i = 0; i < bossEvent.specialWeaknesses.Length; ++i)
			{
				if (bossEvent.specialWeaknesses[i].card == null)
				{
					continue;
				}

				switch (bossEvent.specialWeaknesses[i].card.CardRarity)
				{
				case Card.ECardRarity.Common:
					gemsCost += commonOfferGemCostPerCard;
					break;
				case Card.ECardRarity.Uncommon:
					gemsCost += uncommonOfferGemCostPerCard;
					break;
				case Card.ECardRarity.Rare:
					gemsCost += rareOfferGemCostPerCard;
					break;
				case Card.ECardRarity.SuperRare:
					gemsCost += superRareOfferGemCostPerCard;
					break;
				case Card.ECardRarity.SSRare:
					gemsCost += legendaryOfferGemCostPerCard;
					break;
				}
			}

			return gemsCost;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public List<SpecialWeakness> BossWeaknessCards
	{
		// Copies the weakness array into a new list, so callers can change the list without
		// touching the event; bossEvent must be non-null.
		get { return new List<SpecialWeakness>((SpecialWeakness[])bossEvent.specialWeaknesses.Clone()); }
	}

	/// <summary>
	/// 
	/// </summary>
	public int NumBossLairKeys
	{
		get { return lairKeys; }
	}

	/// <summary>
	/// 
	/// </summary>
	public int TimeTillNextKey
	{
		get { return timeTillNextKey; }
	}

	/// <summary>
	/// 
	/// </summary>
	public int CurrBossLevel
	{
		get { return bossLevel; }
	}

	/// <summary>
	/// 
	/// </summary>
	public int NumMinionsKilled
	{
		get {return minionsDefeated ;}
	}

	/// <summary>
	/// 
	/// </summary>
	public bool IsSecondWindAvalible
	{
		get
		{
			// Offered only at boss level exactly 20, when it costs gems and has not been bought
			// yet.
			return secondWindCost > 0 && !hasBoughtSecondWind && bossLevel == 20;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public bool HasAssignedGuildHero
	{
		get { return chosenGuildHero != null; }
	}

	/// <summary>
	/// 
	/// </summary>
	public Archetype GuildHero { get { return chosenGuildHero; } }

	/// <summary>
	/// 
	/// </summary>
	public GuildMember GuildPlayerDonor { get { return chosenGuildMember; } }
	
	/// <summary>
	/// 
	/// </summary>
	public bool IsBossOnCooldown
	{
		get { return cooldownRemaining > 0; }
	}

	/// <summary>
	/// 
	/// </summary>
	public string TimeTillNextKeyString
	{
		get
		{
			// Negative values are clamped to 0 and shown in the constant TimeSpan format, so 3725
			// seconds shows as 01:02:05.
			return string.Format("{0:c}",
			                     new TimeSpan(0, 0, Mathf.Max(0, timeTillNextKey)));
		}
	}

	/// <summary>
	/// Time till current boss event expires.
	/// </summary>
	public string BossEventTimeLeftString
	{
		get
		{
			// Uses the shared RealtimeManager formatter, unlike the key and cooldown strings.
			return RealtimeManager.TimeSpanToString(new TimeSpan(0, 0, Mathf.Max(0, bossTimeLeft)));
		}
	}

	/// <summary>
	/// Time till next boss event starts.
	/// </summary>
	public string NextBossEventTimeString
	{
		get
		{
			return RealtimeManager.TimeSpanToString(
				new TimeSpan(0, 0, Mathf.Max(0 ,timeTillNextBoss)));
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public string BossCooldownTimeString
	{
		get
		{
			return string.Format("{0:c}",
			                     new TimeSpan(0, 0, Mathf.Max(0, cooldownRemaining)));
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public bool AreAnyWeaknessCardsLoading
	{
		get
		{
			// BuyOfferCards and ShowRewardsUI poll this every frame; it becomes false once no
			// weakness card is loading.
			if (bossEvent == null)
			{
				return false;
			}

			for (int i = 0; i < bossEvent.specialWeaknesses.Length; ++i)
			{
				if (bossEvent.specialWeaknesses[i].IsLoading)
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Localised name of the current boss.
	/// </summary>
	public string BossLocName
	{
		get
		{
			// Empty when no event is loaded or its boss id matches no loaded boss.
			Boss currentBoss = GetCurrentBoss();
			if (currentBoss == null)
			{
				return string.Empty;
			}

			if (CurrBossEvent != null)
			{
				return currentBoss.GetLocName(CurrBossEvent.bossElement);
			}
			else
			{
				return currentBoss.GetLocName(Card.ECardElement.Neutral);
			}
		}
	}

	/// <summary>
	/// Num heroes to be used in next battle.
	/// </summary>
	public int NumAssignedHeroes
	{
		get
		{
			// Counts filled team slots 0 and 1 plus a guild hero, so both slots and a donor give
			// 3; Battle needs at least this many keys.
			int numAssigned = 0;
			if(FrontEnd.Instance
			   && FrontEnd.Instance.teamOrderWindow.IsTeamSlotFilled(0))
			{
				++numAssigned;
			}
			if(FrontEnd.Instance
			   && FrontEnd.Instance.teamOrderWindow.IsTeamSlotFilled(1))
			{
				++numAssigned;
			}
			if (Singleton<BossLairManager>.Instance.HasAssignedGuildHero)
			{
				++numAssigned;
			}
			return numAssigned;
		}
	}

	#endregion

	#region Public

	/// <summary>
	/// Check to see if a particular combatant is a boss.
	/// </summary>
	/// <param name="potentialBossCombatant">Combatant.</param>
	public bool IsBossCombatant(Combatant potentialBossCombatant)
	{
		// Matches any combatant whose Id equals the prepared boss's Id, not only the cached
		// instance; false when no boss is prepared, and the argument must be non-null.
		return preparedBossCombatant != null 
			&& potentialBossCombatant.Id == preparedBossCombatant.Id;
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="prefabPassive"></param>
	/// <returns></returns>
	public ArchetypeAbilityPerformer GetPreppedPassive(ArchetypeAbilityPerformer prefabPassive)
	{
		if (preparedBossCombatant == null)
		{
			return null;
		}

		// The prepared boss is kept inactive until a battle copies it, so its inactive parts are searched too.
		ArchetypeAbilityPerformer[] performers = preparedBossCombatant.GetComponentsInChildren<ArchetypeAbilityPerformer>(true);
		// Returns the first performer on the prepared boss whose Id matches the prefab's, or null.
		for (int i = 0; i < performers.Length; ++i)
		{
			if (performers[i].Id != prefabPassive.Id)
			{
				continue;
			}
			return performers[i];
		}

		return null;
	}

	/// <summary>
	/// Has a user already used the guild member for this boss.
	/// </summary>
	/// <returns><c>true</c>, if guild member was used, <c>false</c> otherwise.</returns>
	/// <param name="guildMemberId">Guild member id.</param>
	public bool HasUsedGuildMember(string guildMemberId)
	{
		// guildMembersUsed is first filled by a Pull or a battle start response, so this needs one
		// of them to have run.
		return guildMembersUsed.Contains(guildMemberId);
	}

	/// <summary>
	/// 
	/// </summary>
	public float GetDamageModifier(string playerHeroAttackCardId)
	{
		// Returns the percentBoost of the first weakness whose cardId matches, otherwise 100,
		// which is also the value when there is no event or no weaknesses.
		if(bossEvent == null || bossEvent.specialWeaknesses == null || bossEvent.specialWeaknesses.Length == 0)
		{
			return 100f;
		}

		for(int i = 0; i < bossEvent.specialWeaknesses.Length; ++i)
		{
			if(playerHeroAttackCardId == bossEvent.specialWeaknesses[i].cardId)
			{
				return bossEvent.specialWeaknesses[i].percentBoost;
			}
		}

		return 100f;
	}

	/// <summary>
	/// 
	/// </summary>
	public List<ArchetypeAbility> GetActiveEventStaticBuffs()
	{
		// The list holds at most one buff, the one for the event's battleground element.
		List<ArchetypeAbility> buffs = new List<ArchetypeAbility>();
		if (bossEvent != null && elementalBuffs.ContainsKey(bossEvent.battlegroundElement))
		{
			buffs.Add(elementalBuffs[bossEvent.battlegroundElement]);
		}

		return buffs;
	}

	/// <summary>
	/// 
	/// </summary>
	public Boss GetCurrentBoss()
	{
		// Null when no event is loaded; otherwise looks up the event's boss config id.
		if (bossEvent == null)
		{
			return null;
		}
		return GetBoss(bossEvent.bossConfigId);
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="bossConfigId"></param>
	/// <returns></returns>
	public Boss GetBoss(string bossConfigId)
	{
		// Linear search over allBosses by Id, returning the first match or null.
		for (int i = 0; i < allBosses.Length; ++i)
		{
			if (allBosses[i].Id == bossConfigId)
			{
				return allBosses[i];
			}
		}

		return null;
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="bossPassiveAbilityConfigId"></param>
	/// <returns></returns>
	public ArchetypeAbilityPerformer GetBossPassiveAbility(string bossPassiveAbilityConfigId)
	{
		for (int i = 0; i < allBossPassiveAbilities.Length; ++i)
		{
			if (allBossPassiveAbilities[i].Id == bossPassiveAbilityConfigId)
			{
				return allBossPassiveAbilities[i];
			}
		}

		return null;
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="bossAuraConfigId"></param>
	/// <returns></returns>
	public ArchetypeAbilityPerformer GetBossAura(string bossAuraConfigId)
	{
		for (int i = 0; i < auraAbilities.Length; ++i)
		{
			if (auraAbilities[i].Id == bossAuraConfigId)
			{
				return auraAbilities[i];
			}
		}

		return null;
	}
	
	/// <summary>
	/// 
	/// </summary>
	/// <param name="arch"></param>
	/// <returns></returns>
	public int GetArchetypeCooldownSeconds(Archetype arch)
	{
		// Converts the milliseconds left to whole seconds, floored and never negative; a timestamp
		// 90500 ms after serverTime gives 90.
		return Mathf.FloorToInt(Mathf.Max(0f, 1f/1000 * (GetArchetypeCooldown(arch) - serverTime))); // from milliseconds
	}
	
	/// <summary>
	/// 
	/// </summary>
	public int GetArchetypeTimesPushed(Archetype arch)
	{
		// Zero before persistence loads; the hero's first element and class pick the slot.
		if (archetypeTimesPushed == null)
		{
			return 0;
		}
		int index = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);
		return archetypeTimesPushed[index];
	}

	/// <summary>
	/// 
	/// </summary>
	public int GetGemCostToPushArchetype(Archetype arch)
	{
		// Free when the hero has no cooldown left. Otherwise, with base 10, 5 per push, 1 earlier
		// push, 95 seconds left and 1 minute per gem, the cost is 10 + 5 + ceil(1.58) = 17.
		int cooldownSeconds = GetArchetypeCooldownSeconds(arch);
		if (cooldownSeconds <= 0)
		{
			return 0;
		}

		int index = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);

		int gemCost = heroPushGemCostBase;
		if(archetypeTimesPushed != null)
		{
			gemCost += heroPushGemsPerPush * archetypeTimesPushed[index]; 
		}
		gemCost += Mathf.CeilToInt(cooldownSeconds / 60f / heroPushMinsPerGem);
		return gemCost;
	}

    /// <summary>
	/// Get the current buff cooldown time as a value between 0 and 1.
	/// </summary>
	/// <returns>The cooldown as decimal.</returns>
	/// <param name="arch">Archetype to test.</param>
	public float GetArchetypeCooldownAsDecimal(Archetype arch)
	{
		// Progress from 0 at the start of cooldown to 1 when ready, so 300 of 1200 seconds left
		// gives 0.75. archetypeTimesPushed must be loaded, since the total cooldown reads it
		// without a check.
		int totalCooldownSeconds = GetArchetypeCooldownTime(arch);
		int cooldownSeconds = GetArchetypeCooldownSeconds(arch);
		if (totalCooldownSeconds == 0)
		{
			// A zero total reports 1 when ready and 0 while any cooldown is left.
			return cooldownSeconds != 0 ? 0f : 1f;
		}
		else
		{
			return 1f - Mathf.Clamp01(cooldownSeconds / (float)totalCooldownSeconds);
		}
	}

	#region hero donating

	/// <summary>
	/// 
	/// </summary>
	/// <param name="guildMember"></param>
	/// <param name="playerData"></param>
	/// <param name="guildHero"></param>
	public void AssignGuildHero(GuildMember guildMember, Player playerData, Archetype guildHero)
	{
		// clear old
		if (cachedPlayerData != null
		    && cachedPlayerData != playerData)
		{
			// The previous donor object is destroyed only when a different one arrives, so
			// assigning the same object again keeps it.
			Destroy(cachedPlayerData.gameObject);
			cachedPlayerData = null;
		}

		// add new
		cachedPlayerData = playerData;
		if (cachedPlayerData != null)
		{
			cachedPlayerData.transform.parent = transform; // HACK TASK300004 maybe should be a different transform
		}
		// Member and hero are set even when null, which is how ClearCachedGuildHero empties the
		// assignment.
		chosenGuildMember = guildMember;
		chosenGuildHero = guildHero;

		// notify
		if(OnGuildHeroChanged != null)
		{
			OnGuildHeroChanged();
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public void ClearCachedGuildHero()
	{
		// Passing nulls destroys any cached donor object and still raises OnGuildHeroChanged.
		AssignGuildHero(null, null, null);
	}
	#endregion

	/// <summary>
	/// 
	/// </summary>
	public void ActivateUI()
	{
		// Checks run in order: the fame lock message, then the no-monsters popup when no event
		// time is left, then a blocking Pull that opens the lair UI only if BossLairUI.SM exists.
		if (fameLevelRequired > Session.Instance.Player.FameLevel)
		{
			MessageBoxManager.Instance.Enqueue(string.Format("BOSS_LAIR_FAME_LOCKED".Localise(),
				(fameLevelRequired + 1).ToString()), true,
				new List<MessageBox.ButtonData>(){new MessageBox.ButtonData("FE_OK".Localise(),
				MessageBox.ButtonData.ButtonType.Generic)});
			return;
		}

		if (IsBossLairAccessible == false)
		{
			BossLairUI.Instance.ShowNoMonstersInfoPopup();
			return;
		}

		Pull(() =>
		     {
				if(BossLairUI.SM != null)
				{
					BossLairUI.Instance.OpenUI();
				}
		     }); // pull from server so that we can view the latest info.
	}

	/// <summary>
	/// Open the rewards UI.
	/// </summary>
	public void ActivateRewardsUI()
	{
		milestoneRewardsController.ActivateUI(false);
	}

	/// <summary>
	/// Server call to get persistance and event config data.
	/// </summary>
	public void Pull(Action onComplete = null)
	{
		// A callback makes the pull blocking by pushing the connecting overlay, which the response
		// pops; background pulls pass null and show nothing.
		if (onComplete != null)
		{
			ConnectingUI.Instance.Push();
		}

		if(DO_DEBUG)
		{
			Debug.Log(LOG_PREFIX + "Pulling persistance and event config from server");
		}
		
		string apiMethod = string.Format("v1/player/bosslair?player={0}&sessionKey={1}",
									 Session.Instance.PlayerId,
									 Session.Instance.SessionKey);
		
		global::BestHTTP.HTTPRequest request = new global::BestHTTP.HTTPRequest(new System.Uri(Session.Instance.GetUri(apiMethod)), BestHTTP.HTTPMethods.Get, delegate(BestHTTP.HTTPRequest r, BestHTTP.HTTPResponse response)
		 {
			if (onComplete != null)
			{
				ConnectingUI.Instance.Pop();
			}

			Debug.Log(LOG_PREFIX + "Raw pull result:\n" + response.DataAsText);
			
			// The old event id is kept so a change can be detected after the new event replaces
			// it.
			string currEventId = bossEvent == null ? string.Empty : bossEvent.eventId;
			
			// A new BossEvent is created on every response, even when the event is unchanged.
			bossEvent = ScriptableObject.CreateInstance<BossEvent>();

			JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response.DataAsText);			
			// The event is read from currentBossEvent in the same body that is then read as
			// BossLairPersistence.
			JObject jsonBossEvent = jsonObject["currentBossEvent"] as JObject;
			bossEvent.LoadFromJson(jsonBossEvent);
			
			// An event missing either id counts as no event.
			if (string.IsNullOrEmpty(bossEvent.bossConfigId)
				|| string.IsNullOrEmpty(bossEvent.eventId))
			{
				bossEvent = null;
			}
			
			BossLairPersistence bossLairPersistence = JsonConvert.DeserializeObject<BossLairPersistence>(response.DataAsText);
			// Persistence is copied first, so bossLevel and the timers are current when the
			// cooldown and event notifications are scheduled below.
			CopyFromPersistence(bossLairPersistence);
			
			OnBossCooldownUpdated();
			OnBossEventUpdated();
			
			// handle boss event changes
			if (bossEvent != null && currEventId != bossEvent.eventId)
			{
				// Clearing the flag makes InitialiseMilestoneRewards run again with the new
				// event's level, and the old event's boss is destroyed before a new one is built.
				hasInitMilestoneRewards = false;

				InitialiseMilestoneRewards();
				ClearCachedBoss();
			}
			
			// Builds the boss only when there is an event and no boss cached for the current
			// level.
			PrepAndCacheBoss();
			
			if (bossEvent == null || string.IsNullOrEmpty(bossEvent.eventId))
			{
				if (DO_DEBUG)
				{
					Debug.LogError(LOG_PREFIX + "BossEvent was null after pull!");
				}
				bossEvent = null;
			}
			
			// boss back notification
			if (!hasPulledAtLeastOnce)
			{
				// The first pull only takes a baseline snapshot, so the boss-is-back screen cannot
				// appear straight after launch.
				shouldShowBossIsBackUI = false;
				wasBossAvailableAtTheStartOfTheLastBattle = IsBossLairVisbile && !IsBossOnCooldown;
			}
			
			hasPulledAtLeastOnce = true;
			
			if (BossLairUI.Instance != null && BossLairUI.Instance.IsShowing)
			{
			    BossLairUI.Instance.RefreshCurrentScreen();
			}

			if (WorldMap.Instance != null)
			{
				WorldMap.Instance.SetBossLairVisible(IsBossLairVisbile);
			}
			
			if (OnBossEventLoaded != null)
			{
				OnBossEventLoaded();
			}

			if (onComplete != null)
			{
				onComplete();
			}
		 });


		HTTPRequestManager.Instance.AddRequest(request, true);
	}
		
	/// <summary>
	/// 
	/// </summary>
	public void BuyExtraKeys(int numKeysToBuy)
	{
		// The local gem check stops the request early. The response then replaces keys, key timer
		// and gems with the server's values.
		if(Session.Instance.Player.Gems < numKeysToBuy * gemCostPerKey)
		{
			ShowNotEnoughGemsPopup();
			return;
		}

		ConnectingUI.Instance.Push();
		
		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_bosslairbuykey";
		command.args.Add("numKeys", numKeysToBuy);

		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{
			Debug.Log("Server  response: " + response);
			
			JArray responseArray = response as JArray;
			// Each validate callback reads the resp object of the first command; keys missing from
			// it leave local values unchanged.
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			if (respObject.TryGetValue("keys", out jsonToken))
			{
				lairKeys = (int)respObject["keys"];
			}

			if (respObject.TryGetValue("timeTillNextKey", out jsonToken))
			{
				timeTillNextKey = (int)respObject["timeTillNextKey"];
			}
			
			if (respObject.TryGetValue("gems", out jsonToken))
			{
				int gems = (int)respObject["gems"];
				// Spend is taken from the drop in gems: 150 before and 120 after adds 30 to
				// TotalGemsSpent.
				Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - gems;
				Session.Instance.Player.Gems = gems;
			}

			Analytics.OnBuyBossLairKey(numKeysToBuy * gemCostPerKey, numKeysToBuy);
			BossLairNotEnoughKeysPopup.OnKeyPurchaseComplete();
			ConnectingUI.Instance.Pop();
			return true;
		};

		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// 
	/// </summary>
	public void BuyPushHero(List<Archetype> archetypes)
	{
		// Total cost is the sum of each archetype's current push cost; heroes already off cooldown
		// add 0.
		int gemCost = 0;

		List<string> archetypeIds = new List<string>();
		for (int i = 0; i < archetypes.Count; ++i)
		{
			gemCost += GetGemCostToPushArchetype(archetypes[i]);
			archetypeIds.Add(archetypes[i].Id);
		}

		if(Session.Instance.Player.Gems < gemCost)
		{
			ShowNotEnoughGemsPopup();
			return;
		}

		ConnectingUI.Instance.Push();
		
		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_bosslairbuyheropush";
		command.args.Add("archetypes", archetypeIds);

		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{			
			Debug.Log("Server  response: " + response);
			
			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			
			if (respObject.TryGetValue("gems", out jsonToken))
			{
				int gems = (int)respObject["gems"];
				Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - gems;
				Session.Instance.Player.Gems = gems;
			}
			
			if (respObject.TryGetValue("archetypeCooldownTimestamps", out jsonToken))
			{
				JArray archetypeCooldownTimestampsJson = respObject["archetypeCooldownTimestamps"] as JArray;
				// The array is replaced only when the server sends more entries than it holds; a
				// shorter reply overwrites only its first entries.
				if (archetypeCooldownTimestamps == null || archetypeCooldownTimestamps.Length < archetypeCooldownTimestampsJson.Count)
				{
					archetypeCooldownTimestamps = new long[archetypeCooldownTimestampsJson.Count];
				}
				int index = 0;
				foreach (JToken token in archetypeCooldownTimestampsJson)
				{
					archetypeCooldownTimestamps[index] = token.Value<long>();
					++index;
				}
			}
			if (respObject.TryGetValue("archetypeTimesPushed", out jsonToken))
			{
				// Times pushed follow the same rule as the timestamps above.
				JArray archetypeTimesPushedJson = respObject["archetypeTimesPushed"] as JArray;
				if (archetypeTimesPushed == null || archetypeTimesPushed.Length < archetypeTimesPushedJson.Count)
				{
					archetypeTimesPushed = new int[archetypeTimesPushedJson.Count];
				}
				int index = 0;
				foreach (JToken token in archetypeTimesPushedJson)
				{
					archetypeTimesPushed[index] = token.Value<int>();
					++index;
				}
			}
			Analytics.OnBuyBossLairBuyHeroPush(gemCost);
			BossLairPushHeroPopup.OnPushHeroComplete();
			ConnectingUI.Instance.Pop();
			return true;
		};

		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// 
	/// </summary>
	public void BuyOfferCards()
	{
		// No card list is sent; the server reports through result whether cards were added.
		if(Session.Instance.Player.Gems < CardOfferGemCost)
		{
			ShowNotEnoughGemsPopup();
			return;
		}

		ConnectingUI.Instance.Push();

		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_buyoffercards";

		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{			
			Debug.Log("Server  response: " + response);
			
			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			bool cardsAdded = false;
			if (respObject.TryGetValue("result", out jsonToken))
			{
				cardsAdded = (bool)respObject["result"];
			}
			if (respObject.TryGetValue("gems", out jsonToken))
			{
				int gems = (int)respObject["gems"];
				Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - gems;
				Session.Instance.Player.Gems = gems;
			}
			// On success each weakness card is granted by a coroutine that waits for it to load,
			// and ShowRewardsUI waits for all of them; the connecting overlay stays up until that
			// coroutine pops it.
			if (cardsAdded)
			{
				JArray cardArray = respObject["added_cards"] as JArray;
				List<Card.CardPersistence> persistances = new List<Card.CardPersistence>();
				foreach (JToken token in cardArray)
				{
					// Each token is serialised back to text and parsed as Card.CardPersistence.
					persistances.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(token)));
				}

				int rarity = 0;
				List<SpecialWeakness> cards =  BossWeaknessCards;
				for (int i = 0; i < cards.Count; i++)
				{
					StartCoroutine(GiveRewardCard(cards[i], persistances));
					// The highest rarity among the offered cards is passed to analytics through
					// its int value.
					rarity = Mathf.Max(rarity, (int)cards[i].card.CardRarity);
				}

				if (respObject.TryGetValue("cardOffersBought", out jsonToken))
				{
					cardOffersBought = (int)respObject["cardOffersBought"];
				}
				
				Analytics.OnBuyBossLairBuyCardOffer(CardOfferGemCost, (Card.ECardRarity)rarity);
				BossLairUI.Instance.RefreshCurrentScreen();
				
				StartCoroutine(ShowRewardsUI());
			}
			else
			{
				// On failure the screen goes back and the overlay is popped here, since no rewards
				// coroutine runs.
				BossLairUI.Instance.OnBackPressed();
				ConnectingUI.Instance.Pop();
			}
			return true;
		};
		
		CommandManager.Instance.AddPacket(packet);
	}



	/// <summary>
	/// 
	/// </summary>
	public void Battle(bool doesWantAutoBattle)
	{
		// only start battle if have enough keys
		if (lairKeys < NumAssignedHeroes)
		{
			BossLairUI.Instance.OpenNotEnoughKeysUI(-1, null);
			return;
		}

		// A boss on cooldown makes this return without any popup.
		if (cooldownRemaining > 0)
		{
			return;
		}
		
		// Makes sure a boss exists for the current level, then places it as the only combatant in
		// room 0, offset by the combat level.
		PrepAndCacheBoss();

		DungeonBase.Room bossLairRoom = bossLairDungeon.GetRoom(0);
		bossLairRoom.combatants.Clear();
		DungeonBase.CombatantData bossCombatantData = new DungeonBase.CombatantData();
		bossCombatantData.combatant = preparedBossCombatant;
		bossCombatantData.levelOffset = BossCombatLevel;
		bossCombatantData.maxInRoom = 1;
		bossLairRoom.combatants.Add(bossCombatantData);

		// bossEvent must be non-null here, since its scene name is read.
		DungeonFlow.Instance.Dungeon = bossLairDungeon;
		DungeonFlow.Instance.SceneName = bossEvent.sceneName;
		DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.BossLair;
		// Two player slots are initialised; a guild hero is added after them with the last
		// argument set to true.
		DungeonFlow.Instance.PlayerTeam.Initialise(2);
		
		int numHeroes = 0;
		// Only the player's own archetype ids are sent; the guild hero is reported by the donor's
		// player id instead.
		List<String> archetypes = new List<string>();

		// first team slot
		if (FrontEnd.Instance.teamOrderWindow.SelectedTeam.Count > 0 && FrontEnd.Instance.teamOrderWindow.SelectedTeam[0] != null)
		{
			archetypes.Add(FrontEnd.Instance.teamOrderWindow.SelectedTeam[0].Archetype.Id);
			DungeonFlow.Instance.PlayerTeam.AddTeamMember(FrontEnd.Instance.teamOrderWindow.SelectedTeam[0].Archetype, doesWantAutoBattle, false);
			++numHeroes;
		}

		// second team slot
		if (FrontEnd.Instance.teamOrderWindow.SelectedTeam.Count > 1 && FrontEnd.Instance.teamOrderWindow.SelectedTeam[1] != null)
		{
			archetypes.Add(FrontEnd.Instance.teamOrderWindow.SelectedTeam[1].Archetype.Id);
			DungeonFlow.Instance.PlayerTeam.AddTeamMember(FrontEnd.Instance.teamOrderWindow.SelectedTeam[1].Archetype, doesWantAutoBattle, false);
			++numHeroes;
		}

		// guild team TASK300173
		if (HasAssignedGuildHero)
		{
			DungeonFlow.Instance.PlayerTeam.AddTeamMember(chosenGuildHero, doesWantAutoBattle, true);
			++numHeroes;
		}

		bossDamageTaken = 0; // clear damage from last battle
		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_started";
		command.args.Add("archetypes", archetypes);
		if (HasAssignedGuildHero)
		{
			command.args.Add("guildMemberUsed", chosenGuildMember.playerId);
		}
		
		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{
			if(DO_DEBUG)
			{
				Debug.Log(LOG_PREFIX + "Server  response: " + response);
			}
			
			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			if (respObject.TryGetValue("keys", out jsonToken))
			{
				lairKeys = (int)respObject["keys"];
			}
			if (respObject.TryGetValue("timeTillNextKey", out jsonToken))
			{
				timeTillNextKey = (int)respObject["timeTillNextKey"];
			}
			if (respObject.TryGetValue("guildHeroesUsed", out jsonToken))
			{
				// guildHeroesUsed is read as one comma-separated string.
				guildMembersUsed = new List<string>((respObject["guildHeroesUsed"]).ToString().Split(','));
			}
			if (respObject.TryGetValue("archetypeCooldownTimestamps", out jsonToken))
			{
				JArray archetypeCooldownTimestampsJson = respObject["archetypeCooldownTimestamps"] as JArray;
				if (archetypeCooldownTimestamps == null || archetypeCooldownTimestamps.Length < archetypeCooldownTimestampsJson.Count)
				{
					archetypeCooldownTimestamps = new long[archetypeCooldownTimestampsJson.Count];
				}
				int index = 0;
				foreach (JToken token in archetypeCooldownTimestampsJson)
				{
					archetypeCooldownTimestamps[index] = token.Value<long>();
					++index;
				}
			}

			Analytics.OnBossLairEnter(doesWantAutoBattle, numHeroes);
			return true;
		};
		// The packet is queued and the dungeon started at once, without waiting for the server
		// reply.
		CommandManager.Instance.AddPacket(packet);


		FrontEnd.Instance.StartDungeonCrawl();
		DungeonFlow.Instance.StartDungeon();
	}

	/// <summary>
	/// 
	/// </summary>
	public void OnBossDamageTaken(int damage)
	{
		if (DO_DEBUG)
		{
			Debug.Log(LOG_PREFIX + "OnBossDamageTaken [" + damage + "]" );
		}
		// Adds up damage for the current battle; Battle resets it and the two dungeon end handlers
		// send the total.
		bossDamageTaken += damage;
	}

	/// <summary>
	/// 
	/// </summary>
	public void OnDungeonFailed(Action action, int bossRemainingHealth, bool isSurrender = false)
	{
		// Keeps the boss's remaining health locally and sends it with the damage total; a
		// surrender skips the chat post.
		ConnectingUI.Instance.Push();
		bossHealth = bossRemainingHealth;
		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_heroesdefeated";
		command.args.Add("damage", bossDamageTaken);
		command.args.Add("bossHealth", bossRemainingHealth);
		
		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{	
			Debug.Log("Server  response: " + response);
			
			if(!isSurrender)
			{
				SendChatMessage(new List<string>(new []{BOSS_VICTORIOUS_CHAT_MESSAGE, Session.Instance.Player.PlayerName, BossLocName}), EChatMessageType.BOSS_VICTORIOUS);
			}
			
			Analytics.OnBossLairBattleOver(isSurrender ? "surrender" : "lose");
			ConnectingUI.Instance.Pop();
			if (action != null)
			{
				// The callback runs only after the server reply is validated.
				action();
			}
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// 
	/// </summary>
	public void OnDungeonComplete(Action action)
	{
		ConnectingUI.Instance.Push();
		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_bossdefeated";
		command.args.Add("damage", Mathf.Max(1, bossDamageTaken)); // Must do at least 1 damage to count as a kill
		if (DO_DEBUG)
		{
			Debug.Log(LOG_PREFIX + "Boss damage taken [" + bossDamageTaken + "]" );
		}

		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{	
			Debug.Log("Server  response: " + response);

			// The ally message is used only when both a donor member and a hero are set.
			if (chosenGuildMember != null
			    && chosenGuildHero != null)
			{
				SendChatMessage(new List<string>(new []{BOSS_DEFEATED_WITH_ALLY_CHAT_MESSAGE, Session.Instance.Player.PlayerName, BossLocName, chosenGuildMember.name}), EChatMessageType.BOSS_DEFEATED_WITH_ALLY);
			}
			else
			{
				SendChatMessage(new List<string>(new []{BOSS_DEFEATED_CHAT_MESSAGE, Session.Instance.Player.PlayerName, BossLocName}), EChatMessageType.BOSS_DEFEATED);
			}

			Analytics.OnBossLairBattleOver("win");
			
			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			if (respObject.TryGetValue("cooldownTimeRemaining", out jsonToken))
			{
				cooldownRemaining = (int)respObject["cooldownTimeRemaining"];
			}
			// A reply without bossLevel, or with 0, leaves milestones and the cached boss
			// unchanged.
			int newScore = 0;
			if (respObject.TryGetValue("bossLevel", out jsonToken))
			{
				newScore = (int)respObject["bossLevel"];
			}
			if(newScore != 0)
			{
				// After a second wind the controller is first reset to bossLevel - 1; the
				// increment is then the level difference, so going from 7 to 8 adds 1.
				if(hasBoughtSecondWind)
				{
					milestoneRewardsController.Initialise(new List<MilestoneReward>(bossRewards), bossLevel - 1, MaxBossLevel, true);
					milestoneRewardsController.Score = bossLevel - 1;
				}
				milestoneRewardsController.IncrementScore(newScore - bossLevel);
				// bossLevel changes before PrepAndCacheBoss, so the cached level no longer matches
				// and the boss is rebuilt.
				bossLevel = newScore;
				PrepAndCacheBoss();
			}
			ConnectingUI.Instance.Pop();
			// action must be non-null, since it is called without a check.
			action();
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// 
	/// </summary>
	public void OnBattleStarted()
	{
		// Checks for the boss-is-back state before overwriting the snapshot it compares with.
		TestShouldShowBossIsBackUI();
		// starting boss battle sends up 
		wasBossAvailableAtTheStartOfTheLastBattle = IsBossLairVisbile && !IsBossOnCooldown;
	}

	/// <summary>
	/// 
	/// </summary>
	public void OnMonsterKilled(Combatant killer, Combatant c)
	{
		if (cooldownRemaining <= 0) // Only reducing cooldown
		{
			return;
		}

		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_miniondefeated";
		// Only the killed monster's Id is sent; the killer is not used.
		command.args.Add("minionConfigId", c.Id);
		
		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{	
			Debug.Log("Server  response: " + response);

			
			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			if (respObject.TryGetValue("cooldownTimeRemaining", out jsonToken))
			{
				cooldownRemaining = (int)respObject["cooldownTimeRemaining"];
				OnBossCooldownUpdated();
			}
			
			// When a reduction ends the cooldown, a toast is shown and a background pull refreshes
			// the lair state.
			if (respObject.TryGetValue("didDecreaseCooldown", out jsonToken) && (bool)respObject["didDecreaseCooldown"])
			{
				// Set on each reduction and not cleared in this class.
				HasBossCooldownBeenReduced = true;
				if (cooldownRemaining <= 0)//finished bosslair cooldown
				{
					// show toast here to let player they can fight the boss again
					if (ToastNotifier.Instance != null)
					{
						ToastNotifier.Instance.AddToast("BL_TOAST_MESSAGE".Localise());
					}
					Pull(null);// re-pull server data
				}
			}
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// 
	/// </summary>
	public void BuySecondWind()
	{
		// The reply updates only gems; hasBoughtSecondWind is set only by CopyFromPersistence, so
		// it changes on the next Pull.
		if(Session.Instance.Player.Gems < secondWindCost)
		{
			ShowNotEnoughGemsPopup();
			return;
		}

		ConnectingUI.Instance.Push();

		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_bosslairsecondwind";

		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{			
			Debug.Log("Server  response: " + response);

			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			if (respObject.TryGetValue("gems", out jsonToken))
			{
				int gems = (int)respObject["gems"];
				Session.Instance.Player.TotalGemsSpent += Session.Instance.Player.Gems - gems;
				Session.Instance.Player.Gems = gems;
			}
			
			Analytics.OnBuySecondWindHelper();
			ConnectingUI.Instance.Pop();
			return true;
		};

		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// 
	/// </summary>
	public void ShowBossIsBackUI()
	{
		// server pull to check that we are not onCD 
		// HACK (we used to just check the cooldownremaining value, this was exploitable)
		Pull(() =>
		{
			// Clears the flag and takes a new snapshot from the pulled cooldown before opening the
			// screen, so one return is not reported twice.
			shouldShowBossIsBackUI = false;
			wasBossAvailableAtTheStartOfTheLastBattle = IsBossLairVisbile && !IsBossOnCooldown;
			if (BossLairUI.SM != null)// HACK TASK300004
			{
				BossLairUI.Instance.OpenBossIsBackUI();
			}
		});
	}
	
	#endregion
		
	#region Private
	/// <summary>
	///		TASK300206 only generate one of these.
	/// </summary>
	private void PrepAndCacheBoss()
	{
		// already have cached
		if (bossEvent == null
			|| (preparedBossCombatant != null && preparedBossCombatantLevel == bossLevel))
		{
			return;
		}

		// get the reference to the current boss
		Boss currBoss = GetCurrentBoss();
		if (currBoss == null)
		{
			return;
		}
		
		// always start fresh
		if (preparedBossCombatant != null)
		{
			ClearCachedBoss();
		}

		// create combatant
		preparedBossCombatant = currBoss.GetBossCombatant(bossLevel, MaxBossLevel, bossEvent.bossElement);

		// add auras
		if (bossEvent.auraAbility != null)
		{
			// Aura, fury and resistance copies are parented to the boss with an identity local
			// transform, so destroying the boss destroys them too.
			GameObject auraObject = (GameObject)Instantiate(bossEvent.auraAbility.gameObject);
			auraObject.transform.parent = preparedBossCombatant.transform;
			auraObject.transform.localScale = Vector3.one;
			auraObject.transform.localPosition = Vector3.zero;
			auraObject.transform.localRotation = Quaternion.identity;
		}

		// add fury
		if (furyAbility != null)
		{
			GameObject furyObject = (GameObject)Instantiate(furyAbility.gameObject);
			furyObject.transform.parent = preparedBossCombatant.transform;
			furyObject.transform.localScale = Vector3.one;
			furyObject.transform.localPosition = Vector3.zero;
			furyObject.transform.localRotation = Quaternion.identity;
		}

		// add debuff resistance
		if (debuffResistanceAbility != null
			&& bossEvent.doUseDebuffResistance
			&& resistancePerLevel != null
			&& resistancePerLevel.Length > 0)
		{
			Immune[] immunes = preparedBossCombatant.GetComponentsInChildren<Immune>(true);
			bool hasImmune = false;
			for (int i = 0; i < immunes.Length; ++i)
			{
				// An Immune component listing at least 20 effects makes the boss skip the
				// resistance object; shorter lists do not count.
				if (immunes[i].ImmuneToEffects.Length < 20)
				{
					continue;
				}
				hasImmune = true;
				break;
			}

			if (!hasImmune)
			{
				GameObject resistanceObject = (GameObject)Instantiate(debuffResistanceAbility.gameObject);
				resistanceObject.transform.parent = preparedBossCombatant.transform;
				resistanceObject.transform.localScale = Vector3.one;
				resistanceObject.transform.localPosition = Vector3.zero;
				resistanceObject.transform.localRotation = Quaternion.identity;

				DefenseUp debuffResist = resistanceObject.GetComponentInChildren<DefenseUp>(true);
				// A level past the array's end uses the last entry: level 25 with 10 entries reads
				// index 9.
				debuffResist.PercentageValue = resistancePerLevel[Mathf.Clamp(bossLevel, 0, resistancePerLevel.Length - 1)];
			}
		}

		// move bonus effects on to the combatant
		bossEvent.ApplyEventChangesToBoss(preparedBossCombatant);

		// add auras and equipment to combatant, setting owners
		CardEffectBase[] cardEffects = preparedBossCombatant.GetComponentsInChildren<CardEffectBase>(true);
		for (int i = 0; i < cardEffects.Length; ++i)
		{
			// OnCreated runs on every effect under the boss, inactive ones included, after the
			// event changes have been applied so their effects are set up as well.
			cardEffects[i].OnCreated(preparedBossCombatant, null, null);
		}

		// set boss's parent
		preparedBossCombatant.gameObject.transform.parent = gameObject.transform;
		
		// populate boss's deck (clonning from their prefabs)
		preparedBossDeck = new Card[preparedBossCombatant.CardPrefabs.Count];
		// Cards are cloned under this manager rather than the boss and kept inactive, so
		// ClearCachedBoss must destroy them separately.
		for (int i = 0; i < preparedBossDeck.Length; ++i)
		{
			if (preparedBossCombatant.CardPrefabs[i] == null)
			{
				continue;
			}
			GameObject cardGo = (GameObject)Instantiate(preparedBossCombatant.CardPrefabs[i]);
			cardGo.transform.SetParent(transform); // set this manager to be the parent
			cardGo.transform.localPosition = Vector3.zero;
			cardGo.gameObject.SetActive(false);
			preparedBossDeck[i] = cardGo.GetComponent<Card>();
		}
		
		// Recorded last, so an early return above leaves the old level and the next call tries
		// again.
		preparedBossCombatantLevel = bossLevel;
	}

	private void ClearCachedBoss()
	{
		// Destroys the boss and its cloned deck and empties room 0; Battle calls PrepAndCacheBoss
		// first, which builds a new one.
		if (preparedBossCombatant != null)
		{
			Destroy(preparedBossCombatant.gameObject); // also destroys auras and equipment
		}

		if (preparedBossDeck != null)
		{
			for (int i = 0; i < preparedBossDeck.Length; ++i)
			{
				if (preparedBossDeck[i] != null)
				{
					Destroy(preparedBossDeck[i].gameObject); // also destroys auras and equipment
				}
			}
			preparedBossDeck = null;
		}

		preparedBossCombatant = null;
		DungeonBase.Room bossLairRoom = bossLairDungeon.GetRoom(0);
		bossLairRoom.combatants.Clear();
	}

	/// <summary>
	/// 
	/// </summary>
	private void TestShouldShowBossIsBackUI()
	{
		// Only ever sets the flag; Pull and ShowBossIsBackUI clear it.
		if (IsBossLairUnlocked // still unlocked
			&& hasPulledAtLeastOnce // we have data
			&& !wasBossAvailableAtTheStartOfTheLastBattle // it wasn't available the last time we checked
			&& IsBossLairVisbile // the boss is still active
			&& !IsBossOnCooldown) // it's off cooldown
		{
			shouldShowBossIsBackUI = true;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	private void DecrementSecondsToNextKey(int seconds)
	{
		// don't subtract from negatives. prevents integer from underflowing
		if (timeTillNextKey <= 0)
		{
			return;
		}

		// The tick that crosses zero makes one Pull; later ticks see a value at or below zero and
		// return, so each expiry pulls once.
		timeTillNextKey -= seconds;

		// pull the new key count and the time till the next key
		if (timeTillNextKey <= 0
			&& FrontEnd.Instance != null) // this is so it doesnt show when the game first boots up
		{
			Pull();
		}
	}

	/// <summary>
	/// 
	/// </summary>
	private void DecrementCooldownSeconds(int seconds)
	{
		// don't subtract from negatives. prevents integer from underflowing
		if (cooldownRemaining <= 0)
		{
			return;
		}
		
		cooldownRemaining -= seconds;

		if (cooldownRemaining <= 0 // reset from the server
			&& FrontEnd.Instance != null)
		{
			// The landing screen is refreshed before the pull, so the expired cooldown shows at
			// once.
			if(BossLairUI.SM != null && BossLairUI.Instance.IsLandingScreenShowing)
			{
				BossLairUI.Instance.RefreshCurrentScreen();
			}

			Pull();

		}
	}

	/// <summary>
	/// 
	/// </summary>
	private void DecrementBossEventTimeLeftSeconds(int seconds)
	{
		// don't subtract from negatives. prevents integer from underflowing
		if (bossTimeLeft <= 0)
		{
			return;
		}

		bossTimeLeft -= seconds;

		// reset from the server
		if (bossTimeLeft <= 0
		    && FrontEnd.Instance != null)
		{
			// With the lair open, ActivateUI now sees no time left and shows the no-monsters popup
			// without pulling; with the lair closed, a background pull runs.
			if(BossLairUI.SM != null && BossLairUI.Instance.IsShowing)
			{
				BossLairUI.Instance.CloseUI();
				ActivateUI();
			}
			else
			{
				Pull();
			}
		}
	}
	/// <summary>
	/// 
	/// </summary>
	private void DecrementNextBossEventTimeSeconds(int seconds)
	{
		// don't subtract from negatives. prevents integer from underflowing
		if (timeTillNextBoss <= 0)
		{
			return;
		}

		timeTillNextBoss -= seconds;

		// reset from the server
		if (timeTillNextBoss <= 0
			&& FrontEnd.Instance != null)
		{
			// The new event's timers come from this pull.
			Pull();
		}
	}

	/// <summary>
	/// 
	/// </summary>
	private void IncrementServerTime(int seconds)
	{
		// Keeps serverTime in milliseconds to match the cooldown timestamps; each pull overwrites
		// it with the server's value.
		serverTime += seconds * 1000;// millis
	}

	/// <summary>
	/// 
	/// </summary>
	private IEnumerator GiveRewardCard(SpecialWeakness cardToGive, List<Card.CardPersistence> persistances)
	{
		// Waits frame by frame until the card has loaded, then grants one copy in the lair rewards
		// category.
		while (cardToGive.IsLoading)
		{
			yield return new WaitForEndOfFrame();
		}

		RewardContainer.GiveRewardCard(cardToGive.card, BOSS_LAIR_REWARDS_CATEGORY, 1, persistances);
	}

	/// <summary>
	/// 
	/// </summary>
	private IEnumerator ShowRewardsUI()
	{
		// Waits for every weakness card to load before building the screen.
		while (AreAnyWeaknessCardsLoading)
		{
			yield return new WaitForEndOfFrame();
		}

		// go forward a couple frames to make sure instantiation ortids has happened
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		// Pops the overlay that BuyOfferCards pushed on the success path.
		ConnectingUI.Instance.Pop();

		BossLairUI.Instance.OnBackPressed();
		// With no prefab configured no rewards screen appears and rewards_ui stays null.
		if (Singleton<Globals>.Instance.specialOfferRewardsUIPrefab)
		{
			GameObject rewards_ui_go = (GameObject)Instantiate(Singleton<Globals>.Instance.specialOfferRewardsUIPrefab);
			rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
			if (rewards_ui)
			{
				rewards_ui.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
				rewards_ui.GenerateUI(new List<string>() { BossLairManager.BOSS_LAIR_REWARDS_CATEGORY });
				// Dismissing destroys the screen and clears the lair rewards category from
				// ReceivedRewardsManager.
				rewards_ui.SetupDismissButtons(() => {
					Destroy(rewards_ui_go);
					rewards_ui = null;

					ReceivedRewardsManager.Instance.Clear(BossLairManager.BOSS_LAIR_REWARDS_CATEGORY);
				});
			}
		}
	}

	/// <summary>
	/// 
	/// </summary>
	private void ShowNotEnoughGemsPopup()
	{
		// Yes opens the shop on the gems filter with a bosslair source; No has an empty handler.
		MessageBoxManager.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(),
		                                   false,
		                                   new List<MessageBox.ButtonData> { new MessageBox.ButtonDataAction("FE_YES".Localise(),
	                                                                                                        (o) =>
		                                   {
			Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "bosslair");
		                                   },
		                                   MessageBox.ButtonData.ButtonType.Generic),
		                                   new MessageBox.ButtonDataAction("FE_NO".Localise(),
		                                                                                   (o) =>
		                                                                                   {
		                                                                                   },
		                                                                                   MessageBox.ButtonData.ButtonType.Cancel)
		});
	}

	/// <summary>
	/// 
	/// </summary>
	private void InitialiseMilestoneRewards()
	{
		// Both the controller range and its score start at the current boss level.
		if (hasInitMilestoneRewards)
		{
			return;
		}
		
		milestoneRewardsController.Initialise(new List<MilestoneReward>(bossRewards), bossLevel, MaxBossLevel, true);
		milestoneRewardsController.Score = bossLevel;

		hasInitMilestoneRewards = true;
	}

	/// <summary>
	/// 
	/// </summary>
	private void OnBossCooldownUpdated()
	{
		// Schedules a local notification for when the cooldown ends, for example 1800 seconds from
		// now, unless the event is complete; otherwise removes it.
		if (cooldownRemaining > 0 && !HasCompletedBossEvent)
		{
			NotificationManager.Instance.AddLocalNotification("bosslair_cooldown", "BOSS_LAIR_NOTIFICATION_BOSS_RETURNED".Localise(), DateTime.Now.AddSeconds(cooldownRemaining));
		}
		else
		{
			NotificationManager.Instance.RemoveLocalNotification("bosslair_cooldown");
		}
	}

	/// <summary>
	/// 
	/// </summary>
	private void OnBossEventUpdated()
	{
		// Scheduled on every pull from timeTillNextBoss, which CopyFromPersistence has already
		// raised by one second.
		NotificationManager.Instance.AddLocalNotification("bosslair_nextboss", "BOSS_LAIR_NOTIFICATION_NEW_BOSS".Localise(), DateTime.Now.AddSeconds(timeTillNextBoss));
	}
	#region Archetypes

	/// <summary>
	///		TASK300211
	/// </summary>
	private int GetArchetypeCooldownTime(Archetype arch)
	{
		// Uses bossLevel as the milestone count; archetypeTimesPushed must be loaded.
		int index = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);

		int cooldownSeconds = heroCooldownBase;
		cooldownSeconds += heroCooldownPerBossMilestone * bossLevel;
		cooldownSeconds += heroCooldownPerGemPush * archetypeTimesPushed[index];		
		return cooldownSeconds;
	}
	
	/// <summary>
	/// 
	/// </summary>
	private long GetArchetypeCooldown(Archetype arch)
	{
		// Before persistence loads this returns serverTime itself, which
		// GetArchetypeCooldownSeconds turns into 0 seconds left.
		if (archetypeCooldownTimestamps == null)
		{
			return serverTime;
		}
		int index = GetIndexFromClassAndElement(arch.archetypeClass, arch.elements[0]);
		return archetypeCooldownTimestamps[index];
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="archClass"></param>
	/// <param name="element"></param>
	/// <returns></returns>
	private static int GetIndexFromClassAndElement(Archetype.Class archClass, Card.ECardElement element)
	{
		// The slot is a class offset plus an element offset: Magic 0, Ranged 5, Tank 10, and Fire
		// 0 up to Water 4, so a Ranged Air hero maps to 7 of 15 slots. Any other class or element
		// adds 0.
		int index = 0;

		//fix different order from server
		if (archClass == Archetype.Class.Tank)
		{
			index += 10;
		}
		else if (archClass == Archetype.Class.Ranged)
		{
			index += 5;
		}
		else if (archClass == Archetype.Class.Magic)
		{
			index += 0;
		}

		//fix different order from server
		if (element == Card.ECardElement.Fire)
		{
			index += 0;
		}
		else if (element == Card.ECardElement.Earth)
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

	/// <summary>
	/// 
	/// </summary>
	private DateTime LastChatMessageOfType(EChatMessageType type)
	{
		// A missing timestamp returns a fixed past date, so the interval check lets the first
		// message through.
		if (chatMessageTimestamps == null || chatMessageTimestamps.Length <= (int)type)
		{
			return new DateTime(1984, 5, 19);
		}
		// Stored values are DateTime ticks, as SendChatMessage sends them.
		return new DateTime(chatMessageTimestamps[(int)type]);
	}

	/// <summary>
	/// 
	/// </summary>
	private void SendChatMessage(List<string> message, EChatMessageType messageType)
	{
		// Posts only for players in a guild and at most once per type per interval; the local
		// timestamps change only when the server echoes chatMessageTimestamps.
		if (GuildController.Instance.PlayerGuild == null)
		{
			return;
		}

		DateTime lastTime = LastChatMessageOfType(messageType);
		if (DateTime.Now < lastTime + CHAT_MESSAGE_INTERVAL)
		{
			return;
		}
		Chat.PublishMessageWithData(message, "info");
				
		global::CommandManager.Command command = new global::CommandManager.Command();
		command.cmd = "bosslair_chatmessage";
		command.args.Add("messageType", (int)messageType);
		// Local time in ticks, matching how LastChatMessageOfType rebuilds the DateTime.
		command.args.Add("messageTS", DateTime.Now.Ticks);
		
		global::CommandManager.Packet packet = new global::CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{	
			Debug.Log("Server  response: " + response);
			
			JArray responseArray = response as JArray;
			JObject respObject = responseArray[0]["resp"] as JObject;
			JToken jsonToken = null;
			if (respObject.TryGetValue("chatMessageTimestamps", out jsonToken))
			{
				JArray chatMessageTimestampsJson = respObject["chatMessageTimestamps"] as JArray;
				if (chatMessageTimestamps == null || chatMessageTimestamps.Length < chatMessageTimestampsJson.Count)
				{
					chatMessageTimestamps = new long[chatMessageTimestampsJson.Count];
				}
				int index = 0;
				foreach (JToken token in chatMessageTimestampsJson)
				{
					chatMessageTimestamps[index] = token.Value<long>();
					++index;
				}
			}
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
	}

	#endregion // Archetypes
	#region init and persistance
	/// <summary>
	/// 
	/// </summary>
	private class BossLairPersistence
	{
		/// <summary>
		/// Field names must match the pull response keys that JsonConvert maps by name; arrays stay
		/// null when a key is absent.
		/// </summary>
		public int numKeys;
		public int timeTillNextKey;
		public int timeTillBossEnds;
		public int timeTillNextBoss;
		public int bossLevel;
		public int bossHealth;
		public int cooldownTimeRemaining;
		public string[] guildMembersUsed;
		public string[] lastArchetypesUsed;
		public int minionsDefeated;
		public int cardOffersBought;
		public long[] chatMessageTimestamps;
		public bool hasBoughtSecondWind;
		public long[] archetypeCooldownTimestamps;
		public int[] archetypeTimesPushed;
		/// <summary>
		/// Server clock in milliseconds, copied into serverTime.
		/// </summary>
		public long serverTime;
	}

	/// <summary>
	/// 
	/// </summary>
	private void CopyFromPersistence(BossLairPersistence bossLairPersistence)
	{
		lairKeys = bossLairPersistence.numKeys;
		timeTillNextKey = bossLairPersistence.timeTillNextKey + 1; // just needed to add this to stop an annoying flause timer expired server pull
		bossLevel = bossLairPersistence.bossLevel;
		bossHealth = bossLairPersistence.bossHealth;
		bossTimeLeft = bossLairPersistence.timeTillBossEnds;
		timeTillNextBoss = bossLairPersistence.timeTillNextBoss + 1; // just needed to add this to stop an annoying flause timer expired server pull
		cooldownRemaining = bossLairPersistence.cooldownTimeRemaining > 0 ? bossLairPersistence.cooldownTimeRemaining + 1 : 0; // just needed to add this to stop an annoying false timer expired server pull
		lastArchetypesUsed = bossLairPersistence.lastArchetypesUsed;

		if (bossLairPersistence.guildMembersUsed == null)
		{
			guildMembersUsed = new List<string>();
		}
		else
		{
			guildMembersUsed = new List<string>(bossLairPersistence.guildMembersUsed);
			for (int i = 0; i < guildMembersUsed.Count; ++i)
			{
				// Removes quote characters so ids compare equal to plain player ids.
				guildMembersUsed[i] = guildMembersUsed[i].Replace("\"", string.Empty);
			}
		}

		if (bossLairPersistence.chatMessageTimestamps == null)
		{
			// Missing arrays become zeroed ones sized for every message type or all 15 archetype
			// slots, so later indexing has entries to read.
			chatMessageTimestamps = new long[(int)EChatMessageType.NUM_TYPES];
		}
		else
		{
			chatMessageTimestamps = bossLairPersistence.chatMessageTimestamps;
		}
		
		if (bossLairPersistence.archetypeCooldownTimestamps == null)
		{
			archetypeCooldownTimestamps = new long[15];
		}
		else
		{
			archetypeCooldownTimestamps = bossLairPersistence.archetypeCooldownTimestamps;
		}

		if (bossLairPersistence.archetypeTimesPushed == null)
		{
			archetypeTimesPushed = new int[15];
		}
		else
		{
			archetypeTimesPushed = bossLairPersistence.archetypeTimesPushed;
		}

		minionsDefeated = bossLairPersistence.minionsDefeated;
		cardOffersBought = bossLairPersistence.cardOffersBought;
		hasBoughtSecondWind = bossLairPersistence.hasBoughtSecondWind;
		serverTime = bossLairPersistence.serverTime;

		// Runs once per event because of its guard; Pull calls it again after an event change.
		InitialiseMilestoneRewards();


		if (OnPersistanceLoaded != null)
		{
			OnPersistanceLoaded();
		}
	}

	#endregion // init and persistance
	#endregion // Private

	#region Constants

	/// <summary>
	/// Twelve names in calendar order, indexed from 0 for the first month.
	/// </summary>
	private static readonly string[] MONTH_NAMES =
	{
		"January",
		"Febuary",
		"March",
		"April",
		"May",
		"June",
		"July",
		"August",
		"September",
		"October",
		"November",
		"December"
	};

    [HideInInspector]
    public static readonly string[] EXCLUDED_PREFAB_SUFFIXES = 
    {
        "_ANNIVERSARY",
        "_XMAS",
        "_DRAGONBOAT",
        "_EASTER"
    };
	#endregion // Constants
}

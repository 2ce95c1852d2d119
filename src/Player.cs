using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;

/// <summary>
/// A player's state: currencies, fame, keys, the card collection, feeder cards, wildcards,
/// crafting materials, heroes (archetypes) with their decks, team orders, dungeon stars and
/// onboarding progress. The local player is Session.Player; other players (opponents, guild
/// donors) are copies of the same prefab filled from v1/player/getplayerinfo.
///
/// Owned cards and heroes are instances of their config prefabs, kept as children of this
/// object. Feeder cards and wildcards have no state of their own, so the lists hold the config
/// objects, one entry per copy owned. Crafting materials are counts by config id.
///
/// Player data JSON (the login reply's "playerData", and the getplayerinfo reply). Every key is
/// optional; config objects are named by their config id:
/// {
///   "id": "p1", "name": "Alice",
///   "gold": 1200, "gems": 40, "fragments": 0,
///   "fame": 30, "fameLevel": 2, "evolutionArtisanLevel": 0,
///   "stamina": 20, "maxStamina": 30, "raidKeys": 1,
///   "battleKeys": 3, "battleKeysPurchasedCurrentWar": 0, "guildPointsBalance": 0,
///   "totalGoldEarned": 0, "totalGemsEarned": 0, "totalGemsBought": 0, "totalGemsSpent": 0,
///   "totalBattleKeysBought": 0, "totalBattleKeysSpent": 0, "totalGuildPointsEarned": 0,
///   "totalPremiumTimeGifted": 0, "premiumTimeEnd": 0, "premiumTimeRemaining": 0,
///   "lootMultiplier": 1, "cheater": false, "blockInvites": false, "showRatingPrompt": false,
///   "guildForWarEvent": null,
///   "cards": [ { "configId": "card_sword", "id": "c1", "level": 0, "experience": 0,
///                "evolutionLevel": 0, "addedTime": 1500000000, "isNew": false,
///                "evolutionResults": {} } ],
///   "archetypes": [ { "id": "arch_knight", "level": 0, "experience": 0,
///                     "abilityLevels": { "ability_slash": 0 }, "deck": [ "c1" ] } ],
///   "feederCards": { "feeder_fire_common": 2 },
///   "wildcards": { "wildcard_rare": 1 },
///   "craftingMaterials": { "material_ember": 5 },
///   "dungeonStars": { "dungeon_1": 7 },
///   "completedDungeons": [ "dungeon_1" ],
///   "onboardingSteps": [ "step_intro" ],
///   "introducedLocations": [ "sequence_1" ],
///   "purchasedOffers": [],
///   "subscription": { "subscription": "sub_offer", "collect": true,
///                     "secondsToSubscriptionEnd": 2592000, "secondsToNextCollection": 0 },
///   "teamOrders": { "Campaign": [ "arch_knight", null, null ] },
///   "dailyLogin": { "currentDay": 0, "currentMonth": 0, "canCollectReward": true,
///                   "secondsToNextDailyBonus": 0, "dailyRewards": [], "claimedDailyRewards": [],
///                   "claimedSRCards": [] }
/// }
/// Dungeon stars are a bit mask per dungeon: bits 0-2 NORMAL, 3-5 ELITE, 6-8 EPIC.
/// Team orders are keyed by DungeonFlow.EGameMode name; null keeps an empty slot.
/// </summary>
public class Player : MonoBehaviour
{
	/// <summary>
	/// One level of the evolution artisan (apothecary): what training to it costs, the fame level
	/// it needs, and the highest evolution level a card can reach with it.
	/// </summary>
	[Serializable]
	public class EvolutionArtisanLevelData
	{
		public int goldCost;
		public int fameLevelRequirement;
		public int maxEvolutionLevel;
	}

	/// <summary>
	/// The player data JSON as it is read; see the class comment for its shape.
	/// </summary>
	public class PlayerPersistence
	{
		public DailyLogin.DailyLoginPersistence dailyLogin;
		/// <summary>The gem subscription: { subscription (offer id or null), collect, secondsToSubscriptionEnd, secondsToNextCollection }.</summary>
		public Dictionary<string, object> subscription;
		public string id;
		public string name;
		public int gold;
		public int gems;
		public int fragments;
		public int fame;
		public int fameLevel;
		public int evolutionArtisanLevel;
		public int stamina;
		public int maxStamina;
		public int raidKeys;
		public int battleKeys;
		public int battleKeysPurchasedCurrentWar;
		public int guildPointsBalance;
		public int totalGoldEarned;
		public int totalGemsEarned;
		public int totalGemsBought;
		public int totalGemsSpent;
		public int totalBattleKeysBought;
		public int totalBattleKeysSpent;
		public int totalGuildPointsEarned;
		public long totalPremiumTimeGifted;
		public long premiumTimeEnd;
		public long premiumTimeRemaining;
		public float lootMultiplier = 1f;
		public bool cheater;
		public bool blockInvites;
		public bool showRatingPrompt;
		public string guildForWarEvent;
		public List<Card.CardPersistence> cards;
		public List<Archetype.ArchetypePersistence> archetypes;
		public Dictionary<string, int> feederCards;
		public Dictionary<string, int> wildcards;
		public Dictionary<string, int> craftingMaterials;
		public Dictionary<string, int> dungeonStars;
		public List<string> completedDungeons;
		public List<string> onboardingSteps;
		public List<string> introducedLocations;
		public List<string> purchasedOffers;
		public Dictionary<string, List<string>> teamOrders;
	}

	private const string MASTER_VOLUME_KEY = "audio_master_volume";
	private const string MUSIC_VOLUME_KEY = "audio_music_volume";

	// Game tuning, set with the prefab.
	/// <summary>
	/// The highest fame level, zero-based (the UI shows it plus one).
	/// </summary>
	public int fameLevelCap;
	/// <summary>
	/// Fame needed to go from each fame level to the next.
	/// </summary>
	public LevelUpDataWithBaseIntValue fameLevels = new LevelUpDataWithBaseIntValue();
	/// <summary>
	/// The highest hero level (zero-based) at each fame level; past the end of the list the last
	/// entry holds.
	/// </summary>
	public List<int> archetypeLevelCaps = new List<int>();
	/// <summary>
	/// How many copies of one card (a legendary counts its linked super rare too) a deck may hold.
	/// </summary>
	public int maxSameCardsInDeck = 1;
	/// <summary>
	/// The artisan's levels; index 0 is where a new player starts.
	/// </summary>
	public List<EvolutionArtisanLevelData> evolutionArtisanLevels = new List<EvolutionArtisanLevelData>();

	public string Id { get; private set; }
	public string PlayerName { get; set; }

	public int Gold { get; set; }
	public int Gems { get; set; }
	public int Fragments { get; set; }
	public int Fame { get; private set; }
	public int FameLevel { get; private set; }
	public int EvolutionArtisanLevel { get; set; }

	public int Stamina { get; private set; }
	public int MaxStamina { get; private set; }
	public int RaidKeys { get; private set; }
	public int BattleKeys { get; set; }
	public int BattleKeysPurchasedDuringCurrentWar { get; set; }
	public int GuildPointsBalance { get; set; }
	public string GuildForWarEvent { get; set; }

	public int TotalGoldEarned { get; set; }
	public int TotalGemsEarned { get; set; }
	public int TotalGemsBought { get; set; }
	public int TotalGemsSpent { get; set; }
	public int TotalBattleKeysBought { get; set; }
	public int TotalBattleKeysSpent { get; set; }
	public int TotalGuildPointsEarned { get; set; }
	public long TotalPremiumTimeGifted { get; set; }
	/// <summary>
	/// When the premium time ends, in seconds since 1970 (server time).
	/// </summary>
	public long PremiumTimeEnd { get; set; }
	public long PremiumTimeRemaining { get; set; }

	/// <summary>
	/// Rewards and drop chances are scaled by this factor (1 leaves them as configured).
	/// </summary>
	public float LootMultiplier { get; set; }
	public bool Cheater { get; private set; }
	public bool BlockInvites { get; set; }
	public bool ShowRatingPrompt { get; private set; }

	public float MasterVolume { get; set; }
	public float MusicVolume { get; set; }

	public List<Card> Collection { get; private set; }
	public List<FeederCard> FeederCards { get; private set; }
	public List<Wildcard> Wildcards { get; private set; }
	public List<Archetype> Archetypes { get; private set; }
	public Dictionary<DungeonFlow.EGameMode, List<Archetype>> TeamOrders { get; private set; }
	/// <summary>
	/// Ids of the map locations (dungeon sequences) whose introduction the player has seen.
	/// </summary>
	public List<string> IntroducedLocations { get; private set; }

	private Dictionary<string, int> craftingMaterials = new Dictionary<string, int>();
	private Dictionary<string, int> dungeonStars = new Dictionary<string, int>();
	private HashSet<string> completedDungeons = new HashSet<string>();
	private HashSet<string> completedOnboardingSteps = new HashSet<string>();
	private List<string> purchasedOffers = new List<string>();

	public Player()
	{
		Collection = new List<Card>();
		FeederCards = new List<FeederCard>();
		Wildcards = new List<Wildcard>();
		Archetypes = new List<Archetype>();
		TeamOrders = new Dictionary<DungeonFlow.EGameMode, List<Archetype>>();
		IntroducedLocations = new List<string>();
		LootMultiplier = 1f;
		MasterVolume = 1f;
		MusicVolume = 1f;
	}

	private void Awake()
	{
		// Audio preferences belong to this device, not to the player data on the server.
		if (PlayerPrefs.HasKey(MASTER_VOLUME_KEY))
		{
			MasterVolume = PlayerPrefs.GetFloat(MASTER_VOLUME_KEY);
		}
		if (PlayerPrefs.HasKey(MUSIC_VOLUME_KEY))
		{
			MusicVolume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY);
		}
	}

	public void SaveAudioPreferences()
	{
		PlayerPrefs.SetFloat(MASTER_VOLUME_KEY, MasterVolume);
		PlayerPrefs.SetFloat(MUSIC_VOLUME_KEY, MusicVolume);
		PlayerPrefs.Save();
	}

	#region fame and caps

	/// <summary>
	/// Fame raises the fame level each time it reaches the level's threshold, up to the cap,
	/// carrying the rest over.
	/// </summary>
	public void AddFame(int amount)
	{
		Fame += amount;
		while (FameLevel < fameLevelCap && Fame >= FameToNextLevel && FameToNextLevel > 0)
		{
			Fame -= FameToNextLevel;
			FameLevel++;
		}
	}

	public void AddStamina(int amount)
	{
		Stamina += amount;
	}

	public void AddRaidKeys(int amount)
	{
		RaidKeys += amount;
	}

	public int FameToNextLevel
	{
		get { return fameLevels.ComputeLevelValue(FameLevel); }
	}

	public int ArchetypeLevelCap
	{
		get
		{
			// Without a configured table the heroes may grow as far as the fame level.
			if (archetypeLevelCaps.Count == 0)
			{
				return FameLevel;
			}
			return archetypeLevelCaps[Mathf.Clamp(FameLevel, 0, archetypeLevelCaps.Count - 1)];
		}
	}

	#endregion

	#region load

	/// <summary>
	/// Fills this player from the player data JSON (shape in the class comment). Runs as a
	/// coroutine because cards and heroes that live in asset bundles are loaded on the way.
	/// Entries whose config cannot be found are logged and left out.
	/// </summary>
	public IEnumerator Deserialize(string json)
	{
		PlayerPersistence data = JsonConvert.DeserializeObject<PlayerPersistence>(json);
		if (data == null)
		{
			Debug.LogError("Player data is empty");
			yield break;
		}

		ClearOwnedObjects();

		// The local player's data may leave its id out: the session already knows it.
		Id = data.id ?? (Singleton<Session>.Instance != null && Singleton<Session>.Instance.Player == this ? Singleton<Session>.Instance.PlayerId : null);
		PlayerName = data.name;
		Gold = data.gold;
		Gems = data.gems;
		Fragments = data.fragments;
		Fame = data.fame;
		FameLevel = data.fameLevel;
		EvolutionArtisanLevel = data.evolutionArtisanLevel;
		Stamina = data.stamina;
		MaxStamina = data.maxStamina;
		RaidKeys = data.raidKeys;
		BattleKeys = data.battleKeys;
		BattleKeysPurchasedDuringCurrentWar = data.battleKeysPurchasedCurrentWar;
		GuildPointsBalance = data.guildPointsBalance;
		GuildForWarEvent = data.guildForWarEvent;
		TotalGoldEarned = data.totalGoldEarned;
		TotalGemsEarned = data.totalGemsEarned;
		TotalGemsBought = data.totalGemsBought;
		TotalGemsSpent = data.totalGemsSpent;
		TotalBattleKeysBought = data.totalBattleKeysBought;
		TotalBattleKeysSpent = data.totalBattleKeysSpent;
		TotalGuildPointsEarned = data.totalGuildPointsEarned;
		TotalPremiumTimeGifted = data.totalPremiumTimeGifted;
		PremiumTimeEnd = data.premiumTimeEnd;
		PremiumTimeRemaining = data.premiumTimeRemaining;
		LootMultiplier = data.lootMultiplier;
		Cheater = data.cheater;
		BlockInvites = data.blockInvites;
		ShowRatingPrompt = data.showRatingPrompt;

		craftingMaterials = data.craftingMaterials != null ? new Dictionary<string, int>(data.craftingMaterials) : new Dictionary<string, int>();
		dungeonStars = data.dungeonStars != null ? new Dictionary<string, int>(data.dungeonStars) : new Dictionary<string, int>();
		completedDungeons = data.completedDungeons != null ? new HashSet<string>(data.completedDungeons) : new HashSet<string>();
		completedOnboardingSteps = data.onboardingSteps != null ? new HashSet<string>(data.onboardingSteps) : new HashSet<string>();
		IntroducedLocations = data.introducedLocations != null ? new List<string>(data.introducedLocations) : new List<string>();
		purchasedOffers = data.purchasedOffers != null ? new List<string>(data.purchasedOffers) : new List<string>();

		// The local player's daily-login calendar starts from the login's state.
		if (data.dailyLogin != null && DailyLogin.Instance != null && Singleton<Session>.Instance != null && Singleton<Session>.Instance.Player == this)
		{
			DailyLogin.Instance.Initialise(data.dailyLogin);
		}
		if (data.subscription != null && SubscriptionsManager.Instance != null && Singleton<Session>.Instance != null && Singleton<Session>.Instance.Player == this)
		{
			SubscriptionsManager.Instance.Initialise(data.subscription);
		}

		// Cards first: the heroes' decks name cards of the collection.
		if (data.cards != null)
		{
			foreach (Card.CardPersistence card_persistence in data.cards)
			{
				Card prefab = ConfigResourceManager.Instance.GetResource<Card>(card_persistence.configId);
				if (prefab == null)
				{
					yield return StartCoroutine(LoadOnDemandResource<Card>(card_persistence.configId, x => prefab = x));
				}
				if (prefab == null)
				{
					Debug.LogError("Player data names unknown card " + card_persistence.configId);
					continue;
				}
				if (card_persistence.evolutionResults == null)
				{
					card_persistence.evolutionResults = new Dictionary<string, Dictionary<int, float>>();
				}
				CreateCard(prefab, card_persistence);
			}
		}

		if (data.archetypes != null)
		{
			foreach (Archetype.ArchetypePersistence archetype_persistence in data.archetypes)
			{
				Archetype prefab = ConfigResourceManager.Instance.GetResource<Archetype>(archetype_persistence.id);
				if (prefab == null)
				{
					yield return StartCoroutine(LoadOnDemandResource<Archetype>(archetype_persistence.id, x => prefab = x));
				}
				if (prefab == null)
				{
					Debug.LogError("Player data names unknown archetype " + archetype_persistence.id);
					continue;
				}
				if (archetype_persistence.deck == null)
				{
					archetype_persistence.deck = new List<string>();
				}
				if (archetype_persistence.abilityLevels == null)
				{
					archetype_persistence.abilityLevels = new Dictionary<string, int>();
				}
				Archetype archetype = CreateArchetype(prefab);
				archetype.CopyFromPersistence(this, archetype_persistence);
			}
		}

		if (data.feederCards != null)
		{
			foreach (KeyValuePair<string, int> entry in data.feederCards)
			{
				FeederCard feeder = ConfigResourceManager.Instance.GetResource<FeederCard>(entry.Key);
				if (feeder == null)
				{
					yield return StartCoroutine(LoadOnDemandResource<FeederCard>(entry.Key, x => feeder = x));
				}
				if (feeder == null)
				{
					Debug.LogError("Player data names unknown feeder card " + entry.Key);
					continue;
				}
				for (int i = 0; i < entry.Value; i++)
				{
					FeederCards.Add(feeder);
				}
			}
		}

		if (data.wildcards != null)
		{
			foreach (KeyValuePair<string, int> entry in data.wildcards)
			{
				Wildcard wildcard = ConfigResourceManager.Instance.GetResource<Wildcard>(entry.Key);
				if (wildcard == null)
				{
					yield return StartCoroutine(LoadOnDemandResource<Wildcard>(entry.Key, x => wildcard = x));
				}
				if (wildcard == null)
				{
					Debug.LogError("Player data names unknown wildcard " + entry.Key);
					continue;
				}
				for (int i = 0; i < entry.Value; i++)
				{
					Wildcards.Add(wildcard);
				}
			}
		}

		if (data.teamOrders != null)
		{
			foreach (KeyValuePair<string, List<string>> entry in data.teamOrders)
			{
				DungeonFlow.EGameMode mode;
				if (!Enum.TryParse(entry.Key, out mode))
				{
					Debug.LogError("Player data names unknown game mode " + entry.Key);
					continue;
				}
				List<Archetype> order = new List<Archetype>();
				if (entry.Value != null)
				{
					foreach (string archetype_id in entry.Value)
					{
						// Empty slots and heroes no longer owned stay as empty slots.
						order.Add(archetype_id == null ? null : Archetypes.Find(x => x.Id == archetype_id));
					}
				}
				TeamOrders[mode] = order;
			}
		}
	}

	/// <summary>
	/// Loads a config object that lives in an asset bundle and hands it on, or null when no
	/// bundle holds the id.
	/// </summary>
	private IEnumerator LoadOnDemandResource<T>(string config_id, Action<T> on_loaded) where T : Component
	{
		T resource = null;
		OnDemandConfigResource on_demand = string.IsNullOrEmpty(config_id) ? null : ConfigResourceManager.Instance.GetOnDemandResource<T>(config_id);
		if (on_demand != null)
		{
			yield return on_demand.Load(this);
			if (on_demand.GetReference() != null)
			{
				resource = on_demand.GetReference().GetComponent<T>();
			}
		}
		on_loaded(resource);
	}

	/// <summary>
	/// Drops every owned card and hero before loading again.
	/// </summary>
	private void ClearOwnedObjects()
	{
		foreach (Card card in Collection)
		{
			if (card != null)
			{
				Destroy(card.gameObject);
			}
		}
		foreach (Archetype archetype in Archetypes)
		{
			if (archetype != null)
			{
				Destroy(archetype.gameObject);
			}
		}
		Collection.Clear();
		Archetypes.Clear();
		FeederCards.Clear();
		Wildcards.Clear();
		TeamOrders.Clear();
	}

	private Card CreateCard(Card prefab, Card.CardPersistence persistence)
	{
		Card card = Instantiate(prefab);
		card.transform.SetParent(transform, false);
		card.CopyFromPersistence(persistence);
		Collection.Add(card);
		return card;
	}

	private Archetype CreateArchetype(Archetype prefab)
	{
		Archetype archetype = Instantiate(prefab);
		archetype.transform.SetParent(transform, false);
		Archetypes.Add(archetype);
		return archetype;
	}

	/// <summary>
	/// A new copy of a card: its own persistence id, marked new, added now.
	/// </summary>
	private static Card.CardPersistence NewCardPersistence(Card prefab)
	{
		Card.CardPersistence persistence = new Card.CardPersistence();
		persistence.configId = prefab.Id;
		persistence.id = Guid.NewGuid().ToString();
		persistence.isNew = true;
		persistence.addedTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		return persistence;
	}

	#endregion

	#region server

	/// <summary>
	/// Sends the commands as one packet, queued or at once. Each command's reply must be an
	/// object ("resp") without "success": false; otherwise the packet fails validation and the
	/// session handles the inconsistency. on_replied gets the replies in command order.
	/// </summary>
	private void SendCommands(List<CommandManager.Command> commands, bool immediate, Action<List<JObject>> on_replied)
	{
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.AddRange(commands);
		packet.validate = (response) =>
		{
			if (immediate)
			{
				Singleton<ConnectingUI>.Instance.Pop();
			}
			Debug.Log("Server  response: " + response);

			JArray responses = response as JArray;
			if (responses == null || responses.Count < commands.Count)
			{
				Debug.LogError("Missing replies for " + commands[0].cmd);
				return false;
			}

			List<JObject> replies = new List<JObject>();
			for (int i = 0; i < commands.Count; i++)
			{
				JObject resp = responses[i]["resp"] as JObject;
				if (resp == null || (resp["success"] != null && !(bool)resp["success"]))
				{
					Debug.LogError("Server refused " + commands[i].cmd);
					return false;
				}
				replies.Add(resp);
			}

			if (on_replied != null)
			{
				on_replied(replies);
			}
			return true;
		};

		if (immediate)
		{
			Singleton<ConnectingUI>.Instance.Push();
			Singleton<CommandManager>.Instance.SendImmediate(packet);
		}
		else
		{
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	private void SendCommand(string cmd, Dictionary<string, object> args, bool immediate = false, Action<JObject> on_replied = null)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = cmd;
		command.args = args;
		SendCommands(new List<CommandManager.Command> { command }, immediate, replies =>
		{
			if (on_replied != null)
			{
				on_replied(replies[0]);
			}
		});
	}

	/// <summary>
	/// GETs v1/player/{path} for this session and hands the reply's JSON on; a failed request
	/// is only logged.
	/// </summary>
	private void Pull(string path, Action<JObject> on_pulled)
	{
		string uri = string.Format("v1/player/{0}?player={1}&sessionKey={2}", path, Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get, (req, response) =>
		{
			if (response == null)
			{
				Debug.LogError("Pulling " + path + " failed");
				return;
			}
			Debug.Log(response.DataAsText);
			on_pulled(JObject.Parse(response.DataAsText));
		});
		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	public void PullStamina()
	{
		Pull("stamina", data =>
		{
			Stamina = (int)data["stamina"];
			MaxStamina = (int)data["maxStamina"];
		});
	}

	public void PullRateGame()
	{
		Pull("rategame", data =>
		{
			ShowRatingPrompt = (bool)data["showRatingPrompt"];
		});
	}

	/// <summary>
	/// Brings the missions (quests) up to the server's record: the progress of each active
	/// quest's objectives, and the quests completed since.
	/// </summary>
	public void PullMissions()
	{
		Pull("missions", data =>
		{
			JArray quests = data["quests"] as JArray;
			if (quests != null)
			{
				foreach (JToken quest_data in quests)
				{
					string quest_id = (string)quest_data["id"];
					Quest quest = Singleton<QuestManager>.Instance.ActiveQuests.Find(x => x.Id == quest_id);
					JArray objectives = quest_data["objectives"] as JArray;
					if (quest == null || objectives == null)
					{
						continue;
					}
					ObjectiveBase[] quest_objectives = quest.GetComponentsInChildren<ObjectiveBase>(true);
					foreach (JToken objective_data in objectives)
					{
						ObjectiveBase.Persistence persistence = objective_data.ToObject<ObjectiveBase.Persistence>();
						ObjectiveBase objective = quest_objectives.FirstOrDefault(x => x.Id == persistence.configId);
						if (objective != null)
						{
							objective.CopyFromPersistence(persistence);
						}
					}
				}
			}

			JArray completed = data["completedQuests"] as JArray;
			if (completed != null)
			{
				foreach (JToken quest_id in completed)
				{
					if (!Singleton<QuestManager>.Instance.CompletedQuests.Contains((string)quest_id))
					{
						Singleton<QuestManager>.Instance.CompletedQuests.Add((string)quest_id);
					}
				}
			}
		});
	}

	/// <summary>
	/// Reports the answer to the rating prompt ("done" or "later", with any feedback text). The
	/// prompt is not offered again until the server says so.
	/// </summary>
	public void SendRateGame(string status, string message)
	{
		ShowRatingPrompt = false;
		SendCommand("rate_game", new Dictionary<string, object> { { "status", status }, { "message", message } }, false, resp =>
		{
			if (resp["showRatingPrompt"] != null)
			{
				ShowRatingPrompt = (bool)resp["showRatingPrompt"];
			}
		});
	}

	#endregion

	#region currencies

	/// <summary>
	/// Spends the gold and tells the server, then runs on_spent. Without enough gold nothing is
	/// spent, on_spent does not run, and the player is offered the gold conversion.
	/// </summary>
	public void SpendGold(int amount, Action on_spent)
	{
		if (amount > Gold)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GOLD_USE_CONVERSION".Localise(), false, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonDataAction("FE_YES".Localise(), (o) => { Singleton<GoldConversion>.Instance.Open(); }, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
			});
			return;
		}

		Gold -= amount;
		SendCommand("spend_gold", new Dictionary<string, object> { { "gold", amount } }, false, resp =>
		{
			int server_gold = (int)resp["gold"];
			if (server_gold != Gold)
			{
				Debug.Log("Gold after spending - expected: " + Gold + ", server: " + server_gold);
			}
		});

		if (on_spent != null)
		{
			on_spent();
		}
	}

	/// <summary>
	/// Records an offer as bought; the purchase command itself has told the server.
	/// </summary>
	public void AddPurchasedOffer(string offer_id)
	{
		if (!purchasedOffers.Contains(offer_id))
		{
			purchasedOffers.Add(offer_id);
		}
	}

	public bool HasPurchasedOffer(string offer_id)
	{
		return purchasedOffers.Contains(offer_id);
	}

	#endregion

	#region cards

	/// <summary>
	/// Adds a new copy of the card to the collection; with notify_server the server is told
	/// about it (add_card).
	/// </summary>
	public GameObject AddCardToCollection(Card card, bool notify_server = true)
	{
		Card.CardPersistence persistence = NewCardPersistence(card);
		Card added = CreateCard(card, persistence);
		if (notify_server)
		{
			SendCommand("add_card", new Dictionary<string, object> { { "card", persistence } });
		}
		return added.gameObject;
	}

	/// <summary>
	/// Adds a card that the server has already recorded, with the server's persistence record.
	/// </summary>
	public GameObject AddCardToCollectionWithoutNotifyingServer(Card card, Card.CardPersistence persistence)
	{
		return CreateCard(card, persistence).gameObject;
	}

	/// <summary>
	/// Takes a card out of the collection and out of every deck. The commands that use cards up
	/// (selling, evolving, merging, crafting) carry them to the server.
	/// </summary>
	public void RemoveCard(Card card)
	{
		if (!Collection.Remove(card))
		{
			return;
		}
		foreach (Archetype archetype in Archetypes)
		{
			archetype.Deck.RemoveAll(x => x == card);
		}
		Destroy(card.gameObject);
	}

	/// <summary>
	/// The cards of every hero's deck.
	/// </summary>
	public List<Card> GetCardsInDecks()
	{
		List<Card> cards = new List<Card>();
		foreach (Archetype archetype in Archetypes)
		{
			cards.AddRange(archetype.Deck);
		}
		return cards;
	}

	/// <summary>
	/// The legendary card added to the collection last, or null.
	/// </summary>
	public Card GetLatestSSR()
	{
		Card latest = null;
		foreach (Card card in Collection)
		{
			if (card.IsLegendary() && (latest == null || card.AddedTime > latest.AddedTime))
			{
				latest = card;
			}
		}
		return latest;
	}

	/// <summary>
	/// Whether any owned hero can put the card in its deck.
	/// </summary>
	public bool CanEquip(Card card)
	{
		return Archetypes.Exists(x => x.CanEquip(card));
	}

	/// <summary>
	/// Swaps two cards of the hero's deck, or puts a collection card in the deck in place of a
	/// deck card (either order). A card taken from another hero's deck is replaced there by the
	/// outgoing card. Returns false, changing nothing, when the swap is not possible.
	/// </summary>
	public bool SwapCards(Archetype archetype, Card first, Card second)
	{
		if (archetype == null || first == null || second == null || first == second || !Archetypes.Contains(archetype))
		{
			return false;
		}

		int first_index = archetype.Deck.IndexOf(first);
		int second_index = archetype.Deck.IndexOf(second);
		if (first_index < 0 && second_index < 0)
		{
			return false;
		}

		List<Archetype> changed = new List<Archetype> { archetype };
		if (first_index >= 0 && second_index >= 0)
		{
			archetype.Deck[first_index] = second;
			archetype.Deck[second_index] = first;
		}
		else
		{
			int deck_index = first_index >= 0 ? first_index : second_index;
			Card deck_card = archetype.Deck[deck_index];
			Card incoming = deck_card == first ? second : first;
			if (!Collection.Contains(incoming) || !archetype.CanEquip(incoming))
			{
				return false;
			}

			Archetype other = Archetypes.Find(x => x != archetype && x.Deck.Contains(incoming));
			if (other != null)
			{
				if (!other.CanEquip(deck_card))
				{
					return false;
				}
				other.Deck[other.Deck.IndexOf(incoming)] = deck_card;
				changed.Add(other);
			}
			archetype.Deck[deck_index] = incoming;
		}

		List<CommandManager.Command> commands = new List<CommandManager.Command>();
		foreach (Archetype each in changed)
		{
			CommandManager.Command command = new CommandManager.Command();
			command.cmd = "set_deck";
			command.args.Add("archetype", each.Id);
			command.args.Add("deck", each.Deck.Select(x => x.PersistenceId).ToList());
			commands.Add(command);
		}
		SendCommands(commands, false, null);
		return true;
	}

	/// <summary>
	/// The first hero whose deck holds more copies of one card than maxSameCardsInDeck allows
	/// (a legendary also counts the copies of its linked super rare), or null.
	/// </summary>
	public Archetype GetArchetypeWithTooManyDuplicates()
	{
		foreach (Archetype archetype in Archetypes)
		{
			foreach (Card card in archetype.Deck)
			{
				int copies = archetype.Deck.FindAll(x => x.Id == card.Id).Count;
				if (card.IsLegendary() && !string.IsNullOrEmpty(card.RelevantSRConfigId))
				{
					copies += archetype.Deck.FindAll(x => x.Id == card.RelevantSRConfigId).Count;
				}
				if (copies > maxSameCardsInDeck)
				{
					return archetype;
				}
			}
		}
		return null;
	}

	#endregion

	#region feeder cards, wildcards, crafting materials

	/// <summary>
	/// Adds count copies of the feeder card and returns the card as held. With notify_server the
	/// server is told (add_feeder_cards); with send_analytics the gain is reported to analytics
	/// (callers that report it themselves pass false).
	/// </summary>
	public FeederCard AddFeederCard(FeederCard feeder, bool notify_server, int count = 1, bool send_analytics = true)
	{
		for (int i = 0; i < count; i++)
		{
			FeederCards.Add(feeder);
		}
		if (notify_server)
		{
			SendCommand("add_feeder_cards", new Dictionary<string, object> { { "feeder", feeder.Id }, { "quantity", count } });
		}
		if (send_analytics)
		{
			Analytics.OnGiveFeederCardReward(feeder, count, "player");
		}
		return feeder;
	}

	/// <summary>
	/// Removes one copy; the command that uses it up (e.g. a guild donation) tells the server.
	/// </summary>
	public void RemoveFeederCard(FeederCard feeder)
	{
		int index = FeederCards.FindIndex(x => x.Id == feeder.Id);
		if (index >= 0)
		{
			FeederCards.RemoveAt(index);
		}
	}

	/// <summary>
	/// Adds count copies of the wildcard; with notify_server the server is told (add_wildcards).
	/// </summary>
	public void AddWildcard(Wildcard wildcard, bool notify_server, int count = 1)
	{
		for (int i = 0; i < count; i++)
		{
			Wildcards.Add(wildcard);
		}
		if (notify_server)
		{
			SendCommand("add_wildcards", new Dictionary<string, object> { { "wildcard", wildcard.Id }, { "quantity", count } });
		}
	}

	/// <summary>
	/// Removes one copy; the command that uses it up (evolving, crafting) tells the server.
	/// </summary>
	public void RemoveWildcard(Wildcard wildcard)
	{
		int index = Wildcards.FindIndex(x => x.Id == wildcard.Id);
		if (index >= 0)
		{
			Wildcards.RemoveAt(index);
		}
	}

	public int GetCraftingMaterial(CraftingMaterial material)
	{
		return GetCraftingMaterial(material.Id);
	}

	public int GetCraftingMaterial(string material_id)
	{
		int quantity;
		return material_id != null && craftingMaterials.TryGetValue(material_id, out quantity) ? quantity : 0;
	}

	/// <summary>
	/// Changes the held quantity (a negative quantity uses materials up). The callers' commands
	/// (add_crafting_materials, evolve_card) tell the server.
	/// </summary>
	public void AddCraftingMaterials(CraftingMaterial material, int quantity)
	{
		AddCraftingMaterials(material.Id, quantity);
	}

	public void AddCraftingMaterials(string material_id, int quantity)
	{
		int total = GetCraftingMaterial(material_id) + quantity;
		if (total < 0)
		{
			Debug.LogError("Using more of crafting material " + material_id + " than held");
			total = 0;
		}
		craftingMaterials[material_id] = total;
	}

	#endregion

	#region heroes

	public bool HasArchetype(Archetype archetype)
	{
		return archetype != null && Archetypes.Exists(x => x.Id == archetype.Id);
	}

	/// <summary>
	/// The owned heroes of the class that can use cards of the element.
	/// </summary>
	public List<Archetype> GetArchetypes(Archetype.Class archetype_class, Card.ECardElement element)
	{
		return Archetypes.FindAll(x => x.archetypeClass == archetype_class && (element == Card.ECardElement.None || x.elements.Contains(element)));
	}

	/// <summary>
	/// The hero the player leads with: the first of the campaign team, or else the first hero
	/// owned.
	/// </summary>
	public Archetype CurrentArchetype
	{
		get
		{
			List<Archetype> order;
			if (TeamOrders.TryGetValue(DungeonFlow.EGameMode.Campaign, out order))
			{
				Archetype first = order.Find(x => x != null);
				if (first != null)
				{
					return first;
				}
			}
			return Archetypes.Count > 0 ? Archetypes[0] : null;
		}
	}

	/// <summary>
	/// Hires a hero (its gold was spent beforehand) and runs on_hired once the server confirms.
	/// </summary>
	public void HireArchetype(Archetype archetype, Action on_hired)
	{
		AddArchetype(archetype, true, "hire_archetype", on_hired);
	}

	/// <summary>
	/// Gives the player a hero with its starting deck (new copies of its initial cards, up to the
	/// deck size) and tells the server with the given command, queued or, with immediate, at
	/// once. on_added runs when the server confirms. A hero already owned is not added again.
	/// </summary>
	public Archetype AddArchetype(Archetype archetype, bool immediate = false, string command = "add_archetype", Action on_added = null)
	{
		Archetype owned = Archetypes.Find(x => x.Id == archetype.Id);
		if (owned != null)
		{
			Debug.LogWarning("Archetype " + archetype.Id + " is already owned");
			return owned;
		}

		owned = CreateArchetype(archetype);
		StartCoroutine(GiveStartingDeck(owned, immediate, command, on_added));
		return owned;
	}

	private IEnumerator GiveStartingDeck(Archetype archetype, bool immediate, string command, Action on_added)
	{
		List<Card> starting_cards = new List<Card>();
		yield return StartCoroutine(LoadStartingCards(archetype, starting_cards));

		int deck_size = DeckSize(starting_cards);
		List<Card.CardPersistence> new_cards = new List<Card.CardPersistence>();
		foreach (Card prefab in starting_cards)
		{
			if (archetype.Deck.Count >= deck_size)
			{
				break;
			}
			Card.CardPersistence persistence = NewCardPersistence(prefab);
			archetype.Deck.Add(CreateCard(prefab, persistence));
			new_cards.Add(persistence);
		}

		Dictionary<string, object> args = new Dictionary<string, object>();
		args.Add("archetype", archetype.GetPersistentData());
		args.Add("cards", new_cards);
		SendCommand(command, args, immediate, resp =>
		{
			if (on_added != null)
			{
				on_added();
			}
		});
	}

	/// <summary>
	/// The hero's initial cards, those from asset bundles loaded first.
	/// </summary>
	private IEnumerator LoadStartingCards(Archetype archetype, List<Card> result)
	{
		result.AddRange(archetype.initialCards.FindAll(x => x != null));
		foreach (OnDemandConfigResource on_demand in archetype.onDemandInitialCards)
		{
			if (on_demand == null)
			{
				continue;
			}
			yield return on_demand.Load(this);
			if (on_demand.GetReference() != null)
			{
				Card card = on_demand.GetReference().GetComponent<Card>();
				if (card != null)
				{
					result.Add(card);
				}
			}
		}
	}

	private int DeckSize(List<Card> starting_cards)
	{
		if (Singleton<ArchetypeManager>.Instance != null && Singleton<ArchetypeManager>.Instance.numberOfCardsInDeck > 0)
		{
			return Singleton<ArchetypeManager>.Instance.numberOfCardsInDeck;
		}
		return starting_cards.Count;
	}

	/// <summary>
	/// Tops up every hero's deck to the deck size with its starting cards that it lacks, taking a
	/// free copy from the collection or else making one. Used on other players' heroes after
	/// cards they cannot equip were taken out, so nothing is sent to the server.
	/// </summary>
	public IEnumerator FillMissingDeckSlotsWithStartingCards()
	{
		foreach (Archetype archetype in Archetypes.ToList())
		{
			List<Card> starting_cards = new List<Card>();
			yield return StartCoroutine(LoadStartingCards(archetype, starting_cards));

			int deck_size = DeckSize(starting_cards);
			// Starting cards the deck still holds are not added twice.
			Dictionary<string, int> held = new Dictionary<string, int>();
			foreach (Card card in archetype.Deck)
			{
				held[card.Id] = held.ContainsKey(card.Id) ? held[card.Id] + 1 : 1;
			}

			foreach (Card prefab in starting_cards)
			{
				if (archetype.Deck.Count >= deck_size)
				{
					break;
				}
				if (held.ContainsKey(prefab.Id) && held[prefab.Id] > 0)
				{
					held[prefab.Id] -= 1;
					continue;
				}
				if (!archetype.CanEquip(prefab))
				{
					continue;
				}

				List<Card> in_decks = GetCardsInDecks();
				Card card = Collection.Find(x => x.Id == prefab.Id && !in_decks.Contains(x));
				if (card == null)
				{
					card = CreateCard(prefab, NewCardPersistence(prefab));
				}
				archetype.Deck.Add(card);
			}
		}
	}

	/// <summary>
	/// Remembers the team chosen for a game mode (null for an empty slot) and tells the server.
	/// </summary>
	public void SetTeamOrder(DungeonFlow.EGameMode game_mode, List<Archetype> team)
	{
		TeamOrders[game_mode] = new List<Archetype>(team);
		SendCommand("set_team_order", new Dictionary<string, object>
		{
			{ "gameMode", game_mode.ToString() },
			{ "archetypes", team.Select(x => x == null ? null : x.Id).ToList() }
		});
	}

	#endregion

	#region dungeons and map

	/// <summary>
	/// The dungeon's star bit mask: bits 0-2 NORMAL, 3-5 ELITE, 6-8 EPIC.
	/// </summary>
	public int GetDungeonStars(DungeonBase dungeon)
	{
		int stars;
		return dungeon != null && dungeon.Id != null && dungeonStars.TryGetValue(dungeon.Id, out stars) ? stars : 0;
	}

	/// <summary>
	/// Adds star bits to the dungeon's mask. They reach the server with OnDungeonComplete.
	/// </summary>
	public void AddDungeonStars(DungeonBase dungeon, int stars)
	{
		dungeonStars[dungeon.Id] = GetDungeonStars(dungeon) | stars;
	}

	private static int StarOffset(DungeonBase.EDungeonDifficulty difficulty)
	{
		switch (difficulty)
		{
			case DungeonBase.EDungeonDifficulty.ELITE:
				return 3;
			case DungeonBase.EDungeonDifficulty.EPIC:
				return 6;
			default:
				return 0;
		}
	}

	/// <summary>
	/// Whether the first star of the difficulty is won, i.e. the dungeon was beaten at it.
	/// </summary>
	public bool HasOneStarredDungeon(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		return (GetDungeonStars(dungeon) & (1 << StarOffset(difficulty))) != 0;
	}

	/// <summary>
	/// Whether all three stars of the difficulty are won.
	/// </summary>
	public bool HasThreeStarredDungeon(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		int mask = 7 << StarOffset(difficulty);
		return (GetDungeonStars(dungeon) & mask) == mask;
	}

	public bool HasCompletedDungeon(DungeonBase dungeon)
	{
		return dungeon != null && (completedDungeons.Contains(dungeon.Id) || GetDungeonStars(dungeon) != 0);
	}

	/// <summary>
	/// Records a won dungeon of the sequence and tells the server, with the dungeon's stars. A
	/// lost dungeon changes nothing.
	/// </summary>
	public void OnDungeonComplete(DungeonSequence sequence, DungeonBase dungeon, bool success)
	{
		if (!success)
		{
			return;
		}
		completedDungeons.Add(dungeon.Id);
		// The server answers with the loot multiplier that holds from now on (a bonus may end with the dungeon).
		SendCommand("complete_dungeon", new Dictionary<string, object>
		{
			{ "sequence", sequence != null ? sequence.Id : null },
			{ "dungeon", dungeon.Id },
			{ "stars", GetDungeonStars(dungeon) }
		}, false, reply =>
		{
			if (reply["lootMultiplier"] != null)
			{
				LootMultiplier = (float)reply["lootMultiplier"];
			}
		});
	}

	/// <summary>
	/// Records that the map location's introduction was shown, once, and tells the server.
	/// </summary>
	public void OnLocationIntroduced(string location_id)
	{
		if (IntroducedLocations.Contains(location_id))
		{
			return;
		}
		IntroducedLocations.Add(location_id);
		SendCommand("introduce_location", new Dictionary<string, object> { { "location", location_id } });
	}

	#endregion

	#region onboarding

	public bool HasCompletedOnboardingStep(OnboardingStep step)
	{
		return step != null && completedOnboardingSteps.Contains(step.Id);
	}

	/// <summary>
	/// Records the step as completed. OnboardingManager.CompleteStep tells the server
	/// (complete_onboarding_step) together with the step's rewards.
	/// </summary>
	public void SetOnboardingStepAsComplete(OnboardingStep step)
	{
		completedOnboardingSteps.Add(step.Id);
	}

	/// <summary>
	/// Whether one of the fragments introduction steps is under way.
	/// </summary>
	public bool PlayerCurrentlyOnFragmentsOnboarding()
	{
		if (Singleton<OnboardingManager>.Instance == null)
		{
			return false;
		}
		return IsUnderWay(Singleton<OnboardingManager>.Instance.GetStep<FragmentsIntro1>())
			|| IsUnderWay(Singleton<OnboardingManager>.Instance.GetStep<FragmentsIntro2>())
			|| IsUnderWay(Singleton<OnboardingManager>.Instance.GetStep<FragmentsIntro3>());
	}

	private static bool IsUnderWay(OnboardingStep step)
	{
		if (step == null || !step.gameObject.activeInHierarchy)
		{
			return false;
		}
		StateMachine sm = step.GetComponent<StateMachine>();
		return sm != null && sm.CurrentState != "Inactive" && sm.CurrentState != "Finished";
	}

	#endregion
}

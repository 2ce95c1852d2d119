using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The battle scene's controller. It builds the fight of the current room of DungeonFlow's
/// dungeon (the player's team against the room's monsters, or another player's team), leaves the
/// turns to the SynchronizedGame beside it, and watches for the end of each room: the next wave,
/// or victory or defeat, which it reports to DungeonFlow. It also answers the battle's questions:
/// who is on which side, who can be targeted, where things are on screen.
/// </summary>
public class Game : Singleton<Game>
{
	/// <summary>Kinds of floating text over combatants; GetFloatyTextPrefab is indexed by it.</summary>
	public enum FloatyTextType
	{
		Generic,
		Weakness,
		FlurryMiss,
		Gold
	}

	public Camera MainCamera;

	public Canvas MainCanvas;

	/// <summary>The middle of the arena: the camera's neutral point and the "arena centre" attachment.</summary>
	public Transform CentreMarker;

	/// <summary>Where the player's heroes stand, in team order.</summary>
	public List<CombatantSlot> PlayerPositions = new List<CombatantSlot>();

	/// <summary>Where the enemies stand, in room order.</summary>
	public List<CombatantSlot> EnemyPositions = new List<CombatantSlot>();

	/// <summary>Combatant objects are kept under this; the Game's own object without one.</summary>
	public Transform CombatantContainer;

	/// <summary>How many totems a combatant can put up around its slot.</summary>
	public int TotemSlotsPerSlot = 3;

	public CardUI CardUI;

	public GameObject CombatantCardUIPrefab;

	public GameObject CombatantUIPrefab;

	public Transform CombatantUIContainer;

	public InfoPanel InfoPanel;

	public TimeLine TimeLineUI;

	public LimitBreakAnnounceUI LimitBreakAnnounce;

	public DungeonCompletionUI completionUI;

	public Transform OnboardingUILayer;

	public GameObject BattleProgressUI;

	public Text CurrentTurnText;

	public Image TurnsFill;

	public Image TurnsFillOutline;

	/// <summary>Marks the combatant whose turn it is.</summary>
	public RectTransform TurnPointer;

	public Vector3 TurnPointerOffset = Vector3.zero;

	/// <summary>Indexed by FloatyTextType; a missing entry makes a plain text floater.</summary>
	public GameObject[] FloatyTextPrefabs = new GameObject[0];

	public GameObject TargetingLinePrefab;

	/// <summary>Shown on the group a card aims at, indexed by card type.</summary>
	public GameObject[] TargetGroupPrefabs = new GameObject[0];

	/// <summary>Aiming a card at one combatant clears the group target marker.</summary>
	public bool ClearGroupTargetWhenIndividualTargeted = true;

	public GameObject SummonEffect;

	public GameObject GoldenMonsterImpact;

	/// <summary>Seconds the room intro lasts before the first cards are picked.</summary>
	public float IntroTime = 1.5f;

	/// <summary>Seconds the winners celebrate before the next room or the end.</summary>
	public float CelebrationTime = 2f;

	/// <summary>Speed of the battle (1 is normal).</summary>
	public float GameSpeed = 1f;

	/// <summary>A faster speed for testing; above 1 it overrides GameSpeed.</summary>
	public float DebugGameSpeed = 1f;

	/// <summary>Everyone in the battle, alive or dead, until they leave it.</summary>
	public List<Combatant> Combatants { get; private set; }

	public SynchronizedGame GameManager { get; private set; }

	private bool started;

	private bool totemSlotsCreated;

	private float stateTime;

	private SynchronizedGame.State lastState = SynchronizedGame.State.Invalid;

	private bool battleOver;

	private readonly Dictionary<Light, float> registeredLights = new Dictionary<Light, float>();

	protected override bool Persistent
	{
		get { return false; }
	}

	protected override void Awake()
	{
		base.Awake();
		Combatants = new List<Combatant>();
		GameManager = GetComponent<SynchronizedGame>();
		if (GameManager == null)
		{
			GameManager = gameObject.AddComponent<SynchronizedGame>();
		}
		PerformerAnims.InitHashes();
	}

	#region Scene

	/// <summary>
	/// Called once the battle scene and the dungeon's scene are loaded: finds what the scenes did
	/// not hand over and prepares the camera.
	/// </summary>
	public void ConnectToScene()
	{
		if (MainCamera == null)
		{
			MainCamera = Camera.main;
		}

		if (MainCanvas == null)
		{
			MainCanvas = GetComponentInChildren<Canvas>(true);
		}

		if (CentreMarker == null)
		{
			GameObject centre = GameObject.Find("CentreMarker");
			CentreMarker = centre ? centre.transform : transform;
		}

		if (PlayerPositions.Count == 0 && EnemyPositions.Count == 0)
		{
			// Slots in the dungeon's scene: faction 0 slots are named "Player...", the others "Enemy...".
			foreach (CombatantSlot slot in FindObjectsOfType<CombatantSlot>())
			{
				if (slot.name.StartsWith("Player"))
				{
					PlayerPositions.Add(slot);
				}
				else
				{
					EnemyPositions.Add(slot);
				}
			}
			PlayerPositions.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
			EnemyPositions.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		}

		// Each slot gets its totem places once, however often the scene is connected.
		if (!totemSlotsCreated)
		{
			totemSlotsCreated = true;
			foreach (CombatantSlot slot in AllSlots())
			{
				slot.InitialiseTotemSlots(TotemSlotsPerSlot);
			}
		}

		if (MainCamera && MainCamera.GetComponent<GameCamera>() && !MainCamera.gameObject.activeSelf)
		{
			MainCamera.gameObject.SetActive(true);
		}

		if (BattleProgressUI)
		{
			BattleProgressUI.SetActive(true);
		}
	}

	/// <summary>Sets up the first room and starts it.</summary>
	public void StartGame()
	{
		battleOver = false;
		BragManager.Instance.OnBattleBegin();

		CreateStuff();
		CreateEnemies();
		InitialiseRound();

		if (CardUI)
		{
			List<Combatant> heroes = new List<Combatant>();
			foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
			{
				if (member.Combatant && !member.IsGuildHero)
				{
					heroes.Add(member.Combatant);
				}
			}
			if (heroes.Count > 0)
			{
				CardUI.gameObject.SetActive(true);
				CardUI.Initialise(heroes);
			}
		}

		if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.BossLair && BossLairManager.Instance)
		{
			BossLairManager.Instance.OnBattleStarted();
		}

		started = true;
	}

	#endregion

	#region Combatants

	/// <summary>Creates the player's heroes in the player's slots.</summary>
	public void CreateStuff()
	{
		CombatTeam team = DungeonFlow.Instance.PlayerTeam;
		for (int i = 0; i < team.Members.Count; i++)
		{
			CombatTeamMember member = team.Members[i];
			CombatantSlot slot = i < PlayerPositions.Count ? PlayerPositions[i] : GetFreeSlot(Faction.Player);
			member.Combatant = CreateHero(member, Faction.Player, slot);
		}
	}

	/// <summary>
	/// Creates the enemies of the current room in the enemy slots: another player's heroes in a
	/// player versus player battle, otherwise the room's monsters.
	/// </summary>
	public void CreateEnemies()
	{
		DungeonFlow flow = DungeonFlow.Instance;

		if (flow.IsPVP())
		{
			for (int i = 0; i < flow.OpponentTeam.Members.Count; i++)
			{
				CombatTeamMember member = flow.OpponentTeam.Members[i];
				CombatantSlot slot = i < EnemyPositions.Count ? EnemyPositions[i] : GetFreeSlot(Faction.Enemy);
				member.Combatant = CreateHero(member, Faction.Enemy, slot);
			}
			return;
		}

		DungeonBase dungeon = flow.Dungeon;
		if (dungeon == null || flow.CurrentRoomNumber >= dungeon.GetRoomCount())
		{
			return;
		}

		DungeonBase.Room room = dungeon.GetRoom(flow.CurrentRoomNumber);
		int level = dungeon.GetDifficultyLevel(flow.Difficulty);
		int reward_level = dungeon.GetRewardLevel(flow.Difficulty);

		Dictionary<Combatant, int> placed = new Dictionary<Combatant, int>();
		foreach (DungeonBase.CombatantData data in room.combatants)
		{
			if (data.combatant == null)
			{
				continue;
			}

			int count;
			placed.TryGetValue(data.combatant, out count);
			if (data.maxInRoom > 0 && count >= data.maxInRoom)
			{
				continue;
			}

			CombatantSlot slot = GetFreeSlot(Faction.Enemy);
			if (slot == null)
			{
				Debug.LogError("No free enemy slot for " + data);
				break;
			}

			CreateEnemyCombatant(data.combatant.gameObject, level + data.levelOffset, reward_level + data.levelOffset, null, slot);
			placed[data.combatant] = count + 1;
		}
	}

	private Combatant CreateHero(CombatTeamMember member, int faction, CombatantSlot slot)
	{
		Archetype archetype = member.Archetype;
		if (archetype == null || archetype.combatantPrefab == null || slot == null)
		{
			Debug.LogError("Can't create hero " + archetype);
			return null;
		}

		GameObject go = Instantiate(archetype.combatantPrefab.gameObject);
		Combatant combatant = go.GetComponent<Combatant>();

		// A hero fights with the cards of its deck.
		if (archetype.Deck != null && archetype.Deck.Count > 0)
		{
			combatant.CardPrefabs = archetype.Deck.ConvertAll(x => x.gameObject);
		}

		SetUpCombatant(combatant, faction, archetype.Level, archetype.Level, archetype, slot);

		HealthComponent health = combatant.GetComponent<HealthComponent>();
		health.MaxHealth = archetype.Health;
		// In the Gauntlet a hero keeps the wounds of its last floor.
		bool wounded = DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs && faction == Faction.Player;
		health.SetHealth(wounded ? Catacombs.Instance.GetHealth(archetype) : health.MaxHealth, true);

		// A guild mate's hero (the boss lair's ally) is played by its AI: the player's hands hold
		// only the player's own heroes.
		if (member.AutoPlay || member.IsGuildHero || faction != Faction.Player)
		{
			if (combatant.GetComponent<CombatantAI>() == null)
			{
				combatant.gameObject.AddComponent<CombatantAI>();
			}
		}
		else if (CombatantCardUIPrefab && CardUI)
		{
			GameObject card_ui = Instantiate(CombatantCardUIPrefab);
			card_ui.transform.SetParent(CardUI.transform, false);
			combatant.CardUI = card_ui.GetComponent<CombatantCardUI>();
			combatant.CardUI.Combatant = combatant;
		}

		return combatant;
	}

	/// <summary>Creates a monster at a level in a slot, played by the AI.</summary>
	public Combatant CreateEnemyCombatant(GameObject prefab, int level, int reward_level, Archetype archetype, GenericSlot slot)
	{
		GameObject go = Instantiate(prefab);
		// A prefab kept inactive (the boss lair's boss, made ready before the battle) gives an
		// inactive copy: the copy in the battle takes part.
		go.SetActive(true);
		Combatant combatant = go.GetComponent<Combatant>();
		SetUpCombatant(combatant, Faction.Enemy, level, reward_level, archetype, slot);

		if (combatant.GetComponent<CombatantAI>() == null)
		{
			combatant.gameObject.AddComponent<CombatantAI>();
		}

		return combatant;
	}

	/// <summary>
	/// Puts a new combatant into the battle: its side and level, its hero, its health for the
	/// level, its performer in the slot and its panel on the canvas.
	/// </summary>
	public void SetUpCombatant(Combatant combatant, int faction, int level, int reward_level, Archetype archetype, GenericSlot slot)
	{
		combatant.Faction = faction;
		combatant.transform.SetParent(CombatantContainer ? CombatantContainer : transform, false);

		NPCLevel npc_level = combatant.GetComponent<NPCLevel>();
		if (npc_level == null)
		{
			npc_level = combatant.gameObject.AddComponent<NPCLevel>();
		}
		npc_level.Level = level;
		npc_level.RewardLevel = reward_level;

		HealthComponent health = combatant.GetComponent<HealthComponent>();
		if (health == null)
		{
			health = combatant.gameObject.AddComponent<HealthComponent>();
		}
		HealthData health_data = combatant.GetComponent<HealthData>();
		if (health_data)
		{
			health.MaxHealth = health_data.GetHealth(level);
		}
		health.SetHealth(health.MaxHealth, true);

		if (slot)
		{
			// The level loader loaded the prefab's reference (a copy of the combatant holds none of
			// its own), and keeps it by its guid.
			GameObject performer_prefab = null;
			object loaded;
			if (combatant.performerParent != null && AsyncLevelLoader.Instance.OnDemandReferences.TryGetValue(combatant.performerParent.GUID, out loaded) && loaded is OnDemandGameObject)
			{
				performer_prefab = ((OnDemandGameObject)loaded).GetReference();
			}
			if (performer_prefab)
			{
				GameObject performer_root = Instantiate(performer_prefab);
				performer_root.transform.SetParent(slot.transform, false);
				combatant.Performer = performer_root.GetComponentInChildren<Performer>();
			}
			if (combatant.Performer)
			{
				combatant.Performer.Combatant = combatant;
				combatant.Performer.Slot = slot;
			}
			slot.Occupant = combatant;
		}

		if (CombatantUIPrefab)
		{
			GameObject ui = Instantiate(CombatantUIPrefab);
			Transform parent = CombatantUIContainer ? CombatantUIContainer : (MainCanvas ? MainCanvas.transform : null);
			if (parent)
			{
				ui.transform.SetParent(parent, false);
			}
			combatant.UI = ui.GetComponent<CombatantUI>();
		}

		if (!Combatants.Contains(combatant))
		{
			Combatants.Add(combatant);
		}

		// The hero brings its abilities with it.
		if (archetype)
		{
			combatant.Archetype = archetype;
		}
	}

	/// <summary>Takes a combatant out of the battle for good.</summary>
	public void DestroyCombatant(Combatant combatant)
	{
		if (combatant == null)
		{
			return;
		}

		GameManager.RemoveCombatant(combatant);
		Combatants.Remove(combatant);

		foreach (CombatantSlot slot in AllSlots())
		{
			if (slot.Occupant == combatant)
			{
				slot.Occupant = null;
			}
			if (slot.CombatantCastingInto == combatant)
			{
				slot.CombatantCastingInto = null;
			}
		}

		Destroy(combatant.gameObject);
	}

	/// <summary>Removes every combatant and its performer (the action debugger rebuilds the battle).</summary>
	public void DestroyStuff()
	{
		foreach (Combatant combatant in new List<Combatant>(Combatants))
		{
			if (combatant && combatant.Performer)
			{
				Destroy(combatant.Performer.transform.parent ? combatant.Performer.transform.parent.gameObject : combatant.Performer.gameObject);
			}
			DestroyCombatant(combatant);
		}
		Combatants.Clear();
	}

	/// <summary>Called by a combatant's health when it dies: it takes no more turns.</summary>
	public void OnCombatantDied(Combatant combatant)
	{
		GameManager.RemoveCombatant(combatant);
		combatant.ClearTargeting();

		if (combatant.CardInPlay)
		{
			combatant.CardInPlay.OnOwnerDestroyed();
		}

		if (combatant.Performer)
		{
			combatant.Performer.TriggerDeathCelebrationIfAppropriate();
		}

		// Its turn pointer and hand go with it.
		combatant.SetPlayerTurnInfoVisible(false);
	}

	private List<CombatantSlot> AllSlots()
	{
		List<CombatantSlot> slots = new List<CombatantSlot>(PlayerPositions);
		slots.AddRange(EnemyPositions);
		return slots;
	}

	#endregion

	#region Sides and targets

	private static bool IsAlive(Combatant combatant)
	{
		HealthComponent health = combatant ? combatant.GetComponent<HealthComponent>() : null;
		return health != null && health.IsAlive();
	}

	private static bool IsInFight(Combatant combatant)
	{
		HealthComponent health = combatant ? combatant.GetComponent<HealthComponent>() : null;
		return health != null && (health.IsAlive() || health.Resurrecting);
	}

	/// <summary>The faction's combatants in the battle (the fallen too, so they can be brought back).</summary>
	public List<Combatant> GetAllies(int faction)
	{
		return Combatants.FindAll(x => x && x.Faction == faction);
	}

	/// <summary>The player's enemies in the battle.</summary>
	public List<Combatant> GetEnemies()
	{
		return GetEnemies(Faction.Player);
	}

	/// <summary>The combatants of every other faction in the battle.</summary>
	public List<Combatant> GetEnemies(int faction)
	{
		return Combatants.FindAll(x => x && x.Faction != faction);
	}

	/// <summary>
	/// A living enemy can be targeted unless others on its side taunt: then only the taunters can.
	/// </summary>
	public bool CanEnemyBeTargeted(Combatant caster, Combatant target)
	{
		if (caster == null || target == null || target.Faction == caster.Faction || !IsAlive(target))
		{
			return false;
		}

		if (target.GetActiveEffectsOfType<Taunt>(false).Count > 0)
		{
			return true;
		}

		foreach (Combatant other in GetAllies(target.Faction))
		{
			if (other != target && IsAlive(other) && other.GetActiveEffectsOfType<Taunt>(false).Count > 0)
			{
				return false;
			}
		}

		return true;
	}

	public Combatant GetRandomEnemyWhoCanBeTargeted(Combatant caster)
	{
		List<Combatant> candidates = GetEnemies(caster.Faction).FindAll(x => CanEnemyBeTargeted(caster, x));
		if (candidates.Count == 0)
		{
			return null;
		}
		return candidates[Random.Range(0, candidates.Count)];
	}

	/// <summary>The living combatants standing next to this one in its side's slots.</summary>
	public List<Combatant> GetNeighbours(Combatant combatant)
	{
		List<Combatant> result = new List<Combatant>();
		if (combatant == null)
		{
			return result;
		}

		List<CombatantSlot> slots = combatant.Faction == Faction.Player ? PlayerPositions : EnemyPositions;
		int index = slots.FindIndex(x => x.Occupant == combatant);
		if (index < 0)
		{
			return result;
		}

		foreach (int i in new[] { index - 1, index + 1 })
		{
			if (i >= 0 && i < slots.Count && IsAlive(slots[i].Occupant))
			{
				result.Add(slots[i].Occupant);
			}
		}
		return result;
	}

	/// <summary>The first slot of the faction's side with nobody in it (or about to be); null when full.</summary>
	public CombatantSlot GetFreeSlot(int faction)
	{
		List<CombatantSlot> slots = faction == Faction.Player ? PlayerPositions : EnemyPositions;
		foreach (CombatantSlot slot in slots)
		{
			if (slot && slot.IsFree())
			{
				return slot;
			}
		}
		return null;
	}

	/// <summary>
	/// Lower comes first. Cards are picked by the player's heroes first (in the team's playing
	/// order), then by the other side in slot order; actions go to the side the dungeon lets attack
	/// first.
	/// </summary>
	public void GetTurnOrder(Combatant combatant, out int action_order, out int card_play_order)
	{
		int index = 0;
		CombatTeamMember member = DungeonFlow.Instance.PlayerTeam.GetMember(combatant);
		if (member != null)
		{
			index = DungeonFlow.Instance.PlayerTeam.GetActiveOrder(member);
		}
		else
		{
			List<CombatantSlot> slots = combatant.Faction == Faction.Player ? PlayerPositions : EnemyPositions;
			index = slots.FindIndex(x => x.Occupant == combatant);
			if (index < 0)
			{
				index = slots.Count + Combatants.IndexOf(combatant);
			}
		}

		int first_to_act = DungeonFlow.Instance.Dungeon ? DungeonFlow.Instance.Dungeon.attackOrder : Faction.Player;
		card_play_order = (combatant.Faction == Faction.Player ? 0 : 100) + index;
		action_order = (combatant.Faction == first_to_act ? 0 : 100) + index;
	}

	public bool IsCombatantReadyToPlayCard(Combatant combatant)
	{
		return GameManager.IsCombatantReadyToPlayCard(combatant);
	}

	public bool IsCombatantPerformingAction(Combatant combatant)
	{
		return GameManager.IsCombatantPerformingAction(combatant);
	}

	public bool CanCombatantCharge(Combatant combatant)
	{
		return GameManager.CanCombatantCharge(combatant);
	}

	/// <summary>The combatant whose limit break is being played, if any.</summary>
	public Combatant GetCombatantPerformingLimitBreak()
	{
		foreach (Combatant combatant in Combatants)
		{
			if (combatant && combatant.GetActiveLimitBreak() && IsCombatantPerformingAction(combatant))
			{
				return combatant;
			}
		}
		return null;
	}

	public void ShowTargetingForCombatant(Combatant combatant, bool forever, Card preview_card = null)
	{
		if (combatant)
		{
			combatant.IndicateWhoYouAreTargeting(forever, preview_card);
		}
	}

	public void ClearTargetingForCombatant(Combatant combatant)
	{
		if (combatant)
		{
			combatant.ClearTargeting();
		}
	}

	#endregion

	#region Rounds

	/// <summary>Puts every combatant still fighting into the turn lists for a new room.</summary>
	public void InitialiseRound()
	{
		GameManager.InitialiseRound();
		foreach (Combatant combatant in Combatants)
		{
			if (IsAlive(combatant))
			{
				GameManager.RegisterCombatant(combatant);
			}
		}
		GameManager.CalculateTurnOrder();
		stateTime = 0f;
	}

	/// <summary>Whether the winners celebrate: the player's side is still standing and the other side is not.</summary>
	public bool ShouldDoCelebration()
	{
		return SideStanding(Faction.Player) && !OtherSidesStanding(Faction.Player);
	}

	private bool SideStanding(int faction)
	{
		return GetAllies(faction).Exists(IsInFight);
	}

	private bool OtherSidesStanding(int faction)
	{
		return GetEnemies(faction).Exists(IsInFight);
	}

	private void Update()
	{
		float speed = DebugGameSpeed > 1f ? DebugGameSpeed : GameSpeed;
		foreach (Combatant combatant in Combatants)
		{
			if (combatant && combatant.Performer)
			{
				combatant.Performer.AnimationSpeed = speed;
			}
		}

		UpdateLights();
		UpdateResurrections();

		if (!started || battleOver)
		{
			return;
		}

		SynchronizedGame.State state = GameManager.CurrentState;
		if (state != lastState)
		{
			lastState = state;
			stateTime = 0f;
		}
		stateTime += Time.deltaTime;

		switch (state)
		{
			case SynchronizedGame.State.Intro:
				if (stateTime >= IntroTime && !GameCamera.IsDoingIntro())
				{
					GameManager.BeginRound();
				}
				break;
			case SynchronizedGame.State.SelectingCards:
			case SynchronizedGame.State.Charging:
			case SynchronizedGame.State.PerformingActions:
				CheckForEndOfRoom();
				break;
			case SynchronizedGame.State.WaitingForDeathAnimations:
				if (AreDeathAnimationsDone())
				{
					if (ShouldDoCelebration())
					{
						GameManager.WaitForCelebrationAnimations();
					}
					else
					{
						EndBattle(false);
					}
				}
				break;
			case SynchronizedGame.State.WaitingForCelebrationAnimations:
				if (stateTime >= CelebrationTime)
				{
					if (DungeonFlow.Instance.IsLastBattle())
					{
						EndBattle(true);
					}
					else
					{
						NextRoom();
					}
				}
				break;
			case SynchronizedGame.State.WaitingForReplacement:
				if (stateTime >= IntroTime)
				{
					InitialiseRound();
				}
				break;
		}
	}

	/// <summary>A room ends once a side has nobody standing and nobody is in the middle of an action.</summary>
	private void CheckForEndOfRoom()
	{
		if (SideStanding(Faction.Player) && OtherSidesStanding(Faction.Player))
		{
			return;
		}

		Combatant actor = GameManager.GetCombatantPerformingAction();
		if (actor && actor.PerformingCardAction)
		{
			return;
		}

		GameManager.WaitForDeathAnimations();
	}

	private bool AreDeathAnimationsDone()
	{
		foreach (Combatant combatant in Combatants)
		{
			if (combatant && combatant.Performer && !IsAlive(combatant) && !combatant.Performer.IsFullyDead())
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>The fallen monsters leave, the next room's come in, and a new round starts.</summary>
	private void NextRoom()
	{
		GameManager.FinishRound();
		DungeonFlow.Instance.CurrentRoomNumber++;

		foreach (Combatant combatant in GetEnemies(Faction.Player))
		{
			if (!IsAlive(combatant))
			{
				if (combatant.Performer)
				{
					Destroy(combatant.Performer.transform.parent ? combatant.Performer.transform.parent.gameObject : combatant.Performer.gameObject);
				}
				DestroyCombatant(combatant);
			}
		}

		GameManager.WaitForReplacement();
		CreateEnemies();

		foreach (Combatant combatant in Combatants)
		{
			if (combatant && combatant.Performer && IsAlive(combatant))
			{
				combatant.Performer.RunIntoPlace();
				combatant.SendMessageToActiveEffects("OnCombatantsAdded");
			}
		}
	}

	private void EndBattle(bool success)
	{
		battleOver = true;
		GameManager.FinishRound();
		DungeonFlow.Instance.OnBattleOver(success);
	}

	/// <summary>
	/// A fallen combatant with a resurrection on it stays in the fight; once its death has played
	/// out it comes back.
	/// </summary>
	private void UpdateResurrections()
	{
		foreach (Combatant combatant in new List<Combatant>(Combatants))
		{
			if (combatant == null || IsAlive(combatant))
			{
				continue;
			}

			List<Resurrect> resurrects = combatant.GetActiveEffectsOfType<Resurrect>(false);
			if (resurrects.Count == 0)
			{
				continue;
			}

			HealthComponent health = combatant.GetComponent<HealthComponent>();
			health.Resurrecting = true;

			if (combatant.Performer == null || combatant.Performer.IsFullyDead())
			{
				resurrects[0].DoResurrection();
				if (GameManager.CurrentState == SynchronizedGame.State.WaitingForDeathAnimations)
				{
					GameManager.EndResurrecting();
				}
			}
		}
	}

	#endregion

	#region Screen

	public GameObject GetFloatyTextPrefab(FloatyTextType type)
	{
		int index = (int)type;
		return FloatyTextPrefabs != null && index < FloatyTextPrefabs.Length ? FloatyTextPrefabs[index] : null;
	}

	/// <summary>
	/// Where a point of the arena shows on the battle canvas, as a position local to the canvas.
	/// False when the point is behind the camera or there is no camera or canvas.
	/// </summary>
	public bool WorldPosToUI(Vector3 world_pos, ref Vector3 ui_pos)
	{
		if (MainCamera == null || MainCanvas == null)
		{
			return false;
		}

		Transform cam = MainCamera.transform;
		Vector3 local = cam.InverseTransformPoint(world_pos);
		if (local.z <= 0f)
		{
			return false;
		}

		// The camera's view angles come from the rays through the screen's edges.
		Rect pixels = MainCamera.pixelRect;
		Vector3 right_ray = cam.InverseTransformPoint(cam.position + MainCamera.ScreenPointToRay(new Vector3(pixels.xMax, pixels.y + pixels.height * 0.5f, 0f)).direction);
		Vector3 top_ray = cam.InverseTransformPoint(cam.position + MainCamera.ScreenPointToRay(new Vector3(pixels.x + pixels.width * 0.5f, pixels.yMax, 0f)).direction);
		if (right_ray.z <= 0f || top_ray.z <= 0f || right_ray.x == 0f || top_ray.y == 0f)
		{
			return false;
		}

		float tan_x = right_ray.x / right_ray.z;
		float tan_y = top_ray.y / top_ray.z;
		Vector2 screen = new Vector2(
			pixels.x + pixels.width * 0.5f * (1f + (local.x / local.z) / tan_x),
			pixels.y + pixels.height * 0.5f * (1f + (local.y / local.z) / tan_y));

		RectTransform canvas_rect = MainCanvas.transform as RectTransform;
		if (canvas_rect == null)
		{
			ui_pos = new Vector3(screen.x, screen.y, 0f);
			return true;
		}

		Vector2 canvas_point;
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas_rect, screen, null, out canvas_point))
		{
			ui_pos = new Vector3(canvas_point.x, canvas_point.y, 0f);
			return true;
		}
		return false;
	}

	/// <summary>Moves the turn pointer over the combatant who picks or acts now; hidden when nobody does.</summary>
	public void UpdateTurnPointer()
	{
		if (TurnPointer == null)
		{
			return;
		}

		Combatant current = GameManager.GetCombatantReadyToPlayCard() ?? GameManager.GetCombatantPerformingAction();
		Vector3 pos = TurnPointer.localPosition;
		bool show = current && current.Performer && WorldPosToUI(current.Performer.GetAttachment(AttachmentPoint.TextRoot).position, ref pos);
		TurnPointer.gameObject.SetActive(show);
		if (show)
		{
			TurnPointer.localPosition = pos + TurnPointerOffset;
		}
	}

	/// <summary>
	/// Lights on props and projectiles dim with the performing action's light fade (lights down for
	/// a limit break).
	/// </summary>
	public void RegisterLights(GameObject go)
	{
		if (go == null)
		{
			return;
		}
		foreach (Light light in go.GetComponentsInChildren<Light>(true))
		{
			if (!registeredLights.ContainsKey(light))
			{
				registeredLights.Add(light, light.intensity);
			}
		}
	}

	private void UpdateLights()
	{
		if (registeredLights.Count == 0)
		{
			return;
		}

		float fade = 1f;
		Combatant actor = GameManager.GetCombatantPerformingAction();
		if (actor && actor.CardInPlay && actor.CardInPlay.ActionInstance && actor.CardInPlay.ActionInstance.ControlLights)
		{
			fade = actor.CardInPlay.ActionInstance.LightsFade;
		}

		List<Light> gone = new List<Light>();
		foreach (KeyValuePair<Light, float> pair in registeredLights)
		{
			if (pair.Key == null)
			{
				gone.Add(pair.Key);
				continue;
			}
			pair.Key.intensity = pair.Value * fade;
		}
		foreach (Light light in gone)
		{
			registeredLights.Remove(light);
		}
	}

	#endregion
}

/*
 * Runs one fighter in a card battle. It holds a deck of card prefabs, draws a hand of instantiated
 * cards as child objects, plays and discards them, and paces each turn with a NotchCharge
 * component. Awake applies config patches and adds the NotchCharge. Start then calls ResetCards,
 * which builds the deck, weaknesses and weapons, draws the hand and creates the limit break card.
 * UseCard sets CardInPlay, sets the charge length and discards the card. WaitForCardToFinish moves
 * the card to a waiting list, and Update polls Game to report readiness. OnEffectAdded and
 * OnEffectRemoved keep the shield, freeze, max health and elemental weakness state in step with
 * the effect children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Onboarding;
using AdvancedInspector;

/// <summary>
/// Stored through the nested CombatantConfig by GetConfig and LoadConfig, with Id and ResetId
/// backed by the serialized configId.
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class Combatant : EffectTarget, IConfigResource
{
	/// <summary>
	/// Upper bound on hand size. ComputeHandSize takes the smaller of this and the deck count, and
	/// reserves one slot for the limit break card when there is one.
	/// </summary>
	public int CardsInHand = 5;

	public string Title;
	public Sprite TimeLineSprite;
	/// <summary>
	/// Source list for the deck when no onboarding override applies. Entries may be null: GetConfig
	/// and CreateWeapons skip them, while CreateAndSetUpCard logs an error for them.
	/// </summary>
	public List<GameObject> CardPrefabs;
	/// <summary>
	/// Used as the limit break card only by a faction 1 combatant with no
	/// ArchetypeAbilityLimitBreak child. Being non-null also shrinks the hand size in
	/// ComputeHandSize.
	/// </summary>
	public GameObject LimitBreakCardPrefab;
	public Performer Performer;
	/// <summary>
	/// Unloaded in OnDestroy; Instantiate copies its reference into the clone.
	/// </summary>
	public OnDemandGameObject performerParent;

	/// <summary>
	/// Working deck of prefabs not currently in hand. Drawing removes an entry and discarding
	/// appends the card's Prefab, so a prefab can appear more than once.
	/// </summary>
	private List<GameObject> _Deck;

	[HideInInspector]
	public Card LimitBreakCard;

	[HideInInspector]
	public ArchetypeAbility CrescendoAbility;

	[HideInInspector]
	public CombatantAttackUp CrescendoBuff;

	public List<Card.ECardElement> Elements;

	/// <summary>
	/// For each element the combatant has, lists the element that beats it. For example, Elements
	/// [Fire, Neutral] yields [Water], because Neutral maps to Neutral and is skipped. Duplicates
	/// in Elements give duplicates here.
	/// </summary>
	public List<Card.ECardElement> WeakAgainstElements
	{
		get
		{
			List<Card.ECardElement> result = new List<Card.ECardElement>();

			foreach (Card.ECardElement element in this.Elements)
			{
				Card.ECardElement elementWhichBeats = GetElementWhichBeats(element);
				if (elementWhichBeats != Card.ECardElement.Neutral)
				{
					result.Add(elementWhichBeats);
				}
			}

			return result;
		}
	}

	[NonSerialized]
	public Card CardInPlay;

	/// <summary>
	/// Cards handed off by WaitForCardToFinish. Update prunes entries whose objects were destroyed,
	/// and GetActiveLimitBreak scans this list after CardInPlay.
	/// </summary>
	List<Card> CardsWaitingToFinish = new List<Card>();

	private CombatantUI ui;

	/// <summary>
	/// Dirty flag set by effect changes and the "AdvanceNotches" message. Update consumes it once,
	/// redrawing every card button.
	/// </summary>
	public bool RefreshCardValues { get; set; }

	public CombatantCardUI CardUI;
	public Shield CurrentShield;
	/// <summary>
	/// Elements this combatant is currently weak to. OnEffectAdded adds to it at once; the next
	/// Update replaces it with the set rebuilt from all active DefenseDown effects.
	/// </summary>
	public HashSet<Card.ECardElement> AppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
	/// <summary>
	/// Archetype level captured at ResetCards. CreateLimitBreakCard uses it when no limit break
	/// ability exists, and for Charge level-ups.
	/// </summary>
	private int InitialArchetypeLevel;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Info panel item shown while a player-controlled combatant may play a card.
	/// </summary>
	private InfoItemSimple PlayerTurnInfo;

	[HideInInspector]
	private NotchCharge NotchCharge;

	[HideInInspector]
	public NotchCharge FrozenCharge;

	/// <summary>
	/// Incremented by NextTurn; the first increment can fire an onboarding event.
	/// </summary>
	public int turn;

	/// <summary>
	/// Follows the cycle Water beats Fire, Fire beats Earth, Earth beats Air, Air beats Spirit,
	/// Spirit beats Water. Any other value, Neutral included, yields Neutral.
	/// </summary>
	public static Card.ECardElement GetElementBeatenBy(Card.ECardElement el)
	{
		switch (el)
		{
			case Card.ECardElement.Water: return Card.ECardElement.Fire;
			case Card.ECardElement.Fire: return Card.ECardElement.Earth;
			case Card.ECardElement.Earth: return Card.ECardElement.Air;
			case Card.ECardElement.Air: return Card.ECardElement.Spirit;
			case Card.ECardElement.Spirit: return Card.ECardElement.Water;
		}

		return Card.ECardElement.Neutral;
	}

	/// <summary>
	/// Inverse of GetElementBeatenBy: GetElementWhichBeats(Fire) is Water, matching
	/// GetElementBeatenBy(Water) == Fire. Unlisted elements give Neutral.
	/// </summary>
	public static Card.ECardElement GetElementWhichBeats(Card.ECardElement el)
	{
		switch (el)
		{
			case Card.ECardElement.Fire: return Card.ECardElement.Water;
			case Card.ECardElement.Earth: return Card.ECardElement.Fire;
			case Card.ECardElement.Air: return Card.ECardElement.Earth;
			case Card.ECardElement.Spirit: return Card.ECardElement.Air;
			case Card.ECardElement.Water: return Card.ECardElement.Spirit;
		}

		return Card.ECardElement.Neutral;
	}

	/// <summary>
	/// Replaces whatever o referred to with a new CombatantConfig. Cards are stored by the Id of
	/// their Card component, null prefabs are left out, and a missing limit break prefab is stored
	/// as an empty string. Elements is stored as the same list reference, not a copy.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new CombatantConfig();
		var config = o as CombatantConfig;

		var prefabList = this.CardPrefabs.FindAll(x => x != null);
		prefabList.ForEach(x => config.cardPrefabs.Add(x.GetComponent<Card>().Id));

		config.cardsInHand = this.CardsInHand;
		if (this.LimitBreakCardPrefab == null)
		{
			config.limitBreakCardPrefab = string.Empty;
		}
		else
		{
			config.limitBreakCardPrefab = this.LimitBreakCardPrefab.GetComponent<Card>().Id;
		}

		config.elements = this.Elements;
	}

	/// <summary>
	/// Expects a CombatantConfig. Ids that the resource manager cannot resolve are logged and
	/// dropped, so CardPrefabs can end up shorter than the stored list.
	/// </summary>
	public void LoadConfig(object o)
	{
		var config = o as CombatantConfig;

		this.CardPrefabs.Clear();
		foreach(var cardPrefabId in config.cardPrefabs)
		{
			var cardPrefabCard = ConfigResourceManager.Instance.GetResource<Card>(cardPrefabId);
			var cardPrefab = cardPrefabCard != null ? cardPrefabCard.gameObject : null;
			if(cardPrefab != null)
			{
				this.CardPrefabs.Add(cardPrefab);
			}
			else
			{
				Debug.LogError("Cannot find card with ID " + cardPrefabId);
			}
		}

		this.CardsInHand = config.cardsInHand;

		// Copied into a new list so later edits to the config do not change this combatant.
		this.Elements = new List<Card.ECardElement>(config.elements);
		// An empty id leaves the current LimitBreakCardPrefab as it is; it is not cleared.
		if (config.limitBreakCardPrefab != string.Empty)
		{
			var limitBreakPrefab = ConfigResourceManager.Instance.GetResource<Card>(config.limitBreakCardPrefab).gameObject;
			if (limitBreakPrefab != null)
			{
				this.LimitBreakCardPrefab = limitBreakPrefab;
			}
			else
			{
				Debug.LogError("Cannot find card with ID " + config.limitBreakCardPrefab);
			}
		}
	}

	/// <summary>
	/// Null when no ConfigId has been assigned yet.
	/// </summary>
	public string Id
	{
		get { return this.configId == null ? null : this.configId.Value; }
	}

	/// <summary>
	/// Replaces the ConfigId object and regenerates its value, giving this resource a new Id.
	/// </summary>
	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so new combatants get
	/// a fresh Id.
	/// </summary>
	void Reset()
	{
		this.ResetId();
	}

	/// <summary>
	/// True only while CardInPlay exists and is in the PerformingAction state.
	/// </summary>
	public bool PerformingCardAction
	{
		get
		{
			if (this.CardInPlay && this.CardInPlay.CurrentState == Card.ECardState.PerformingAction)
			{
				return true;
			}

			return false;
		}
	}

	public Combatant TargetCombatant { get; set; }

	public int Faction { get; set; }

	/// <summary>
	/// The setter links the UI back to this combatant, so UI and combatant refer to each other.
	/// </summary>
	public CombatantUI UI
	{
		get
		{
			return this.ui;
		}

		set
		{
			this.ui = value;
			this.ui.Combatant = this;
		}
	}

	/// <summary>
	/// Requires both the BossLair game mode and BossLairManager to name this combatant as its boss.
	/// It is false whenever either singleton is missing.
	/// </summary>
	public bool IsBossLairBoss
	{
		get
		{
			return DungeonFlow.Instance != null && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.BossLair
				&& BossLairManager.Instance != null && BossLairManager.Instance.IsBossCombatant(this);
		}
	}

	private Archetype _Archetype;
	/// <summary>
	/// Assigning a non-null archetype spawns its ability performers as children of this combatant.
	/// Assigning null only stores the null.
	/// </summary>
	public Archetype Archetype
	{
		get
		{
			return this._Archetype;
		}

		set 
		{
			this._Archetype = value;

			if(this._Archetype)
			{
				bool debugging_abilities = ActionDebugger.IsActive();
				// With the action debugger active, only limit break performers are spawned, so
				// other abilities are skipped in that mode.
				if(debugging_abilities)
				{
					// limit breaks are instantiated separately when debugging actions
					// this way we can iterate rather than having to relaunch the level
					foreach(var ability in this._Archetype.abilities)
					{
						if(ability.performerPrefab)
						{
							var limit_break = ability.performerPrefab as ArchetypeAbilityLimitBreak;
							if(limit_break)
							{
								GameObject limit_break_go = (GameObject)GameObject.Instantiate(ability.performerPrefab.gameObject);
								ArchetypeAbilityPerformer ability_performer = limit_break_go.GetComponent<ArchetypeAbilityPerformer>();
								if(ability_performer)
								{
									ability_performer.Ability = ability;
								}
								limit_break_go.transform.parent = this.transform;
							}
						}
					}
				}
				else
				{
					// Guild war and crescendo buffs are appended to this list, so the loop below
					// spawns their performers along with the archetype's own abilities.
					List<ArchetypeAbility> abilities = this._Archetype.Abilities;

					if(GuildWarController.Instance.IsValidGameMode(DungeonFlow.Instance.GameMode))
					{
						foreach(var buff in GuildWarController.Instance.GetActiveEventStaticBuffs())
						{
							GameObject guild_war_buff = (GameObject)GameObject.Instantiate(buff.gameObject);
							guild_war_buff.transform.SetParent(this.transform, false);
							var guild_ability = guild_war_buff.GetComponent<ArchetypeAbility>();
							abilities.Add(guild_ability);

							// Element buff of the relevant guild war event, or 0 when there is
							// none.
							int elementBuff = GuildWarController.Instance.GetRelevantEvent() != null ? GuildWarController.Instance.GetRelevantEvent().elementBuff : 0;

							LevelUpData passiveBuffData = Singleton<Globals>.Instance.GetLevelUpData("PassiveBuff");
							if (passiveBuffData != null)
							{
								// The int cast truncates toward zero. For example, an elementBuff
								// of 10 over a b - a span of 4 gives level 2. Without PassiveBuff
								// data the level falls back to 2.
								guild_ability.Level = (int)(elementBuff / (passiveBuffData.b - passiveBuffData.a));
							}
							else
							{
								guild_ability.Level = 2;
							}
						}
					}

					if(BattleCrescendoManager.Instance.IsValidGameMode(DungeonFlow.Instance.GameMode))
					{
						GameObject crescendo_go = (GameObject)GameObject.Instantiate(BattleCrescendoManager.Instance.CrescendoBuff.gameObject);
						crescendo_go.transform.SetParent(this.transform, false);
						var crescendo_buff = crescendo_go.GetComponent<ArchetypeAbility>();
						abilities.Add(crescendo_buff);
						this.CrescendoAbility = crescendo_buff;
						// The crescendo buff starts at level 0.
						crescendo_buff.Level = 0;
					}

					// Each ability with a performer prefab gets its own instantiated performer,
					// parented here and pointed back at its ability.
					foreach(var ability in abilities)
					{
						if(ability.performerPrefab)
						{
							GameObject resource = (GameObject)GameObject.Instantiate(ability.performerPrefab.gameObject);
							ArchetypeAbilityPerformer ability_performer = resource.GetComponent<ArchetypeAbilityPerformer>();
							if (ability_performer)
							{
								ability_performer.Ability = ability;
							}
							resource.transform.parent = this.transform;

							ArchetypeAbilityPassiveBuff passive = resource.GetComponent<ArchetypeAbilityPassiveBuff>();
							if (passive)
							{
								passive.Combatant = this;
								// Per-round buffs get DestroyOnCharge on each Charge child. Other
								// passives get DestroyOnGODestroyed targeting this combatant's
								// GameObject.
								if (passive.applyEachRound)
								{
									var effects = passive.GetComponentsInChildren<Charge>();
									foreach (var effect in effects)
									{
										effect.gameObject.AddComponent<DestroyOnCharge>();
									}
								}
								else
								{
									var effects = passive.GetComponentsInChildren<CardEffectBase>();
									foreach (var effect in effects)
									{
										var destroyer = effect.gameObject.AddComponent<DestroyOnGODestroyed>();
										destroyer.Target = this.gameObject;
									}
								}
							}

							ArchetypeAbilityPlayCard play_card = resource.GetComponent<ArchetypeAbilityPlayCard>();
							if (play_card && play_card.Card)
							{
								// Cards played by abilities are owned by this combatant, like hand
								// cards.
								play_card.Card.Owner = this;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Does nothing when no ConfigPatchManager exists. Awake calls it before building runtime
	/// state.
	/// </summary>
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantConfig>(this);
		}
	}

	/// <summary>
	/// Adds a fresh NotchCharge with an end value of 1. It then destroys the first TimeCharge found
	/// on this object, if any.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		this.ApplyConfigPatches();

		CardsWaitingToFinish = new List<Card>();

		NotchCharge = gameObject.AddComponent<NotchCharge>();
		NotchCharge.ChargeCounter.EndValue = 1.0f;
		NotchCharge.BaseEndValue = 1.0f;

		TimeCharge time_charge = this.GetComponent<TimeCharge>();
		if (time_charge)
		{
			Destroy(time_charge);
		}
	}

	/// <summary>
	/// Deck and hand setup waits until Start so that Awake on other objects has run.
	/// </summary>
	void Start()
	{
		ResetCards();
	}

	/// <summary>
	/// Tears down what this combatant owns outside its own hierarchy: the card in play, the UI
	/// object, any persistent targeting line, the loaded performer and the card UI's cards.
	/// </summary>
	void OnDestroy()
	{
		if (CardInPlay)
		{
			CardInPlay.OnOwnerDestroyed();
		}

		if (ui != null)
		{
			Destroy(ui.gameObject);
		}

		ClearTargeting();

		performerParent.Unload();

		if (this.CardUI)
		{
			this.CardUI.DestroyCards();
		}
	}

	/// <summary>
	/// Builds one permanent DefenseDown child that raises damage received from the given elements.
	/// An empty list does nothing. ResetCards calls this, so each reset adds another weakness
	/// child.
	/// </summary>
	void AddWeaknesses(List<Card.ECardElement> elements)
	{
		if (elements.Count == 0)
			return;

		GameObject go = new GameObject();
		go.AddComponent<CombatantTargeting>();

		HealthModificationScaler effect = null;

		string weaknessName = string.Empty;

		effect = go.AddComponent<DefenseDown>();
		effect.levelUpData = new LevelUpData();
		effect.levelUpData.overrides = new LevelUpData.OverrideDictionary();
		effect.permanent = true;

		effect.PercentageValue = Singleton<CardManager>.Instance.StandardWeaknessPercentage;
		// Percentage turned into a multiplier: a StandardWeaknessPercentage of 25 gives a Factor
		// of 1.25.
		effect.Factor = 1 + (effect.PercentageValue / 100.0f);
		effect.Direction = HealthModificationScaler.ModifierDirection.Receiving;

		weaknessName = "Weak: ";

		effect.ModifierTypes = new List<string>();
		effect.BuffTypes = new List<BuffType>();

		foreach (Card.ECardElement element in elements)
		{
			// Builds the object name, so [Water, Air] yields "Weak: Water Air ".
			weaknessName += element + " ";

			BuffType bt = new BuffType();
			bt.TargetType = BuffType.EBuffType.Element;
			bt.Element = element;
			effect.BuffTypes.Add(bt);
		}

		effect.UpdateModifiers();

		go.name = weaknessName;

		go.transform.parent = transform;
		// Routed through OnEffectAdded so that the elemental weakness sets and the icons update.
		OnEffectAdded(go);
	}

	/// <summary>
	/// A negative level skips the buff entirely. Otherwise each CardEffectBase under the buff,
	/// inactive ones included, is cloned as its own child, levelled, applied and registered.
	/// </summary>
	public void AddPassiveBuff(ArchetypeAbilityPassiveBuff buff, int level)
	{
		if (level >= 0)
		{
			UnityEngine.Debug.Log(string.Format("AddPassiveBuff '{0}' @ LVL {1}", buff, level));

			var effects = buff.GetComponentsInChildren<CardEffectBase>(true);
			foreach (CardEffectBase effect in effects)
			{
				GameObject effect_go = (GameObject)GameObject.Instantiate(effect.gameObject);
				effect_go.transform.parent = transform;

				CardEffectBase cloned_effect = effect_go.GetComponent<CardEffectBase>();
				if (cloned_effect)
				{
					// A CombatantAttackUp cloned from the crescendo ability is kept as
					// CrescendoBuff, so it can be reached later.
					if ((this.CrescendoAbility != null) && (buff.Ability != null) && buff.Ability.Id == this.CrescendoAbility.Id
						&& (cloned_effect as CombatantAttackUp) != null)
					{
						this.CrescendoBuff = cloned_effect as CombatantAttackUp;
					}

					cloned_effect.OnCreated(this, buff.GetComponent<CardSequencer>(), null);
					cloned_effect.Ability = buff.Ability;

					ICardLevelUp levelUp = cloned_effect as ICardLevelUp;
					if (levelUp != null)
					{
						levelUp.ComputeLevelValues(level);
					}

					// DealDamage effects are not applied to a boss-lair boss; every other effect
					// is applied.
					if (!(cloned_effect is DealDamage) || !this.IsBossLairBoss)
					{
						cloned_effect.OnApply(this.gameObject);
					}

					// A DealDamage buff that comes from a boss-lair boss is owned by that boss.
					if (cloned_effect is DealDamage && buff.Combatant != null && buff.Combatant.IsBossLairBoss)
					{
						cloned_effect.SetOwner(buff.Combatant);
					}
				}

				OnEffectAdded(effect_go);
			}
		}
	}

	/// <summary>
	/// Clones an effect prefab onto this combatant, levels it up and applies it before registering
	/// it.
	/// </summary>
	public void InstantiateEffect(GameObject prefab, int level)
	{
		GameObject go = (GameObject)GameObject.Instantiate(prefab);
		go.transform.parent = transform;

		CardEffectBase effect = go.GetComponent<CardEffectBase>();
		if (effect)
		{
			ICardLevelUp levelUp = effect as ICardLevelUp;
			if (levelUp != null)
			{
				levelUp.ComputeLevelValues(level);
			}
			effect.OnApply(this.gameObject);
		}

		OnEffectAdded(go);

		// If this effect charges in turns, make it charge for this combatant.
		TurnCharge turn_charge = go.GetComponent<TurnCharge>();
		CombatantTargeting combatant_targeting = go.GetComponent<CombatantTargeting>();
		if (turn_charge != null && combatant_targeting != null && combatant_targeting.TargetMode == Targeting.ETargetMode.Single)
		{
			turn_charge.ChargeCombatant = this;
		}
	}

	/// <summary>
	/// Builds one permanent modifier child from a PassiveBuffInfo. A debuff is a DefenseDown on
	/// received damage at the standard weakness percentage, whatever the level. A buff is a
	/// CombatantAttackUp on dealt damage at GetPercent(level); for example, 20 gives a Factor of
	/// 1.2.
	/// </summary>
	void AddPassiveBuff(PassiveBuffInfo buff_info, int level)
	{
		GameObject go = new GameObject();
		go.AddComponent<CombatantTargeting>();

		HealthModificationScaler effect = null;

		if (!buff_info.IsBuff)
		{
			effect = go.AddComponent<DefenseDown>();
			effect.levelUpData = new LevelUpData();
			effect.permanent = true;

			effect.PercentageValue = Singleton<CardManager>.Instance.StandardWeaknessPercentage;
			effect.Factor = 1 + (effect.PercentageValue / 100.0f);
			effect.Direction = HealthModificationScaler.ModifierDirection.Receiving;
		}
		else
		{
			effect = go.AddComponent<CombatantAttackUp>();
			effect.levelUpData = new LevelUpData();
			effect.permanent = true;

			effect.PercentageValue = buff_info.GetPercent(level);
			effect.Factor = 1 + (effect.PercentageValue / 100.0f);
			effect.Direction = HealthModificationScaler.ModifierDirection.Dealing;
		}

		effect.ModifierTypes = new List<string>();
		effect.ModifierTypes.AddRange(buff_info.GetModifiers());

		go.name = buff_info.ToString();
		go.transform.parent = transform;
	}

	/// <summary>
	/// Returns 0 when there is no HealthComponent.
	/// </summary>
	public float GetHealthDecimal()
	{
		HealthComponent health_component = GetComponent<HealthComponent>();

		if (health_component == null)
			return 0;

		return health_component.HealthPercent;
	}

	/// <summary>
	/// The SpeedIntro onboarding event is sent only on the first turn of a combatant that is not
	/// player controlled.
	/// </summary>
	public void NextTurn()
	{
		turn++;
		if (this.turn == 1 && !this.IsPlayerControlled())
		{
			Singleton<OnboardingManager>.Instance.SendEvent("SpeedIntro");
		}
	}

	/// <summary>
	/// An ArchetypeAbilityLimitBreak child wins, but gives a card only at level 0 or higher.
	/// Without one, only a faction 1 combatant falls back to LimitBreakCardPrefab. All other cases
	/// return null.
	/// </summary>
	public GameObject GetLimitBreakCardPrefab()
	{
		ArchetypeAbilityLimitBreak limit_break_ability = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
		if (limit_break_ability)
		{
			if (limit_break_ability.Ability.Level >= 0)
			{
				return limit_break_ability.Card.gameObject;
			}
		}
		else if (this.Faction == 1)
		{
			return LimitBreakCardPrefab;
		}

		return null;
	}

	/// <summary>
	/// Rebuilds deck and hand from scratch. Steps: choose the deck source, optionally shuffle, add
	/// weaknesses, create weapons, destroy old hand cards, size and draw the hand, then add the
	/// limit break card and totems.
	/// </summary>
	public void ResetCards()
	{
		if (this.Archetype)
		{
			// Snapshot used later by CreateLimitBreakCard.
			this.InitialArchetypeLevel = this.Archetype.Level;
		}

		// If this is player team and Onboarding is telling us not to, reset deck to prefabs
		if (this.IsPlayerControlled())
		{
			var overrideStep = OnboardingManager.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;

			if (overrideStep != null && overrideStep.GetPlayerDeck(this.Archetype).Count > 0)
			{
				_Deck = new List<GameObject>(overrideStep.GetPlayerDeck(this.Archetype));
			}
			else
			{
				_Deck = new List<GameObject>(CardPrefabs);
			}
		}
		else
		{
			// If this is a enemy combatant and Onboarding is telling us not to, reset deck to prefabs
			int enemyIndex = -1;
			// Position of this combatant among the enemies of faction 0. It stays -1 when not
			// found, and is passed to GetEnemyDeck as is.
			var enemies = Game.Instance.GetEnemies(0);
			for (int i = 0; i < enemies.Count; i++)
			{
				if (enemies[i] == this)
				{
					enemyIndex = i;
					break;
				}
			}

			var overrideStep = OnboardingManager.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;
			if (overrideStep != null && overrideStep.GetEnemyDeck(enemyIndex).Count > 0)
			{
				_Deck = new List<GameObject>(overrideStep.GetEnemyDeck(enemyIndex));
			}
			else
			{
				_Deck = new List<GameObject>(CardPrefabs);
			}
		}

		// If player and Onboarding is telling us not to, shuffle deck
		if ((this.IsPlayerControlled() && !OnboardingManager.Instance.HasCompleted("ShuffleCards"))
			|| (!this.IsPlayerControlled() && !OnboardingManager.Instance.HasCompleted("FixEnemyCardOrder")))
		{
			// do nothing
		}
		else
		{
			// Shuffle _Deck.
			var rnd = new System.Random();
			// Sorting by random keys gives a shuffled copy of the deck.
			_Deck = _Deck.OrderBy(x => rnd.Next()).ToList();
		}

		AddWeaknesses(WeakAgainstElements);

		if (UI)
		{
			UI.CreateStrengthAndWeaknessIcons();
		}

		// Runs while _Deck still holds every card, so the weapons cover cards that are about to be
		// drawn.
		CreateWeapons();

		// Removes hand cards left from an earlier reset. Destroy is deferred until the end of the
		// frame, so those objects still exist for the rest of this method.
		foreach (Transform child in transform)
		{
			if (child.GetComponent<Card>() != null)
			{
				Destroy(child.gameObject, 0.0f);
			}
		}

		// Must run before the draw loop, which uses HandSize.
		ComputeHandSize();

		// Set up the combatant's card UI
		if (this.CardUI)
		{
			CombatTeamMember member = DungeonFlow.Instance.PlayerTeam.GetMember(this);
			if (member != null)
			{
				this.CardUI.SetUpUI(member);
			}
		}

		for (int i = 0; i < HandSize; i++)
		{
			TakeCardFromDeck();
		}

		CreateLimitBreakCard();

		// Totem abilities build their totems only after the hand exists.
		ArchetypeAbilityCreateTotem[] create_totems = GetComponentsInChildren<ArchetypeAbilityCreateTotem>();
		foreach (var create_totem in create_totems)
		{
			create_totem.CreateTotem(this);
		}
	}

	/// <summary>
	/// Draws until the number of inactive non-limit-break cards reaches HandSize or the deck runs
	/// out. It re-scans the child cards before each draw.
	/// </summary>
	public void RefillHand()
	{
		while (_Deck.Count > 0)
		{
			int num_cards_in_play = 0;
			Card[] cards = GetComponentsInChildren<Card>();
			for (int i = 0; i < cards.Length; i++)
			{
				if (cards[i].CurrentState == Card.ECardState.Inactive && !cards[i].LimitBreak)
				{
					num_cards_in_play++;
				}
			}
			if (num_cards_in_play >= HandSize)
			{
				break;
			}

			TakeCardFromDeck();
		}
	}

	public int HandSize { get; set; }
	/// <summary>
	/// Examples with CardsInHand 5 and a limit break prefab: a deck of 8 gives 4, a deck of 5 gives
	/// 4, and a deck of 3 gives 3, because the slot is reserved only when the deck covers
	/// CardsInHand.
	/// </summary>
	public void ComputeHandSize()
	{
		int num_cards_in_deck = _Deck.Count;
		int cards_in_hand = Mathf.Min(num_cards_in_deck, CardsInHand);

		if (LimitBreakCardPrefab != null && num_cards_in_deck >= CardsInHand)
		{
			cards_in_hand--;
		}

		this.HandSize = cards_in_hand;
	}

	/// <summary>
	/// CreateAndSetUpCard skips level-ups for limit break cards, so they are applied here.
	/// </summary>
	public void CreateLimitBreakCard()
	{
		if (GetLimitBreakCardPrefab() != null)
		{
			GameObject go = CreateAndSetUpCard(GetLimitBreakCardPrefab());
			if (go)
			{
				LimitBreakCard = go.GetComponent<Card>();

				ArchetypeAbilityLimitBreak limit_break = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
				if (limit_break)
				{
					// The level comes from the limit break ability when one exists, otherwise from
					// the archetype snapshot; without either it keeps the level CreateAndSetUpCard
					// gave it.
					LimitBreakCard.Level = limit_break.Ability.Level;
				}
				else if (this.Archetype)
				{
					LimitBreakCard.Level = this.InitialArchetypeLevel;
				}

				foreach (ICardLevelUp levelup in LimitBreakCard.GetComponents(typeof(ICardLevelUp)))
				{
					// Charge level-ups use the archetype snapshot whenever there is an archetype;
					// every other level-up uses the card's level.
					if (levelup as Charge != null && this.Archetype)
					{
						levelup.ComputeLevelValues(this.InitialArchetypeLevel);
					}
					else
					{
						levelup.ComputeLevelValues(LimitBreakCard.Level);
					}
				}

				if (this.CardUI)
				{
					this.CardUI.CreateCard(LimitBreakCard, true);
				}
			}
		}
	}

	/// <summary>
	/// Maps each card's weapon prefab to the instance created for it, which may be an archetype
	/// replacement. It is null until CreateWeapons runs.
	/// </summary>
	Dictionary<GameObject, GameObject> WeaponDictionary;

	/// <summary>
	/// A null prefab returns null silently. A prefab missing from the map is logged and also
	/// returns null.
	/// </summary>
	public GameObject GetWeapon(GameObject prefab)
	{
		if (prefab)
		{
			if (WeaponDictionary.ContainsKey(prefab))
			{
				return WeaponDictionary[prefab];
			}

			Debug.LogError(string.Format("Weapon prefab {0} not found for {1} :/", prefab, this));
		}

		return null;
	}

	/// <summary>
	/// Gathers the distinct weapon prefabs referenced by deck cards, the limit break card and
	/// ability-played cards. It instantiates one weapon per prefab and hands the attachers to the
	/// Performer grouped by WeaponType.
	/// </summary>
	public void CreateWeapons()
	{
		var prefabs = new HashSet<GameObject>();
		foreach (GameObject prefab in this._Deck)
		{
			if (prefab == null)
				continue;

			Card card = prefab.GetComponent<Card>();
			if (card && card.onDemandWeaponPrefab.GetReference())
			{
				prefabs.Add(card.onDemandWeaponPrefab.GetReference());
			}
		}

		if (this.GetLimitBreakCardPrefab())
		{
			Card card = this.GetLimitBreakCardPrefab().GetComponent<Card>();
			if (card && card.onDemandWeaponPrefab.GetReference())
			{
				prefabs.Add(card.onDemandWeaponPrefab.GetReference());
			}
		}

		ArchetypeAbilityPlayCard[] cards2 = GetComponentsInChildren<ArchetypeAbilityPlayCard>();
		foreach (ArchetypeAbilityPlayCard ability in cards2)
		{
			if (ability.Card && ability.Card.onDemandWeaponPrefab.GetReference())
			{
				prefabs.Add(ability.Card.onDemandWeaponPrefab.GetReference());
			}
		}

		WeaponDictionary = new Dictionary<GameObject, GameObject>();
		foreach (GameObject prefab in prefabs)
		{
			GameObject replacement_prefab = prefab;

			if (this.Archetype)
			{
				// With an archetype, the replacement prefab and its scale are used. The scale is
				// set on the prefab's attacher before Instantiate, so the instance copies it.
				replacement_prefab = this.Archetype.GetReplacementWeapon(prefab);

				WeaponAttacher attacher = replacement_prefab.GetComponent<WeaponAttacher>();
				if (attacher)
				{
					attacher.ScaleModifier = this.Archetype.GetWeaponScale(prefab);
				}
			}

			WeaponDictionary.Add(prefab, (GameObject)Instantiate(replacement_prefab));
		}

		var attachers = new Dictionary<WeaponClass, List<WeaponAttacher>>();

		foreach (GameObject key in WeaponDictionary.Keys)
		{
			WeaponAttacher attacher = WeaponDictionary[key].GetComponent<WeaponAttacher>();

			if (attacher)
			{
				if (attachers.ContainsKey(attacher.WeaponType))
				{
					attachers[attacher.WeaponType].Add(attacher);
				}
				else
				{
					var newList = new List<WeaponAttacher>();
					newList.Add(attacher);

					attachers[attacher.WeaponType] = newList;
				}
			}
		}

		Performer.AttachWeapons(attachers);
	}

	/// <summary>
	/// Logs the deck, the hand (Inactive cards) and the played cards, for faction 0 only. Title is
	/// joined directly to "Deck:".
	/// </summary>
	public void PrintCardState(string title)
	{
		if (Faction == 0)
		{
			string s = title + "\n";
			s += Title + "Deck:\n";
			for (int i = 0; i < _Deck.Count; i++)
			{
				s += string.Format("({0}) {1}  ", i, _Deck[i].GetComponent<Card>().Title);
			}

			s += "\n";
			s += "Hand:\n";

			List<Card> cards = new List<Card>(GetComponentsInChildren<Card>());
			cards.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);
			for (int i = 0; i < cards.Count; i++)
			{
				s += string.Format("({0}) {1}  ", i, cards[i].GetComponent<Card>().Title);
			}

			s += "\n";
			s += "Played:\n";

			List<Card> played = new List<Card>(GetComponentsInChildren<Card>());
			played.RemoveAll(x => x.CurrentState == Card.ECardState.Inactive);
			for (int i = 0; i < played.Count; i++)
			{
				s += string.Format("({0}) {1}  ", i, played[i].GetComponent<Card>().Title);
			}

			Debug.Log(s);
		}
	}

	/// <summary>
	/// Draws a random index, or index 0 while onboarding keeps a set order. The prefab leaves the
	/// deck, and the new card is registered with the card UI. An empty deck only logs an error.
	/// </summary>
	public void TakeCardFromDeck()
	{
		if (_Deck.Count > 0)
		{
			int i = UnityEngine.Random.Range(0, _Deck.Count);

			// ONBOARDING OVERRIDE
			// If player and Onboarding is telling us not to, reset index
			if ((this.IsPlayerControlled() && !OnboardingManager.Instance.HasCompleted("ShuffleCards"))
				|| (!this.IsPlayerControlled() && !OnboardingManager.Instance.HasCompleted("FixEnemyCardOrder")))
			{
				i = 0;
			}

			GameObject prefab = _Deck[i];
			_Deck.RemoveAt(i);

			GameObject go = CreateAndSetUpCard(prefab);

			if (this.CardUI && go != null)
			{
				Card card = go.GetComponent<Card>();
				if (card)
				{
					// Onboarding override can set specific levels, so we don't want Archetype to stomp that over
					if (this.IsPlayerControlled())
					{
						var overrideStep = OnboardingManager.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;

						// Under a player deck override, the drawn card takes its level from the
						// CardPrefabs entry with the same Id; the last matching entry wins.
						if (overrideStep != null && overrideStep.GetPlayerDeck(this.Archetype).Count > 0 && go)
						{
							foreach (var card_prefab in this.CardPrefabs)
							{
								var prefab_card = card_prefab.GetComponent<Card>();
								if (prefab_card && prefab_card.Id == card.Id)
								{
									card.Level = prefab_card.Level;
								}
							}
						}
					}

					this.CardUI.CreateCard(card, true);
				}
			}
		}
		else
		{
			Debug.LogError("Deck is empty - how'd that happen?!");
		}
	}

	public void ReturnInPlayCardToHand()
	{
		// Limit break cards are never returned to the hand.
		if (this.CardInPlay && !this.CardInPlay.LimitBreak)
		{
			if (this.Performer)
			{
				this.Performer.SheatheAllWeapons(WeaponClass.Shield);
				this.Performer.TerminateAction(0.5f);
			}

			// Ability cards are only destroyed, never recreated in the hand.
			if (!this.CardInPlay.AbilityCard)
			{
				bool was_perked = false;
				PerkActivator perk_check = this.CardInPlay.GetComponent<PerkActivator>();
				if (perk_check)
				{
					was_perked = perk_check.PerkedUp;
				}

				// Playing the card put its prefab back in the deck, so that entry is pulled out
				// before the card returns to the hand. Only the last deck entry equal to the prefab
				// is removed.
				for (int i = _Deck.Count - 1; i >= 0; --i)
				{
					if (_Deck[i] == this.CardInPlay.Prefab)
					{
						_Deck.RemoveAt(i);
						break;
					}
				}

				GameObject card_go = this.CreateAndSetUpCard(this.CardInPlay.Prefab);

				// Notches already charged are kept as a credit on the new card. Earlier
				// ChargeCredit speed-ups count too, so credits add up. For example, 2 charged
				// notches plus an old credit of -1 DirectedNotches gives 3, stored as -3 below.
				int charge_credit = (int)this.NotchCharge.ChargeCounter.CurrentValue;
				var speed_ups = this.CardInPlay.GetComponentsInChildren<CardSpeedUp>();
				foreach (var speed_up in speed_ups)
				{
					if (speed_up.gameObject.name == "ChargeCredit")
					{
						charge_credit += -speed_up.DirectedNotches;
					}
				}

				// Speed-ups that the old card's perk spawned are finished and destroyed, so they
				// do not outlive the card.
				if (was_perked && this.CardInPlay && this.CardInPlay.Sequencer)
				{
					var effects = this.CardInPlay.Sequencer.GetSpawnedEffects();
					for (var i = effects.Count - 1; i >= 0; --i)
					{
						var effect = effects[i];
						if (effect != null)
						{
							var perk = effect.GetComponent<Perk>();
							if (perk)
							{
								var perk_damage_up = effect.GetComponent<CombatantSpeedUp>();
								if (perk_damage_up)
								{
									perk_damage_up.OnFinished();
									GameObject.Destroy(perk_damage_up.gameObject);
								}
							}
						}
					}
				}

				Card card = card_go.GetComponent<Card>();
				if (card)
				{
					if (charge_credit != 0)
					{
						GameObject charge_credit_go = new GameObject("ChargeCredit");
						var charge_credit_targeting = charge_credit_go.AddComponent<CardTargeting>();
						var charge_credit_speedup = charge_credit_go.AddComponent<CardSpeedUp>();
						charge_credit_speedup.UseNotches = true;
						charge_credit_speedup.DirectedNotches = -charge_credit;
						charge_credit_speedup.permanent = true;

						charge_credit_go.transform.SetParent(card_go.transform);
						card.OnEffectAdded(charge_credit_go);
					}

					if (this.CardUI && card_go != null)
					{
						this.CardUI.CreateCard(card);
					}
				}

				// The new card is forced into the perked state if the returned card had been
				// perked.
				if (was_perked)
				{
					perk_check = card_go.GetComponent<PerkActivator>();
					if (perk_check)
					{
						perk_check.ForcePerk();
					}
				}
			}

			// First destroy the card old card.
			Destroy(this.CardInPlay.gameObject, 0.0f);
			this.CardInPlay = null;
		}
	}

	/// <summary>
	/// Instantiates a card and wires it to this combatant, the only path by which cards are created
	/// here. A null prefab is logged and returns null.
	/// </summary>
	public GameObject CreateAndSetUpCard(GameObject prefab)
	{
		if (prefab == null)
		{
			Debug.LogError(this.name + " has a null card in their card list.");
			return null;
		}

		GameObject card_go = (GameObject)GameObject.Instantiate(prefab);
		card_go.GetComponent<Card>().onDemandWeaponPrefab.SetReference(prefab.GetComponent<Card>().onDemandWeaponPrefab.GetReference());

		// Before the FirstDungeon onboarding step is done, PreventCharging and Interrupt children
		// are removed from the card, inactive ones included.
		if (!OnboardingManager.Instance.HasCompleted("FirstDungeon"))
		{
			foreach (var charge in card_go.GetComponentsInChildren<PreventCharging>(true))
			{
				Destroy(charge.gameObject);
			}

			foreach (var interrupt in card_go.GetComponentsInChildren<Interrupt>(true))
			{
				Destroy(interrupt.gameObject);
			}
		}

		Card card = card_go.GetComponent<Card>();
		if (card)
		{
			card.Prefab = prefab;
			card.Owner = this;
			card.ParentEffectTarget = this;

			// An NPCLevel component overrides the card's level before level values are computed.
			if (this.GetComponent<NPCLevel>() != null)
			{
				card.Level = this.GetComponent<NPCLevel>().Level;
			}

			if (!card.LimitBreak)
			{
				foreach (ICardLevelUp levelup in card.GetComponents(typeof(ICardLevelUp)))
				{
					levelup.ComputeLevelValues(card.Level);
				}
			}
		}

		PerkActivator perk_check = card_go.GetComponent<PerkActivator>();
		if (perk_check)
		{
			IModifyPlayerCapabilities validationStep = OnboardingManager.Instance.GetStep(typeof(IModifyPlayerCapabilities)) as IModifyPlayerCapabilities;

			// Perking is attempted unless an onboarding step forbids it; OnPerk fires only if the
			// perk took.
			if (validationStep == null || validationStep.CanPerk())
			{
				perk_check.PerkUp();

				if (perk_check.PerkedUp && card.Sequencer)
				{
					card.Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnPerk);
				}
			}
		}

		if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.BossLair)
		{
			if (this.Faction == 0) //player
			{
				float percentageModifier = BossLairManager.Instance.GetDamageModifier(card.Id);
				// A BossLair modifier above 100 adds a damage buff for the card's type, for
				// example 150. Values of 100 or below add nothing.
				if (percentageModifier > 100)
				{
					GameObject damageModifierGo = (GameObject)GameObject.Instantiate(BossLairManager.Instance.weaknessBuffTemplate.gameObject);
					damageModifierGo.transform.parent = card_go.transform;

					var buff = damageModifierGo.GetComponent<CardStatsModifier>();
					buff.PercentageValue = percentageModifier;
					BuffType bt = new BuffType();
					bt.TargetType = BuffType.EBuffType.CardType;
					bt.CardType = card.CardType;
					buff.UpdateModifiers(new List<BuffType>() { bt } );
					buff.Init();

					card.OnEffectAdded(damageModifierGo);
				}
			}
			else if (this.Faction == 1 && BossLairManager.Instance.IsBossCombatant(this)) //boss
			{
				// Boss cards in BossLair take the boss combat level.
				card.Level = BossLairManager.Instance.BossCombatLevel;
			}
		}

		card_go.transform.parent = transform;

		// Each direct child with a Targeting component is switched on and straight back off, so
		// Unity runs its activation callbacks once and leaves it inactive.
		foreach (Transform child in card_go.transform)
		{
			if (child.GetComponent<Targeting>() != null)
			{
				child.gameObject.SetActive(true);
				child.gameObject.SetActive(false);
			}
		}

		CardEffectBase[] effects = card_go.GetComponentsInChildren<CardEffectBase>(true);
		foreach (CardEffectBase effect in effects)
		{
			effect.OnCreated(this, card_go.GetComponent<CardSequencer>(), null);
		}

		List<CombatantTargeting> combatant_targeting = card.GetEffectsToCast<CombatantTargeting>();
		foreach (CombatantTargeting comtar in combatant_targeting)
		{
			comtar.Caster = this;
		}

		return card_go;
	}

	/// <summary>
	/// Only positive counts are adjusted, and the result is floored at 0. For example, 3 notches
	/// with modifiers summing to -5 gives 0, while 0 stays 0 whatever the modifiers.
	/// </summary>
	public int GetModifiedNotches(int charge_notches, Card card)
	{
		if (charge_notches > 0)
		{
			List<TurnSpeedModifier> modifiers = card.GetActiveEffectsOfType<TurnSpeedModifier>(true);
			charge_notches += TurnSpeedModifier.GetCombinedNotches(modifiers);
			charge_notches = Mathf.Max(0, charge_notches);
		}

		return charge_notches;
	}

	public void UseCard(Card c)
	{
		this.UseCard(c, true);
	}

	public void UseCard(Card c, bool allow_discard)
	{
		// While bamboozled, a single-target enemy card is retargeted to a random enemy.
		var bamboozles = this.GetActiveEffectsOfType<Bamboozle>(false);
		if (bamboozles.Count > 0)
		{
			var primary_effect = c.GetPrimaryEffect();
			if (primary_effect && primary_effect.TargetMode == Targeting.ETargetMode.Single && primary_effect.TargetFaction == Targeting.ETargetFaction.Enemy)
			{
				var enemies = Game.Instance.GetEnemies(this.Faction);
				if (enemies.Count > 0)
				{
					this.TargetCombatant = enemies[UnityEngine.Random.Range(0, enemies.Count)];
				}
			}
		}

		if (this.IsPlayerControlled())
		{
			if (c.LimitBreak)
			{
				Singleton<OnboardingManager>.Instance.SendEvent("TraitCardPlayed");
			}
			else
			{
				Singleton<OnboardingManager>.Instance.SendEvent("CardPlayed");
				Analytics.OnHeroCastCard(this.Archetype, c);
			}
		}

		// Set before OnCast so that effects and GetActiveLimitBreak see this card as in play.
		this.CardInPlay = c;

		if (this.Performer)
		{
			ActionBase action = c.GetComponent<ActionBase>();
			if (action)
			{
				c.ActionInstance = action;
				c.ActionInstance.Card = c;
			}
		}

		List<Targeting> targeters = c.GetEffectsToCast<Targeting>();
		foreach (Targeting targeter in targeters)
		{
			Component[] cardLevels = targeter.GetComponents(typeof(ICardLevelUp));

			foreach (Component component in cardLevels)
			{
				ICardLevelUp levelUp = component as ICardLevelUp;
				if (levelUp != null)
				{
					levelUp.ComputeLevelValues(c.Level);
				}
			}
		}

		c.OnCast();

		if (this.NotchCharge)
		{
			// Restarts the combatant's charge from zero with this card's modified notch count. The
			// action debugger caps it at 1.
			this.NotchCharge.Value = 0;
			int notches = this.GetModifiedNotches(c.GetChargeNotches(), c);
			if (ActionDebugger.IsActive() && notches > 1)
			{
				notches = 1;
			}
			this.NotchCharge.ChargeCounter.EndValue = notches;
			this.NotchCharge.BaseEndValue = notches;
		}

		Game.Instance.gameObject.SendMessage("OnCombatantPlayed", this);

		if (ui != null)
		{
			ui.SetCardInPlay(c);
		}

		// Notify the card usage observers.
		var content = GetComponentsInChildren<Card>();
		foreach (var item in content)
		{
			// GetActiveLimitBreak does not depend on the loop item. If a limit break is active,
			// including this card when it is one, no card gains usage charge.
			Card limit_break = this.GetActiveLimitBreak();
			if (limit_break)
			{
				break;
			}

			CardUsageCharge usage = item.GetComponent<CardUsageCharge>();
			if (usage != null)
			{
				usage.AddCharge(1);
			}
		}

		Tags tags = c.GetComponent<Tags>();
		if (tags)
		{
			List<GameObject> active_effects = GetActiveEffects();
			for (int i = 0; i < active_effects.Count; ++i)
			{
				CardUsageCharge usage = active_effects[i].GetComponent<CardUsageCharge>();
				if (usage)
				{
					usage.OnCardUsed(tags.Names);
				}
			}
		}

		// Discarding returns the prefab to the deck, or makes a fresh limit break card, while the
		// played card stays in play.
		if (allow_discard)
		{
			this.DiscardCard(c);
		}

		foreach (Targeting targeter in targeters)
		{
			CardEffectBase effect = targeter.GetComponent<CardEffectBase>();
			if (effect)
			{
				effect.OnCardUsed();
			}
		}

		List<ActivateOnCardUsed> action_list = c.GetActiveEffectsOfType<ActivateOnCardUsed>(true);
		foreach (ActivateOnCardUsed a in action_list)
		{
			a.OnCardUsed();
		}
	}

	/// <summary>
	/// Tries to perk every card that is not yet perked. Card buttons are told only when the perk
	/// succeeded.
	/// </summary>
	public void DoPerkStuff()
	{
		List<PerkActivator> perkActivators = new List<PerkActivator>(this.GetComponentsInChildren<PerkActivator>());

		foreach (PerkActivator pa in perkActivators)
		{
			if (pa.PerkedUp)
			{
				// Don't Cast
				continue;
			}

			pa.PerkUp();

			if (pa.GetComponent<Card>().CardButton != null && pa.PerkedUp)
			{
				pa.GetComponent<Card>().CardButton.OnCardPerkedUp();
			}
		}
	}

	/// <summary>
	/// Does not destroy the card object; callers destroy it or keep it in play. A limit break card
	/// is replaced with a new one instead of going back to the deck.
	/// </summary>
	public void DiscardCard(Card c)
	{
		if (this.CardUI)
		{
			this.CardUI.RemoveCard(c);
		}

		if (c.LimitBreak)
		{
			CreateLimitBreakCard();
		}
		else
		{
			_Deck.Add(c.Prefab);
		}
	}

	public void PerformCardAction()
	{
		if (CardInPlay)
		{
			CardInPlay.PerformCardAction();

			// Player combatants brag only about non-limit-break cards. Other team members brag
			// about any card.
			if (IsPlayerControlled())
			{
				if (!CardInPlay.LimitBreak)
				{
					BragManager.Instance.OnCardUsed(CardInPlay);
				}
			}
			else
			{
				CombatTeamMember member = DungeonFlow.Instance.PlayerTeam.GetMember(this);
				if (member != null)
				{
					BragManager.Instance.OnCardUsed(CardInPlay);
				}
			}
		}
	}

	public bool LastCardPlayedWasLimitBreak { get; set; }

	/// <summary>
	/// Accepts only the card in play. The card moves to the waiting list, freeing CardInPlay for
	/// the next turn.
	/// </summary>
	public void WaitForCardToFinish(Card card)
	{
		if (card != CardInPlay)
		{
			Debug.LogError("Card asked to wait for finished but isnt in play!");
		}
		else
		{
			CardInPlay = null;
			CardsWaitingToFinish.Add(card);
			foreach (var c in Game.Instance.Combatants)
			{
				c.UI.SetTrigger("Show");
			}

			LastCardPlayedWasLimitBreak = card.LimitBreak;
			// LimitBreakCard at this point is the fresh card DiscardCard created, so its charge
			// starts from zero.
			if (card.LimitBreak && this.LimitBreakCard)
			{
				var charge = this.LimitBreakCard.GetComponent<Charge>();
				if (charge)
				{
					charge.Value = 0;
				}
			}
		}
	}

	/// <summary>
	/// Each frame: swap in the rebuilt weakness set, prune finished cards, report readiness, update
	/// UI text and turn info, refresh card visuals, and recycle a fully disabled hand.
	/// </summary>
	protected override void Update()
	{
		base.Update();

		// The rebuilt weakness set from OnEffectAdded or OnEffectRemoved takes effect one frame
		// later.
		if (this.NewAppliedElementalWeaknesses != null)
		{
			this.AppliedElementalWeaknesses = this.NewAppliedElementalWeaknesses;
			this.NewAppliedElementalWeaknesses = null;
		}

		for (int i = CardsWaitingToFinish.Count - 1; i >= 0; --i)
		{
			// Unity's null comparison is true for destroyed objects, so finished cards drop out
			// here.
			if (CardsWaitingToFinish[i] == null)
			{
				CardsWaitingToFinish.RemoveAt(i);
			}
		}

		// While Game counts this combatant as acting, it reports ready once its card is no longer
		// active and no transformation is running.
		if (Game.Instance.IsCombatantPerformingAction(this))
		{
			bool still_active = false;

			if (CardInPlay)
			{
				if (CardInPlay.IsActive())
				{
					still_active = true;
				}
				else
				{
					Debug.Log(CardInPlay.name + " : " + CardInPlay.CurrentState);
				}
			}
			else if (Performer.IsTransforming())
			{
				// still wait our turn off when a form change is in progress
				still_active = true;
			}

			if (!still_active)
			{
				Game.Instance.gameObject.SendMessage("OnCombatantReady", this);

				if (UI)
				{
					UI.SetCardInPlay(null);
				}
			}
		}

		if (CardInPlay == null)
		{
			string s = string.Empty;
			// Cycles 0 to 3 dots every two seconds. For example, 1.7 s gives (int)3.4 % 4 = 3
			// dots.
			int num_dots = (int)(Time.timeSinceLevelLoad * 2) % 4;
			for (int i = 0; i < num_dots; i++)
			{
				s += ".";
			}

			if (UI)
			{
				UI.SetCardInPlay(null);
				var charges = this.GetActiveEffectsOfType<PreventCharging>(false);
				// A freeze's own text replaces "thinking" when present.
				if (charges.Count > 0 && charges[0].Text != string.Empty)
				{
					UI.ActionText.text = charges[0].Text.Localise() + s;
				}
				else
				{
					UI.ActionText.text = "HUD_THINKING".Localise() + s;
				}
			}
		}

		// create a turn info if our player is ready to cast a card
		if (IsPlayerControlled())
		{
			// The turn info is added once while the player is ready to play a card, and removed
			// when that stops.
			if (Game.Instance.IsCombatantReadyToPlayCard(this))
			{
				if (PlayerTurnInfo == null)
				{
					PlayerTurnInfo = Game.Instance.InfoPanel.AddPlayerTurnInfo(this);
				}
			}
			else if (PlayerTurnInfo != null)
			{
				Game.Instance.InfoPanel.RemoveItem(PlayerTurnInfo);
			}
		}

		if (this.RefreshCardValues)
		{
			Card[] cards = GetComponentsInChildren<Card>();
			// Refresh card appearances
			foreach (var card in cards)
			{
				if (card.CardButton)
				{
					card.CardButton.UpdateAppearance(true, false);
				}
			}

			this.RefreshCardValues = false;
		}

		// Perform discard if needed
		if (Game.Instance.IsCombatantReadyToPlayCard(this))
		{
			// Limit break cards are left out of both counts. With none but limit breaks in hand,
			// both counts are 0, so the loop below runs but discards nothing.
			Card[] cards = GetComponentsInChildren<Card>();
			int num_cards_disabled = 0;
			int num_cards_can_be_disabled = 0;
			for (int c = 0; c < cards.Length; c++)
			{
				var disableableCards = cards[c].GetActiveEffectsOfType<DisableCard>();
				if (disableableCards.Count > 0 && !cards[c].LimitBreak)
				{
					num_cards_disabled++;
				}

				if (!cards[c].LimitBreak)
				{
					num_cards_can_be_disabled++;
				}
			}

			// When every non-limit-break card is disabled, the whole hand goes back to the deck
			// and is destroyed so it can be redrawn. Limit breaks are left out of both counts.
			if (num_cards_disabled >= num_cards_can_be_disabled)
			{
				for (int c = 0; c < cards.Length; c++)
				{
					if (!cards[c].LimitBreak)
					{
						this.DiscardCard(cards[c]);
						GameObject.Destroy(cards[c].gameObject);
					}
				}
			}
		}
	}

	public void SetPlayerTurnInfoVisible(bool visible)
	{
		if (PlayerTurnInfo != null)
		{
			Game.Instance.InfoPanel.SetItemVisible(PlayerTurnInfo, visible);
		}
	}

	/// <summary>
	/// True only for a player team member with AutoPlay off. AI and auto-played members count as
	/// not player controlled.
	/// </summary>
	public bool IsPlayerControlled()
	{
		CombatTeamMember member = DungeonFlow.Instance.PlayerTeam.GetMember(this);

		// If member is local, return true
		if (member != null && !member.AutoPlay)
			return true;

		return false;
	}

	/// <summary>
	/// The most recent line made by IndicateWhoYouAreTargeting.
	/// </summary>
	TargetingLine targetingLine;

	/// <summary>
	/// Pending weakness set built on effect changes; Update swaps it into
	/// AppliedElementalWeaknesses.
	/// </summary>
	HashSet<Card.ECardElement> NewAppliedElementalWeaknesses;

	bool _Dodging = false;

	/// <summary>
	/// Only lines marked ShowForever are faded; others are left alone.
	/// </summary>
	public void ClearTargeting()
	{
		if (targetingLine != null && targetingLine.ShowForever)
		{
			targetingLine.FadeOut(0, 0);
		}
	}

	/// <summary>
	/// Replaces any persistent targeting line with a new one from this performer. Targets come from
	/// the preview card, or the card in play, and fall back to TargetCombatant.
	/// </summary>
	public void IndicateWhoYouAreTargeting(bool forever, Card preview_card)
	{
		if (targetingLine != null && targetingLine.ShowForever)
		{
			targetingLine.FadeOut(0, 0);
		}

		bool is_card_preview = (preview_card != null);
		var bamboozles = this.GetActiveEffectsOfType<Bamboozle>(false);
		bool is_bamboozled = bamboozles.Count > 0;

		if (TargetCombatant && TargetCombatant.Performer && Performer)
		{
			// With no preview card, the card in play is shown and is_card_preview stays false.
			if (preview_card == null && CardInPlay)
			{
				preview_card = CardInPlay;
			}

			GameObject go = (GameObject)Instantiate(Game.Instance.TargetingLinePrefab);
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;
			go.transform.position = Performer.transform.position;

			targetingLine = go.GetComponent<TargetingLine>();

			if (targetingLine)
			{
				// Targeting itself shows only a reticule.
				targetingLine.JustReticule = (TargetCombatant.Performer == Performer);

				if (preview_card)
				{
					List<CombatantTargeting> combatant_targeting = preview_card.GetEffectsToCast<CombatantTargeting>();

					var primary_effect = preview_card.GetPrimaryEffect();
					if (combatant_targeting.Count > 0 && primary_effect)
					{
						foreach (CombatantTargeting comtar in combatant_targeting)
						{
							comtar.Caster = this;
						}

						// Cached targets, when present, are preferred over a fresh target query.
						var target_results = primary_effect.GetCachedTargets() != null ? primary_effect.GetCachedTargets() :
							primary_effect.GetCombatantTargets();
						var combatant_target_list = new List<GameObject>();
						combatant_target_list.AddRange(target_results);

						targetingLine.RandomTarget = false;

						if (is_card_preview)
						{
							// if bamboozled on a preview, any random effect should indicate a valid random target
							if (primary_effect.IsRandom() || is_bamboozled)
							{
								// A single resolved random target grows to that target's whole
								// faction and is flagged random. For example, one enemy out of
								// three shows all three.
								if (combatant_target_list.Count == 1)
								{
									targetingLine.RandomTarget = true;

									var target_combatant = combatant_target_list[0].GetComponent<Combatant>();
									if (target_combatant)
									{
										var same_faction_list = Game.Instance.GetAllies(target_combatant.Faction);
										foreach (var same_faction_combatant in same_faction_list)
										{
											if (same_faction_combatant != target_combatant)
											{
												combatant_target_list.Add(same_faction_combatant.gameObject);
											}
										}
									}
								}
							}
						}

						// Only living combatants are added as main targets.
						foreach (GameObject target in combatant_target_list)
						{
							if (target)
							{
								Combatant c = target.GetComponent<Combatant>();
								HealthComponent hc = target.GetComponent<HealthComponent>();
								if (c && hc && hc.IsAlive())
								{
									targetingLine.AddTarget(c);
								}
							}
						}

						// Targeting entries after the first that use Splash mode add their targets
						// as secondary ones, with no health check.
						for (int i = 1; i < combatant_targeting.Count; ++i)
						{
							CombatantTargeting comtar = combatant_targeting[i];
							if (comtar.TargetMode == Targeting.ETargetMode.Splash)
							{
								var splash_targets = comtar.GetCachedTargets() != null ? comtar.GetCachedTargets() : comtar.GetCombatantTargets();

								foreach (GameObject target in splash_targets)
								{
									if (target)
									{
										Combatant c = target.GetComponent<Combatant>();
										if (c)
										{
											targetingLine.AddTarget(c, true);
										}
									}
								}
							}
						}
					}

					if (!targetingLine.HasTarget())
					{
						targetingLine.AddTarget(TargetCombatant);
					}
				}

				targetingLine.ShowForever = forever;
				// The colour is friendly when the target shares this faction, and enemy colour
				// otherwise.
				targetingLine.BaseTargetColor = this.Faction == TargetCombatant.Faction ? targetingLine.FriendlyTargetColor : targetingLine.EnemyTargetColor;
			}
		}
	}

	/// <summary>
	/// Destroys the visual shield if any, and always clears the reference.
	/// </summary>
	public void ShutdownShieldEffect()
	{
		if (CurrentShield)
		{
			CurrentShield.DestroyShield();
		}
		CurrentShield = null;
	}

	/// <summary>
	/// Keeps combatant state in step with a newly attached effect object. A new shield replaces the
	/// old one, taunts alert enemy performers, speed modifiers change the charge end, freezes
	/// replace the previous freeze, and max-health effects are re-summed.
	/// </summary>
	public override void OnEffectAdded(GameObject effect)
	{
		base.OnEffectAdded(effect);

		Shield new_shield = effect.GetComponent<Shield>();
		if (new_shield)
		{
			if (this.CurrentShield)
			{
				this.CurrentShield.DestroyShield();
			}

			this.CurrentShield = new_shield;
		}

		Taunt taunt = effect.GetComponent<Taunt>();
		if (taunt)
		{
			List<Combatant> enemies = Game.Instance.GetEnemies(Faction);
			foreach (Combatant enemy in enemies)
			{
				if (enemy.Performer)
				{
					enemy.Performer.OnTauntStateChange();
				}
			}
		}

		TurnSpeedModifier turn_multiplier = effect.GetComponent<TurnSpeedModifier>();
		if (turn_multiplier)
		{
			UpdateSpeedModification();
		}

		PreventCharging charge = effect.GetComponent<PreventCharging>();
		if (charge)
		{
			if (FrozenCharge)
			{
				PreventCharging freeze = FrozenCharge.GetComponent<PreventCharging>();
				if (freeze)
				{
					freeze.RemoveFreeze();
				}
			}
			FrozenCharge = charge.GetComponent<NotchCharge>();
			if (UI && UI.ActionText)
			{
				UI.ActionText.text = Singleton<LocalisationManager>.Instance.GetLocalisedText(charge.Text);
			}
		}

		ModifyMaxHealth modifiedHealth = effect.GetComponent<ModifyMaxHealth>();
		if (modifiedHealth)
		{
			var max_healths = GetActiveEffectsOfType<ModifyMaxHealth>(false);

			// Sums every active max-health effect. For example, +20 flat and +10% on MaxHealth 200
			// gives 20 + round(200 * 10 * 0.01) = 40 as the offset.
			int healthOffset = 0;
			int percentageOffset = 0;

			foreach (var maxHealth in max_healths)
			{
				healthOffset += maxHealth.GetDirectedAmount();
				percentageOffset += maxHealth.GetDirectedPercent();
			}

			HealthComponent health = GetComponent<HealthComponent>();
			if (health)
			{
				if (percentageOffset != 0)
				{
					healthOffset += (int)Mathf.Round(health.MaxHealth * percentageOffset * 0.01f);
				}

				health.MaxHealthOffset = healthOffset;

				// An instant flat effect also changes current health by its amount at once.
				if (modifiedHealth.Mode == ModifyMaxHealth.EMode.Instant && !modifiedHealth.UsePercentageValue)
				{
					health.RawModifyHealth(modifiedHealth.Amount);
				}
			}

		}

		CardEffectBase[] effects = effect.GetComponents<CardEffectBase>();
		foreach (CardEffectBase baseEffect in effects)
		{
			if (this.Performer)
			{
				if (baseEffect.UseCustomIdle)
				{
					this.Performer.RefreshCustomIdle();
				}

				if (baseEffect.CustomMaterial)
				{
					this.Performer.RefreshCustomMaterial();
				}

				PreventCharging charging = baseEffect as PreventCharging;
				if (charging)
				{
					this.Performer.RefreshCustomIdle();
				}
			}
		}

		DefenseDown defense = effect.GetComponent<DefenseDown>();
		// Weakness icons are rebuilt and flashed only during a round.
		if (defense && this.UI && Game.Instance.GameManager.IsPlayingRound())
		{
			this.UI.CreateStrengthAndWeaknessIcons();
			this.UI.StrengthsAndWeaknessesFader.Show(0.25f, 1, 0.25f);
		}

		// The direct add lets callers in the same frame see the new element. The full rebuild
		// below takes over on the next Update.
		if (defense)
		{
			foreach (var buff in defense.BuffTypes)
			{
				if (buff.IsElement())
				{
					this.AppliedElementalWeaknesses.Add(buff.Element);
				}
			}

			this.NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
			List<DefenseDown> weaknesses = this.GetActiveEffectsOfType<DefenseDown>(true);
			foreach (var weakness in weaknesses)
			{
				foreach (var buff in weakness.BuffTypes)
				{
					if (buff.IsElement())
					{
						this.NewAppliedElementalWeaknesses.Add(buff.Element);
					}
				}
			}
		}

		// UpdateBuffs changes OnCost, which effects shield based damage bonuses
		var scaler = effect.GetComponent<HealthModificationScaler>();
		if (scaler && scaler.UseCurrentShieldValue && scaler.Card)
		{
			scaler.Card.UpdateBuffs();
		}

		// Forces card buttons to redraw on the next Update.
		this.RefreshCardValues = true;
	}

	/// <summary>
	/// Mirrors OnEffectAdded for removal. The shield is cleared only if it is the current one, the
	/// freeze is dropped and the charge text restored, the max-health offset is re-summed with no
	/// instant health change, and the weakness set is rebuilt.
	/// </summary>
	public override void OnEffectRemoved(CardEffectBase effect)
	{
		base.OnEffectRemoved(effect);

		Shield shield = effect.GetComponent<Shield>();
		if (shield && this.CurrentShield == shield)
		{
			this.CurrentShield = null;
		}

		TurnSpeedModifier turn_multiplier = effect.GetComponent<TurnSpeedModifier>();
		if (turn_multiplier)
		{
			UpdateSpeedModification();
		}

		PreventCharging charge = effect.GetComponent<PreventCharging>();
		if (charge)
		{
			FrozenCharge = null;
			if (UI && UI.ActionText)
			{
				UI.SetCardInPlay(CardInPlay);
			}
		}

		ModifyMaxHealth modifiedHealth = effect.GetComponent<ModifyMaxHealth>();
		if (modifiedHealth)
		{
			var max_healths = GetActiveEffectsOfType<ModifyMaxHealth>(false);

			int healthOffset = 0;
			int percentageOffset = 0;

			foreach (var maxHealth in max_healths)
			{
				healthOffset += maxHealth.GetDirectedAmount();
				percentageOffset += maxHealth.GetDirectedPercent();
			}

			HealthComponent health = GetComponent<HealthComponent>();
			if (health)
			{
				if (percentageOffset != 0)
				{
					healthOffset += (int)Mathf.Round(health.MaxHealth * percentageOffset * 0.01f);
				}

				health.MaxHealthOffset = healthOffset;
			}
		}

		CardEffectBase[] effects = effect.GetComponents<CardEffectBase>();
		foreach (CardEffectBase baseEffect in effects)
		{
			if (this.Performer)
			{
				if (baseEffect.UseCustomIdle)
				{
					this.Performer.RefreshCustomIdle();
				}

				if (baseEffect.CustomMaterial)
				{
					this.Performer.RefreshCustomMaterial();
				}

				PreventCharging charging = baseEffect as PreventCharging;
				if (charging)
				{
					this.Performer.RefreshCustomIdle();
				}
			}
		}

		DefenseDown defense = effect.GetComponent<DefenseDown>();
		if (defense)
		{
			this.NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
			List<DefenseDown> weaknesses = this.GetActiveEffectsOfType<DefenseDown>(true);
			foreach (var weakness in weaknesses)
			{
				foreach (var buff in weakness.BuffTypes)
				{
					if (buff.IsElement())
					{
						this.NewAppliedElementalWeaknesses.Add(buff.Element);
					}
				}
			}
		}

		this.RefreshCardValues = true;
	}

	/// <summary>
	/// Appends one entry per visible active effect; the list is added to, not cleared. A response
	/// with a triggered effect is shown as that effect.
	/// </summary>
	public void GetStatusEffects(ref List<Card.InfoItem> status_effects)
	{
		var effects = this.GetActiveEffectsOfType<CardEffectBase>(false);

		for (int i = 0; i < effects.Count; ++i)
		{
			var effect = effects[i];

			CombatantAttackResponse response = effect as CombatantAttackResponse;
			if (response && response.TriggeredEffect)
			{
				effect = response.TriggeredEffect;
			}

			if (effect && !effect.Hidden)
			{
				// The level comes from the ability first, then the card, then the boss-lair boss
				// level, otherwise 0.
				int level = 0;
				if (effect.Ability)
				{
					level = effect.Ability.Level;
				}
				else if (effect.Card)
				{
					level = effect.Card.Level;
				}
				else if (effect.Owner != null && effect.Owner.IsBossLairBoss)
				{
					level = BossLairManager.Instance.BossCombatLevel;
				}

				Targeting t = effect.GetComponent<Targeting>();
				string effect_info = effect.GetEffectInfo(t, level, true, false);

				if (effect_info != string.Empty)
				{
					if (effect.Card)
					{
						// The source name goes in brackets after the effect text: text "X" from
						// card "Y" becomes "X (Y)".
						effect_info = string.Format("{1} ({0})", effect.Card.Title.Localise(), effect_info);
					}
					else if (effect.Ability)
					{
						effect_info = string.Format("{1} ({0})", effect.Ability.abilityName.Localise(), effect_info);
					}
					
					Sprite sprite = null;

					if (effect.StatusEffectType != CardManager.EPerkIconType.None && CardManager.Instance)
					{
						sprite = CardManager.Instance.PerkIcons[(int)effect.StatusEffectType];
					}

					status_effects.Add(new Card.InfoItem(sprite, effect_info));
				}
			}
		}
	}

	/// <summary>
	/// Only damage (a negative delta) is scaled; healing and zero are returned unchanged. Scalers
	/// on this object always count. Receiving scalers on children count when they share a modifier,
	/// have no modifier types, or match this combatant.
	/// </summary>
	public int GetDamageWithBuffs(int incoming_delta, List<string> damage_modifiers, HealthModifier source_effect = null, bool preview = false)
	{
		if (incoming_delta < 0)
		{
			List<HealthModificationScaler> mods = new List<HealthModificationScaler>();
			mods.AddRange(GetComponents<HealthModificationScaler>());

			bool has_weakness = false;
			Card.ECardElement buff_element = Card.ECardElement.Neutral;
			bool has_resistance = false;
			foreach (Transform child in transform)
			{
				HealthModificationScaler mod = child.GetComponent<HealthModificationScaler>();
				if (mod != null && mod.Direction == HealthModificationScaler.ModifierDirection.Receiving)
				{
					if ((damage_modifiers.Intersect(mod.ModifierTypes).Count() > 0) || (mod.ModifierTypes.Count == 0) || mod.Match(this))
					{
						mods.Add(mod);

						// is receiving mod valid for this particular damage modifier?
						if (mod.ModifierTypes.Count > 0)
						{
							// add flag to generate custom susceptible label
							if (mod.Factor > 1.0f)
							{
								if (mod.BuffTypes != null)
								{
									foreach (var type in mod.BuffTypes)
									{
										// An element weakness is named only when the damage
										// modifiers contain the element's upper-case name, such as
										// "FIRE".
										if (type.IsElement() && type.Element != Card.ECardElement.Neutral && damage_modifiers.Contains(type.Element.ToString().ToUpper()))
										{
											buff_element = type.Element;
										}
									}
								}

								has_weakness = true;
							}
							// add flag to generate custom res
							else if (mod.Factor < 1.0f)
							{
								has_resistance = true;
							}
						}
					}
				}
			}

			// Previews skip the floating weakness or resistance text. Weakness takes precedence
			// over resistance.
			if (!preview)
			{
				if (has_weakness)
				{
					if (buff_element != Card.ECardElement.Neutral)
					{
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, ("WEAKNESS_" + buff_element.ToString().ToUpper()).Localise());
					}
					else
					{
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, ("HUD_WEAKNESS").Localise());
					}
				}
				else if (has_resistance)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, "HUD_RESISTANT".Localise());
				}
			}

			// For example, -20 with a combined factor of 1.25 gives -25.
			int damage_delta = (int)Mathf.Round((float)incoming_delta * HealthModificationScaler.GetCombinedFactor(mods));

			// Apply total energy cost for flurry.
			float effect_multipler = 1.0f;
			if (source_effect && !preview)
			{
				FlurryCharge flurry = source_effect.GetComponent<FlurryCharge>();
				if (flurry)
				{
					// Flurry spreads the absolute bonus over its hits: an EndValue of 4 gives 0.25
					// per hit.
					effect_multipler = 1.0f / flurry.EndValue;
				}
			}

			DealBaseDamagePercentage base_damage = source_effect as DealBaseDamagePercentage;
			if (base_damage)
			{
				// Base damage percentage effects scale the absolute bonus too: 50% of a -10 bonus
				// adds -5.
				damage_delta += (int)Mathf.Round((float)HealthModificationScaler.GetCombinedAbsoluteValue(mods) * base_damage.Percentage * 0.01f * effect_multipler);
			}
			else
			{
				damage_delta += (int)Mathf.Round((float)HealthModificationScaler.GetCombinedAbsoluteValue(mods) * effect_multipler);
			}

			// No helping
			if (incoming_delta < 0 && damage_delta > 0)
				return 0;
			if (incoming_delta > 0 && damage_delta < 0)
				return 0;

			return damage_delta;
		}

		return incoming_delta;
	}

	public bool Dodging
	{
		get
		{
			return _Dodging;
		}
		set
		{
			_Dodging = value;
		}
	}

	/// <summary>
	/// Any dodge ends with the action.
	/// </summary>
	public void OnActionComplete()
	{
		this.Dodging = false;
	}

	/// <summary>
	/// Base accuracy 1.0 plus every active modifier's DirectedValue.
	/// </summary>
	public float GetAccuracy()
	{
		float accuracy = 1.0f;

		List<AccuracyModifier> mods = this.GetActiveEffectsOfType<AccuracyModifier>(false);
		foreach (AccuracyModifier mod in mods)
		{
			accuracy += mod.DirectedValue;
		}

		return accuracy;
	}

	/// <summary>
	/// Base agility 0 plus every active modifier's DirectedValue.
	/// </summary>
	public float GetAgility()
	{
		float agility = 0.0f;

		List<AgilityModifier> mods = this.GetActiveEffectsOfType<AgilityModifier>(false);
		foreach (AgilityModifier mod in mods)
		{
			agility += mod.DirectedValue;
		}

		return agility;
	}

	/// <summary>
	/// Two separate rolls, either of which sets Dodging. For example, accuracy 0.8 fails on rolls
	/// above 0.8, and agility 0.1 succeeds on rolls below 0.1. Accuracy of 1 or more cannot cause
	/// the first.
	/// </summary>
	public void AttemptToDodge(Combatant attacker)
	{
		float accuracy = attacker.GetAccuracy();
		float agility = this.GetAgility();

		this.Dodging = false;

		if (accuracy < UnityEngine.Random.value)
		{
			this.Dodging = true;
		}

		if (agility > UnityEngine.Random.value)
		{
			this.Dodging = true;
		}
	}

	/// <summary>
	/// The card in play is checked before the waiting list, and the first limit break found wins.
	/// </summary>
	public Card GetActiveLimitBreak()
	{
		if (this.CardInPlay && this.CardInPlay.LimitBreak)
		{
			return this.CardInPlay;
		}

		foreach (var card in CardsWaitingToFinish)
		{
			if (card.LimitBreak)
			{
				return card;
			}
		}

		return null;
	}

	/// <summary>
	/// While a limit break is active, reports its largest progress across spawned charges, with
	/// charging set to false. Otherwise it sets charging to true and returns the limit break card's
	/// charge value, or 0 when there is none.
	/// </summary>
	public float GetLimitBreakCharge(ref bool charging, ref float time_remaining, ref int notches_remaining)
	{
		Card limit_break = this.GetActiveLimitBreak();
		if (limit_break)
		{
			charging = false;

			float value = 0.0f;
			time_remaining = 0.0f;

			var effects = limit_break.Sequencer.GetSpawnedEffects();
			foreach (var effect in effects)
			{
				if (effect)
				{
					TimeCharge time_charge = effect.GetComponent<TimeCharge>();
					if (time_charge)
					{
						// For example, a TimeCharge with Value 0.25 and EndValue 8 gives progress
						// 0.75 and 6 time left.
						var progress = 1.0f - time_charge.Value;
						value = Mathf.Max(value, progress);
						var left = progress * time_charge.EndValue;
						time_remaining = Mathf.Max(left, time_remaining);
					}

					NotchCharge notch_charge = effect.GetComponent<NotchCharge>();
					if (notch_charge)
					{
						var progress = 1.0f - Mathf.Clamp01(notch_charge.Value);
						value = Mathf.Max(value, progress);
						var left = (int)(notch_charge.ChargeCounter.EndValue - notch_charge.ChargeCounter.CurrentValue);
						// notches_remaining is only ever raised, so callers must supply a starting
						// value.
						notches_remaining = Mathf.Max(notches_remaining, left);
					}
				}
			}

			return value;
		}
		else
		{
			charging = true;
			if (CardInPlay && CardInPlay.LimitBreak)
			{
				return 1.0f;
			}
			else if (LimitBreakCard)
			{
				var charge = this.LimitBreakCard.GetComponent<Charge>();
				if (charge)
				{
					return charge.Value;
				}
			}
		}

		return 0.0f;
	}

	/// <summary>
	/// A freeze takes precedence over the combatant's own charge. The own charge counts only while
	/// a card is in play; otherwise both outputs are 0.
	/// </summary>
	public void GetChargeNotches(out int num_notches, out int curr_notches)
	{
		num_notches = 0;
		curr_notches = 0;
		if (this.FrozenCharge)
		{
			num_notches = (int)this.FrozenCharge.ChargeCounter.EndValue;
			curr_notches = (int)this.FrozenCharge.ChargeCounter.CurrentValue;
			if (curr_notches < 0)
			{
				curr_notches = 0;
			}
		}
		else if (this.NotchCharge && CardInPlay)
		{
			num_notches = (int)Mathf.Max(0, this.NotchCharge.EndValue);
			curr_notches = (int)this.NotchCharge.ChargeCounter.CurrentValue;
		}
	}

	/// <summary>
	/// Broadcasts to the active effects of each child card and then to the combatant's own.
	/// Receivers are optional, and the own list is copied first so that handlers can change it.
	/// </summary>
	public void SendMessageToActiveEffects(string message)
	{
		if (message == "AdvanceNotches")
		{
			RefreshCardValues = true;
		}

		var cards = GetComponentsInChildren<Card>().ToList();
		foreach (var card in cards)
		{
			foreach (var c in card.GetActiveEffects())
			{
				c.SendMessage(message, SendMessageOptions.DontRequireReceiver);
			}
		}

		List<GameObject> active_effects = new List<GameObject>(GetActiveEffects());
		foreach (GameObject go in active_effects)
		{
			go.SendMessage(message, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Clones this combatant. The clone's performer reference is then set from this one.
	/// </summary>
	public GameObject Instantiate()
	{
		GameObject go = (GameObject)GameObject.Instantiate(this.gameObject);

		Combatant instantiated_combatant = go.GetComponent<Combatant>();
		instantiated_combatant.performerParent.SetReference(this.performerParent.GetReference());

		return go;
	}

	public bool ShouldPreloadPerformer()
	{
		return this.Performer == null;
	}

	/// <summary>
	/// A charge end of 0 or less counts as charged at once. Otherwise charging is complete when
	/// current / end reaches 1, for example 3 of 3. Without a NotchCharge it returns false.
	/// </summary>
	public bool IsCardCharged()
	{
		if (this.NotchCharge)
		{
			var end_value = (int)Mathf.Max(0, this.NotchCharge.EndValue);
			if (end_value > 0)
			{
				return (this.NotchCharge.ChargeCounter.CurrentValue / end_value) >= 1.0f;
			}
			else
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// True only when the end value is exactly 0.
	/// </summary>
	public bool IsInstantCharge()
	{
		return this.NotchCharge && this.NotchCharge.EndValue == 0;
	}

	/// <summary>
	/// Sets the charge length back to 1 notch once an action ends.
	/// </summary>
	public void SetCardChargeForActionEnd()
	{
		if (this.NotchCharge)
		{
			this.NotchCharge.EndValue = 1;
			this.NotchCharge.BaseEndValue = 1;
		}
	}

	public void AdvanceCardCharge()
	{
		if (this.NotchCharge)
		{
			this.NotchCharge.Advance();
		}
	}

	/// <summary>
	/// Takes notches off the current charge, floored at 0, so 2 minus 3 gives 0. A negative count
	/// resets the charge to 0.
	/// </summary>
	public void InterrupCardCharge(int notches)
	{
		if (this.NotchCharge)
		{
			if (notches >= 0)
			{
				this.NotchCharge.ChargeCounter.CurrentValue -= notches;

				if (this.NotchCharge.ChargeCounter.CurrentValue < 0)
				{
					this.NotchCharge.ChargeCounter.CurrentValue = 0;
				}
			}
			else
			{
				this.NotchCharge.ChargeCounter.CurrentValue = 0;
			}
		}
	}

	/// <summary>
	/// Sums DirectedNotches from all active speed modifiers into the charge's end delta.
	/// </summary>
	private void UpdateSpeedModification()
	{
		int notches = 0;
		List<TurnSpeedModifier> modifiers = this.GetActiveEffectsOfType<TurnSpeedModifier>(true);
		for (int i = 0; i < modifiers.Count; ++i)
		{
			notches += modifiers[i].DirectedNotches;
		}
		this.NotchCharge.SetEndDelta(notches);
	}

	/// <summary>
	/// Saved form of a combatant: card prefabs by Id, the hand size, the limit break Id (empty for
	/// none) and the elements.
	/// </summary>
	private class CombatantConfig : ConfigBase
	{
		public List<string> cardPrefabs = new List<string>();
		public int cardsInHand;
		public string limitBreakCardPrefab;
		public List<Card.ECardElement> elements;
	}
}

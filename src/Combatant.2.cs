/*
 * Runs one fighter in card combat: it builds and deals the card deck, keeps the limit-break card
 * and on-demand weapons, turns archetype abilities into performer objects, tracks the notch charge
 * that gates each play, and works out incoming damage, dodging and status text. Awake applies
 * config patches and adds the NotchCharge, then Start calls ResetCards, which fills _Deck,
 * shuffles it, adds weakness effects, creates weapons and deals HandSize cards through
 * TakeCardFromDeck and CreateAndSetUpCard. Playing a card goes UseCard, then DiscardCard, which
 * puts the prefab back in _Deck, then WaitForCardToFinish, which moves the card into
 * CardsWaitingToFinish. Update then reports readiness and discards a fully disabled hand.
 * OnEffectAdded and OnEffectRemoved keep CurrentShield, FrozenCharge, max health and the
 * elemental-weakness sets in step with child effects. Both set RefreshCardValues, which Update
 * consumes on the next frame.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class Combatant : EffectTarget, IConfigResource
{
    partial class CombatantConfig : ConfigBase
    {
        /// <summary>
        /// Creates the card-id list up front, so GetConfig can append to cardPrefabs right after
        /// constructing a config.
        /// </summary>
        public CombatantConfig()
        {
            this.cardPrefabs = new List<string>();
        }
    }

    /// <summary>
    /// Sets defaults that exist before any Unity callback runs. Awake replaces CardsWaitingToFinish
    /// again, and AppliedElementalWeaknesses starts empty until the first DefenseDown effect
    /// arrives through OnEffectAdded.
    /// </summary>
    public Combatant()
    {
        CardsInHand = 5;
        CardsWaitingToFinish = new List<Card>();
        AppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
    }

    /// <summary>
    /// Maps each of the combatant's own elements to the element that beats it and drops Neutral
    /// results. For example, Elements [Fire, Neutral] gives [Water]. Repeated elements give
    /// repeated entries, and ResetCards passes this list to AddWeaknesses.
    /// </summary>
    public List<Card.ECardElement> WeakAgainstElements
    {
        get
        {
            List<Card.ECardElement> list = new List<Card.ECardElement>();
            foreach (Card.ECardElement element in Elements)
            {
                Card.ECardElement element2 = GetElementWhichBeats(element);
                if (element2 != Card.ECardElement.Neutral)
                {
                    list.Add(element2);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Walks the elemental cycle Water over Fire over Earth over Air over Spirit over Water and
    /// returns the element that el defeats. Neutral and any other value fall through to Neutral,
    /// meaning "beats nothing".
    /// </summary>
    public static Card.ECardElement GetElementBeatenBy(Card.ECardElement el)
    {
        switch (el)
        {
            case Card.ECardElement.Water:
                return Card.ECardElement.Fire;
            case Card.ECardElement.Fire:
                return Card.ECardElement.Earth;
            case Card.ECardElement.Earth:
                return Card.ECardElement.Air;
            case Card.ECardElement.Air:
                return Card.ECardElement.Spirit;
            case Card.ECardElement.Spirit:
                return Card.ECardElement.Water;
            default:
                break;
        }
        return Card.ECardElement.Neutral;
    }

    /// <summary>
    /// The inverse of GetElementBeatenBy: Fire gives Water, because GetElementBeatenBy(Water) is
    /// Fire. Elements outside the five-member cycle give Neutral, which WeakAgainstElements treats
    /// as "no weakness".
    /// </summary>
    public static Card.ECardElement GetElementWhichBeats(Card.ECardElement el)
    {
        switch (el)
        {
            case Card.ECardElement.Fire:
                return Card.ECardElement.Water;
            case Card.ECardElement.Earth:
                return Card.ECardElement.Fire;
            case Card.ECardElement.Air:
                return Card.ECardElement.Earth;
            case Card.ECardElement.Spirit:
                return Card.ECardElement.Air;
            case Card.ECardElement.Water:
                return Card.ECardElement.Spirit;
            default:
                break;
        }
        return Card.ECardElement.Neutral;
    }

    #region implemented abstract members of IConfigResource
    /// <summary>
    /// Replaces whatever o held with a new CombatantConfig and saves prefab references as card Ids.
    /// Null entries in CardPrefabs are skipped, and every remaining prefab must carry a Card
    /// component, or GetComponent&lt;Card&gt;().Id throws.
    /// </summary>
    public void GetConfig (ref ConfigBase o)
    {
        o = new CombatantConfig ();
        CombatantConfig co = o as CombatantConfig;

        var validPrefabs = this.CardPrefabs.FindAll(x => x != null);
        validPrefabs.ForEach(x => { co.cardPrefabs.Add(x.GetComponent<Card>().Id); });
        co.cardsInHand = this.CardsInHand;
        // An empty string stands for "no limit-break card". LoadConfig checks for exactly this
        // value before it tries to resolve an Id.
        if (this.LimitBreakCardPrefab == null)
        {
            co.limitBreakCardPrefab = string.Empty;
        }
        else
        {
            co.limitBreakCardPrefab = this.LimitBreakCardPrefab.GetComponent<Card> ().Id;
        }
        co.elements = this.Elements;
    }

    /// <summary>
    /// Rebuilds the combatant from a saved config. o must be a CombatantConfig: any other object
    /// makes co null, and the first access to co.cardPrefabs throws after CardPrefabs has already
    /// been cleared.
    /// </summary>
    public void LoadConfig (object o)
    {
        CombatantConfig co = o as CombatantConfig;
        CardPrefabs.Clear();
        // Each Id is resolved through ConfigResourceManager. Ids that don't resolve are logged and
        // skipped, so CardPrefabs can end up shorter than the saved list, and the order of the
        // ones found is kept.
        foreach(string id in co.cardPrefabs)
        {
            Card found = global::Singleton<ConfigResourceManager>.Instance.GetResource<Card>(id);
            GameObject prefab = found != null ? found.gameObject : null;
            if (prefab != null)
            {
                CardPrefabs.Add(prefab);
            }
            else
            {
                Debug.LogError("Cannot find card with ID " + id);
            }
        }

        this.CardsInHand = co.cardsInHand;
        // Copies the saved elements into a new list, so later edits to the config object don't
        // change this combatant's elements.
        this.Elements = new List<Card.ECardElement>(co.elements);
        // An empty Id leaves the current LimitBreakCardPrefab as it is, and a non-empty one is
        // resolved and replaces it.
        if (co.limitBreakCardPrefab != string.Empty)
        {
            GameObject card = global::Singleton<ConfigResourceManager>.Instance.GetResource<Card>(co.limitBreakCardPrefab).gameObject;
            if (card != null)
            {
                this.LimitBreakCardPrefab = card;
            }
            else
            {
                Debug.LogError("Cannot find card with ID " + co.limitBreakCardPrefab);
            }
        }
    }

    /// <summary>
    /// Returns null when no ConfigId has been assigned yet. ResetId or Reset gives one.
    /// </summary>
    public string Id
    {
        get
        {
            return configId != null ? configId.Value : null;
        }
    }
        
    /// <summary>
    /// Replaces the ConfigId object and asks it for a fresh value, so the combatant stops sharing
    /// an Id with whatever it was copied from.
    /// </summary>
    public void ResetId ()
    {
        configId = new ConfigId ();
        configId.ResetValue ();
    }

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, so new combatants get
    /// their own Id.
    /// </summary>
    void Reset ()
    {
        ResetId ();
    }
    #endregion

    /// <summary>
    /// True only while a card is in play and that card reports PerformingAction. No card in play,
    /// or any other state, gives false.
    /// </summary>
    public bool PerformingCardAction
    {
        get
        {
            if(CardInPlay && CardInPlay.CurrentState == Card.ECardState.PerformingAction)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The setter also points the UI back at this combatant, so assigning null is not allowed:
    /// ui.Combatant would be dereferenced on a null object.
    /// </summary>
    public CombatantUI UI
    {
        get { return ui; }
        set
        {
            ui = value;
            ui.Combatant = this;
        }
    }

    /// <summary>
    /// Both singletons are null-checked before use, so this is false outside the BossLair game mode
    /// and when either manager is absent.
    /// </summary>
    public bool IsBossLairBoss
    {
        get
        {
            return Singleton<DungeonFlow>.Instance != null &&
                Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.BossLair &&
                Singleton<BossLairManager>.Instance != null &&
                Singleton<BossLairManager>.Instance.IsBossCombatant(this);
        }
    }

    /// <summary>
    /// Assigning an archetype instantiates performer objects for its abilities under this
    /// combatant. When ActionDebugger is active, only limit-break ability performers are created.
    /// Otherwise guild-war and crescendo buffs are first appended to the ability list, and every
    /// ability with a performerPrefab gets a performer. A null archetype only clears the stored
    /// value.
    /// </summary>
    public Archetype Archetype
    {
        set
        {
            _Archetype = value;
            if (_Archetype)
            {
                if (ActionDebugger.IsActive())
                {
                    // The debugger path iterates the archetype's abilities field and ignores
                    // performers that are not ArchetypeAbilityLimitBreak.
                    foreach (var a in _Archetype.abilities)
                    {
                        if (a.performerPrefab)
                        {
                            ArchetypeAbilityLimitBreak lab = a.performerPrefab as ArchetypeAbilityLimitBreak;
                            if (lab)
                            {
                                GameObject go = (GameObject)GameObject.Instantiate(a.performerPrefab.gameObject);
                                ArchetypeAbilityPerformer p = go.GetComponent<ArchetypeAbilityPerformer>();
                                if (p)
                                {
                                    p.Ability = a;
                                }
                                // Assigning transform.parent keeps the performer's world position,
                                // unlike SetParent(transform, false), which the buff objects below
                                // use.
                                go.transform.parent = this.transform;
                            }
                        }
                    }
                }
                else
                {
                    // The list comes from the Abilities property. The guild-war and crescendo
                    // buffs appended below are processed by the same performer loop further down.
                    List<ArchetypeAbility> abilities = _Archetype.Abilities;

                    // Static event buffs are cloned under this combatant only in game modes that
                    // GuildWarController accepts, and the same level is computed for each clone.
                    if (Singleton<GuildWarController>.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
                    {
                        foreach(ArchetypeAbility info in Singleton<GuildWarController>.Instance.GetActiveEventStaticBuffs())
                        {
                            GameObject go = (GameObject)GameObject.Instantiate(info.gameObject);
                            go.transform.SetParent(transform, false);
                            ArchetypeAbility current = go.GetComponent<ArchetypeAbility>();
                            abilities.Add(current);

                            // Buff strength comes from the active event's elementBuff and is 0
                            // when there is no relevant event. GetRelevantEvent is called twice.
                            int attack = (Singleton<GuildWarController>.Instance.GetRelevantEvent() == null) ? 0 : Singleton<GuildWarController>.Instance.GetRelevantEvent().elementBuff;
                            LevelUpData passiveBuffLevelUp = Singleton<Globals>.Instance.GetLevelUpData("PassiveBuff");
                            if(passiveBuffLevelUp != null)
                            {
                                // Converts the event strength into an ability level by dividing by
                                // the PassiveBuff step width and truncating. For example,
                                // elementBuff 25 with a of 2 and b of 12 gives 25 / 10, which
                                // becomes level 2.
                                current.Level = (int)(attack / (passiveBuffLevelUp.b - passiveBuffLevelUp.a));
                            }
                            else
                            {
                                // Without PassiveBuff level data, event buffs fall back to level
                                // 2.
                                current.Level = 2;
                            }
                        }
                    }

                    if (Singleton<BattleCrescendoManager>.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
                    {
                        // The crescendo buff starts at level 0 and is remembered in
                        // CrescendoAbility. AddPassiveBuff compares ability Ids against it to find
                        // the CombatantAttackUp effect it stores in CrescendoBuff.
                        GameObject go = (GameObject)Instantiate(Singleton<BattleCrescendoManager>.Instance.CrescendoBuff.gameObject);
                        go.transform.SetParent(transform, false);
                        ArchetypeAbility current = go.GetComponent<ArchetypeAbility>();
                        abilities.Add(current);
                        CrescendoAbility = current;
                        current.Level = 0;
                    }

                    // Each ability with a performer prefab gets its own performer object parented
                    // under the combatant, with the ability handed to it when the prefab has an
                    // ArchetypeAbilityPerformer.
                    foreach (var a in abilities)
                    {
                        if (a.performerPrefab)
                        {
                            GameObject go = (GameObject)GameObject.Instantiate(a.performerPrefab.gameObject);
                            ArchetypeAbilityPerformer p = go.GetComponent<ArchetypeAbilityPerformer>();
                            if (p)
                            {
                                p.Ability = a;
                            }
                            go.transform.parent = this.transform;

                            // Passive-buff performers are tied to this combatant. Per-round buffs
                            // get a DestroyOnCharge on every Charge beneath them, and other buffs
                            // get a DestroyOnGODestroyed targeting this combatant's GameObject on
                            // each effect beneath them.
                            ArchetypeAbilityPassiveBuff b = go.GetComponent<ArchetypeAbilityPassiveBuff>();
                            if (b)
                            {
                                b.Combatant = this;
                                if (b.applyEachRound)
                                {
                                    Charge[] charges = b.GetComponentsInChildren<Charge>();
                                    foreach (var c in charges)
                                    {
                                        c.gameObject.AddComponent<DestroyOnCharge>();
                                    }
                                }
                                else
                                {
                                    var effects = b.GetComponentsInChildren<CardEffectBase>();
                                    foreach (var e in effects)
                                    {
                                        var d = e.gameObject.AddComponent<DestroyOnGODestroyed>();
                                        d.Target = this.gameObject;
                                    }
                                }
                            }

                            // A play-card ability's card is owned by this combatant, so it acts
                            // for it like a hand card.
                            ArchetypeAbilityPlayCard ap = go.GetComponent<ArchetypeAbilityPlayCard>();
                            if(ap)
                            {
                                if(ap.Card)
                                {
                                    ap.Card.Owner = this;
                                }
                            }
                        }
                    }
                }
            }
        }
        get
        {
            return _Archetype;
        }
    }

    /// <summary>
    /// Does nothing when no ConfigPatchManager exists. Otherwise patches are applied to this
    /// combatant through the CombatantConfig shape, with false as the second argument.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if(Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CombatantConfig>(this, false);
        }
    }

    /// <summary>
    /// Order matters: the base EffectTarget setup runs first, then config patches, then the
    /// NotchCharge is created with a goal of one notch, which UseCard later overwrites per card.
    /// </summary>
    override protected void Awake()
    {
        base.Awake();
        ApplyConfigPatches();

        CardsWaitingToFinish = new List<Card>();
        this.NotchCharge = this.gameObject.AddComponent<NotchCharge>();
        this.NotchCharge.ChargeCounter.EndValue = 1;
        this.NotchCharge.BaseEndValue = 1;

        // Any TimeCharge already on the object is removed, so the notch counter created above is
        // the charge this combatant uses. Destroy takes effect at the end of the frame.
        TimeCharge tc = this.GetComponent<TimeCharge>();
        if(tc)
        {
            GameObject.Destroy(tc);
        }
    }

    /// <summary>
    /// Deals the starting hand in Start, which Unity runs after every Awake of the scene's objects,
    /// so singletons and the team are set up before ResetCards needs them.
    /// </summary>
    void Start()
    {
        ResetCards();
    }

    /// <summary>
    /// Tears down objects that live outside this hierarchy or hold references to it: the card in
    /// play is told its owner is gone, the UI object is destroyed, a persistent targeting line is
    /// faded, the performer reference is unloaded and the card UI drops its cards.
    /// </summary>
    void OnDestroy()
    {
        if(CardInPlay)
        {
            CardInPlay.OnOwnerDestroyed();
        }
        if(ui != null)
        {
            GameObject.Destroy(ui.gameObject);
        }
        ClearTargeting();
        performerParent.Unload(true);
        if(this.CardUI)
        {
            this.CardUI.DestroyCards();
        }
    }

    /// <summary>
    /// Turns a list of weak-against elements into one permanent DefenseDown effect on the receiving
    /// side. An empty list adds nothing.
    /// </summary>
    void AddWeaknesses(List<Card.ECardElement> elements)
    {
        if (elements.Count == 0)
        {
            return;
        }

        // The effect object needs a CombatantTargeting alongside the DefenseDown so it can be
        // handled as an effect targeting this combatant.
        GameObject go = new GameObject();
        go.AddComponent<CombatantTargeting>();

        HealthModificationScaler dd = null;
        string name = string.Empty;
        dd = go.AddComponent<DefenseDown>();
        dd.levelUpData = new LevelUpData();
        dd.levelUpData.overrides = new LevelUpData.OverrideDictionary();
        dd.permanent = true;
        // Every element shares the standard weakness percentage from CardManager. Factor turns
        // that percentage into the multiplier that GetDamageWithBuffs later reads.
        dd.PercentageValue = Singleton<CardManager>.Instance.StandardWeaknessPercentage;
        dd.Factor = 1 + (dd.PercentageValue / 100);
        dd.Direction = HealthModificationScaler.ModifierDirection.Receiving;
        name = "Weak: ";

        dd.ModifierTypes = new List<string>();
        dd.BuffTypes = new List<BuffType>();
        // One element-typed BuffType per weakness. The object name collects them, for example
        // "Weak: Water Spirit ".
        foreach(Card.ECardElement elem in elements)
        {
            name += elem + " ";
            var bt = new BuffType();
            bt.TargetType = BuffType.EBuffType.Element;
            bt.Element = elem;
            dd.BuffTypes.Add(bt);
        }

        // Modifiers are updated before the object is parented and registered. OnEffectAdded then
        // records these elements in the weakness sets.
        dd.UpdateModifiers(null);

        go.name = name;
        go.transform.parent = this.transform;
        OnEffectAdded(go);
    }

    /// <summary>
    /// Clones every CardEffectBase under the buff, inactive ones included, onto this combatant at
    /// the given level. A negative level means the buff is not owned, and nothing is added.
    /// </summary>
    public void AddPassiveBuff(ArchetypeAbilityPassiveBuff buff, int level)
    {
        if (level >= 0)
        {
            Debug.Log(string.Format("AddPassiveBuff '{0}' @ LVL {1}", buff, level));
            CardEffectBase[] effects = buff.GetComponentsInChildren<CardEffectBase>(true);

            foreach (var effect in effects)
            {
                GameObject go = (GameObject)GameObject.Instantiate(effect.gameObject);
                go.transform.parent = transform;
                CardEffectBase cardEffect = go.GetComponent<CardEffectBase>();
                if (cardEffect)
                {
                    // Finds the crescendo attack buff: only a CombatantAttackUp clone whose
                    // ability Id matches the crescendo ability is kept in CrescendoBuff.
                    if(CrescendoAbility != null && buff.Ability != null && buff.Ability.Id == CrescendoAbility.Id && ((cardEffect as CombatantAttackUp) != null))
                    {
                        CrescendoBuff = cardEffect as CombatantAttackUp;
                    }
                    // Setup order is OnCreated with the buff's sequencer, then the ability link,
                    // then level values, then OnApply, so the effect has its owner and numbers
                    // before it applies.
                    cardEffect.OnCreated(this, buff.GetComponent<CardSequencer>());
                    cardEffect.Ability = buff.Ability;
                    ICardLevelUp levelUp = cardEffect as ICardLevelUp;
                    if (levelUp != null)
                    {
                        levelUp.ComputeLevelValues(level);
                    }
                    // Skip DealDamage passive buff effects for BossLair bosses because those buffs
                    // will be incorrectly applied to the boss once they become active
                    if (!(cardEffect is DealDamage) || !IsBossLairBoss)
                    {
                        cardEffect.OnApply(this.gameObject);
                    }

                    // But at the same time, if this IS a DealDamage perk and this IS a BossLair boss, set the
                    // the owner of DealDamage to be the buff initiator such that the buff will be recognized
                    // when source overcharge modifiers are applied.
                    if ((cardEffect is DealDamage) && (buff.Combatant != null) && buff.Combatant.IsBossLairBoss)
                    {
                        cardEffect.SetOwner(buff.Combatant);
                    }
                }
                // Each clone is registered with OnEffectAdded whether or not it was applied above,
                // so shield, speed and weakness bookkeeping still sees it.
                OnEffectAdded(go);
            }
        }
    }

    /// <summary>
    /// Clones a single effect prefab onto this combatant, computes its level values when it
    /// supports leveling, applies it and registers it. The level is used as given, with no negative
    /// check.
    /// </summary>
    public void InstantiateEffect(GameObject prefab, int level)
    {
        GameObject go = (GameObject)GameObject.Instantiate(prefab);
        go.transform.parent = transform;
        CardEffectBase cardEffect = go.GetComponent<CardEffectBase>();
        if (cardEffect)
        {
            ICardLevelUp levelUp = cardEffect as ICardLevelUp;
            if(levelUp != null)
            {
                levelUp.ComputeLevelValues(level);
            }
            cardEffect.OnApply(this.gameObject);
        }
        OnEffectAdded(go);

        // A TurnCharge on a single-target combatant-targeting effect is bound to this combatant,
        // so it counts this combatant's turns.
        TurnCharge charge = go.GetComponent<TurnCharge>();
        CombatantTargeting targeting = go.GetComponent<CombatantTargeting>();
        if (charge != null && targeting != null && targeting.TargetMode == Targeting.ETargetMode.Single)
        {
            charge.ChargeCombatant = this;
        }
    }

    /// <summary>
    /// Builds a permanent modifier from PassiveBuffInfo. A debuff becomes a receiving DefenseDown
    /// at the standard weakness percentage whatever the level. A buff becomes a dealing
    /// CombatantAttackUp at GetPercent(level). Both are limited to the info's modifier types.
    /// </summary>
    private void AddPassiveBuff(PassiveBuffInfo buff_info, int level)
    {
        GameObject go = new GameObject();
        go.AddComponent<CombatantTargeting>();

        HealthModificationScaler modScaler = null;
        if (!buff_info.IsBuff)
        {
            modScaler = go.AddComponent<DefenseDown>();
            modScaler.levelUpData = new LevelUpData();
            modScaler.permanent = true;
            modScaler.PercentageValue = Singleton<CardManager>.Instance.StandardWeaknessPercentage;
            modScaler.Factor = 1 + (modScaler.PercentageValue / 100);
            modScaler.Direction = HealthModificationScaler.ModifierDirection.Receiving;
        }
        else
        {
            modScaler = go.AddComponent<CombatantAttackUp>();
            modScaler.levelUpData = new LevelUpData();
            modScaler.permanent = true;
            modScaler.PercentageValue = buff_info.GetPercent(level);
            modScaler.Factor = 1 + (modScaler.PercentageValue / 100);
            modScaler.Direction = HealthModificationScaler.ModifierDirection.Dealing;
        }
        modScaler.ModifierTypes = new List<string>();
        modScaler.ModifierTypes.AddRange(buff_info.GetModifiers());

        go.name = buff_info.ToString();
        go.transform.parent = this.transform;
    }

    /// <summary>
    /// Returns 0 when the combatant has no HealthComponent, otherwise the component's
    /// HealthPercent.
    /// </summary>
    public float GetHealthDecimal()
    {
        HealthComponent hp = GetComponent<HealthComponent>();
        if(hp == null)
        {
            return 0.0f;
        }
        return hp.HealthPercent;
    }

    /// <summary>
    /// Counts turns. The "SpeedIntro" onboarding event is sent only when the counter reaches 1 on a
    /// combatant the player does not control.
    /// </summary>
    public void NextTurn()
    {        
        turn++;
        if(turn == 1 && IsPlayerControlled() == false)
        {
            Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("SpeedIntro");
        }
    }

    /// <summary>
    /// An archetype limit-break ability under the combatant wins: its card is returned only when
    /// the ability level is 0 or more, and a negative level gives null without falling back to
    /// LimitBreakCardPrefab. Without that ability, only the Enemies faction uses
    /// LimitBreakCardPrefab. Everyone else gets null.
    /// </summary>
    public GameObject GetLimitBreakCardPrefab()
    {
        ArchetypeAbilityLimitBreak laFromArchetype = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
        if(laFromArchetype)    // Archetype trumps
        {
            if (laFromArchetype.Ability.Level >= 0)
            {
                return laFromArchetype.Card.gameObject;
            }
        }
        else if (this.Faction == (int)Combatant.EFaction.Enemies)
        {
            return LimitBreakCardPrefab;
        }
        return(null);
    }

    public void ResetCards()
    {
        // TRICKY -- note level at load
        if (this.Archetype)
        {
            // The archetype level is recorded here, and CreateLimitBreakCard later levels the
            // limit-break card and its Charge components from this stored value.
            InitialArchetypeLevel = this.Archetype.Level;
        }

        int playerIndex = -1;
        int i;
        Onboarding.IOverrideDeck overrideDeck;

        // A player deck comes from an onboarding override when the current step supplies a
        // non-empty deck for this archetype, otherwise from a copy of CardPrefabs, so drawing
        // never empties CardPrefabs.
        if (IsPlayerControlled())
        {
            overrideDeck = (global::Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideDeck)) as Onboarding.IOverrideDeck);
            if (overrideDeck != null && overrideDeck.GetPlayerDeck(this.Archetype).Count > 0)
            {
                _Deck = new List<GameObject>(overrideDeck.GetPlayerDeck(this.Archetype));
            }
            else
            {
                _Deck = new List<GameObject>(CardPrefabs);
            }
        }
        else
        {
            // For AI combatants, the position in the enemies-of-Allies list selects the override
            // enemy deck. It stays -1 when this combatant is not in that list.
            playerIndex = -1;
            List<Combatant> enemies = Game.Instance.GetEnemies(Combatant.EFaction.Allies);
            for (i = 0; i < enemies.Count; i++)
            {
                if (enemies[i] == this)
                {
                    playerIndex = i;
                    break;
                }
            }

            overrideDeck = (global::Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideDeck)) as Onboarding.IOverrideDeck);
            if (overrideDeck != null && overrideDeck.GetEnemyDeck(playerIndex).Count > 0)
            {
                _Deck = new List<GameObject>(overrideDeck.GetEnemyDeck(playerIndex));
            }
            else
            {
                _Deck = new List<GameObject>(CardPrefabs);
            }
        }




        // While the "ShuffleCards" step (player) or "FixEnemyCardOrder" step (AI) is unfinished,
        // the deck keeps its authored order. TakeCardFromDeck applies the same test and draws from
        // index 0.
        if ((IsPlayerControlled() && global::Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ShuffleCards") == false)
            || (IsPlayerControlled() == false && global::Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("FixEnemyCardOrder") == false))
        {
            // Do not shuffle
        }
        else
        {
            System.Random rng = new System.Random();
            // Shuffles by sorting on a random key per card. Each ResetCards call creates a new
            // generator.
            _Deck = _Deck.OrderBy(x => rng.Next()).ToList<GameObject>();
        }

        // Weaknesses are added before the UI builds its strength and weakness icons, so the icons
        // can include them.
        AddWeaknesses(WeakAgainstElements);


        if (UI)
        {
            UI.CreateStrengthAndWeaknessIcons();
        }
        // CreateWeapons reads _Deck and the limit-break prefab, so it must run after the deck is
        // built and before cards are dealt.
        CreateWeapons ();

        // Old card objects are destroyed so the new hand replaces them. Destroy is deferred to the
        // end of the frame, so they still appear in child searches during this frame.
        foreach(Transform t in transform)
        {
            if(t.GetComponent<Card>() != null)
            {
                Destroy(t.gameObject);
            }
        }
        // The hand size depends on the final deck length, so it is computed only after the deck is
        // filled.
        ComputeHandSize();

        // The card UI is set up for the player's team member before any card is dealt, so each
        // dealt card can be added to it. AI combatants without a team member skip this.
        if (this.CardUI)
        {
            CombatTeamMember tm = global::Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
            if (tm != null)
            {
                this.CardUI.SetUpUI(tm);
            }
        }

        // Each draw removes one prefab from _Deck. ComputeHandSize capped HandSize at the deck
        // length, so this loop does not run dry.
        for(i = 0; i < HandSize; i++)
        {
            TakeCardFromDeck();
        }

        // Limit break after regular
        CreateLimitBreakCard();

        // Totems
        ArchetypeAbilityCreateTotem[] totems = GetComponentsInChildren<ArchetypeAbilityCreateTotem>();
        // Every totem ability under the combatant creates its totem for this combatant after the
        // hand exists.
        foreach (var atem in totems)
        {
            atem.CreateTotem(this);
        }
    }

    /// <summary>
    /// Draws until the hand holds HandSize inactive non-limit-break cards or the deck is empty, and
    /// counts the hand again on each pass. For example, HandSize 4, with 2 such cards held and 5 in
    /// the deck, draws 2 cards.
    /// </summary>
    public void RefillHand()
    {
        while(_Deck.Count > 0)
        {
            int curHandSize = 0;
            Card[] cards = GetComponentsInChildren<Card>();
            for(int i = 0; i < cards.Length; ++i)
            {
                if(cards[i].CurrentState == Card.ECardState.Inactive && cards[i].LimitBreak == false)
                {
                    ++curHandSize;
                }
            }
            if (curHandSize >= HandSize)
            {
                break;
            }
            TakeCardFromDeck();
        }
    }

    /// <summary>
    /// The hand is the smaller of deck size and CardsInHand, minus one slot for a limit-break
    /// prefab when the deck fills the hand. For example, a deck of 8 with CardsInHand 5 and a
    /// prefab set gives 4, while a deck of 3 stays at 3.
    /// </summary>
    public void ComputeHandSize()
    {
        int deckSize = _Deck.Count;
        int modifierCount = Mathf.Min(deckSize, CardsInHand);
        if(LimitBreakCardPrefab != null && deckSize >= CardsInHand)
        {
            modifierCount -= 1;
        }
        HandSize = modifierCount;
    }

    /// <summary>
    /// Creates the limit-break card from GetLimitBreakCardPrefab and sets its level.
    /// CreateAndSetUpCard skips level values for limit-break cards, so they are computed here.
    /// </summary>
    public void CreateLimitBreakCard()
    {
        if(GetLimitBreakCardPrefab() != null)
        {
            GameObject go = CreateAndSetUpCard(GetLimitBreakCardPrefab());
            if(go)
            {
                LimitBreakCard = go.GetComponent<Card>();

                // Initialize level from archetype or prefab
                ArchetypeAbilityLimitBreak fromArchetype = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
                // The card level comes from the archetype's limit-break ability, else from the
                // archetype level recorded in ResetCards. Without either, it keeps what
                // CreateAndSetUpCard gave it (NPCLevel or the prefab value).
                if (fromArchetype)
                {
                    LimitBreakCard.Level = fromArchetype.Ability.Level;
                }
                else if(this.Archetype)
                {
                    LimitBreakCard.Level = InitialArchetypeLevel;
                }

                // Charge components on the card use the recorded archetype level when an archetype
                // exists. Every other leveling component uses the card level just chosen.
                foreach (var o in LimitBreakCard.GetComponents(typeof(ICardLevelUp)))
                {
                    ICardLevelUp levelUp = (ICardLevelUp)o;
                    if (levelUp as Charge != null)
                    {
                        if (this.Archetype)
                        {
                            levelUp.ComputeLevelValues(InitialArchetypeLevel);
                            continue;
                        }
                    }
                    levelUp.ComputeLevelValues(LimitBreakCard.Level);
                }

                if (this.CardUI)
                {
                    this.CardUI.CreateCard(LimitBreakCard, true);
                }
            }
        }
    }

    /// <summary>
    /// Looks weapons up by the original on-demand prefab, the key CreateWeapons used. A missing
    /// entry is logged and gives null, and a null prefab gives null without logging.
    /// </summary>
    public GameObject GetWeapon(GameObject prefab)
    {
        if (prefab)
        {
            if (WeaponDictionary.ContainsKey(prefab))
            {
                return WeaponDictionary[prefab];
            }
            else
            {
                Debug.LogError(string.Format("Weapon prefab {0} not found for {1} :/",prefab, this));
            }
        }
        return null;
    }

    /// <summary>
    /// Gathers the on-demand weapon references of deck cards, the limit-break card and play-card
    /// abilities. The HashSet means a weapon shared by several cards is instantiated once.
    /// </summary>
    public void CreateWeapons()
    {
        var requiredWeapons = new HashSet<GameObject>();

        foreach(var cardPrefab in _Deck)
        {
            if (cardPrefab == null)
            {
                continue;
            }

            Card card = cardPrefab.GetComponent<Card>();
            if (card && card.onDemandWeaponPrefab.GetReference())
            {
                requiredWeapons.Add(card.onDemandWeaponPrefab.GetReference());
            }
        }

        if (GetLimitBreakCardPrefab())
        {
            Card card = GetLimitBreakCardPrefab().GetComponent<Card>();
            if (card && card.onDemandWeaponPrefab.GetReference())
            {
                requiredWeapons.Add(card.onDemandWeaponPrefab.GetReference());
            }
        }

        ArchetypeAbilityPlayCard[] ab = GetComponentsInChildren<ArchetypeAbilityPlayCard>();
        foreach (var pla in ab)
        {
            if (pla.Card && pla.Card.onDemandWeaponPrefab.GetReference())
            {
                requiredWeapons.Add(pla.Card.onDemandWeaponPrefab.GetReference());
            }
        }

        // The dictionary is rebuilt on each call, and keys stay the original prefabs even when the
        // archetype substitutes a replacement.
        WeaponDictionary = new Dictionary<GameObject, GameObject>();

        foreach(GameObject go in requiredWeapons)
        {
            GameObject prefab = go;
            // With an archetype, the archetype's replacement weapon is instantiated instead. Its
            // WeaponAttacher scale is set before instantiation, so the clone carries it.
            if (this.Archetype)
            {
                prefab = this.Archetype.GetReplacementWeapon(go);
                WeaponAttacher attacher = prefab.GetComponent<WeaponAttacher>();
                if(attacher)
                {
                    attacher.ScaleModifier = this.Archetype.GetWeaponScale (go);
                }
            }
            WeaponDictionary.Add(go, GameObject.Instantiate(prefab));
        }

        // Organize weapons by class and send to performer
        {
            // Instantiated weapons are grouped by WeaponClass for the performer, and weapons
            // without a WeaponAttacher are left out. A Performer must exist by this point.
            var classWeapons = new Dictionary<WeaponClass, List<WeaponAttacher>>();
            foreach(GameObject go in WeaponDictionary.Keys)
            {
                var attacher = WeaponDictionary[go].GetComponent<WeaponAttacher>();
                if (attacher)
                {
                    if (classWeapons.ContainsKey(attacher.WeaponType))
                    {
                        classWeapons[attacher.WeaponType].Add(attacher);
                    }
                    else
                    {
                        List<WeaponAttacher> list = new List<WeaponAttacher>();
                        list.Add(attacher);
                        classWeapons[attacher.WeaponType] = list;
                    }
                }
            }
            Performer.AttachWeapons(classWeapons);
        }
    }

    /// <summary>
    /// Debug dump for allied combatants only. Hand lists Inactive card children, so an inactive
    /// limit-break card appears there, and Played lists the rest.
    /// </summary>
    public void PrintCardState(string title)
    {
        if(Faction == (int)EFaction.Allies)
        {
            string msg = string.Format("{0}\n{1}Deck:\n", title, Title);
            for (int i = 0; i < _Deck.Count; ++i)
            {
                msg += string.Format("({0}) {1}  ",i, _Deck[i].GetComponent<Card>().Title);
            }

            msg += "\nHand:\n";
            List<Card> cardsInHand = GetComponentsInChildren<Card>().ToList<Card>();
            cardsInHand.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);
            for (int i = 0; i < cardsInHand.Count; ++i)
            {
                msg += string.Format("({0}) {1}  ", i, cardsInHand[i].GetComponent<Card>().Title);
            }

            msg += "\nPlayed:\n";
            List<Card> cardsPlayed = GetComponentsInChildren<Card>().ToList<Card>();
            cardsPlayed.RemoveAll(x => x.CurrentState == Card.ECardState.Inactive);
            for (int i = 0; i < cardsPlayed.Count; ++i)
            {
                msg += string.Format("({0}) {1}  ", i, cardsPlayed[i].GetComponent<Card>().Title);
            }

            Debug.Log(msg);
        }
    }

    /// <summary>
    /// Draws a random deck entry, or the first one while the relevant onboarding step is
    /// unfinished, and creates its card. An empty deck only logs an error.
    /// </summary>
    public void TakeCardFromDeck()
    {
        // Pick from random position
        if (_Deck.Count > 0)
        {
            int p = UnityEngine.Random.Range(0, _Deck.Count);
            if ((IsPlayerControlled() && global::Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ShuffleCards") == false) ||
                    (!IsPlayerControlled() && global::Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("FixEnemyCardOrder") == false))
            {
                p = 0;
            }
            GameObject go = _Deck[p];
            _Deck.RemoveAt(p);

            // Put card into hand
            GameObject newCard = CreateAndSetUpCard(go);
            if (this.CardUI && newCard != null)
            {
                Card card = newCard.GetComponent<Card>();
                if (card)
                {
                    // With a player override deck, the new card copies the level of the
                    // CardPrefabs entry with the same Id. If several match, the last one wins.
                    if (IsPlayerControlled())
                    {
                        Onboarding.IOverrideDeck overrideDeck = (global::Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideDeck)) as Onboarding.IOverrideDeck);
                        if (overrideDeck != null && overrideDeck.GetPlayerDeck(this.Archetype).Count > 0 && newCard)
                        {
                            foreach (var prefab in CardPrefabs)
                            {
                                Card c2 = prefab.GetComponent<Card>();
                                if (c2 && c2.Id == card.Id)
                                {
                                    card.Level = c2.Level;
                                }
                            }
                        }
                    }
                    // The card exists and is parented even without CardUI. The UI only adds a
                    // button for it.
                    this.CardUI.CreateCard(card, true);
                }
            }
        }
        else
        {
            Debug.LogError("Deck is empty - how'd that happen?!");
        }
    }

    /// <summary>
    /// Takes a non-limit-break card back out of play into the hand. Ability cards are only
    /// destroyed. Regular cards are recreated from their prefab and keep their notch progress and
    /// perk state.
    /// </summary>
    public void ReturnInPlayCardToHand()
    {
        if (CardInPlay && CardInPlay.LimitBreak == false)
        {
            // Shields are sheathed and the running action is stopped, with 0.5 passed to
            // TerminateAction, before the card is removed.
            if (this.Performer)
            {
                this.Performer.SheatheAllWeapons(WeaponClass.Shield);
                this.Performer.TerminateAction(0.5f);
            }
            if (CardInPlay.AbilityCard == false)
            {
                bool wasPerked = false;
                PerkActivator pa = CardInPlay.GetComponent<PerkActivator>();
                if(pa)
                {
                    wasPerked = pa.PerkedUp;
                }

                int i;
                // UseCard already discarded this card, which appended its prefab to the deck.
                // Only the last deck entry equal to that prefab is removed here, so the card is not
                // both in hand and in the deck.
                for (i = _Deck.Count-1; i >= 0; --i)
                {
                    if (_Deck[i] == CardInPlay.Prefab)
                    {
                        _Deck.RemoveAt (i);
                        break;
                    }
                }

                // Bring it back, track sequencer
                GameObject go = CreateAndSetUpCard(CardInPlay.Prefab);

                // Save away notches for later
                int notchCredit = (int)(NotchCharge.ChargeCounter.CurrentValue);
                // Notch progress carries over as credit: the current charge plus any earlier
                // ChargeCredit, negated back to positive. For example, 2 notches charged on a card
                // that already held a ChargeCredit of -1 gives a credit of 3.
                CardSpeedUp[] content = CardInPlay.GetComponentsInChildren<CardSpeedUp>();
                foreach (CardSpeedUp speedUp in content)
                {
                    if(speedUp.gameObject.name == "ChargeCredit")
                    {
                        notchCredit += -(speedUp.DirectedNotches); // Yeah...I know... thats one bad ass negative
                    }
                }

                // Scrap the old card
                if (wasPerked && CardInPlay && CardInPlay.Sequencer)
                {
                    // Remove any remaining perk effects
                    // Things like healing over time from perks,
                    // if we don't remove them, they'll still be around
                    // after the card is destroyed
                    List<GameObject> spawnedEffects = CardInPlay.Sequencer.GetSpawnedEffects();
                    // Walks the spawned effects from the end and finishes and destroys only perk
                    // effects that carry a CombatantSpeedUp.
                    for (i = spawnedEffects.Count - 1; i >= 0; --i)
                    {
                        GameObject spawnedEffect = spawnedEffects[i];
                        if (spawnedEffect != null)
                        {
                            Perk p = spawnedEffect.GetComponent<Perk>();
                            if (p)
                            {
                                CombatantSpeedUp csu = spawnedEffect.GetComponent<CombatantSpeedUp>();
                                if (csu)
                                {
                                    csu.OnFinished();
                                    GameObject.Destroy(csu.gameObject);
                                }
                            }
                        }
                    }
                }


                // Grab the new card
                Card card = go.GetComponent<Card>();
                // A non-zero credit becomes a permanent "ChargeCredit" speed-up of -credit on the
                // new card. The name is what the loop above looks for if this card is returned
                // again.
                if (card)
                {
                    if(notchCredit != 0)
                    {
                        // Adjust notches
                        GameObject chargeCredit = new GameObject("ChargeCredit");
                        CardTargeting mmm = chargeCredit.AddComponent<CardTargeting>();
                        CardSpeedUp sss = chargeCredit.AddComponent<CardSpeedUp>();
                        sss.UseNotches = true;
                        sss.DirectedNotches = -(notchCredit);
                        sss.permanent = true;
                        chargeCredit.transform.SetParent(go.transform);

                        card.OnEffectAdded(chargeCredit);
                    }

                    if (this.CardUI && go != null)
                    {
                        this.CardUI.CreateCard (card, false);
                    }
                }

                // Re-perk
                if(wasPerked)
                {
                    // The recreated card is forced back into its perked state when the old one was
                    // perked.
                    pa = go.GetComponent<PerkActivator>();
                    if(pa)
                    {
                        pa.ForcePerk();
                    }
                }
            }

            // Remove the card in play
            GameObject.Destroy(CardInPlay.gameObject);
            // Destroy is deferred, so CardInPlay stays usable above. Clearing it here leaves the
            // combatant with no card in play.
            CardInPlay = null;
        }
    }

    /// <summary>
    /// Instantiates a card prefab and wires it to this combatant. A null prefab is logged and gives
    /// null. The on-demand weapon reference is copied from the prefab to the clone.
    /// </summary>
    public GameObject CreateAndSetUpCard(GameObject prefab)
    {
        if(prefab == null)
        {
            Debug.LogError(this.name + " has a null card in their card list.");
            return null;
        }
        GameObject go = (GameObject)Instantiate(prefab);
        go.GetComponent<Card>().onDemandWeaponPrefab.SetReference( prefab.GetComponent<Card>().onDemandWeaponPrefab.GetReference());

        // Remove perk effects when boss lair is active for the first time.
        // HACK: we cheat here because the Boss doesn't have perk unlocking behavior, but we want to use the player decks.
        if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("FirstDungeon"))
        {
            // Until "FirstDungeon" is completed, PreventCharging and Interrupt objects, inactive
            // ones included, are removed from the new card.
            foreach (var x in go.GetComponentsInChildren<PreventCharging>(true))
            {
                Destroy(x.gameObject);
            }

            foreach (var x in go.GetComponentsInChildren<Interrupt>(true))
            {
                Destroy(x.gameObject);
            }
        }

        // Set them up
        Card card = go.GetComponent<Card>();
        if(card)
        {
            // Prefab is stored so DiscardCard and ReturnInPlayCardToHand can put this exact prefab
            // back in the deck.
            card.Prefab = prefab;
            card.Owner = this;
            card.ParentEffectTarget = this;
            // An NPCLevel component overrides the prefab's card level.
            if (this.GetComponent<NPCLevel>() != null)
            {
                card.Level = this.GetComponent<NPCLevel>().Level;
            }
            // Level values are computed here for regular cards only. CreateLimitBreakCard does it
            // for limit-break cards after it sets their level.
            if (!card.LimitBreak)
            {
                foreach (var o in card.GetComponents(typeof(ICardLevelUp)))
                {
                    ICardLevelUp levelUp = (ICardLevelUp)o;
                    levelUp.ComputeLevelValues(card.Level);
                }
            }
        }

        // Perk it up
        PerkActivator pa = go.GetComponent<PerkActivator>();
        // Cards with a PerkActivator are perked unless an onboarding step forbids it. When the
        // perk took, the sequencer's OnPerk trigger is fired now, because the card has not been
        // used yet.
        if(pa)
        {
            Onboarding.IModifyPlayerCapabilities overridePerks = (global::Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IModifyPlayerCapabilities)) as Onboarding.IModifyPlayerCapabilities);
            if (overridePerks == null || overridePerks.CanPerk())
            {
                pa.PerkUp();

                //do any behavior that would normally be executed in OnPerk from CardSequencer
                //(needed for before the card is used)
                if (pa.PerkedUp && card.Sequencer)
                {
                    card.Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnPerk);
                }
            }
        }

        // Special boss lair stuff
        if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.BossLair)
        {
            // Crappify
            if (this.Faction == (int)Combatant.EFaction.Allies)
            {
                // In BossLair, an allied card whose damage modifier is above 100 gets a copy of
                // the weakness buff at that percentage, targeting the card's CardType. For
                // example, 150 adds a modifier of 150, while 100 or less adds nothing.
                float crap_amt = Singleton<BossLairManager>.Instance.GetDamageModifier(card.Id);
                if (crap_amt > 100.0f)
                {
                    GameObject effect = (GameObject)Instantiate(Singleton<BossLairManager>.Instance.weaknessBuffTemplate.gameObject);
                    effect.transform.parent = go.transform;
                    CardStatsModifier stat_up_mod = effect.GetComponent<CardStatsModifier>();
                    stat_up_mod.PercentageValue = crap_amt;
                    BuffType bt = new BuffType();
                    bt.TargetType = BuffType.EBuffType.CardType;
                    bt.CardType = card.CardType;
                    stat_up_mod.UpdateModifiers(
                        new List<BuffType>() { bt });
                    stat_up_mod.Init();

                    card.OnEffectAdded(effect);
                }
            }
            // Enforce boss hand levels
            else if(this.Faction == (int)Combatant.EFaction.Enemies)
            {
                // The BossLair boss's cards are set to the manager's boss combat level.
                if (Singleton<BossLairManager>.Instance.IsBossCombatant(this))
                {
                    card.Level = Singleton<BossLairManager>.Instance.BossCombatLevel;
                }
            }
        }

        // Child objects with Targeting are switched on and off once, which runs any OnEnable and
        // OnDisable handlers and leaves them inactive.
        go.transform.parent = transform;
        foreach(Transform t in go.transform)
        {
            if(t.GetComponent<Targeting>() != null)
            {
                t.gameObject.SetActive(true);
                t.gameObject.SetActive(false);
            }
        }
        // Every effect on the card, inactive ones included, learns its owner and sequencer.
        CardEffectBase[] effects = go.GetComponentsInChildren<CardEffectBase>(true);
        foreach (var ce in effects)
        {
            ce.OnCreated(this, go.GetComponent<CardSequencer>());
        }

        // Combatant-targeting effects need a caster to resolve targets. This is also set again for
        // previews in IndicateWhoYouAreTargeting.
        List<CombatantTargeting> talents = card.GetEffectsToCast<CombatantTargeting>();
        foreach (var t in talents)
        {
            t.Caster = this;
        }

        return(go);
    }

    /// <summary>
    /// Adds the card's active turn-speed notch changes to a positive notch cost and clamps the
    /// result at 0. For example, 3 with -1 gives 2, and 1 with -3 gives 0. A cost of 0 or less is
    /// returned unchanged.
    /// </summary>
    public int GetModifiedNotches(int charge_notches, Card card)
    {
        if (charge_notches > 0)
        {
            List<TurnSpeedModifier> turn_speed_modifiers = card.GetActiveEffectsOfType<TurnSpeedModifier>(true);
            charge_notches += TurnSpeedModifier.GetCombinedNotches(turn_speed_modifiers);
            charge_notches = Mathf.Max(0, charge_notches);
        }
        return charge_notches;
    }

    /// <summary>
    /// Plays a card with discarding on.
    /// </summary>
    public void UseCard(Card c)
    {
        UseCard(c, true);
    }

    /// <summary>
    /// Plays a card: it becomes CardInPlay, its effects are leveled and cast, the notch goal is set
    /// from its charge cost, usage counters advance, and unless allow_discard is false its prefab
    /// goes back to the deck.
    /// </summary>
    public void UseCard(Card c, bool allow_discard)
    {
        // Bamboozle triggers AI to target randomly
        List<Bamboozle> bams = GetActiveEffectsOfType<Bamboozle>();
        // While confused by Bamboozle, a single-target card aimed at enemies gets a random living
        // enemy as TargetCombatant.
        if (bams.Count > 0)
        {
            Targeting targeting = c.GetPrimaryEffect();
            if (targeting && targeting.TargetMode == Targeting.ETargetMode.Single && targeting.TargetFaction == Targeting.ETargetFaction.Enemy)
            {
                List<Combatant> enemies = Game.Instance.GetEnemies(this.Faction);
                if(enemies.Count > 0)
                {
                    TargetCombatant = enemies[UnityEngine.Random.Range(0, enemies.Count)];
                }
            }
        }

        if (IsPlayerControlled())
        {
            // Onboarding hears "TraitCardPlayed" for a limit-break card. Other cards send
            // "CardPlayed" and are reported to analytics.
            if (c.LimitBreak)
            {
                global::Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("TraitCardPlayed");
            }
            else
            {
                global::Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CardPlayed");
                Analytics.OnHeroCastCard(this.Archetype, c);
            }
        }

        // Card is no longer hand
        CardInPlay = c;

        // Wire up action flow
        if (this.Performer)
        {
            // The card's ActionBase becomes its action instance only when a performer exists to
            // run it.
            ActionBase action = c.GetComponent<ActionBase>();
            if (action)
            {
                c.ActionInstance = action;
                c.ActionInstance.Card = c;
            }
        }

        // Level up
        List<Targeting> targets = c.GetEffectsToCast<Targeting>();
        // Every targeting effect to cast is leveled to the card level just before OnCast, so level
        // changes since the draw are used.
        foreach (var t in targets)
        {
            Component[] levelUp = t.GetComponents(typeof(ICardLevelUp));
            foreach (var o in levelUp)
            {
                ICardLevelUp newLevel = o as ICardLevelUp;
                if (newLevel != null)
                {
                    newLevel.ComputeLevelValues(c.Level) ;
                }
            }
        }
                
        c.OnCast();

        // Charge!
        if (this.NotchCharge)
        {
            // The charge counter restarts, and the goal becomes the card's modified notch cost,
            // capped at 1 under ActionDebugger. A goal of 0 makes IsInstantCharge true.
            this.NotchCharge.Value = 0;
            int charge_notches = GetModifiedNotches(c.GetChargeNotches(), c);
            if (ActionDebugger.IsActive())
            {
                if (charge_notches > 1)
                {
                    charge_notches = 1;
                }
            }
            this.NotchCharge.ChargeCounter.EndValue = charge_notches;
            this.NotchCharge.BaseEndValue = charge_notches;
        }

        // Par-tay no longer!
        Game.Instance.gameObject.SendMessage("OnCombatantPlayed", this);

        // The UI shows the card now in play.
        if (ui != null)
        {
            ui.SetCardInPlay(c);
        }

        // Each card child's CardUsageCharge gains one charge per play, unless a limit-break card
        // is active, which is the case when c itself is a limit-break card. Then nothing is
        // counted.
        foreach (var x in GetComponentsInChildren<Card>())
        {
            Card lb = GetActiveLimitBreak();
            // On LB cast, we don't increment
            if (lb)
            {
                break;
            }

            CardUsageCharge cu = x.GetComponent<CardUsageCharge>();
            if (cu != null)
            {
                cu.AddCharge(1);
            }
        }

        // Cards with Tags tell the combatant's own CardUsageCharge effects which tag names were
        // used.
        Tags tags = c.GetComponent<Tags>();
        if (tags)
        {
            List<GameObject> go = GetActiveEffects();
            for (int i = 0; i < go.Count; ++i)
            {
                CardUsageCharge cu = go[i].GetComponent<CardUsageCharge>();
                if (cu)
                {
                    cu.OnCardUsed(tags.Names);
                }
            }
        }

        // Discarding while the card is still CardInPlay is what ReturnInPlayCardToHand undoes when
        // it removes the last matching prefab from _Deck.
        if(allow_discard)
        {
            DiscardCard(c);
        }

        // Notify effects
        foreach(var t in targets)
        {
            // After the discard, each cast targeting effect is told the card was used.
            CardEffectBase cardEff = t.GetComponent<CardEffectBase>();
            if(cardEff)
            {
                cardEff.OnCardUsed();
            }
        }

        // ActivateOnCardUsed effects on the card are triggered last.
        List<ActivateOnCardUsed> eff = c.GetActiveEffectsOfType<ActivateOnCardUsed>(true);
        foreach (ActivateOnCardUsed ac in eff)
        {
            ac.OnCardUsed();
        }
    }

    /// <summary>
    /// Perks each card that isn't perked yet. The card button is refreshed only when PerkUp
    /// actually left the card perked.
    /// </summary>
    public void DoPerkStuff()
    {
        var pas = new List<PerkActivator>(GetComponentsInChildren<PerkActivator>());
        foreach (var pa in pas)
        {
            if (pa.PerkedUp == false)
            {
                pa.PerkUp();
                if (pa.GetComponent<Card>().CardButton != null && pa.PerkedUp)
                {
                    pa.GetComponent<Card>().CardButton.OnCardPerkedUp();
                }
            }
        }
    }

    /// <summary>
    /// Removes the card from the UI and sends it back: a limit-break card is recreated at once, and
    /// a regular card's prefab is appended to the end of _Deck. The card object itself is not
    /// destroyed here.
    /// </summary>
    public void DiscardCard(Card c)
    {
        if (CardUI)
        {
            CardUI.RemoveCard(c);               
        }

        // Finish once charged too
        if (c.LimitBreak)
        {
            CreateLimitBreakCard();
        }
        else
        {
            _Deck.Add(c.Prefab);
        }
    }

    /// <summary>
    /// Runs the card in play. BragManager counts player cards other than limit-break cards, and
    /// every card of a team member under AutoPlay.
    /// </summary>
    public void PerformCardAction()
    {
        if (CardInPlay)
        {
            CardInPlay.PerformCardAction();

            if (IsPlayerControlled())
            {
                if (!CardInPlay.LimitBreak)
                {
                    Singleton<BragManager>.Instance.OnCardUsed(CardInPlay);
                }
            }
            else
            {
                CombatTeamMember ctm = global::Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
                if (ctm != null)
                {
                    Singleton<BragManager>.Instance.OnCardUsed(CardInPlay);
                }
            }
        }
    }

    /// <summary>
    /// The card must be the card in play, or only an error is logged. It leaves play and waits in
    /// CardsWaitingToFinish until destroyed, every combatant's UI gets the "Show" trigger, and a
    /// finished limit-break card's Charge is reset to 0.
    /// </summary>
    public void WaitForCardToFinish(Card card)
    {
        if(card != CardInPlay)
        {
            Debug.LogError("Card asked to wait for finished but isnt in play!");
        }
        else
        {
            CardInPlay = null;
            CardsWaitingToFinish.Add(card);
            foreach (Combatant c in Game.Instance.Combatants)
            {
                c.UI.SetTrigger("Show");
            }

            LastCardPlayedWasLimitBreak = card.LimitBreak;
            if(card.LimitBreak && LimitBreakCard)
            {
                Charge charge = LimitBreakCard.GetComponent<Charge>();
                if(charge)
                {
                    charge.Value = 0;
                }
            }
        }
    }

    override protected void Update()
    {
        // Runs the base per-frame update first.
        base.Update();

        // Next frame for self
        if(NewAppliedElementalWeaknesses != null)
        {
            // The weakness set rebuilt in OnEffectAdded or OnEffectRemoved becomes the active set
            // one frame later.
            AppliedElementalWeaknesses = NewAppliedElementalWeaknesses;
            NewAppliedElementalWeaknesses = null;
        }

        // Remove things
        for(int i = CardsWaitingToFinish.Count-1; i >= 0; --i)
        {
            // Destroyed Unity objects compare equal to null, so finished cards drop out here. The
            // loop runs from the end so RemoveAt doesn't skip entries.
            if(CardsWaitingToFinish[i] == null)
            {
                CardsWaitingToFinish.RemoveAt(i);
            }
        }

        // Move to idle when performing card is complete
        if (Game.Instance.IsCombatantPerformingAction(this))
        {
            // Not if we're actually performing or going someplace
            bool stillPerforming = false;
            // The combatant stays busy while its card is active, or, with no card, while the
            // performer is transforming. Otherwise OnCombatantReady is sent on each frame that the
            // game still reports it as performing.
            if(CardInPlay)
            {
                // It could take a few frames for the card to get going,
                // so don't switch idle yet if it's active
                // See more on bug CO-3560 and CO-3562
                if(CardInPlay.IsActive())
                {
                    stillPerforming = true;
                }
                else
                {
                    // A card in play that is not active is logged with its state, and the
                    // combatant is reported ready.
                    Debug.Log(CardInPlay.name + " : " + CardInPlay.CurrentState);
                }
            }
            else
            {
                // Or if we're still transforming back (escape, etc)
                if(this.Performer.IsTransforming())
                {
                    stillPerforming = true;
                }
            }

            if(stillPerforming == false)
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
            // Combatant thinking..
            string think = string.Empty;
            // Thinking dots cycle through 0 to 3 twice a second. For example, 1.6 s since level
            // load gives 3.2, then 3, then "...".
            int dots = ((int)(Time.timeSinceLevelLoad * 2)) % 4;
            for (int i = 0; i < dots; ++i)
            {
                think += ".";
            }


            if (UI)
            {
                UI.SetCardInPlay(null);
                List<PreventCharging> prevents = GetActiveEffectsOfType<PreventCharging>();
                // Text from the first PreventCharging effect replaces the thinking label while
                // charging is blocked.
                if (prevents.Count > 0 && prevents[0].Text != string.Empty)
                {
                    UI.ActionText.text = prevents[0].Text.Localise() + think;
                }
                else
                {
                    UI.ActionText.text = "HUD_THINKING".Localise() + think;
                }
            }
        }

        if (IsPlayerControlled())
        {
            // A player turn panel is added when the combatant can play a card and none is shown,
            // and removed when it can't.
            if (Game.Instance.IsCombatantReadyToPlayCard(this))
            {
                if (this.PlayerTurnInfo == null)
                {
                    this.PlayerTurnInfo = Game.Instance.InfoPanel.AddPlayerTurnInfo(this); // Player turn!
                }
            }
            else
            {
                if (this.PlayerTurnInfo != null)
                {
                    Game.Instance.InfoPanel.RemoveItem(this.PlayerTurnInfo);
                }
            }
        }

        // Refresh remotely
        if (RefreshCardValues)
        {
            {
                // Card buttons redraw once after any effect change or notch advance and then clear
                // the flag, so several changes in one frame cost one refresh.
                Card[] cards = GetComponentsInChildren<Card>();
                foreach (var card in cards)
                {
                    if (card.CardButton)
                    {
                        card.CardButton.UpdateAppearance(true, false);
                    }
                }
            }
            RefreshCardValues = false;
        }

        // Trigger a discard if all cards (except LB) are disabled
        if (Game.Instance.IsCombatantReadyToPlayCard(this))
        {
            // When every non-limit-break card has an active DisableCard, all of them are discarded
            // to the deck and destroyed. For example, 4 such cards with 4 disabled empties the
            // hand. With no such cards, 0 >= 0 holds and nothing happens.
            Card[] curcards = GetComponentsInChildren<Card>();
            int discardCardsCount = 0;
            int maxCardsCount = 0;
            for (int i = 0; i < curcards.Length; i++)
            {
                List<DisableCard> disabledCard = curcards[i].GetActiveEffectsOfType<DisableCard>(false);
                if (disabledCard.Count > 0 && !curcards[i].LimitBreak)
                {
                    discardCardsCount++;
                }

                //Make sure we count all cards that aren't limit break (even worn cards), use this counter to only do one discard
                if (!curcards[i].LimitBreak)
                {
                    maxCardsCount++;
                }
            }

            if (discardCardsCount >= maxCardsCount)
            {
                for (int i = 0; i < curcards.Length; i++)
                {
                    if (!curcards[i].LimitBreak)
                    {
                        DiscardCard(curcards[i]);
                        GameObject.Destroy(curcards[i].gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only acts when a player turn panel exists.
    /// </summary>
    public void SetPlayerTurnInfoVisible(bool visible)
    {
        if (PlayerTurnInfo != null)
        {
            Game.Instance.InfoPanel.SetItemVisible(PlayerTurnInfo, visible);
        }
    }

    /// <summary>
    /// Player-controlled means on the player's team and not on AutoPlay. AI enemies and
    /// auto-playing team members give false.
    /// </summary>
    public bool IsPlayerControlled()
    {
        CombatTeamMember ctm = global::Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
        if (ctm != null && !ctm.AutoPlay) { return true; }
        return false;
    }

    /// <summary>
    /// Only fades a line shown permanently. Temporary lines are left to expire.
    /// </summary>
    public void ClearTargeting()
    {
        if (targetingLine && targetingLine.ShowForever)
        {
            targetingLine.FadeOut(0,0);
        }
    }

    /// <summary>
    /// Draws a targeting line from this performer. The targets come from the preview card, or the
    /// card in play, and include splash targets and a random-row spread, and fall back to
    /// TargetCombatant. A previous permanent line is faded first.
    /// </summary>
    public void IndicateWhoYouAreTargeting(bool forever, Card preview_card)
    {
        if (targetingLine && targetingLine.ShowForever)
        {
            targetingLine.FadeOut(0,0);
        }
        var isPreview = preview_card != null;
        var isConfused = GetActiveEffectsOfType<Bamboozle>().Count > 0;

        if (TargetCombatant && TargetCombatant.Performer && this.Performer)
        {
            // The card in play stands in when no preview is given, but isPreview was taken
            // earlier, so the random-row spread only happens for an explicit preview card.
            if(preview_card == null && CardInPlay)
            {
                preview_card = CardInPlay;
            }
            GameObject go = GameObject.Instantiate(Game.Instance.TargetingLinePrefab) as GameObject;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.transform.position = this.Performer.transform.position;

            targetingLine = go.GetComponent<TargetingLine>();
            if (targetingLine)
            {
                // Targeting yourself shows only a reticule.
                targetingLine.JustReticule = TargetCombatant.Performer == this.Performer;

                if (preview_card)
                {
                    // Use the card's primary target
                    // Workaround - doesn't handle cards that have different primary
                    // targets for the caster depending on ally/enemy
                    List<CombatantTargeting> targets = preview_card.GetEffectsToCast<CombatantTargeting>();
                    Targeting prim = preview_card.GetPrimaryEffect();
                    if(targets.Count > 0 && prim)
                    {
                        foreach (var t in targets)
                        {
                            t.Caster = this;
                        }

                        // Get target(s)
                        var tarRes = prim.GetCachedTargets() == null ? prim.GetCombatantTargets() : prim.GetCachedTargets();
                        List<GameObject> primaryTargets = new List<GameObject>();
                        primaryTargets.AddRange(tarRes);

                        // Apply main & splash
                        targetingLine.RandomTarget = false;
                        if(isPreview)
                        {
                            bool chooseRandom = (prim.IsRandom() || isConfused);
                            if(chooseRandom)
                            {
                                // Pick a random target, or a single row
                                if(primaryTargets.Count == 1)
                                {
                                    targetingLine.RandomTarget = true;

                                    Combatant target = primaryTargets[0].GetComponent<Combatant>();
                                    if(target)
                                    {
                                        List<Combatant> row = Game.Instance.GetAllies(target.Faction);
                                        foreach(Combatant rowMemb in row)
                                        {
                                            if(rowMemb != target)
                                            {
                                                primaryTargets.Add(rowMemb.gameObject);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Only living combatants are drawn as main targets. Splash targets below
                        // are not health-checked.
                        foreach (GameObject pt in primaryTargets)
                        {
                            if (pt)
                            {
                                Combatant c = pt.GetComponent<Combatant>();
                                HealthComponent hc = pt.GetComponent<HealthComponent>();
                                if (c && hc && hc.IsAlive())
                                {
                                    targetingLine.AddTarget(c, false);
                                }
                            }
                        }
                        // Splash targets start from the second targeting entry. Only Splash-mode
                        // entries are drawn, as secondary targets.
                        for (int i = 1; i < targets.Count; ++i)
                        {
                            CombatantTargeting targeting = targets[i];
                            if (targeting.TargetMode == Targeting.ETargetMode.Splash)
                            {
                                var res = targeting.GetCachedTargets() == null ? targeting.GetCombatantTargets() : targeting.GetCachedTargets();
                                foreach (GameObject pt in res)
                                {
                                    if (pt)
                                    {
                                        Combatant c = pt.GetComponent<Combatant>();
                                        if (c)
                                        {
                                            targetingLine.AddTarget(c, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // If nothing qualified, TargetCombatant is drawn.
                    if(targetingLine.HasTarget() == false)
                    {
                        // Still nothing to target - just do the target combatant
                        targetingLine.AddTarget(TargetCombatant, false);
                    }
                }

                targetingLine.ShowForever = forever;
                // The same faction gets the friendly colour, any other the enemy colour.
                targetingLine.BaseTargetColor = (this.Faction == TargetCombatant.Faction) ? (targetingLine.FriendlyTargetColor) : (targetingLine.EnemyTargetColor);
            }
        }
    }

    /// <summary>
    /// Destroys any current shield and clears the reference in every case.
    /// </summary>
    public void ShutdownShieldEffect()
    {
        if(CurrentShield)
        {
            CurrentShield.DestroyShield();
        }

        CurrentShield = null;
    }

    /// <summary>
    /// Keeps combatant-level state in step with a newly added effect object, after the base class
    /// has recorded it. Ends by flagging card values for refresh in Update.
    /// </summary>
    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);

        // Check for specific component types
        Shield newShield = effect.GetComponent<Shield>();
        // Only one shield is kept: a new shield destroys the previous one.
        if (newShield)
        {
            if(CurrentShield)
            {
                CurrentShield.DestroyShield();
            }

            CurrentShield = newShield;
        }

        // A new taunt notifies every opposing performer, so they can react to the change.
        Taunt newTaunt = effect.GetComponent<Taunt>();
        if (newTaunt)
        {
            List<Combatant> foes = Game.Instance.GetEnemies(this.Faction);
            foreach(var f in foes)
            {
                if(f.Performer)
                {
                    f.Performer.OnTauntStateChange();
                }
            }
        }

        // Any turn-speed change recomputes the notch-goal delta from all active modifiers.
        TurnSpeedModifier speed_mod = effect.GetComponent<TurnSpeedModifier>();
        if (speed_mod)
        {
            UpdateSpeedModification();
        }
        
        // A new freeze lifts the previous one and becomes FrozenCharge, which takes the
        // NotchCharge on the freeze object and may be null. The action text shows the freeze's
        // localised text.
        PreventCharging freeze = effect.GetComponent<PreventCharging>();
        if(freeze)
        {
            if(FrozenCharge)
            {
                // Unfreeze 
                PreventCharging pc = FrozenCharge.GetComponent<PreventCharging>();
                if(pc)
                {
                    pc.RemoveFreeze();
                }
            }
            FrozenCharge = freeze.GetComponent<NotchCharge>();
            if(UI && UI.ActionText)
            {
                UI.ActionText.text = Singleton<LocalisationManager>.Instance.GetLocalisedText(freeze.Text);
            }
        }

        // Max health is rebuilt from all active ModifyMaxHealth effects: flat amounts plus
        // percents of MaxHealth. For example, +20 flat and 10 percent of 200 gives an offset of
        // 40.
        ModifyMaxHealth moh = effect.GetComponent<ModifyMaxHealth>();
        if(moh)
        {
            List<ModifyMaxHealth> mods = GetActiveEffectsOfType<ModifyMaxHealth>();
            int amt = 0;
            int percent = 0;
            foreach (var m in mods)
            {
                amt += m.GetDirectedAmount();
                percent += m.GetDirectedPercent();
            }

            HealthComponent hp = GetComponent<HealthComponent>();
            if(hp)
            {
                if (percent != 0)
                {
                    amt += (int)Mathf.Round( hp.MaxHealth*percent*0.01f ) ;
                }
                hp.MaxHealthOffset = amt;
                // A flat additive increase also raises current health by its amount, so the
                // combatant isn't left short by the new headroom.
                if(moh.Mode == ModifyMaxHealth.EMode.Additive && moh.UsePercentageValue == false)
                {
                    hp.RawModifyHealth(moh.Amount); // Raw so we don't generate floaties and gruntness in the sequencer
                }
            }
        }

        // Effects with custom idles, materials or charge prevention make the performer refresh its
        // look.
        CardEffectBase[] cardeffects = effect.GetComponents<CardEffectBase>();
        foreach(var eff in cardeffects)
        {
            if(this.Performer)
            {
                if(eff.UseCustomIdle)
                {
                    this.Performer.RefreshCustomIdle();
                }
                if(eff.CustomMaterial)
                {
                    this.Performer.RefreshCustomMaterial();
                }

                PreventCharging pc = eff as PreventCharging;
                if(pc)
                {
                    // CO-3018
                    this.Performer.RefreshCustomIdle();
                }
            }
        }

        // Strength and weakness icons flash only for changes during a round. Setup changes happen
        // off-screen.
        DefenseDown dd = effect.GetComponent<DefenseDown>();
        if(dd && UI)
        {
            // If this is the initial configuration of the player's strengths or weaknesses, we
            // do it off-screen and don't flash anything.  Otherwise (e.g. when strengths or weaknesses
            // change mid-combat), show the flash to indicate the changes.
            if (Game.Instance.GameManager.IsPlayingRound())
            {
                UI.CreateStrengthAndWeaknessIcons();
                UI.StrengthsAndWeaknessesFader.Show(0.25f, 1.0f, 0.25f);
            }
        }

        // Check for weaknesses for immediate notification
        if (dd)
        {
            // The new elements join the active set at once, for immediate notification, while the
            // full set rebuilt below replaces it in the next Update.
            foreach (BuffType bt in dd.BuffTypes)
            {
                if (bt.IsElement())
                {
                    AppliedElementalWeaknesses.Add(bt.Element);
                }
            }
            NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
            List<DefenseDown> udda = GetActiveEffectsOfType<DefenseDown>(true);
            foreach(var j in udda)
            {
                foreach(BuffType bt in j.BuffTypes)
                {
                    if (bt.IsElement())
                    {
                        NewAppliedElementalWeaknesses.Add(bt.Element);
                    }
                }
            }
        }

        // Scalers that depend on the current shield make their card update its buffs.
        HealthModificationScaler hmods = effect.GetComponent<HealthModificationScaler>();
        if(hmods)
        {
            if(hmods.UseCurrentShieldValue && hmods.Card)
            {
                hmods.Card.UpdateBuffs();
            }
        }

        RefreshCardValues = true;
    }

    /// <summary>
    /// Undoes what OnEffectAdded did for the removed effect, after the base class has processed the
    /// removal.
    /// </summary>
    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);

        // Check for specific component types
        Shield shield = effect.GetComponent<Shield>();
        if (shield)
        {
            // The shield reference is cleared only if the removed shield is the current one.
            if(CurrentShield == shield)
            {
                CurrentShield = null;
            }
        }


        TurnSpeedModifier speed_mod = effect.GetComponent<TurnSpeedModifier>();
        if (speed_mod)
        {
            UpdateSpeedModification();
        }

        PreventCharging freeze = effect.GetComponent<PreventCharging>();
        if(freeze)
        {
            // Lifting a freeze clears FrozenCharge and puts the card in play back on the UI.
            FrozenCharge = null;
            if(UI && UI.ActionText)
            {
                UI.SetCardInPlay(CardInPlay);
            }
        }

        ModifyMaxHealth moh = effect.GetComponent<ModifyMaxHealth>();
        if(moh)
        {
            List<ModifyMaxHealth> mods = GetActiveEffectsOfType<ModifyMaxHealth>();
            int amt = 0;
            int percent = 0;
            foreach (var m in mods)
            {
                // Flat amounts and percents of the remaining modifiers are summed, as on add.
                amt += m.GetDirectedAmount();
                percent += m.GetDirectedPercent();
            }

            HealthComponent hp = GetComponent<HealthComponent>();
            if(hp)
            {
                if (percent != 0)
                {
                    amt += (int)Mathf.Round( hp.MaxHealth*percent*0.01f ) ;
                }
                hp.MaxHealthOffset = amt;
                // We don't need to do anything with health percentage - that'll clamp later to
                // new max
            }
        }

        CardEffectBase[] cardeffects = effect.GetComponents<CardEffectBase>();
        foreach(var eff in cardeffects)
        {
            if(this.Performer)
            {
                if(eff.UseCustomIdle)
                {
                    this.Performer.RefreshCustomIdle();
                }
                if(eff.CustomMaterial)
                {
                    this.Performer.RefreshCustomMaterial();
                }

                PreventCharging pc = eff as PreventCharging;
                if(pc)
                {
                    this.Performer.RefreshCustomIdle();
                }
            }
        }

        // Check for weaknesses for immediate notification
        {
            // Weaknesses are rebuilt from the DefenseDown effects still active. A removed element
            // stays in the active set until Update swaps in the new set.
            DefenseDown dd = effect.GetComponent<DefenseDown>();
            if (dd)
            {
                NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
                List<DefenseDown> udda = GetActiveEffectsOfType<DefenseDown>(true);
                foreach (var j in udda)
                {
                    foreach (BuffType bt in j.BuffTypes)
                    {
                        if (bt.IsElement())
                        {
                            NewAppliedElementalWeaknesses.Add(bt.Element);
                        }
                    }
                }
            }

            RefreshCardValues = true;
        }
    }

    /// <summary>
    /// Appends one line, with an optional icon, for each visible active effect to the caller's
    /// list. An attack response is shown as the effect it triggered.
    /// </summary>
    public void GetStatusEffects(ref List<Card.InfoItem> status_effects)
    {
        List<CardEffectBase> effects = GetActiveEffectsOfType<CardEffectBase>(false);
        for (int i = 0; i < effects.Count; ++i)
        {
            CardEffectBase effect = effects[i];
            CombatantAttackResponse response = effect as CombatantAttackResponse;
            if (response && response.TriggeredEffect)
            {
                effect = response.TriggeredEffect;
            }

            if (effect && effect.Hidden == false)
            {
                // The level comes from the effect's ability, then its card, then the boss combat
                // level for BossLair bosses, and is otherwise 0.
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
                    level = Singleton<BossLairManager>.Instance.BossCombatLevel;
                }

                Targeting t = effect.GetComponent<Targeting>();
                string effectInfo = effect.GetEffectInfo(t, level, true, false);
                if (effectInfo != string.Empty)
                {
                    if (effect.Card)
                    {
                        // Puts the source's localised name in brackets after the effect text,
                        // giving "info (Title)".
                        effectInfo = string.Format("{1} ({0})", effect.Card.Title.Localise(), effectInfo);
                    }
                    else if (effect.Ability)
                    {
                        effectInfo = string.Format("{1} ({0})", effect.Ability.abilityName.Localise(), effectInfo);
                    }

                    UnityEngine.Sprite icon = null;
                    if (effect.StatusEffectType != Card.EffectType.None)
                    {
                        if(Singleton<CardManager>.Instance)
                        {
                            // StatusEffectType indexes PerkIcons directly, and None means no icon.
                            icon = Singleton<CardManager>.Instance.PerkIcons[(int)effect.StatusEffectType];
                        }
                    }
                    Card.InfoItem item = new Card.InfoItem(icon, effectInfo);
                    status_effects.Add(item);
                }
            }
        }
    }

    // Typically these are strings since they can be anything, archetype
    // types can be multiple values
    public int GetDamageWithBuffs(int incoming_delta, List<string> damage_modifiers, HealthModifier source_effect = null, bool preview = false)
    {
        if (incoming_delta < 0)
        {
            List<HealthModificationScaler> final_mods = new List<HealthModificationScaler>();
            // The combatant's own scalers always count. Receiving scalers on child objects count
            // when their types overlap the damage's modifiers, when they list no types, or when
            // Match accepts this combatant.
            final_mods.AddRange(GetComponents<HealthModificationScaler>());

            bool weak = false;
            Card.ECardElement weakness_element = Card.ECardElement.Neutral;
            bool resistant = false;
            foreach (Transform t in transform)
            {
                // Only allowing one weakness/resistance floaty per damage delta by design.
                // If our modifiers were applying multiple weakness rules and brought the 
                // damage delta to 0, one or more of the modifiers is probably too strong
                HealthModificationScaler scale = t.GetComponent<HealthModificationScaler>();
                if (scale != null && scale.Direction == HealthModificationScaler.ModifierDirection.Receiving)
                {
                    int match = damage_modifiers.Intersect(scale.ModifierTypes).Count();
                    if (match > 0 || scale.ModifierTypes.Count == 0 || scale.Match(this))
                    {
                        final_mods.Add(scale);

                        // Weakness or blocking?
                        if (scale.ModifierTypes.Count > 0)
                        {
                            if (scale.Factor > 1.0f)
                            {
                                if (scale.BuffTypes != null)
                                {
                                    foreach (BuffType bt in scale.BuffTypes)
                                    {
                                        if (bt.IsElement() && bt.Element != Card.ECardElement.Neutral && damage_modifiers.Contains(bt.Element.ToString().ToUpper()))
                                        {
                                            weakness_element = bt.Element;
                                        }
                                    }
                                }
                                weak = true;
                            }
                            else if (scale.Factor < 1.0f)
                            {
                                resistant = true;
                            }
                        }
                    }
                }
            }
            // Previews show no floaties, and a weakness wins over a resistance.
            if (!preview)
            {
                if (weak)
                {
                    if (weakness_element != Card.ECardElement.Neutral)
                    {
                        CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, ("WEAKNESS_" + weakness_element.ToString().ToUpper()).Localise());
                    }
                    else
                    {
                        CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, "HUD_WEAKNESS".Localise());
                    }
                }
                else if (resistant)
                {
                    CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, "HUD_RESISTANT".Localise());
                }
            }

            // Apply the modifier
            float factor = HealthModificationScaler.GetCombinedFactor(final_mods);

            // Subtract delta factor since this is the base value of the effect
            int subtraction = (int)Mathf.Round(incoming_delta * factor);
            // Combined absolute modifiers are added after scaling. For example, -100 with factor
            // 1.5 gives -150, and an absolute part of 20 gives -130.
            float abs = (float)HealthModificationScaler.GetCombinedAbsoluteValue(final_mods);


            // Limit break is split between notch numbers
            float split = 1;
            // Damage split over a flurry scales the absolute part by 1/EndValue of its
            // FlurryCharge. This is not done in previews.
            if(source_effect && !preview)
            {
                FlurryCharge fc = source_effect.GetComponent<FlurryCharge>();
                if(fc)
                {
                    split = 1/fc.EndValue;
                }
            }

            // Make sure subtraction = heal/dmg, but incoming + subtraction = result
            DealBaseDamagePercentage dbdp = source_effect as DealBaseDamagePercentage;
            // Base-percentage damage applies only its Percentage of the absolute part. For
            // example, 50 percent of 20 adds 10.
            if(dbdp)
            {
                subtraction += (int)Mathf.Round((float)abs * dbdp.Percentage * 0.01f * split);
            }
            else
            {
                subtraction += (int)Mathf.Round((float)abs * split);
            }
            // Damage can't turn into healing: a positive result becomes 0. For example, -100 with
            // an absolute part of 200 gives 0.
            if (incoming_delta < 0 && subtraction > 0)
            {
                return(0);
            }
            else if(incoming_delta > 0 && subtraction < 0)
            {
                return(0);
            }
            return subtraction;
        }
        return incoming_delta;
    }

    /// <summary>
    /// Set by AttemptToDodge and cleared by OnActionComplete.
    /// </summary>
    bool _Dodging = false;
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

    public void OnActionComplete()
    {
        Dodging = false;
    }

    /// <summary>
    /// Accuracy starts at 1 and adds each modifier's DirectedValue. For example, -0.2 gives 0.8.
    /// </summary>
    public float GetAccuracy()
    {
        float accuracy = 1.0f;
        var modifiers = GetActiveEffectsOfType<AccuracyModifier>();
        foreach (var m in modifiers)
        {
            accuracy += m.DirectedValue;
        }
        return(accuracy);
    }

    /// <summary>
    /// Agility starts at 0 and adds each modifier's DirectedValue.
    /// </summary>
    public float GetAgility()
    {
        float agility = 0.0f;
        var modifiers = GetActiveEffectsOfType<AgilityModifier>();
        foreach (var m in modifiers)
        {
            agility += m.DirectedValue;
        }
        return(agility);
    }

    /// <summary>
    /// Two separate rolls: the attacker misses when its accuracy is below one random value, and
    /// this combatant evades when its agility is above another. For example, accuracy 0.8 and
    /// agility 0.1 give a 28 percent dodge chance. Accuracy of 1 or more never misses on the first
    /// roll.
    /// </summary>
    public void AttemptToDodge(Combatant attacker)
    {
        float accuracy = attacker.GetAccuracy();
        float agility = GetAgility();

        Dodging = false;

        if (accuracy < UnityEngine.Random.value)
        {
            Dodging = true;
        }

        if (agility > UnityEngine.Random.value)
        {
            Dodging = true;
        }
    }

    /// <summary>
    /// The card in play comes first. Otherwise the first limit-break card still waiting to finish,
    /// or null.
    /// </summary>
    public Card GetActiveLimitBreak()
    {
        if(CardInPlay && CardInPlay.LimitBreak)
        {
            return CardInPlay;
        }
        foreach(Card c in CardsWaitingToFinish)
        {
            if(c.LimitBreak)
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// While a limit-break card runs, returns the furthest progress of its TimeCharge or
    /// NotchCharge effects and raises time_remaining and notches_remaining to their largest values.
    /// Otherwise it reports charging and returns the limit-break card's Charge value, or 0.
    /// </summary>
    public float GetLimitBreakCharge(ref bool charging, ref float time_remaining, ref int notches_remaining)
    {
        Card card = GetActiveLimitBreak();
        if (card)
        {
            // Cool -- we're running one, how's it going?
            charging = false;
            float progress = 0;
            time_remaining = 0;
            List<GameObject> spawnedEffects = card.Sequencer.GetSpawnedEffects();
            foreach (GameObject go in spawnedEffects)
            {
                if (go)
                {
                    TimeCharge time = go.GetComponent<TimeCharge>();
                    if (time)
                    {
                        // Progress is 1 minus the charge Value. For example, Value 0.25 with
                        // EndValue 8 gives progress 0.75 and 6 remaining.
                        float prog = 1.0f - time.Value;
                        progress = Mathf.Max(progress, prog);
                        // In case we have a new perk effect
                        float rem = (prog) * time.EndValue;
                        time_remaining = Mathf.Max(rem, time_remaining);
                    }
                    NotchCharge notch = go.GetComponent<NotchCharge>();
                    if (notch)
                    {
                        float prog = 1.0f - Mathf.Clamp01(notch.Value);
                        progress = Mathf.Max(progress, prog);
                        // notches_remaining is only ever raised, so callers must pass a starting
                        // value, such as 0.
                        int n = (int)(notch.ChargeCounter.EndValue - notch.ChargeCounter.CurrentValue);
                        notches_remaining = Mathf.Max(notches_remaining, n);
                    }
                }
            }
            return progress;
        }

        // Nope - just waiting for next execution
        charging = true;
        if(CardInPlay && CardInPlay.LimitBreak)
        {
            // out of range...
            return 1.0f;
        }
        if (LimitBreakCard)
        {
            Charge c = LimitBreakCard.GetComponent<Charge>();
            if (c)
            {
                return c.Value;
            }
        }
        return 0;
    }
        
    /// <summary>
    /// Reports the notch display. A freeze takes priority, with a negative current clamped to 0.
    /// Otherwise the goal and progress show only while a card is in play. Both outputs start at 0.
    /// </summary>
    public void GetChargeNotches(ref int num_notches, ref int curr_notches)
    {
        num_notches = 0;
        curr_notches = 0;
        if (FrozenCharge)
        {
            num_notches = (int)FrozenCharge.ChargeCounter.EndValue;
            curr_notches = (int)FrozenCharge.ChargeCounter.CurrentValue;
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
    /// Sends a message to every active effect of every card child and of the combatant. Objects
    /// without a handler are ignored. "AdvanceNotches" also flags the card buttons for a redraw.
    /// </summary>
    public void SendMessageToActiveEffects(string message)
    {
        if(message == "AdvanceNotches")
        {
            // To update card arrows, mostly
            RefreshCardValues = true;
        }
        List<Card> cards = GetComponentsInChildren<Card>().ToList<Card>();
        foreach(Card c in cards)
        {
            List<GameObject> effects = c.GetActiveEffects();
            foreach(var e in effects)
            {
                e.SendMessage(message, SendMessageOptions.DontRequireReceiver);
            }
        }
        // The combatant's effects are copied first, so handlers that add or remove effects don't
        // disturb the loop.
        List<GameObject> charms = new List<GameObject>(GetActiveEffects());
        foreach(var e in charms)
        {
            e.SendMessage(message, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Clones this combatant's GameObject and copies the performer reference to the clone
    /// explicitly.
    /// </summary>
    public GameObject Instantiate()
    {
        GameObject go = (GameObject)Instantiate(base.gameObject);
        go.GetComponent<Combatant>().performerParent.SetReference(performerParent.GetReference());
        return go;
    }

    /// <summary>
    /// Preloading is needed only when no Performer exists yet.
    /// </summary>
    public bool ShouldPreloadPerformer()
    {
        return this.Performer == null;
    }

    /// <summary>
    /// A goal of 0 or less counts as charged. Otherwise current / goal must reach 1. For example,
    /// goal 3 with 2 notches is not charged, and 3 is.
    /// </summary>
    public bool IsCardCharged()
    {
        if(this.NotchCharge)
        {
            int goal = (int)Mathf.Max(0, this.NotchCharge.EndValue);
            return (goal <= 0 || this.NotchCharge.ChargeCounter.CurrentValue / goal >= 1.0f);
        }
        return false;
    }

    /// <summary>
    /// Instant only when the goal is exactly 0, which UseCard sets for free cards.
    /// </summary>
    public bool IsInstantCharge()
    {
        return(this.NotchCharge && this.NotchCharge.EndValue == 0);
    }

    /// <summary>
    /// Goes back to the one-notch goal that Awake sets.
    /// </summary>
    public void SetCardChargeForActionEnd()
    {
        if(this.NotchCharge)
        {
            this.NotchCharge.EndValue = 1;
            this.NotchCharge.BaseEndValue = 1;
        }
    }

    public void AdvanceCardCharge()
    {
        if(this.NotchCharge)
        {
            this.NotchCharge.Advance();
        }
    }

    /// <summary>
    /// Knocks notches off the charge and never goes below 0. For example, 2 charged minus 3 gives
    /// 0. A negative count resets the charge.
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
    /// Sums the DirectedNotches of every active turn-speed modifier and applies the total as the
    /// notch-goal delta. Needs the NotchCharge that Awake creates.
    /// </summary>
    private void UpdateSpeedModification()
    {
        int delta = 0;
        List<TurnSpeedModifier> mods = GetActiveEffectsOfType<TurnSpeedModifier>(true);
        for(int i = 0; i < mods.Count; ++i)
        {
            delta += mods[i].DirectedNotches;
        }

        this.NotchCharge.SetEndDelta(delta);
    }
}

/*
 * Holds a playable hero's definition and its per-player progress. LoadConfig turns config IDs into
 * prefabs through ConfigResourceManager, and GetConfig writes them back out as IDs. Awake applies
 * config patches, then clones each ability prefab as a child of the hero. Those clones are what
 * Abilities, persistence and ability levels work on. Progress (level, experience, ability levels,
 * deck) is saved by GetPersistentData and restored by CopyFromPersistence, and both need Awake to
 * have run first so the clones and Deck exist. The Experience setter performs level-ups and raises
 * progress, analytics and quest notifications, while cost and health queries read per-level
 * curves.
 */
using UnityEngine;
using AdvancedInspector;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class Archetype : TimedResource, IConfigResource
{
    [Serializable]
    public class ExperienceLevels
    {
        /// <summary>
        /// Base of the experience curve passed to LevelUpData.ComputeLevelValue; the inspector
        /// keeps it between 1 and 1000000.
        /// </summary>
        [Inspect()]
        [DefaultValue(1)]
        [MinMaxValue(1, 1000000, ControlType.Integer)]
        [Label("", "", "")]
        public int baseValue;

        [InspectAs(typeof(LevelUpData))]
        public LevelUpData levelUpData;
    }

    protected partial class ArchetypeConfig : TimedResourceConfig
    {
        /// <summary>
        /// Lists start empty so GetConfig can append IDs without a null check; elements is left
        /// null until it is assigned.
        /// </summary>
        public ArchetypeConfig()
        {
            abilities = new List<string>();
            initialCards = new List<string>();
        }

        public string combatantId;
        public ExperienceLevels experienceLevels;
        public string archetypeName;
        public Class archetypeClass;
        public string description;
        public List<string> abilities;
        public List<string> initialCards;
        public List<Card.ECardElement> elements;
    }

    public partial class ArchetypePersistence
    {
        /// <summary>
        /// abilityLevels starts empty so GetPersistentData can add to it; deck stays null until
        /// GetPersistentData assigns a new list.
        /// </summary>
        public ArchetypePersistence() {
            abilityLevels = new Dictionary<string, int> ();
        }

        public string id;
        public int experience;
        public int level;
        /// <summary>
        /// Keyed by ability ID; only abilities with a level of 0 or more are stored.
        /// </summary>
        public Dictionary<string, int> abilityLevels;
        /// <summary>
        /// Persistence IDs of cards from the player's collection, in the order they sit in Deck.
        /// </summary>
        public List<string> deck;
    }

    /// <summary>
    /// Hero classes. Might and Tank are other names the game uses for Melee (the UI calls Melee
    /// "Might", and Ranged "Skill"). Arrays indexed by class follow this order, which is a guess.
    /// </summary>
    public enum Class
    {
        Melee,
        Ranged,
        Magic,
        Might = Melee,
        Tank = Melee
    }

    /// <summary>
    /// Element names used by the collection filters: Generic cards are the neutral ones.
    /// </summary>
    public static class Element
    {
        public const Card.ECardElement Generic = Card.ECardElement.Neutral;
    }

    /// <summary>
    /// Weapons whose object name contains Family (any case) are scaled uniformly by
    /// ScaleModifier when this hero holds them.
    /// </summary>
    [Serializable]
    public class WeaponScale
    {
        public string Family;
        public float ScaleModifier = 1f;
    }

    public ExperienceLevels experienceLevels;
    public string archetypeName;
    public Class archetypeClass;
    public string description;
    public Combatant combatantPrefab;
    public List<ArchetypeAbility> abilities = new List<ArchetypeAbility>();
    public List<Card> initialCards = new List<Card>();
    /// <summary>
    /// Initial cards that were not found as loaded resources but were resolved as on-demand
    /// references by LoadConfig.
    /// </summary>
    public List<OnDemandConfigResource> onDemandInitialCards = new List<OnDemandConfigResource>();
    public List<Card.ECardElement> elements = new List<Card.ECardElement>();

    public Sprite archetypeIcon;
    public Sprite archetypeBodyIcon;
    public Sprite achetypeBanner;
    public Sprite limitBreakChargeFill;
    public Sprite archetypeBoard;
    public Sprite limitBreakBorder;
    public Color textColor = Color.white;
    public List<WeaponReplacement> WeaponReplacements = new List<WeaponReplacement>();
    public List<WeaponScale> WeaponFamilyScale = new List<WeaponScale>();

    /// <summary>
    /// The cards this hero takes into battle, drawn from the player's collection.
    /// </summary>
    public List<Card> Deck { get; private set; }

    /// <summary>
    /// Raised by the Experience setter, and set directly by Level, CopyFromPersistence and Reset.
    /// </summary>
    private int level;
    /// <summary>
    /// Experience gathered towards the next level, not a lifetime total.
    /// </summary>
    private int experience;

    public ArchetypePersistence GetPersistentData()
    {
        ArchetypePersistence ap = new ArchetypePersistence();
        ap.id = Id;
        ap.experience = experience;
        ap.level = level;

        ap.deck = new List<string>();

        // Reads the child clones made in Awake, not the abilities prefab list. Locked abilities
        // keep level -1 and are left out, and Dictionary.Add throws if two children share an ID.
        foreach (ArchetypeAbility ability in Abilities)
        {
            if (ability.Level >= 0)
            {
                ap.abilityLevels.Add(ability.Id, ability.Level);
            }
        }

        // Deck is created in Awake, so this needs Awake to have run.
        foreach (var deckcard in Deck)
        {
            ap.deck.Add(deckcard.PersistenceId);
        }
        return ap;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ArchetypeConfig config = o as ArchetypeConfig;

        experienceLevels = config.experienceLevels;
        archetypeName = config.archetypeName;
        archetypeClass = config.archetypeClass;

        // A missing combatant is logged, but the field is still set to null.
        combatantPrefab = ConfigResourceManager.Instance.GetResource<Combatant>(config.combatantId);
        if (combatantPrefab == null)
        {
            Debug.LogError("Failed to find combatant with ID " + config.combatantId);
        }

        abilities.Clear();
        // Unknown ability IDs are logged and skipped, so the list can be shorter than the
        // config's.
        foreach (var a in config.abilities)
        {
            var ability = ConfigResourceManager.Instance.GetResource<ArchetypeAbility>(a);
            if (ability != null)
            {
                abilities.Add(ability);
            }
            else
            {
                Debug.LogError("Failed to find archetype ability with ID " + a);
            }
        }

        description = config.description;

        // Both card lists are rebuilt. Each ID is tried first as a loaded resource and then as an
        // on-demand one, and an ID found as neither is dropped without a log.
        initialCards.Clear();
        onDemandInitialCards.Clear();
        foreach (var i in config.initialCards)
        {
            var card = ConfigResourceManager.Instance.GetResource<Card>(i);
            if (card != null)
            {
                initialCards.Add(card);
            }
            else
            {
                // try getting on demand
                var od = ConfigResourceManager.Instance.GetOnDemandResource<Card>(i);
                if (od != null)
                {
                    onDemandInitialCards.Add(od);
                }
            }
        }

        // The list reference is shared with the config, not copied.
        elements = config.elements;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        // A subclass may pass in its own config object; a new ArchetypeConfig is made only when
        // none is given.
        if (o == null)
        {
            o = new ArchetypeConfig();
        }

        base.GetConfig(ref o);
        ArchetypeConfig config = o as ArchetypeConfig;

        // Requires combatantPrefab to be set.
        config.combatantId = combatantPrefab.Id;
        config.experienceLevels = experienceLevels;
        config.archetypeName = archetypeName;
        config.archetypeClass = archetypeClass;
        config.description = description;
        // IDs are appended, so the lists start empty only when the config object is freshly made.
        foreach (var a in abilities)
        {
            config.abilities.Add(a.Id);
        }

        foreach (var i in initialCards)
        {
            config.initialCards.Add(i.Id);
        }

        // grab any on-demand
        foreach (var i in onDemandInitialCards)
        {
            config.initialCards.Add(i.Id);
        }

        config.elements = elements;
    }

    /// <summary>
    /// Uses the abilities prefab list: the first ability whose performer is a limit break supplies
    /// its icon, and limitBreakChargeFill is the fallback.
    /// </summary>
    public Sprite limitBreakIcon {
        get {
            // find the ability with a LB
            foreach (var a in abilities)
            {
                ArchetypeAbilityLimitBreak lb = a.performerPrefab as ArchetypeAbilityLimitBreak;
                if (lb)
                {
                    return a.icon;
                }
            }

            return limitBreakChargeFill;
        }
    }

    void Awake()
    {
        // Patches run before cloning, so the loop below clones whatever ability list is in place
        // once they are applied.
        ApplyConfigPatches();

        foreach (ArchetypeAbility ability in abilities)
        {
            // Each prefab is cloned under this hero, so every hero instance has its own ability
            // levels and Abilities finds them as children.
            GameObject go = Instantiate(ability.gameObject);
            go.transform.SetParent(transform);
            go.GetComponent<ArchetypeAbility>().Archetype = this;

            // make the level -1 so it's deactivated by default
            go.GetComponent<ArchetypeAbility>().Level = -1;
        }

        // Deck starts empty here and is filled by CopyFromPersistence.
        Deck = new List<Card>();
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeConfig>(this);
        }
    }

    /// <summary>
    /// The value set is the experience total within the current level, and the loop turns any
    /// surplus into levels.
    /// </summary>
    public int Experience
    {
        get { return experience; }
        set
        {
            experience = value;

            // For example, at level 2 with a threshold of 100 and level 3 needing 150, setting 260
            // gives level 3 with 160, then level 4 with 10 (as long as level 4 needs more than
            // 10).
            while (experience >= ExperienceToNextLevel)
            {

                // At the player's level cap, experience is pinned to the threshold and the loop
                // stops, so progress reads as full without levelling.
                if (level >= Singleton<Session>.Instance.Player.ArchetypeLevelCap)
                {
                    experience = ExperienceToNextLevel;
                    break;
                }

                Debug.Log(string.Format("Archetype {0} levelling up from level {1} to level {2}", archetypeName, level, level + 1));
                experience -= ExperienceToNextLevel;
                level += 1;

                Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventArchetypeLevel(this, level));
                Analytics.OnArchetypeLevelUp(this);

                // update quest progress for levelling up archetypes
                Singleton<QuestManager>.Instance.OnArchetypeLevelUp(this);
            }
        }
    }

    /// <summary>
    /// Threshold for leaving the current level, recomputed from the curve on every read.
    /// </summary>
    public int ExperienceToNextLevel
    {
        get
        {
            return experienceLevels.levelUpData.ComputeLevelValue(level, experienceLevels.baseValue);
        }
    }

    public int Level
    {
        get { return level; }
        set { level = value; }
    }

    public int GetExperienceToNextLevel(int l)
    {
        return experienceLevels.levelUpData.ComputeLevelValue(l, experienceLevels.baseValue);
    }

    /// <summary>
    /// Experience gained since a snapshot of level and experience. Across levels it adds what was
    /// left of the old level, the full threshold of each level in between, and the current
    /// experience. For example, previous level 2 with 30 of 100, level 3 needing 150, and now level
    /// 4 with 20 gives 70 + 150 + 20 = 240.
    /// </summary>
    public int GetExperienceDelta(int previous_level, int previous_xp)
    {
        if (previous_level == Level)
        {
            return (Experience - previous_xp);
        }
        else
        {
            int delta = experienceLevels.levelUpData.ComputeLevelValue(previous_level, experienceLevels.baseValue) - previous_xp;
            for (var i = previous_level + 1; i < Level; ++i)
            {
                delta += experienceLevels.levelUpData.ComputeLevelValue(i, experienceLevels.baseValue);
            }
            delta += Experience;
            return delta;
        }
    }

    /// <summary>
    /// Writes level and experience directly, so no level-up events fire. Ability IDs missing from
    /// the child clones are logged and ignored. Deck cards are matched by persistence ID in the
    /// player's collection, and missing ones are logged and skipped.
    /// </summary>
    public void CopyFromPersistence(Player player, ArchetypePersistence persistence)
    {
        level = persistence.level;
        experience = persistence.experience;
        foreach(var ability_id in persistence.abilityLevels.Keys)
        {
            var ability = Abilities.Find(x => x.Id == ability_id);
            if (ability != null)
            {
                ability.Level = persistence.abilityLevels[ability_id];
            }
            else
            {
                Debug.LogError ("Cannot find the right ability from archetype persistence");
            }
        }

        Deck.Clear();
        foreach (var card_id in persistence.deck)
        {
            var card = player.Collection.Find(x => x.PersistenceId == card_id);
            if (card == null)
            {
                Debug.LogError("Cannot find card in collection of " + player.PlayerName + " with persistence id " + card_id);
            }
            else
            {
                Deck.Add(card);
            }
        }
    }

    /// <summary>
    /// Unity calls Reset in the editor; the hero starts at level 0 with no experience.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();

        level = 0;
        experience = 0;
    }

    /// <summary>
    /// Both health queries need a HealthData component on this object.
    /// </summary>
    public int Health
    {
        get 
        {
            return GetComponent<HealthData>().GetHealth(Level);
        }
    }

    public int GetHealth(int l)
    {
        return GetComponent<HealthData>().GetHealth(l);
    }

    /// <summary>
    /// The first entry whose resolved base weapon is the given object wins; with no match, the
    /// weapon is returned unchanged.
    /// </summary>
    public GameObject GetReplacementWeapon(GameObject base_weapon)
    {
        if (WeaponReplacements != null)
        {
            foreach (var wr in WeaponReplacements)
            {
                if (wr.onDemandBaseWeapon.GetReference() == base_weapon)
                {
                    return wr.onDemandReplacementWeapon.GetReference();
                }
            }
        }

        return base_weapon;
    }

    /// <summary>
    /// Family is matched case-insensitively as a substring of the object name, and the first match
    /// wins. For example, Family "axe" with ScaleModifier 1.2 scales a weapon named GreatAxe to
    /// (1.2, 1.2, 1.2); with no match the scale is one.
    /// </summary>
    public Vector3 GetWeaponScale(GameObject base_weapon)
    {
        if (WeaponFamilyScale != null)
        {
            foreach (var ws in WeaponFamilyScale)
            {
                if (base_weapon.name.ToLower().Contains(ws.Family.ToLower()))
                {
                    return ws.ScaleModifier * Vector3.one;
                }
            }
        }

        return Vector3.one;
    }

    /// <summary>
    /// Builds the localisation key from the upper-cased enum name. Might and Tank share Melee's
    /// value, and .NET does not fix which of the shared names ToString returns for it.
    /// </summary>
    public static string GetArchetypeClassString(Class archetype_class)
    {
        return ("ARCHETYPE_CLASS_" + archetype_class.ToString().ToUpper()).Localise();
    }

    /// <summary>
    /// Builds a new list from the child components on every call, so editing the returned list does
    /// not change the hero.
    /// </summary>
    public List<ArchetypeAbility> Abilities
    {
        get
        {
            return GetComponentsInChildren<ArchetypeAbility>().ToList();
        }
    }

    /// <summary>
    /// The card's class must match exactly. A card with no element fits any hero, while an
    /// elemental card needs its element in this hero's list.
    /// </summary>
    public bool CanEquip(Card c)
    {
        return c.archetypeClass == archetypeClass && (c.CardElement == Card.ECardElement.None || elements.Contains(c.CardElement));
    }

    /// <summary>
    /// Cost to train up to the next level, scaled by the experience still missing for it.
    /// </summary>
    public int TrainCost
    {
        get
        {
            // Fraction of the current level already earned. For example, 25 of 100 gives 0.25, and
            // with a train cost of 40 at this level the price is ceil(0.75 × 40) = 30.
            var xp_progress = (float)Experience / (float)experienceLevels.levelUpData.ComputeLevelValue(Level, experienceLevels.baseValue);
            return (int)Mathf.Ceil((1.0f - xp_progress) * Singleton<ArchetypeManager>.Instance.archetypeTrainCost.ComputeLevelValue(Level));
        }
    }

    /// <summary>
    /// Returns more than 0 for strong effects, less than 0 for weak, where 0 means no effective elem mod, like
    /// when nothing has an elem mod, or there are diff elem mods in the comparison that cancel each other out.
    /// </summary>
    public int RateAgainstElements(List<Card.ECardElement> elements)
    {
        // The parameter hides the elements field, so the argument is compared with the combatant
        // prefab's elements. Each pairing adds 1 when the hero element beats the argument element
        // and subtracts 1 when it is beaten by it, and an empty prefab element list gives 0.
        int pos = 0;
        if(combatantPrefab.Elements.Count > 0)
        {
            foreach(Card.ECardElement t in elements)
            {
                foreach(Card.ECardElement c in combatantPrefab.Elements)
                {
                    if(Combatant.GetElementBeatenBy(c) == t)
                        pos++;
                    if(Combatant.GetElementWhichBeats(c) == t)
                        pos--;
                }
            }
        }
        return pos;
    }
}

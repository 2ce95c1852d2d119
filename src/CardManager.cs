/*
 * Keeps card tuning values and graphics tables for a singleton card manager, and turns the tuning
 * part into a config snapshot and back. GetConfig copies the tuning fields into a new
 * CardManagerConfig, with the per-rarity lists turned into dictionaries keyed by rarity.
 * LoadConfig reverses this, rebuilding each rarity list from keys 0 to 4. Awake applies any config
 * patches and then builds the immunity lookup that HasStatusEffectImmunity reads, so that check
 * only works after Awake. Most getters index an array or list by an enum cast to int, so that data
 * must stay in enum order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Newtonsoft.Json;

public partial class CardManager : Singleton<CardManager>, IConfigResource
{
    /// <summary>
    /// Default standard percentages. Their setters are private, so only this constructor and
    /// LoadConfig change them.
    /// </summary>
    public CardManager()
    {
        StandardWeaknessPercentage = 10.0f;
        StandardResistancePercentage = 10.0f;
        StandardCriticalPercentage = 10.0f;
        StandardShieldBreakPercentage = 100.0f;
    }

    /// <summary>
    /// Loads the material on first use and keeps it in a static field shared by all instances. If
    /// the load returns null, the next access tries again.
    /// </summary>
    public static Material FeederCardDesaturationMaterial
    {
        get
        {
            if (feederCardDesaturationMaterial == null)
            {
                feederCardDesaturationMaterial = Resources.Load<Material>("ColourRamp_Desat");
            }

            return feederCardDesaturationMaterial;
        }
    }

    /// <summary>
    /// An older name for the perk icon index: perk icons are indexed by card effect.
    /// </summary>
    public static class EPerkIconType
    {
        /// <summary>
        /// Has the same value as Card.ECardEffect.None, so code using the older name compares equal
        /// to the effect enum.
        /// </summary>
        public const Card.ECardEffect None = Card.ECardEffect.None;
    }

    /// <summary>
    /// Backs Id and is replaced by ResetId.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    private static Material feederCardDesaturationMaterial;

    #region Tuning
    /// <summary>
    /// Written by the constructor and by LoadConfig; GetConfig reads it back out.
    /// </summary>
    public float StandardWeaknessPercentage { get; private set; }
    public float StandardResistancePercentage { get; private set; }
    public float StandardCriticalPercentage { get; private set; }
    public float StandardShieldBreakPercentage { get; private set; }

    /// <summary>
    /// Sell value range, in percent of the evolution materials spent, from level 0 to the top
    /// level.
    /// </summary>
    public float minResaleMaterialsPercentage;
    /// <summary>
    /// Upper end of the range that begins at minResaleMaterialsPercentage.
    /// </summary>
    public float maxResaleMaterialsPercentage;
    public float resaleXPCardPercentage;
    public float resaleEvoMaterialPercentage;
    /// <summary>
    /// Experience multiplier when a card is fed one of its own element.
    /// </summary>
    public float MatchingCardElementFeederScalar = 1f;
    /// <summary>
    /// Legendary (SSRare) cards can be equipped once the hero's level is above this.
    /// </summary>
    public int archetypeLevelToEquipLegendary;

    /// <summary>
    /// Per rarity, in ECardRarity order.
    /// </summary>
    public List<int> totalLevels = new List<int>();
    /// <summary>
    /// Same ordering as totalLevels. LoadConfig rebuilds it with exactly five entries, one per
    /// rarity value 0 to 4.
    /// </summary>
    public List<int> resaleGemAmount = new List<int>();
    public List<int> resaleFragmentAmount = new List<int>();

    /// <summary>
    /// GetConfig and LoadConfig pass this list and the three after it by reference, not as copies.
    /// </summary>
    public List<Card.ECardEffect> NotBlockedByShields = new List<Card.ECardEffect>();
    /// <summary>
    /// Effects listed here are left out of the self-termination that the effect overload of
    /// GetStatusEffectsToTerminate otherwise adds.
    /// </summary>
    public List<Card.ECardEffect> DontTerminateSelf = new List<Card.ECardEffect>();
    public List<Card.ECardEffect> CurableEffects = new List<Card.ECardEffect>();
    public List<Card.ECardEffect> HideActivationText = new List<Card.ECardEffect>();
    /// <summary>
    /// Per card effect, in ECardEffect order.
    /// </summary>
    public List<int> damageOverTimeRampStartPercent = new List<int>();

    /// <summary>
    /// Searched by category string, and the first entry with a matching category wins.
    /// </summary>
    public List<EvolutionStatIncrease> evolutionStatIncreaseValues = new List<EvolutionStatIncrease>();
    /// <summary>
    /// How much an evolution material counts toward the result, per material rarity.
    /// </summary>
    public float[] evolutionMaterialStatIncreaseWeights;

    /// <summary>
    /// Per element, in ECardElement order.
    /// </summary>
    public StatusEffectImmunityList[] ElementalImmunities;
    /// <summary>
    /// Copied into StatusEffectImmunitiesLookup in Awake. Changes made to this list after Awake do
    /// not reach the lookup.
    /// </summary>
    public List<StatusEffectImmunityPair> StatusEffectImmunities = new List<StatusEffectImmunityPair>();
    /// <summary>
    /// Stays null until Awake builds it from StatusEffectImmunities. It maps an active effect to
    /// the effects it blocks.
    /// </summary>
    private Dictionary<Card.ECardEffect, List<Card.ECardEffect>> StatusEffectImmunitiesLookup;
    /// <summary>
    /// Scanned in full, in list order, by each overload of GetStatusEffectsToTerminate, which keeps
    /// only entries of its own trigger type.
    /// </summary>
    public List<StatusEffectTerminateData> StatusEffectTerminators = new List<StatusEffectTerminateData>();
    #endregion

    #region Graphics
    /// <summary>
    /// Per element, in ECardElement order.
    /// </summary>
    public ElementalSprites[] ElementSprites;
    /// <summary>
    /// Per rarity, in ECardRarity order.
    /// </summary>
    public CardBorderComponents[] CardRarityGraphics;
    public RarityIcons[] rarityIcons;
    public Color[] RarityTextColors;
    /// <summary>
    /// In ECardTypeIcon order.
    /// </summary>
    public Sprite[] CardTypeGraphics;
    /// <summary>
    /// In EBuffDirection order.
    /// </summary>
    public Sprite[] BuffDirectionIcons;
    /// <summary>
    /// Icon and localisation key of each card effect, in ECardEffect order.
    /// </summary>
    public Sprite[] PerkIcons;
    public string[] PerkCardDetailsString;
    public Sprite MultiTargetFriendlyIcon;
    public Sprite MultiTargetEnemyIcon;
    public Sprite RandomTargetFriendlyIcon;
    public Sprite RandomTargetEnemyIcon;
    #endregion

    #region Config
    /// <summary>
    /// Always replaces o with a new config. Only tuning values are copied; graphics, immunities,
    /// terminators and evolution stat data are left out. Each rarity list entry i becomes key
    /// (ECardRarity)i. For example, a totalLevels list of two entries yields keys for rarity 0 and
    /// rarity 1 only.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new CardManagerConfig();
        CardManagerConfig config = o as CardManagerConfig;

        // A list with fewer than five entries writes fewer than five keys. LoadConfig reads all
        // five, so these lists need five entries to load back.
        for (int i = 0; i < totalLevels.Count; i++)
        {
            config.totalLevels[(Card.ECardRarity)i] = totalLevels[i];
        }

        for (int i = 0; i < resaleGemAmount.Count; i++)
        {
            config.resaleGemAmount[(Card.ECardRarity)i] = resaleGemAmount[i];
        }

        for (int i = 0; i < resaleFragmentAmount.Count; i++)
        {
            config.resaleFragmentAmount[(Card.ECardRarity)i] = resaleFragmentAmount[i];
        }

        config.standardCriticalPercentage = StandardCriticalPercentage;
        config.standardResistancePercentage = StandardResistancePercentage;
        config.standardWeaknessPercentage = StandardWeaknessPercentage;
        config.standardShieldBreakPercentage = StandardShieldBreakPercentage;
        config.minResaleMaterialsPercentage = minResaleMaterialsPercentage;
        config.maxResaleMaterialsPercentage = maxResaleMaterialsPercentage;
        config.resaleXPCardPercentage = resaleXPCardPercentage;
        config.resaleEvoMaterialPercentage = resaleEvoMaterialPercentage;
        // These assignments share the list objects with the config, so changing a list through
        // either one changes both.
        config.notBlockedByShields = NotBlockedByShields;
        config.dontTerminateSelf = DontTerminateSelf;
        config.curableEffects = CurableEffects;
        config.hideActivationText = HideActivationText;
        config.damageOverTimeRampStartPercent = damageOverTimeRampStartPercent;
        config.matchingCardElementFeederScalar = MatchingCardElementFeederScalar;
        config.archetypeLevelToEquipLegendary = archetypeLevelToEquipLegendary;
    }

    /// <summary>
    /// The cast uses as, so an object that is not a CardManagerConfig becomes null and fails on the
    /// first field read.
    /// </summary>
    public void LoadConfig(object o)
    {
        CardManagerConfig config = o as CardManagerConfig;
        StandardCriticalPercentage = config.standardCriticalPercentage;
        StandardResistancePercentage = config.standardResistancePercentage;
        StandardWeaknessPercentage = config.standardWeaknessPercentage;
        StandardShieldBreakPercentage = config.standardShieldBreakPercentage;
        minResaleMaterialsPercentage = config.minResaleMaterialsPercentage;
        maxResaleMaterialsPercentage = config.maxResaleMaterialsPercentage;
        resaleXPCardPercentage = config.resaleXPCardPercentage;
        resaleEvoMaterialPercentage = config.resaleEvoMaterialPercentage;
        MatchingCardElementFeederScalar = config.matchingCardElementFeederScalar;
        archetypeLevelToEquipLegendary = config.archetypeLevelToEquipLegendary;

        totalLevels = new List<int>();
        // Reads keys 0 through 4 inclusive, which gives five rarities. If any key is missing, the
        // dictionary indexer throws. List index i then holds rarity i, which GetTotalLevels relies
        // on.
        for (int i = 0; i <= 4; i++)
        {
            totalLevels.Add(config.totalLevels[(Card.ECardRarity)i]);
        }
        
        resaleGemAmount = new List<int>();
        for (int i = 0; i <= 4; i++)
        {
            resaleGemAmount.Add(config.resaleGemAmount[(Card.ECardRarity)i]);
        }
        
        resaleFragmentAmount = new List<int>();
        for (int i = 0; i <= 4; i++)
        {
            resaleFragmentAmount.Add(config.resaleFragmentAmount[(Card.ECardRarity)i]);
        }
        
        // The effect lists and ramp percentages are taken by reference from the config, not
        // copied.
        NotBlockedByShields = config.notBlockedByShields;
        DontTerminateSelf = config.dontTerminateSelf;
        CurableEffects = config.curableEffects;
        HideActivationText = config.hideActivationText;
        damageOverTimeRampStartPercent = config.damageOverTimeRampStartPercent;
    }

    private partial class CardManagerConfig : ConfigBase
    {
        /// <summary>
        /// Every collection starts out empty and non-null, so GetConfig can assign into the
        /// dictionaries and lists directly.
        /// </summary>
        public CardManagerConfig()
        {
            totalLevels = new Dictionary<Card.ECardRarity, int>();
            resaleGemAmount = new Dictionary<Card.ECardRarity, int>();
            resaleFragmentAmount = new Dictionary<Card.ECardRarity, int>();
            notBlockedByShields = new List<Card.ECardEffect>();
            dontTerminateSelf = new List<Card.ECardEffect>();
            curableEffects = new List<Card.ECardEffect>();
            hideActivationText = new List<Card.ECardEffect>();
            damageOverTimeRampStartPercent = new List<int>();
        }

        /// <summary>
        /// Keyed by rarity, unlike the position-ordered lists on CardManager.
        /// </summary>
        public Dictionary<Card.ECardRarity, int> totalLevels;
        public Dictionary<Card.ECardRarity, int> resaleGemAmount;
        public Dictionary<Card.ECardRarity, int> resaleFragmentAmount;
        public float standardCriticalPercentage;
        public float standardResistancePercentage;
        public float standardWeaknessPercentage;
        public float standardShieldBreakPercentage;
        public float minResaleMaterialsPercentage;
        public float maxResaleMaterialsPercentage;
        public float resaleXPCardPercentage;
        public float resaleEvoMaterialPercentage;
        public List<Card.ECardEffect> notBlockedByShields;
        public List<Card.ECardEffect> dontTerminateSelf;
        public List<Card.ECardEffect> curableEffects;
        public List<Card.ECardEffect> hideActivationText;
        public List<int> damageOverTimeRampStartPercent;
        public float matchingCardElementFeederScalar;
        public int archetypeLevelToEquipLegendary;
    }
    #endregion

    #region IConfigResource
    /// <summary>
    /// Returns null until a configId has been assigned, otherwise that id's value.
    /// </summary>
    public string Id
    {
        get
        {
            return configId == null ? null : configId.Value;
        }
    }

    /// <summary>
    /// Replaces the id object entirely, then resets its value.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Gives the component a fresh configId via ResetId.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }
    #endregion

    /// <summary>
    /// Calls base.Awake first, then applies patches, then builds the lookup. Dictionary.Add throws
    /// on a repeated key, so each ActiveEffect may appear only once in StatusEffectImmunities.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        ApplyConfigPatches();

        StatusEffectImmunitiesLookup = new Dictionary<Card.ECardEffect, List<Card.ECardEffect>>();
        foreach (var item in StatusEffectImmunities)
        {
            StatusEffectImmunitiesLookup.Add(item.ActiveEffect, item.ImmuneTo);
        }
    }

    /// <summary>
    /// Does nothing when no ConfigPatchManager instance exists. The type argument is the config
    /// class used for this manager.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CardManagerConfig>(this, false);
        }
    }

    /// <summary>
    /// Builds a new filtered list from every Card resource on each access. Nothing is cached, so
    /// callers that read it often should keep the result.
    /// </summary>
    public List<Card> HeroDeckCards
    {
        get
        {
            return ConfigResourceManager.Instance.GetResources<Card>().FindAll(x => x.heroDeckCard);
        }
    }

    /// <summary>
    /// Indexes the list by the rarity's integer value, which depends on the list being in
    /// ECardRarity order.
    /// </summary>
    public int GetTotalLevels(Card.ECardRarity r)
    {
        return totalLevels[(int)r];
    }

    /// <summary>
    /// Indexes the array by the enum's integer value. A value past the end of the array throws.
    /// </summary>
    public Sprite GetCardTypeIcon(Card.ECardTypeIcon icon_type)
    {
        return CardTypeGraphics[(int)icon_type];
    }

    /// <summary>
    /// Returns only the icon from the per-element sprite set, indexed by the element's integer
    /// value.
    /// </summary>
    public Sprite GetElementIcon(Card.ECardElement element)
    {
        return ElementSprites[(int)element].ElementIcon;
    }

    /// <summary>
    /// Matches the category with string equality, so the match is case-sensitive. Returns 0 when no
    /// entry has that category.
    /// </summary>
    public int GetEvolutionMinStatIncrease(string category)
    {
        EvolutionStatIncrease statIncrease = evolutionStatIncreaseValues.Find(x => x.evolutionStatIncreaseCategory == category);
        if (statIncrease == null)
        {
            return 0;
        }

        return statIncrease.minStatIncrease;
    }

    /// <summary>
    /// Same search as GetEvolutionMinStatIncrease, but returns the upper bound, and 0 when nothing
    /// matches.
    /// </summary>
    public int GetEvolutionMaxStatIncrease(string category)
    {
        EvolutionStatIncrease statIncrease = evolutionStatIncreaseValues.Find(x => x.evolutionStatIncreaseCategory == category);
        if (statIncrease == null)
        {
            return 0;
        }

        return statIncrease.maxStatIncrease;
    }

    /// <summary>
    /// Looks up the element's entry by its integer value, then does a linear Contains on that
    /// entry's effect list.
    /// </summary>
    public bool HasElementalImmunity(Card.ECardElement character_element, Card.ECardEffect effect_type)
    {
        return ElementalImmunities[(int)character_element].ImmuneTo.Contains(effect_type);
    }

    /// <summary>
    /// Checks ContainsKey first, so an effect with no entry gives false instead of throwing. The
    /// lookup is null before Awake, so call this only after Awake.
    /// </summary>
    public bool HasStatusEffectImmunity(Card.ECardEffect active_effect, Card.ECardEffect effect_type)
    {
        return StatusEffectImmunitiesLookup.ContainsKey(active_effect) && StatusEffectImmunitiesLookup[active_effect].Contains(effect_type);
    }

    /// <summary>
    /// Collects the items of every ElementType entry whose element matches, in list order. Repeats
    /// are kept, and the result is empty when nothing matches.
    /// </summary>
    public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(Card.ECardElement damage_element)
    {
        List<StatusEffectTerminateData.Item> toTerminate = new List<StatusEffectTerminateData.Item>();
        foreach (var termData in StatusEffectTerminators)
        {
            if (termData.TriggerType == StatusEffectTerminateData.ETriggerType.ElementType && termData.IncomingElementalDamage == damage_element)
            {
                toTerminate.AddRange(termData.EffectsToTerminate);
            }
        }
        return toTerminate;
    }

    /// <summary>
    /// Collects items from matching EffectType entries, then appends one item that ends the
    /// incoming effect itself, unless that effect is in DontTerminateSelf. For example, one
    /// matching entry with two items and an effect not in DontTerminateSelf gives three items. The
    /// third uses DestroyMode Terminate, an empty TextTag and no sound.
    /// </summary>
    public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(Card.ECardEffect incomning_effect)
    {
        List<StatusEffectTerminateData.Item> toTerminate = new List<StatusEffectTerminateData.Item>();

        foreach (var termData in StatusEffectTerminators)
        {
            if (termData.TriggerType == StatusEffectTerminateData.ETriggerType.EffectType && termData.IncomingEffect == incomning_effect)
            {
                toTerminate.AddRange(termData.EffectsToTerminate);
            }
        }

        if (!DontTerminateSelf.Contains(incomning_effect))
        {
            StatusEffectTerminateData.Item selfTerminate = new StatusEffectTerminateData.Item();
            selfTerminate.EffectType = incomning_effect;
            selfTerminate.DestroyMode = EStatusEffectDestroyMode.Terminate;
            toTerminate.Add(selfTerminate);
        }

        return toTerminate;
    }

    /// <summary>
    /// Collects items from matching EventType entries only; unlike the effect overload, it adds no
    /// self-termination.
    /// </summary>
    public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(CardEffectBase.EEffectEvent incomning_event)
    {
        List<StatusEffectTerminateData.Item> toTerminate = new List<StatusEffectTerminateData.Item>();
        foreach (var termData in StatusEffectTerminators)
        {
            if (termData.TriggerType == StatusEffectTerminateData.ETriggerType.EventType && termData.IncomingEvent == incomning_event)
            {
                toTerminate.AddRange(termData.EffectsToTerminate);
            }
        }
        return toTerminate;
    }

    /// <summary>
    /// Indexes by the effect's integer value, with no range check.
    /// </summary>
    public int GetDamageOverTimeRampStartPercent(Card.ECardEffect effect_type)
    {
        return damageOverTimeRampStartPercent[(int)effect_type];
    }

    #region Item Classes
    /// <summary>
    /// Tints default to white when not set.
    /// </summary>
    [Serializable]
    public class CardRarityStuff
    {
        public Sprite ElementBorder;
        public Color BaseTint = Color.white;
        public Color BannerBGTint = Color.white;
        public Color BorderTint = Color.white;
        public Color CardBorderTint = Color.white;
        public Color StarBaseTint = Color.white;
        public Color ElementBGTint = Color.white;
    }

    [Serializable]
    public class CardGraphics
    {
        public Sprite Banner;
        public Sprite InfoBG;
        public Sprite Tip;
        public Sprite SSRBorder;
        public Sprite Corner;
        /// <summary>
        /// Per hero class, in Archetype.Class order.
        /// </summary>
        public Sprite[] SpeedBorder;
        /// <summary>
        /// Per rarity, in ECardRarity order.
        /// </summary>
        public CardRarityStuff[] RarityGraphics;
    }

    [Serializable]
    public partial class ElementalSprites
    {
        public Sprite ElementIcon;
        public Sprite Banner;
        public Sprite BragEmblem;
        public CardGraphics CardGraphics;
        public Color dungeonInfoColor = Color.white;
        public Color feederBorderTint = Color.white;
        public Color feederTitleTint = Color.white;
        public Color feederRarityTint = Color.white;
        public Color feederGlowTint = Color.white;
    }

    [Serializable]
    public partial class StatusEffectImmunityList
    {
        public StatusEffectImmunityList()
        {
            ImmuneTo = new List<Card.ECardEffect>();
        }

        public List<Card.ECardEffect> ImmuneTo;

        /// <summary>
        /// Joins the upper-cased effect names with commas. An empty list prints "Immune to:
        /// Nothing".
        /// </summary>
        public override string ToString()
        {
            string result = string.Empty;
            foreach (var status in ImmuneTo)
            {
                if (result != string.Empty)
                {
                    result += ", ";
                }

                result += status.ToString().ToUpper();
            }

            if (result == string.Empty)
            {
                result = "Nothing";
            }

            return "Immune to: " + result;
        }
    }

    [Serializable]
    public partial class StatusEffectImmunityPair
    {
        public StatusEffectImmunityPair()
        {
            ImmuneTo = new List<Card.ECardEffect>();
        }

        public Card.ECardEffect ActiveEffect;
        public List<Card.ECardEffect> ImmuneTo;

        /// <summary>
        /// Has no fallback for an empty list, so it prints the active effect followed by "Immune
        /// to: " with nothing after it.
        /// </summary>
        public override string ToString()
        {
            string result = string.Empty;
            foreach (var status in ImmuneTo)
            {
                if (result != string.Empty)
                {
                    result += ", ";
                }

                result += status.ToString().ToUpper();
            }

            return ActiveEffect.ToString().ToUpper() + " Immune to: " + result;
        }
    }

    [Serializable]
    public partial class StatusEffectTerminateData
    {
        public StatusEffectTerminateData()
        {
            EffectsToTerminate = new List<Item>();
        }

        /// <summary>
        /// What ends the listed effects: damage of an element, another effect arriving, or an
        /// event.
        /// </summary>
        public enum ETriggerType
        {
            ElementType,
            EffectType,
            EventType
        }

        public ETriggerType TriggerType;
        public Card.ECardElement IncomingElementalDamage;
        public Card.ECardEffect IncomingEffect;
        public CardEffectBase.EEffectEvent IncomingEvent;
        public List<Item> EffectsToTerminate;

        bool IsElemental()
        {
            return TriggerType == ETriggerType.ElementType;
        }

        bool IsEffect()
        {
            return TriggerType == ETriggerType.EffectType;
        }

        bool IsEvent()
        {
            return TriggerType == ETriggerType.EventType;
        }

        /// <summary>
        /// Joins each item's own ToString with commas, then adds a prefix chosen by trigger type.
        /// The default branch handles values outside the three enum members.
        /// </summary>
        public override string ToString()
        {
            string terms = string.Empty;
            foreach (Item term in EffectsToTerminate)
            {
                if (terms != string.Empty)
                {
                    terms += ", ";
                }

                terms += term.ToString();
            }

            switch (TriggerType)
            {
                case ETriggerType.ElementType:
                    return IncomingElementalDamage.ToString().ToUpper() + " Damage Teminates: " + terms;
                case ETriggerType.EffectType:
                    return IncomingEffect.ToString().ToUpper() + " Teminates: " + terms;
                case ETriggerType.EventType:
                    return IncomingEvent.ToString().ToUpper() + " Teminates: " + terms;
                default:
                    return "*UNKNOWN* Terminates: " + terms;
            }
        }

        [Serializable]
        public partial class Item
        {
            /// <summary>
            /// Starts TextTag as empty rather than null, so ToString and the self-termination items
            /// built by CardManager always carry a string.
            /// </summary>
            public Item()
            {
                TextTag = string.Empty;
            }

            public Card.ECardEffect EffectType;
            public EStatusEffectDestroyMode DestroyMode;
            /// <summary>
            /// Localisation key floated over the combatant when the effect ends; empty for none.
            /// </summary>
            public string TextTag;
            public AudioClip SoundEffect;

            /// <summary>
            /// Prints the upper-cased effect, the destroy mode in parentheses and the text tag in
            /// square brackets.
            /// </summary>
            public override string ToString()
            {
                return EffectType.ToString().ToUpper() + " (" + DestroyMode + ") [" + TextTag + "]";
            }
        }
    }

    /// <summary>
    /// One icon set for each entry in rarityIcons.
    /// </summary>
    [Serializable]
    public class RarityIcons
    {
        /// <summary>
        /// One filled icon per evolution level reached.
        /// </summary>
        public List<Sprite> filledIcons = new List<Sprite>();
        public Sprite bgIcon;
    }

    [Serializable]
    public class CardBorderComponents
    {
        public Sprite Base;
        public Sprite Shadow;
        public Sprite CardBorder;
        public Sprite IconBorder;
    }

    [Serializable]
    public partial class EvolutionStatIncrease
    {
        public string evolutionStatIncreaseCategory;
        public int minStatIncrease;
        public int maxStatIncrease;
    }
    #endregion
}

/*
 * Describes one hero ability: its unlock and upgrade costs, the performer prefab that carries out
 * its effect, and its level on a hero. Config round-trips through GetConfig and LoadConfig, and
 * Awake applies patches. The owning Archetype fills in Level and Archetype on the clone it makes,
 * and these drive the level cap and upgrade requirement below.
 */
using UnityEngine;
using AdvancedInspector;

public partial class ArchetypeAbility : MonoBehaviour, IConfigResource
{
    partial class ArchetypeAbilityConfig : ConfigBase
    {
        public LevelUpDataWithBaseIntValue upgradeGoldCosts;
        public LevelUpDataWithBaseIntValue upgradeMaterialCosts;
        public int unlockGoldCost;
        public int unlockMaterialCost;
        public string craftingMaterial;
        public int unlockLevel;
        public string abilityName;
        public AbilityType abilityType;
        public string performerPrefabId;
        public bool overrideEffectInfo;
    }

    public enum AbilityType
    {
        Trait,
        Active,
        Passive
    }

    [SerializeField]
    private ConfigId configId;

    public string abilityName;
    public AbilityType abilityType;
    public Sprite icon;
    /// <summary>
    /// The hero level at which the ability can be unlocked.
    /// </summary>
    public int unlockLevel;
    public int unlockGoldCost;
    public int unlockMaterialCost;
    /// <summary>
    /// The material spent to unlock and upgrade the ability.
    /// </summary>
    public CraftingMaterial craftingMaterial;
    public LevelUpDataWithBaseIntValue upgradeGoldCosts;
    public LevelUpDataWithBaseIntValue upgradeMaterialCosts;
    public ArchetypeAbilityPerformer performerPrefab;
    /// <summary>
    /// When set, effects of this ability describe themselves with the ability's own text.
    /// </summary>
    public bool overrideEffectInfo;

    public void GetConfig(ref ConfigBase o)
    {
        // Always starts a fresh config and ignores any object passed in. craftingMaterial must be
        // set, while a missing performer just leaves performerPrefabId null.
        o = new ArchetypeAbilityConfig();

        ArchetypeAbilityConfig config = o as ArchetypeAbilityConfig;
        config.upgradeGoldCosts = upgradeGoldCosts;
        config.upgradeMaterialCosts = upgradeMaterialCosts;
        config.unlockGoldCost = unlockGoldCost;
        config.unlockMaterialCost = unlockMaterialCost;
        config.craftingMaterial = craftingMaterial.Id;
        config.unlockLevel = unlockLevel;
        config.abilityName = abilityName;
        config.abilityType = abilityType;
        if (performerPrefab)
        {
            config.performerPrefabId = performerPrefab.Id;
        }
        config.overrideEffectInfo = overrideEffectInfo;
    } 

    public void LoadConfig(object o)
    {
        ArchetypeAbilityConfig config = o as ArchetypeAbilityConfig;

        upgradeGoldCosts = config.upgradeGoldCosts;
        unlockGoldCost = config.unlockGoldCost;
        upgradeMaterialCosts = config.upgradeMaterialCosts;
        unlockMaterialCost = config.unlockMaterialCost;
        // A missing material is logged; the performer lookup below is not checked.
        craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(config.craftingMaterial);
        if (craftingMaterial == null)
        {
            Debug.LogError("Cannot find crafting material with id " + config.craftingMaterial);
        }
        unlockLevel = config.unlockLevel;
        abilityName = config.abilityName;
        abilityType = config.abilityType;
        performerPrefab = ConfigResourceManager.Instance.GetResource<ArchetypeAbilityPerformer>(config.performerPrefabId);
        overrideEffectInfo = config.overrideEffectInfo;
    }

    /// <summary>
    /// Null when no ConfigId has been assigned.
    /// </summary>
    public string Id
    {
        get { return configId != null ? configId.Value : null; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives it a new
    /// ID.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeAbilityConfig>(this);
        }
    }

    /// <summary>
    /// Auto-property that defaults to 0; Archetype.Awake sets its clones to -1.
    /// </summary>
    public int Level { get; set; }
    public Archetype Archetype { get; set; }

    /// <summary>
    /// Both upgrade costs are read from their curves at the current Level.
    /// </summary>
    public int GetUpgradeGoldCost()
    {
        return upgradeGoldCosts.ComputeLevelValue(Level);
    }

    public int GetUpgradeMaterialCost()
    {
        return upgradeMaterialCosts.ComputeLevelValue(Level);
    }

    /// <summary>
    /// For example, hero level 10 with unlockLevel 4 gives 6. This needs Archetype to be set.
    /// </summary>
    public int LevelCap
    {
        get
        {
            return Archetype.Level - unlockLevel;
        }
    }

    /// <summary>
    /// For example, unlockLevel 4 and Level 2 need hero level 7, which is the hero level at which
    /// LevelCap reaches 3.
    /// </summary>
    public int ArchetypeLevelRequiredForUpgrade
    {
        get
        {
            return unlockLevel + Level + 1;
        }
    }
}

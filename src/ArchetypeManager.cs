/*
 * Singleton that holds the archetype list, the starting archetype, deck and hand sizes, class
 * names and images, and the costs and fame requirements for training and hiring. Its config saves
 * archetypes by Id, and loading looks each Id up through ConfigResourceManager, leaving out any
 * that fail to resolve. Awake applies config patches after the singleton setup in base.Awake.
 * Availability checks instantiate a copy of an archetype and ask it whether it is available at the
 * shop's server time.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems=true)]
public class ArchetypeManager : Singleton<ArchetypeManager>, IConfigResource
{
    public int classUnlockCost;
    public List<Archetype> archetypes;
    public Archetype initialArchetype;
    public int numberOfCardsInDeck;
    public int numberOfCardsInHand;

    /// <summary>
    /// Both lists are tagged with Archetype.Class for the inspector.
    /// </summary>
    [Collection(typeof(Archetype.Class))]
    public List<string> classNames;

    [Collection(typeof(Archetype.Class))]
    public List<Sprite> classImages;

    public LevelUpDataWithBaseIntValue archetypeTrainCost;
    public LevelUpDataWithBaseIntValue archetypeHireCost;
    public List<int> archetypeHireFameLevelRequirements;

    private class ArchetypeManagerConfig : ConfigBase
    {
        public List<string> archetypes = new List<string>();
        public string initialArchetype;
        public int numberOfCardsInDeck;
        public int numberOfCardsInHand;
        public int classUnlockCost;
        public List<string> classNames;
        public LevelUpDataWithBaseIntValue archetypeTrainCost;
        public LevelUpDataWithBaseIntValue archetypeHireCost;
        public List<int> archetypeHireFameLevelRequirements;
    }

    public void GetConfig(ref ConfigBase o)
    {
        // Always starts from a new config, so any object passed in is replaced.
        o = new ArchetypeManagerConfig();

        ArchetypeManager.ArchetypeManagerConfig config = o as ArchetypeManagerConfig;
        (archetypes).ForEach(delegate(Archetype x)
        {
            // Archetypes are saved by Id, in list order.
            config.archetypes.Add(x.Id);
        });
        // initialArchetype must be assigned, as its Id is read directly.
        config.initialArchetype = this.initialArchetype.Id;
        config.numberOfCardsInDeck = this.numberOfCardsInDeck;
        config.numberOfCardsInHand = this.numberOfCardsInHand;
        config.classUnlockCost = this.classUnlockCost;
        // Lists are assigned by reference, so the config and the manager share the same classNames
        // and hire requirement list instances.
        config.classNames = this.classNames;
        config.archetypeTrainCost = this.archetypeTrainCost;
        config.archetypeHireCost = this.archetypeHireCost;
        config.archetypeHireFameLevelRequirements = this.archetypeHireFameLevelRequirements;
    }

    public void LoadConfig(object o)
    {
        ArchetypeManagerConfig config = o as ArchetypeManagerConfig;

        // A failed lookup is logged and leaves initialArchetype null.
        initialArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(config.initialArchetype);
        if (initialArchetype == null)
        {
            Debug.LogError("Failed to find Archetype with ID " + config.initialArchetype);
        }

        // The list is cleared and rebuilt; Ids that do not resolve are logged and dropped, so the
        // result can be shorter than the saved list.
        archetypes.Clear();
        foreach (string archetype in config.archetypes)
        {
            Archetype archetypeResource = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(archetype);
            if (archetypeResource != null)
            {
                archetypes.Add(archetypeResource);
            }
            else
            {
                Debug.LogError("Failed to find Archetype with ID " + archetype);
            }
        }

        numberOfCardsInHand = config.numberOfCardsInHand;
        numberOfCardsInDeck = config.numberOfCardsInDeck;
        classUnlockCost = config.classUnlockCost;
        classNames = config.classNames;
        archetypeTrainCost = config.archetypeTrainCost;
        archetypeHireCost = config.archetypeHireCost;
        archetypeHireFameLevelRequirements = config.archetypeHireFameLevelRequirements;
    }

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// base.Awake runs first, and config patches are applied after it.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeManagerConfig>(this);
        }
    }

    public string Id
    {
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Returns false when no archetype has this Id or when there is no Shop instance.
    /// </summary>
    public bool IsArchetypeAvailable(string archetype_id)
    {
        bool available = false;

        Archetype archetype = archetypes.Find(delegate(Archetype x) 
        {
            return x.Id == archetype_id;
        });

        if(archetype != null && Shop.Instance != null)
        {
            // The check runs on a temporary instantiated copy of the archetype, which is destroyed
            // right after.
            GameObject instance = GameObject.Instantiate(archetype.gameObject);
            available = instance.GetComponent<Archetype>().IsAvailable(Shop.Instance.ServerTimeSeconds);
            Destroy(instance);
        }

        return available;
    }

    /// <summary>
    /// Calls IsArchetypeAvailable for each archetype, so every entry is looked up again by Id and
    /// instantiated; with no Shop the result is empty.
    /// </summary>
    public List<Archetype> GetAvailableArchetypes()
    {
        return archetypes.FindAll(delegate (Archetype x)
        {
            return IsArchetypeAvailable(x.Id);
        });
    }
}

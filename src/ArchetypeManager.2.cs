/*
 * Singleton that holds the archetype list, the initial archetype, deck and hand sizes, and cost
 * and fame tables. GetConfig writes the archetypes as ids, and LoadConfig resolves those ids back
 * through ConfigResourceManager. Awake applies config patches once the base singleton setup has
 * run. Availability is checked by instantiating a temporary copy of an archetype prefab and asking
 * it with the shop's server time.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class ArchetypeManager : Singleton<ArchetypeManager>, IConfigResource
{
    public ArchetypeManager() { }

    public void GetConfig(ref ConfigBase o)
    {
        // Unlike the performers, this always replaces o with a new config and ignores whatever was
        // passed in.
        o = new ArchetypeManagerConfig();
        ArchetypeManagerConfig config = o as ArchetypeManagerConfig;

        archetypes.ForEach(x => config.archetypes.Add(x.Id));

        config.initialArchetype = initialArchetype.Id;
        config.numberOfCardsInDeck = numberOfCardsInDeck;
        config.numberOfCardsInHand = numberOfCardsInHand;
        config.classUnlockCost = classUnlockCost;
        config.classNames = classNames;
        config.archetypeTrainCost = archetypeTrainCost;
        config.archetypeHireCost = archetypeHireCost;
        config.archetypeHireFameLevelRequirements = archetypeHireFameLevelRequirements;
    }

    public void LoadConfig(object o)
    {
        ArchetypeManagerConfig config = o as ArchetypeManagerConfig;

        // A missing initial archetype is logged and left null.
        initialArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(config.initialArchetype);

        if (initialArchetype == null)
        {
            UnityEngine.Debug.LogError("Failed to find Archetype with ID " + config.initialArchetype);
        }

        // The list is cleared before rebuilding. Ids that fail to resolve are logged and dropped,
        // so the list can end up shorter than config.archetypes.
        archetypes.Clear();

        foreach (string archetype in config.archetypes)
        {
            Archetype a = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(archetype);

            if (a != null)
            {
                archetypes.Add(a);
            }
            else
            {
                UnityEngine.Debug.LogError("Failed to find Archetype with ID " + archetype);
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

    protected override void Awake()
    {
        base.Awake();

        // Patches run on every Awake, after base.Awake.
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeManagerConfig>(this, false);
        }
    }

    public string Id
    {
        // Null when no ConfigId has been assigned yet.
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        // Replaces any existing id with a new ConfigId whose value is then reset.
        configId = new ConfigId();
        configId.ResetValue();
    }

    // Called when the script is first attached.
    private void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Returns false when the id is not in the list or there is no Shop instance. Otherwise it
    /// instantiates a temporary copy, checks IsAvailable against the shop's server time, and
    /// destroys the copy.
    /// </summary>
    public bool IsArchetypeAvailable(string archetype_id)
    {
        bool available = false;

        Archetype prefab = archetypes.Find(x => x.Id == archetype_id);

        if (prefab != null && Shop.Instance != null)
        {
            GameObject item_temp = GameObject.Instantiate(prefab.gameObject);
            available = item_temp.GetComponent<Archetype>().IsAvailable(Shop.Instance.ServerTimeSeconds);
            GameObject.Destroy(item_temp);
        }

        return available;
    }

    public List<Archetype> GetAvailableArchetypes()
    {
        // Calls IsArchetypeAvailable for each entry, which repeats the list search and
        // instantiates one copy per archetype.
        return archetypes.FindAll(x => IsArchetypeAvailable(x.Id));
    }

    private partial class ArchetypeManagerConfig : ConfigBase
    {
        public ArchetypeManagerConfig()
        {
            // Starting with an empty list gives GetConfig's ForEach something to add ids to.
            archetypes = new List<string>();
        }
    }
}

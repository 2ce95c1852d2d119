/*
 * Represents a weighted rarity entry of a wildcard loot table. Rarity and Weight are copied to and
 * from a config object, and Awake applies config patches when a ConfigPatchManager exists.
 */
using UnityEngine;

public partial class WildcardLootTableItem : MonoBehaviour, IConfigResource
{
    [SerializeField]
    private ConfigId configId;

    public Card.ECardRarity Rarity;

    /// <summary>Relative chance of this entry against the table's total weighting.</summary>
    public int Weight;

    public virtual void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            // A non-null argument of another type gives null from the as-cast, and the following
            // assignments then throw.
            configBase = new WildcardLootTableItemConfig();
        }

        var config = configBase as WildcardLootTableItemConfig;
        config.rarity = Rarity;
        config.weight = Weight;
    }

    public virtual void LoadConfig(object configBase)
    {
        var config = configBase as WildcardLootTableItemConfig;
        Rarity = config.rarity;
        Weight = config.weight;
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

    private void Reset()
    {
        ResetId();
    }

    public void ApplyConfigPatches()
    {
        // Without a patch manager, the serialized Rarity and Weight are kept unchanged.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<WildcardLootTableItemConfig>(this, false);
        }
    }

    private void Awake()
    {
        ApplyConfigPatches();
    }

    public class WildcardLootTableItemConfig : ConfigBase
    {
        public Card.ECardRarity rarity;
        public int weight;
    }
}

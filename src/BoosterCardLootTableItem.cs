/*
 * One weighted rarity entry of a booster loot table, as a component. It round-trips Rarity and
 * Weight through a BoosterCardLootTableItemConfig, applies config patches on Awake when a
 * ConfigPatchManager exists, and takes a fresh ConfigId on Reset.
 */
using UnityEngine;

public partial class BoosterCardLootTableItem : MonoBehaviour, IConfigResource
{
    [SerializeField]
    private ConfigId configId;

    public Card.ECardRarity Rarity;

    /// <summary>Relative chance of this entry against the table's total weighting.</summary>
    public int Weight;

    /// <summary>
    /// A new config is made when handed null; a config of another type casts to null, and the
    /// writes below then throw.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BoosterCardLootTableItemConfig();
        }

        BoosterCardLootTableItemConfig c = configBase as BoosterCardLootTableItemConfig;
        c.rarity = Rarity;
        c.weight = Weight;
    }

    /// <summary>
    /// Both values are overwritten from the config, so a loaded entry matches the one that was
    /// saved.
    /// </summary>
    public virtual void LoadConfig(object configBase)
    {
        BoosterCardLootTableItemConfig config = configBase as BoosterCardLootTableItemConfig;
        Rarity = config.rarity;
        Weight = config.weight;
    }

    public string Id
    {
        get { return this.configId != null ? this.configId.Value : null; }
    }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    private void Reset()
    {
        this.ResetId();
    }

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BoosterCardLootTableItemConfig>(this);
        }
    }

    private void Awake()
    {
        this.ApplyConfigPatches();
    }

    public partial class BoosterCardLootTableItemConfig : ConfigBase
    {
        public Card.ECardRarity rarity;
        public int weight;
    }
}

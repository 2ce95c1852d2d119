/*
 * Describes a weighted table of card rarities for boosters. It holds how many cards a booster gets
 * and a list of weighted entries, and it saves only Quantity into a BoosterCardLootTableConfig.
 * Awake applies config patches when a ConfigPatchManager exists, and Reset assigns a fresh
 * ConfigId.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class BoosterCardLootTable : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	/// <summary>How many cards a booster rolled from this table holds.</summary>
	public int Quantity;

	/// <summary>The weighted entries; each is a config resource of its own and saves its own values.</summary>
	public List<BoosterCardLootTableItem> LootTableItems = new List<BoosterCardLootTableItem>();

	/// <summary>
	/// Sums every entry's Weight, and an empty list gives 0. With weights 70, 25 and 5 the total is
	/// 100, so the first entry holds 70 of every 100.
	/// </summary>
	public int CalculateTotalWeighting()
	{
		return LootTableItems.Sum(x => x.Weight);
	}

	private void Reset()
	{
        this.ResetId();
	}

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// Creates the config when handed null; the list of entries is not written here.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BoosterCardLootTableConfig();
        }

        BoosterCardLootTableConfig c = configBase as BoosterCardLootTableConfig;
        c.quantity = Quantity;
    }

    public void LoadConfig(object configBase)
    {
        BoosterCardLootTableConfig config = configBase as BoosterCardLootTableConfig;
        Quantity = config.quantity;
    }

    public string Id
    {
        get { return this.configId != null ? this.configId.Value : null; }
    }

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BoosterCardLootTableConfig>(this);
        }
    }

    private void Awake()
    {
        this.ApplyConfigPatches();
    }

    public partial class BoosterCardLootTableConfig : ConfigBase
    {
        public int quantity;
    }
}

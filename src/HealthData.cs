/*
 * Computes health for a level by taking a named base value from Globals, adding an offset and
 * passing the sum through level-up data. The same three settings are exported as a config, and
 * loading a config does nothing.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class HealthData : MonoBehaviour, IConfigResource
{
    #region Configuration

    public void GetConfig(ref ConfigBase o)
    {
        o = new HealthDataConfig();
        var healthDataConfig = o as HealthDataConfig;

        healthDataConfig.baseValueCategory = baseValueCategory;
        healthDataConfig.baseValueOffset = baseValueOffset;
        healthDataConfig.levelUpData = levelUpData;
    }

    public void LoadConfig(object o)
    {
    }

    [SerializeField]
    private ConfigId configId;

    public string Id => configId?.Value;

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, giving it a fresh id.
    /// </summary>
    void Reset() => ResetId();

    #endregion

    public int GetHealth(int level)
    {
        int baseValue = 0;
        // baseValue starts at 0 and is filled by reference, and the offset is added before
        // levelling: base 100 with offset -20 starts levelling from 80.
        Singleton<Globals>.Instance.GetBaseIntValue(baseValueCategory, ref baseValue);
        return levelUpData.ComputeLevelValue(level, baseValue + baseValueOffset);
    }

    private partial class HealthDataConfig : ConfigBase
    {
        public string baseValueCategory;
        public int baseValueOffset;
        public LevelUpData levelUpData;
    }

    /// <summary>The Globals base value the health starts from, e.g. a monster family's.</summary>
    [SerializeField]
    private string baseValueCategory = string.Empty;

    /// <summary>Added to the base value before levelling.</summary>
    [SerializeField]
    private int baseValueOffset;

    [SerializeField]
    private LevelUpData levelUpData = new LevelUpData();
}

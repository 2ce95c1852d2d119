/// <summary>
/// Abstract base for objectives tied to a catacombs floor. It carries a flag and a floor number and
/// copies them into and out of a nested config object, alongside the base objective data. GetConfig
/// creates that config when the caller passes none, lets the base fill the shared fields, then
/// writes both values. LoadConfig reads them back after the base has loaded. Patches go through the
/// patch manager, typed to this config.
/// </summary>
public abstract class ObjectiveCatacombs : ObjectiveBase
{
    protected class ObjectiveCatacombsConfig : ObjectiveConfig
    {
        public bool specificLevel;
        public int level;
    }

    /// <summary>When set, only the catacombs floor level counts.</summary>
    public bool specificLevel;

    /// <summary>The catacombs floor, zero-based.</summary>
    public int level;

    protected ObjectiveCatacombs()
    {
        // New objectives default to the floor-restricted mode until LoadConfig overwrites the
        // flag.
        this.specificLevel = true;
    }

    public bool IsSpecificLevel()
    {
        return this.specificLevel;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // The derived config is created before the base call so the base writes its shared
            // fields into this same object.
            o = new ObjectiveCatacombsConfig();
        }
        base.GetConfig(ref o);
        ObjectiveCatacombsConfig objectiveCatacombsConfig = o as ObjectiveCatacombsConfig;
        objectiveCatacombsConfig.specificLevel = this.specificLevel;
        objectiveCatacombsConfig.level = this.level;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveCatacombsConfig objectiveCatacombsConfig = o as ObjectiveCatacombsConfig;
        this.specificLevel = objectiveCatacombsConfig.specificLevel;
        this.level = objectiveCatacombsConfig.level;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveCatacombsConfig>(this, false);
        }
    }
}

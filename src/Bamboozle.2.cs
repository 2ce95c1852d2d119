using UnityEngine;

public class Bamboozle : AccuracyModifier
{
    #region Config

    /// <summary>
    /// Adds no fields; exists so patches can target this type.
    /// </summary>
    protected class BamboozleConfig : AccuracyModifierConfig
    {
    }

    #endregion  // Config

    #region Config

    // Get the base config.
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // Allocate the subclass first so the base fills in the same object.
            o = new BamboozleConfig();
        }

        base.GetConfig(ref o);   // We need to fill in the base info.

        BamboozleConfig config = o as BamboozleConfig;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        BamboozleConfig config = o as BamboozleConfig;
    }

    // When the config is updated we should apply the patch.
    public override void ApplyConfigPatches()
    {
        // Apply patchs to the config.
        if (ConfigPatchManager.Instance != null)
        {
            // Patches only apply when a ConfigPatchManager instance exists; otherwise the config
            // stays as loaded.
            ConfigPatchManager.Instance.ApplyConfigPatches<BamboozleConfig>(this);
        }
    }
    #endregion  // Config
}

/*
 * Counts gold conversions. OnConvertGold adds one per conversion, except that a single-use
 * conversion adds nothing when multiUse is set; without multiUse, both kinds count. Description
 * picks its text by the same flag. Go opens the gold conversion screen only once the onboarding
 * step "ShopUnlocked" is complete.
 */
using UnityEngine;

public class ObjectiveGoldConversion : ObjectiveBase
{
    class ObjectiveGoldConversionConfig : ObjectiveBase.ObjectiveConfig
    {
        public bool multiUse;
    }

    /// <summary>When set, only multi-use gold conversions count.</summary>
    public bool multiUse;

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ObjectiveGoldConversionConfig();
        }

        base.GetConfig(ref o);
        ObjectiveGoldConversionConfig myConfig = o as ObjectiveGoldConversionConfig;

        myConfig.multiUse = this.multiUse;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveGoldConversionConfig myConfig = o as ObjectiveGoldConversionConfig;

        this.multiUse = myConfig.multiUse;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveGoldConversionConfig>(this);
        }
    }

    public override string Description
    {
        get
        {
            if (multiUse)
            {
                return string.Format("OBJECTIVE_GOLD_CONVERSION_MULTI_USE".Localise(), quantity);
            }
            else
            {
                return string.Format("OBJECTIVE_GOLD_CONVERSION".Localise(), quantity);
            }
        }
    }

    #region Logic
    public int OnConvertGold(bool multi_use)
    {
        // Only a single-use conversion against a multi-use objective is rejected; a multi-use
        // conversion also counts toward a plain objective.
        if (multi_use == false && multiUse == true)
        {
            return 0;
        }

        return this.AddProgress(1);
    }
    #endregion

    #region Go
    public override void Go()
    {
        // Before that onboarding step, Go does nothing.
        if (Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ShopUnlocked"))
        {
            Singleton<GoldConversion>.Instance.Open();
        }
    }
    #endregion
}

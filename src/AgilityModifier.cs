/*
 * Agility effect with the same shape as AccuracyModifier. Mode travels through the config after
 * the base fields, DirectedValue signs Value as a fraction, and the info value is the plain level
 * value.
 */
using UnityEngine;

public partial class AgilityModifier : CardEffectLevelUpBase
{
    public AgilityModifier()
    {
    }

    protected partial class AgilityModifierConfig : CardEffectLevelUpBaseConfig
    {
        public AgilityModifier.EMode mode;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // The derived config is created here so base.GetConfig fills this object's shared
            // fields before Mode is added.
            o = new AgilityModifierConfig();
        }

		base.GetConfig(ref o);
		var c = o as AgilityModifierConfig;
		c.mode = Mode;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
		var c = o as AgilityModifierConfig;
		Mode = c.mode;
    }

    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)                
            ConfigPatchManager.Instance.ApplyConfigPatches<AgilityModifierConfig>(this);
    }

    public float DirectedValue
    {
        get
        {
            if (Mode == EMode.Increase)
            {
                // For example, Value 20 gives 0.2 for Increase and -0.2 for Descrease.
                return Value * 0.01f;
            }
            else
            {
                return Value * -0.01f;
            }
        }
    }

    //ASP.12613 we cannot support MaxLevelDescriptions so we instead get current level value
    public override string GetEffectInfoValue(int level)
    {
        return LevelUpData.ComputeLevelValue(level).ToString();
    }

    // "Descrease" is the name the game's data uses (as for AccuracyModifier).
    public enum EMode
    {
        Increase,
        Descrease
    }

    public EMode Mode = EMode.Increase;
}

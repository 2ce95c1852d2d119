/*
 * Card effect that raises or lowers accuracy by a level-scaled Value, in the direction Mode picks.
 * GetConfig and LoadConfig let the base class handle the shared fields and then carry Mode alone.
 * DirectedValue turns Value into a signed fraction. GetEffectInfo chooses between a charge-based
 * override text, a miss-chance text for self-targeted decreases and the base description.
 */
using UnityEngine;

public partial class AccuracyModifier : CardEffectLevelUpBase
{
    protected partial class AccuracyModifierConfig : CardEffectLevelUpBaseConfig
    {
        public AccuracyModifier.EMode mode;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // Creating the derived config when none is passed lets base.GetConfig fill the shared
            // fields of this same object, so the cast below finds it.
            o = new AccuracyModifierConfig();
        }

        base.GetConfig(ref o);
        var c = o as AccuracyModifierConfig;
        c.mode = Mode;        
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var c = o as AccuracyModifierConfig;
        Mode = c.mode;        
    }

    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)                
            ConfigPatchManager.Instance.ApplyConfigPatches<AccuracyModifierConfig>(this);
    }

    /// <summary>
    /// Value read as a signed fraction: Value 15 gives 0.15 for Increase and -0.15 for Descrease.
    /// </summary>
    public float DirectedValue {
        get
		{
			if(Mode == EMode.Increase)
			{
				return Value * 0.01f;
			}
			else
			{
				return Value * -0.01f;
			}
		}
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
		if(InfoOverride != string.Empty)
		{
			var charge = GetComponent<Charge>();
			if(charge != null)
			{
				// The charge's end value is truncated, so an EndValue of 2.9 fills the format slot
				// as 2.
				int val = (int)charge.EndValue;
				return string.Format(InfoOverride.Localise(), val);
			}
		}

        //ASP.14387 Enemies can Miss
        if(targeting.TargetMode == Targeting.ETargetMode.Self && Mode == EMode.Descrease)
			{
			
				var charge = GetComponent<Charge>();
				// A self-targeted decrease reads as a miss chance for the level only when there is
				// no Charge; with a Charge, the base description is used.
				if (charge == null)
				{
					int val = LevelUpData.ComputeLevelValue(level);
					string s = string.Format("{0}% Chance to Miss".Localise("CARD_EFFECT_CHANCE_TO_MISS"), val);
					return s;
				}
			}
        return base.GetEffectInfo(targeting, level, active, false);
    }
    //ASP.12613 we cannot support MaxLevelDescriptions so we instead get current level value
    public override string GetLevelValueDescription(int level)
	{
		return string.Empty;
	}
    //ASP.12613 we need to show static Enemy bonus otherwise we cannot tell what effect level will do
    public override string GetEffectInfoValue(int level)
	{
		// The plain level value, such as 10, with no percent sign or localised text.
		return LevelUpData.ComputeLevelValue(level).ToString();
	}

    // "Descrease" is the name the game's data uses.
    public enum EMode
    {
        Increase,
        Descrease
    }

    public EMode Mode = EMode.Increase;
}

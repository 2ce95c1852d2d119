/*
 * A Charge counted in notches. Each Advance or AdvanceNotches call adds one unit, ResetValue
 * empties it, and level up text uses the NOTCHES_DURATION key.
 */
using UnityEngine;
using AdvancedInspector;

public class NotchCharge : Charge
{
    public NotchCharge() {}

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new NotchChargeConfig();
        }
        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<NotchChargeConfig>(this, false);
        }
    }

    public void AdvanceNotches()
    {
        Advance();
    }

	public void Advance()
	{
		AddCharge(1.0f);
	}
	
	public void ResetValue()
	{
		// Sets the normalised value, so the current value becomes 0 whatever EndValue is.
		Value = 0f;
	}

    public override string GetDurationTag()
    {
        return "NOTCHES_DURATION";
    }

    private class NotchChargeConfig : ChargeConfig { }
}

/*
 * A Charge that gains one unit each time HitTaken is called. It saves and loads only the base
 * charge settings, and it shows no duration label in level up text.
 */
using UnityEngine;
using AdvancedInspector;

public class AttackedCharge : Charge
{
    public AttackedCharge() { }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new AttackedChargeConfig();
        }
        base.GetConfig(ref o);
        AttackedChargeConfig obj_config = o as AttackedChargeConfig;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        AttackedChargeConfig obj_config = o as AttackedChargeConfig;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<AttackedChargeConfig>(this, false);
        }
    }

    public void HitTaken()
    {
        // AddCharge does nothing while the card is disabled, and it may scale this unit by the
        // active turn speed modifiers.
        AddCharge(1);
    }

    public override string GetDurationTag()
    {
        return string.Empty;
    }


    private class AttackedChargeConfig : ChargeConfig { }
}

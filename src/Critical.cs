/*
 * Damage effect whose Value is the critical bonus of a linked DealDamage. On each card use, Amount
 * is set to BaseDamage.Value times CardManager's StandardCriticalPercentage divided by 100, and
 * Value truncates Amount to an int. Amount is also saved and loaded through config.
 */
using UnityEngine;

public partial class Critical : DealDamageBase
{
    public Critical()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CriticalConfig();
        }
        base.GetConfig(ref o);
        CriticalConfig criticalConfig = o as CriticalConfig;
        criticalConfig.amount = this.Amount;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CriticalConfig criticalConfig = o as CriticalConfig;
        this.Amount = criticalConfig.amount;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CriticalConfig>(this, false);
        }
    }

    public override void OnCardUsed()
    {
        if (this.BaseDamage)
        {
            // A base Value of 40 with a StandardCriticalPercentage of 50 gives 40 × 50 × 0.01 =
            // 20.
            this.Amount = (float)this.BaseDamage.Value * Singleton<CardManager>.Instance.StandardCriticalPercentage * 0.01f;
        }
        else
        {
            // Without a base damage, Amount keeps its previous value. The log reads the parent's
            // name, so it expects the effect to have a parent.
            Debug.LogError("Critical is missing a base damage: " + base.transform.parent.gameObject.name);
        }
    }

    public override int Value
    {
        get
        {
            // The cast truncates toward zero: 12.9 gives 12 and -12.9 gives -12.
            return (int)this.Amount;
        }
    }

    private partial class CriticalConfig : DealDamageBase.DealDamageBaseConfig
    {
        public CriticalConfig()
        {
        }

        public float amount;
    }

    /// <summary>The damage that the linked base damage's critical adds.</summary>
    public DealDamage BaseDamage;

    /// <summary>The critical's amount, worked out from BaseDamage on each use.</summary>
    public float Amount;
}

/*
 * A Charge filled by combat damage. Each of the four handlers multiplies the damage amount by its
 * own factor and adds the result. This happens only while the card has an Owner whose
 * GetActiveLimitBreak returns null. The card is found in Start, so handler calls made before Start
 * add nothing. All four factors go through config save and load.
 */
using UnityEngine;
using AdvancedInspector;

public partial class DamageCharge : Charge
{
    /// <summary>
    /// Unless set otherwise, each multiplier is 1, so one point of damage gives one unit of charge
    /// before turn speed scaling.
    /// </summary>
    public DamageCharge()
    {
        DamageTakenMultiplier = 1.0f;
        DamageDealtMultiplier = 1.0f;
        ShieldDamageTakenMultiplier = 1.0f;
        ShieldDamageDealtMultiplier = 1.0f;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new DamageChargeConfig();
        }
        base.GetConfig(ref o);
        DamageChargeConfig obj_config = o as DamageChargeConfig;
        // The four multipliers are the only fields this class adds to the saved config.
        obj_config.damageDealtMultiplier = DamageDealtMultiplier;
        obj_config.damageTakenMultiplier = DamageTakenMultiplier;
        obj_config.shieldDamageTakenMultiplier = ShieldDamageTakenMultiplier;
        obj_config.shieldDamageDealtMultiplier = ShieldDamageDealtMultiplier;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DamageChargeConfig obj_config = o as DamageChargeConfig;
        DamageDealtMultiplier = obj_config.damageDealtMultiplier;
        DamageTakenMultiplier = obj_config.damageTakenMultiplier;
        ShieldDamageTakenMultiplier = obj_config.shieldDamageTakenMultiplier;
        ShieldDamageDealtMultiplier = obj_config.shieldDamageDealtMultiplier;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DamageChargeConfig>(this, false);
        }
    }

    void Start()
    {
        Owner = GetComponent<Card>();
    }

    public void OnDamageTaken( float damage )
    {
        // Nothing is gained while a limit break is active, or when the card or its Owner is
        // missing. For example, 30 damage with a multiplier of 0.1 adds 3.
        if( Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null )
        {
            AddCharge(damage * DamageTakenMultiplier);
        }
    }
    public void OnDamageDealt( float damage )
    {
        if( Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null )
        {
            AddCharge( damage * DamageDealtMultiplier );
        }
    }

    /// <summary>
    /// Shield damage has its own pair of multipliers, so it can be weighted apart from ordinary
    /// damage.
    /// </summary>
    public void OnShieldDamageTaken(float damage)
    {
        if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
        {
            AddCharge(damage * ShieldDamageTakenMultiplier);
        }
    }
    public void OnShieldDamageDealt(float damage)
    {
        if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
        {
            AddCharge(damage * ShieldDamageDealtMultiplier);
        }
    }

    public override string GetDurationTag()
    {
        return string.Empty;
    }

    private partial class DamageChargeConfig : ChargeConfig
    {
        public float damageDealtMultiplier;
        public float damageTakenMultiplier;
        public float shieldDamageTakenMultiplier;
        public float shieldDamageDealtMultiplier;
    }

    /// <summary>Charge gained per point of damage the owner's combatant takes.</summary>
    public float DamageTakenMultiplier;

    /// <summary>Charge gained per point of damage the owner's combatant deals.</summary>
    public float DamageDealtMultiplier;

    /// <summary>Charge gained per point of shield damage the owner's combatant takes.</summary>
    public float ShieldDamageTakenMultiplier;

    /// <summary>Charge gained per point of shield damage the owner's combatant deals.</summary>
    public float ShieldDamageDealtMultiplier;

    /// <summary>The card this charge belongs to, found in Start.</summary>
    private Card Owner;
}

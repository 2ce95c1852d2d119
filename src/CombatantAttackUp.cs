/*
 * Attack-up buff: a HealthModificationScaler fixed to the Dealing direction. Its absolute value
 * becomes a sign-flipped flat Damage, and its percentage becomes a multiplier Factor. Awake
 * computes both after base.Awake. The config adds nothing beyond the base scaler's config.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/CombatantAttackUp")]
[AdvancedInspector.AdvancedInspector(InspectDefaultItems=true)]
public class CombatantAttackUp : HealthModificationScaler
{
    public CombatantAttackUp()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CombatantAttackUpConfig();
        }
        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackUpConfig>(this, false);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        this.ComputeDamage();
        this.ComputeFactor();
        this.Direction = HealthModificationScaler.ModifierDirection.Dealing;
    }

    public override void ComputeDamage()
    {
        // The sign is flipped, so an AbsoluteValue of 5 stores -5.
        this.Damage = -this.AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // A PercentageValue of 20 gives a Factor of 1.2, and -20 gives 0.8.
        this.Factor = 1f + this.PercentageValue / 100f;
    }

    private class CombatantAttackUpConfig : HealthModificationScaler.HealthModificationScalerConfig
    {
        public CombatantAttackUpConfig()
        {
        }
    }
}

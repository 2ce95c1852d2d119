/*
 * Receiving-side health scaler that weakens defense. The damage offset is the negated
 * AbsoluteValue, and the factor is 1 + PercentageValue/100, so 20 gives 1.2. Awake computes both
 * and then sets Direction to Receiving. The config type adds no fields, so only the base fields
 * are saved.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/CombatantDefenseDown")]
public class DefenseDown : HealthModificationScaler
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DefenseDownConfig();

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
            ConfigPatchManager.Instance.ApplyConfigPatches<DefenseDownConfig>(this);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        ComputeDamage();
        ComputeFactor();
        Direction = ModifierDirection.Receiving;
    }

    public override void ComputeDamage()
    {
        Damage = -AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // A negative PercentageValue lowers the factor below 1, for example -20 gives 0.8.
        Factor = 1.0f + PercentageValue / 100.0f;
    }

    private class DefenseDownConfig : HealthModificationScalerConfig
    {

    }
}

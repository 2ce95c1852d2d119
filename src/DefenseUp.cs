/*
 * Receiving-side health scaler that strengthens defense, the mirror of DefenseDown. The damage
 * offset is +AbsoluteValue, and the factor is 1 - PercentageValue/100, so 20 gives 0.8. Awake
 * computes both and sets Direction to Receiving. The config type adds no fields.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/CombatantDefenseUp")]
[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class DefenseUp : HealthModificationScaler
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DefenseUpConfig();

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
            ConfigPatchManager.Instance.ApplyConfigPatches<DefenseUpConfig>(this);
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
        Damage = AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // PercentageValue of 100 gives a factor of 0, and values above 100 make it negative.
        Factor = 1.0f - PercentageValue / 100.0f;
    }

    private class DefenseUpConfig : HealthModificationScalerConfig
    {

    }
}

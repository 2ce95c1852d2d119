/*
 * Turn speed modifier that speeds up: Awake turns percentageValue into a factor above 1 and
 * negates numNotches into directedNotches. Its config type adds no fields.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Combatant Speed Up")]
public class CombatantSpeedUp : TurnSpeedModifier
{
    public CombatantSpeedUp()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CombatantSpeedUpConfig();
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
            ConfigPatchManager.Instance.ApplyConfigPatches<CombatantSpeedUpConfig>(this, false);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // A percentageValue of 25 gives a factor of 1.25.
        this.factor = 1f + this.percentageValue / 100f;
        // The sign is the opposite of CombatantSlowDown's, so 2 notches become -2.
        this.directedNotches = -this.numNotches;
    }

    private class CombatantSpeedUpConfig : TurnSpeedModifier.TurnSpeedModifierConfig
    {
        public CombatantSpeedUpConfig()
        {
        }
    }
}

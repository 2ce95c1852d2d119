/*
 * Turn speed modifier that slows: Awake turns percentageValue into a factor below 1 and passes
 * numNotches through unchanged as directedNotches. Its config type adds no fields.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Combatant Slow Down")]
public class CombatantSlowDown : TurnSpeedModifier
{
    public CombatantSlowDown()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CombatantSlowDownConfig();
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
            ConfigPatchManager.Instance.ApplyConfigPatches<CombatantSlowDownConfig>(this, false);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // A percentageValue of 25 gives a factor of 0.75, and 100 gives 0.
        this.factor = 1f - this.percentageValue / 100f;
        // The notches keep their sign here, while CombatantSpeedUp negates them.
        this.directedNotches = this.numNotches;
    }

    private class CombatantSlowDownConfig : TurnSpeedModifier.TurnSpeedModifierConfig
    {
        public CombatantSlowDownConfig()
        {
        }
    }
}

/*
 * Applies a random turn-speed change to a target card. Awake presets the speed-up values, and each
 * OnApply call picks, roughly evenly, between speeding up and slowing down before passing to the
 * base modifier. Config handling adds nothing to the base settings.
 */
using System;

using UnityEngine;

/// Turn Speed Modifier - Class
[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/Card Speed Warp")]
public class CardSpeedWarp : TurnSpeedModifier
{

    public bool SpeedUp;

    #region Config
    private class CardSpeedWarpConfig : TurnSpeedModifierConfig
    {
    }
    #endregion Config

    public override void GetConfig(ref ConfigBase o)
    {
        // A config passed in by the caller is kept; this type is created only when none is given.
        if (o == null)
        { o = new CardSpeedWarpConfig(); }
        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if(Singleton<ConfigPatchManager>.Instance != null)
        { Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardSpeedWarpConfig>(this, false); }
    }

    protected override void Awake()
    {
        base.Awake();

        SpeedUp = true;
        factor = 1f + percentageValue / 100f;
        directedNotches = -numNotches;
    }

    public override void OnApply(GameObject target)
    {
        // With percentageValue 20 this gives factor 1.2 and -numNotches, or factor 0.8 and
        // +numNotches.
        SpeedUp = (UnityEngine.Random.value > 0.5f);

        if (SpeedUp)
        {
            factor = 1f + percentageValue / 100f;
            directedNotches = -numNotches;
        }
        else
        {
            factor = 1f - percentageValue / 100f;
            directedNotches = numNotches;
        }

        base.OnApply(target);
    }
}

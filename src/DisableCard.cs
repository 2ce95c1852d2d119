/*
 * Shared base for effects that act on a single card. It adds TargetCard, which subclasses set in
 * OnApply, and otherwise only supplies its own config type for saving and patching.
 */
using UnityEngine;

public class DisableCard : CardEffectBase
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DisableCardConfig();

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
            ConfigPatchManager.Instance.ApplyConfigPatches<DisableCardConfig>(this);
        }
    }

    protected class DisableCardConfig : CardEffectBaseConfig
    {

    }

    /// <summary>The card the effect acts on, found when it is applied.</summary>
    protected Card TargetCard;
}

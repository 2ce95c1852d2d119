/*
 * Card effect that, once applied, enables a linked effect and applies it again on every card use;
 * its config adds no fields to the base.
 */
using UnityEngine;

public partial class ActivateOnCardUsed : CardEffectBase {
    private class ActivateOnCardUsedConfig : CardEffectBaseConfig
    {
    }

    public ActivateOnCardUsed()
        : base()
    {
    }

    public override void OnCardUsed()
    {
        // Needs both this effect's applied flag and a Target. The target is applied to the parent
        // of this object, not to this object itself.
        if (applied && Target)
        {
            Target.enabled = true;
            Target.OnApply(gameObject.transform.parent.gameObject);
        }       
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ActivateOnCardUsedConfig();
        }
		base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)                
            ConfigPatchManager.Instance.ApplyConfigPatches<ActivateOnCardUsedConfig>(this);
    }

    /// <summary>The effect (kept disabled until then) applied each time the owner uses a card.</summary>
    public CardEffectBase Target;
}

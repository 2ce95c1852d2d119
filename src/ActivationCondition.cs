/*
 * Card effect whose target check passes when any active effect on the target carries every tag in
 * MustHaveTags, and otherwise falls back to the base check. Its config carries AllTargets and the
 * tag list.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public partial class ActivationCondition : CardEffectBase {

    private partial class ActivationConditionConfig : CardEffectBaseConfig
    {
        public bool allTargets;
        public List<string> mustHaveTags = new List<string>();
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ActivationConditionConfig();
        }
		base.GetConfig(ref o);
		var c = o as ActivationConditionConfig;
		c.allTargets = AllTargets;
		// Saving copies the list, while LoadConfig keeps the config's own list rather than a copy.
		c.mustHaveTags = new List<string> (MustHaveTags);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
		var c = o as ActivationConditionConfig;
		AllTargets = c.allTargets;
		MustHaveTags = c.mustHaveTags;
    }

    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)                
            ConfigPatchManager.Instance.ApplyConfigPatches<ActivationConditionConfig>(this);
    }

    public ActivationCondition()
        : base()
    { 
    }

    public override bool IsValidTarget(GameObject target, ref string text_tag, Card card)
    {
        EffectTarget effectTarget = target.GetComponent<EffectTarget>();
        if (effectTarget)
        {
            foreach (var e in effectTarget.GetActiveEffects())
            {
                Tags t = e.GetComponent<Tags>();
                if(t)
                {
                    // Intersect drops duplicates, so equal counts mean each required tag is
                    // present. With MustHaveTags empty, any active effect that has a Tags
                    // component passes.
                    if (t.Names.Intersect(MustHaveTags).Count() == MustHaveTags.Count)
                    {
                        return true;
                    }
                }
            }
        }
        // Reached when the target has no EffectTarget or when no active effect matches.
        return base.IsValidTarget(target, ref text_tag, card);
    }

    /// <summary>When set, every target must pass, or the effect applies to none.</summary>
    public bool AllTargets;

    /// <summary>Tags an active effect on the target must all carry.</summary>
    public List<string> MustHaveTags = new List<string>();
}

/*
 * Serializable config-resource reference that only accepts GameObjects carrying a Card component,
 * enforced by its inspector-visible setter.
 */
using System;
using UnityEngine;

[System.Serializable]
public class OnDemandCard : OnDemandConfigResource
{
    [AdvancedInspector.Inspect]
    public override GameObject Reference {
        get { return base.Reference; }
        set {
            if(value.GetComponent<Card>() == null) {
                Debug.LogError("[OnDemandConfigResource] Trying to reference something that's not a card - aborting");
                // A rejected value leaves the previously stored reference unchanged.
                return;
            }
            base.Reference = value;
        }
    }

    public OnDemandCard()
        : base()
    {
    }


}

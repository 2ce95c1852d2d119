/*
 * A card effect that answers an OnFullyCharged message. When the reporting charge shares this
 * object's parent transform, it makes the Combatant above this object discard the Card above it.
 * It saves only the base effect settings.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/Discard Card On Charge")]
public class DiscardCardOnCharge : CardEffectBase
{
	public DiscardCardOnCharge()
	{
	}

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new DiscardCardOnChargeConfig();
        }
        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DiscardCardOnChargeConfig>(this, false);
        }
    }

    public void OnFullyCharged(Charge charge)
    {
        // Charges under a different parent are ignored. Both the Combatant and the Card are
        // searched from this object upward.
        if (charge.transform.parent == transform.parent)
        {
            Debug.Log(string.Format("DiscardCardOnCharge {0} {1}", charge, this));
            GetComponentInParent<Combatant>().DiscardCard(GetComponentInParent<Card>());
        }
    }

    protected class DiscardCardOnChargeConfig : CardEffectBaseConfig { }

}

/*
 * Card effect that records its target card when applied and does nothing more with it. Unlike
 * DestroyCard, it does not call the base OnApply. Its config type adds no fields.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/DeckEffectors/HideCard")]
public class HideCard : DisableCard
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new HideCardConfig();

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
            ConfigPatchManager.Instance.ApplyConfigPatches<HideCardConfig>(this);
        }
    }

    public override void OnApply(GameObject target)
    {
        // Only stores the card; the base apply logic is not run.
        TargetCard = target.GetComponent<Card>();
    }

    public void UpdateDestruction()
    {
        if (TargetCard && TargetCard.CardButton)
        {
        }
    }

    protected class HideCardConfig : DisableCardConfig
    {

    }
}

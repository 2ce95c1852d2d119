/*
 * Card effect that removes a card from its owner's deck. OnApply records the target card.
 * OnFinished acts only when that card is still in the Deck state: it has the owner discard the
 * card, runs the base finish and destroys the card's GameObject. UpdateDestruction fades the
 * card's button out over one second of accumulated frame time.
 */
using UnityEngine;

public class DestroyCard : DisableCard
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DestroyCardConfig();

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
            ConfigPatchManager.Instance.ApplyConfigPatches<DestroyCardConfig>(this);
        }
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        TargetCard = target.GetComponent<Card>();
    }

    public override void OnFinished()
    {
        // When the card has left the Deck state, nothing happens, including the base OnFinished.
        if (TargetCard.CurrentState == Card.State.Deck)
        {
            if (TargetCard)
            {
                TargetCard.Owner.DiscardCard(TargetCard);
            }

            base.OnFinished();
            // Destroyed after the discard so the owner still handles a live card.
            Destroy(TargetCard.gameObject);
        }
    }

    public void UpdateDestruction()
    {
        if (TargetCard && TargetCard.CardButton)
        {
            DestructionProgress += Time.deltaTime;
            // Alpha falls linearly, for example 0.75 after 0.25 seconds, and clamps at 0 from one
            // second on.
            float alpha = Mathf.Clamp01(1f - DestructionProgress);
            TargetCard.CardButton.DesiredCardAlpha = alpha;
            if (DestructionProgress >= 1f)
            {
            }
        }
    }

    protected class DestroyCardConfig : DisableCardConfig
    {

    }

    /// <summary>Seconds of the fade-out so far.</summary>
    private float DestructionProgress;
}

/*
 * Destroys this card's object when a Charge with the same parent fully charges, first calling
 * OnFinished on any CardEffectBase here.
 */
using UnityEngine;


[AddComponentMenu("Card/Destroy On Charge")]
public class DestroyOnCharge : MonoBehaviour 
{
    public void OnFullyCharged(Charge charge)
    {
        if (charge.transform.parent == transform.parent)
        {
            CardEffectBase cardBase = GetComponent<CardEffectBase>();
            if (cardBase)
            {
                cardBase.OnFinished();
            }
            Destroy(this.gameObject);
        }
    }
}

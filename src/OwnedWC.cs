/*
 * Shows one owned wildcard. Setup spawns the global wildcard reward prefab under wildcardPosition,
 * gives it the card, hides its quantity, and writes the localised owned count.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class OwnedWC : MonoBehaviour {
    public Transform wildcardPosition;
    public Text ownedCardsText;

    public int numOwnedCards { get; set; }
    public Wildcard card { get; set; }

    public void Start ()
    {
        // The values -1 and null mean unset. Callers must assign numOwnedCards and card after
        // Start and before Setup, or Setup does nothing. A count of 0 still displays.
        numOwnedCards = -1;
        card = null;
    }

    public void Setup ()
    {
        if( numOwnedCards > -1 && card != null )
        {
            GameObject singleRewardUI = (GameObject)Instantiate( Singleton<Globals>.Instance.wildcardRewardUIPrefab );
            singleRewardUI.GetComponentInChildren<WildcardButton>().Card  = card;
            singleRewardUI.transform.SetParent (this.wildcardPosition, false);

            RewardUI rewardUI = singleRewardUI.GetComponent <RewardUI>();
            if(rewardUI)
            {
                rewardUI.SetQuantityActive( false );
            }

            ownedCardsText.text = string.Format(StringExtension.Localise("CRAFTING_WC_OWNED"), numOwnedCards);
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// This popup is for offering it offers special weakness cards for purchase 
/// in boss lair. It contains a reference to the cards it wants to offer
/// and provides rendering of each card on a timer that based on the server time
/// </summary>
public partial class BossLairCardOfferPopup : BossLairUIElement {

    private const string CARD_PACK_LOC_KEY = "BL_CARD_OFFER_PACK";

    public TextMeshProUGUI subTitle;
    public TextMeshProUGUI gemValueLabel;
    public TextMeshProUGUI offerTimerText;
    public List<GameObject> cardContainers;
    public List<GameObject> cardNotLoadedContainers;
    public List<TextMeshProUGUI> cardRarityTexts;

    private string rawCardPackText;
    private Card[] displayedCards;

    private void Awake()
    {
        rawCardPackText = StringExtension.Localise(CARD_PACK_LOC_KEY);
        // One slot per card container, indexed the same way; a null entry means that container
        // currently shows nothing.
        displayedCards = new Card[cardContainers.Count];
    }

    private void Update()
    {
        offerTimerText.text = BossLairManager.Instance.BossEventTimeLeftString;
    }

    public override void Refresh()
    {
        subTitle.text = string.Format(rawCardPackText, BossLairManager.Instance.BossLocName);
        gemValueLabel.text = BossLairManager.Instance.CardOfferGemCost.ToString();
        offerTimerText.text = BossLairManager.Instance.BossEventTimeLeftString;

        // The list is modified in place below (reversed, entries removed), so whatever the manager
        // returns by this property is altered too unless it hands back a copy.
        List<SpecialWeakness> weaknesses = BossLairManager.Instance.BossWeaknessCards;
        // Half the time the order is flipped, so which weakness lands in which empty container
        // varies between refreshes.
        if (Random.value > 0.5f)
        {
            weaknesses.Reverse();
        }

        //Check what cards are in the card containers atm
        for (int i = 0; i < cardContainers.Count; i++)
        {
            SpecialWeakness matchingWeakness = null;
            //find weaknesses that are already displayed
            if (displayedCards[i] != null && displayedCards[i] != null)
            {
                // A displayed card is kept only if its id is still among the offered weaknesses;
                // otherwise the container is cleared below.
                matchingWeakness = weaknesses.Find((weakness) => { return weakness.cardId == displayedCards[i].Id; });
            }
            //if this weakness already displayed remove it so a new one can find its place.
            if (matchingWeakness != null)
            {
                // Removing the kept weakness stops the fill loop from showing the same card in a
                // second container.
                weaknesses.Remove(matchingWeakness);
            }
            else
            {
                //remove all the gameobject card children because the displayed card is expired and the loops below populates the containers.
                for (int j = cardContainers[i].transform.childCount - 1; j >= 0; j--)
                {
                    Transform cardToRemove = cardContainers[i].transform.GetChild(j);
                    // Detaching before Destroy matters because Destroy is deferred to the end of
                    // the frame; without it childCount would still count the card and the fill
                    // loop would skip this container.
                    cardToRemove.SetParent(null);
                    Destroy(cardToRemove.gameObject);
                }
            }
        }
        // Runs after the clearing pass, so only containers emptied above or never filled receive
        // the next weakness, taken from the front of the list.
        for(int cardContainerIndex = 0; cardContainerIndex < cardContainers.Count; cardContainerIndex++ )
        {
            //If it has no children card container is empty and can be filled up.
            if(cardContainers[cardContainerIndex].transform.childCount <= 0)
            {
                cardContainers[cardContainerIndex].SetActive(false); //disable the card container 
                displayedCards[cardContainerIndex] = null;
                //if we have available weaknesses, show them
                if(weaknesses.Count > 0)
                {
                    // Extra weaknesses beyond the number of empty containers are left unshown;
                    // with none left, the container stays hidden and its slot null.
                    StartCoroutine(PopulateCards(cardContainers[cardContainerIndex], cardNotLoadedContainers[cardContainerIndex], 
                        weaknesses[0], cardRarityTexts[cardContainerIndex], cardContainerIndex));
                    weaknesses.RemoveAt(0);
                }
            }
        }

    }


    /// <summary>
    /// Populates the Weakness card container
    /// </summary>
    /// <param name="cardContainer">Container you want to populate</param>
    /// <param name="weakness">container weakness you want to populate</param>
    /// <param name="index">index of the container you want to populate</param>
    private IEnumerator PopulateCards(GameObject cardContainer, GameObject cardNotLoadedContainer, SpecialWeakness weakness, TextMeshProUGUI cardRarityText, int index)
    {
        cardContainer.SetActive(true);
        cardRarityText.gameObject.SetActive(false);
        while (weakness.IsLoading)
        {
            // Waits frame by frame until the weakness has finished loading before the card is built.
            yield return new WaitForEndOfFrame();
        }
        cardNotLoadedContainer.SetActive(false);

        GameObject cardUIInstanceGO = Instantiate(Globals.GetGlobals().cardPrefab.gameObject);
        GameObject cardInstanceGO = Instantiate(weakness.card.gameObject);

        Card cardInstance = cardInstanceGO.GetComponent<Card>();

        CardEffectBase[] effects = cardInstanceGO.GetComponentsInChildren<CardEffectBase>();
        foreach (CardEffectBase effect in effects)
        {
            // Effect children are turned off so the offer shows a static card rather than running
            // its effects.
            effect.gameObject.SetActive(false);
        }

        // The weakness's source card is recorded, not the instance, so its Id can be matched on
        // the next Refresh.
        displayedCards[index] = weakness.card;
        cardInstance.SetEvolutionLevel(weakness.startEvoLevel);
        cardUIInstanceGO.transform.SetParent(cardContainer.transform, false);
        cardInstanceGO.transform.SetParent(cardUIInstanceGO.transform, false);
        cardUIInstanceGO.GetComponent<CardButton>().SetCard(cardInstance);
        cardUIInstanceGO.GetComponent<Button>().onClick.RemoveAllListeners();
        cardUIInstanceGO.GetComponent<Button>().onClick.AddListener(()=>{ShowCardDetails(cardInstance);});

        cardRarityText.gameObject.SetActive(true);
        cardRarityText.text = StringExtension.Localise(string.Format("CARD_RARITY_{0}",weakness.card.CardRarity.ToString().ToUpper()));
        // The rarity enum value is used directly as the index into the colour list, so that list
        // must follow the enum order.
        cardRarityText.color = CardManager.Instance.RarityTextColors[(int)weakness.card.CardRarity];
    }

    public void OnGetNowPressed()
    {
        BossLairManager.Instance.BuyOfferCards();
    }


    /// <summary>
    /// Show the card details popup.
    /// </summary>
    private void ShowCardDetails(Card card)
    {
        //show card in other popup.
        GameObject detailWindow = Instantiate(Globals.GetGlobals().cardDetailsWindow);
        // Parented to this popup so it is removed along with it.
        detailWindow.transform.SetParent(this.transform, false);
        detailWindow.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        detailWindow.GetComponent<CardDetails>().Card = card;
        // Both the background and the tap-to-continue button close the details window.
        detailWindow.GetComponent<Button>().onClick.AddListener(() =>
        {
            Destroy(detailWindow);
        });
        detailWindow.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
        {
            Destroy(detailWindow);
        });
    }
}

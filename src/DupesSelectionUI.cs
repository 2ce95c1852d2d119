/*
 * Builds a picker listing the cards that can be swapped in for the card `card_id_to_swap`. Cards
 * sharing an evolution level and rarity share one tile with a count badge, and all wildcards share
 * one extra tile. Each tile's button calls `EvolutionUI.SwapCards` with that tile's id and then
 * destroys the whole picker. The list is sorted before grouping, so the sort decides which card
 * represents each group.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public partial class DupesSelectionUI : MonoBehaviour {

	public GameObject cardsList;
	public Button tapToContinue;


	public void SetAvailableCards(List<Card> cards, List<Wildcard> wildcards, string card_id_to_swap)
	{
        // The sort is stable, so within a level and rarity group the first card in the incoming
        // order becomes the tile, and its `PersistenceId` is the one swapped.
        cards = cards.OrderBy(x => x.EvolutionLevel).ToList();
        List<GameObject> cardPrefab = new List<GameObject>();
        List<int> count = new List<int>();

        foreach (var card in cards)
        {
            // `cardPrefab` and `count` are parallel lists, and a match is found by comparing
            // against the card already shown on each existing tile.
            int index = cardPrefab.Count > 0 ? cardPrefab.FindIndex(x => x.GetComponentInChildren<CardButton>().Card.EvolutionLevel == card.EvolutionLevel &&
                                                                               x.GetComponentInChildren<CardButton>().Card.CardRarity == card.CardRarity)
                                              : -1;

            if (index > -1)
            {
                GameObject cardPrefabToUpdate = cardPrefab[index];
                // For example, a third matching card raises this count to 3 and the badge reads
                // "x3", but clicking still swaps the first card's id.
                count[index]++;

                RewardUI rewardUI = cardPrefabToUpdate.GetComponent<RewardUI>();
                if (rewardUI)
                {
                    rewardUI.SetQuantityActive(true);
                    rewardUI.quantity.text = string.Format("x{0}", count[index]);
                }
            }
            else
            {
                GameObject newCardPrefab = Instantiate(Singleton<Globals>.Instance.cardRewardUIPrefab) as GameObject;
                newCardPrefab.GetComponentInChildren<CardButton>().SetCard(card);
                // Copied into a per-iteration local so each listener keeps its own card's id.
                string card_id = card.PersistenceId;
                newCardPrefab.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                newCardPrefab.GetComponentInChildren<Button>().onClick.AddListener(() =>
                {
                    Singleton<EvolutionUI>.Instance.SwapCards(card_id_to_swap, card_id);
                    // `gameObject` is the picker itself, not the tile, so choosing any tile closes
                    // the whole list.
                    Destroy(gameObject);
                });
                
                newCardPrefab.transform.SetParent(cardsList.transform, false);
                cardPrefab.Add(newCardPrefab);
                count.Add(1);

                RewardUI rewardUI = newCardPrefab.GetComponent<RewardUI>();
                if (rewardUI)
                {
                    rewardUI.SetQuantityActive(false);
                }
            }
        }

        int wcCount = wildcards.Count;
        if (wcCount > 0)
        {
            GameObject wildcardPrefab = Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab) as GameObject;
            // Only the first wildcard is shown and swapped; the rest only raise the count.
            wildcardPrefab.GetComponentInChildren<WildcardButton>().Card = wildcards[0];
            string card_id = wildcards[0].Id;
            wildcardPrefab.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
            wildcardPrefab.GetComponentInChildren<Button>().onClick.AddListener(() => {
                Singleton<EvolutionUI>.Instance.SwapCards(card_id_to_swap, card_id);
                Destroy(gameObject);
            });
            wildcardPrefab.transform.SetParent(cardsList.transform, false);

            RewardUI rewardUI = wildcardPrefab.GetComponent<RewardUI>();
            if (rewardUI)
            {
                rewardUI.SetQuantityActive(true);
                // One wildcard shows "1", while two or more show "x2", "x3" and so on.
                if (wcCount > 1)
                    rewardUI.quantity.text = string.Format("x{0}", wcCount);
                else
                    rewardUI.quantity.text = string.Format("{0}", wcCount);
            }
        }

		// Only card tiles are counted here, not the wildcard tile, so five or more card groups
		// overlap the tiles by pulling the spacing negative.
		if (cardPrefab.Count >= 5)
			cardsList.GetComponent<HorizontalLayoutGroup> ().spacing = -70;
	}
}

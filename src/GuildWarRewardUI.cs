/*
 * Fills a guild war reward tier panel. Populate runs as a coroutine: it writes the tier title and
 * size, clears the prize slot and spawns the tier's best reward there. It then wires the reward's
 * button and the panel button to open the reward wheel, but only when ButtonActive is set.
 * RewardsTier and ButtonActive must be set before Populate runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class GuildWarRewardUI : MonoBehaviour {
    public Text tierName;
    public Text tierSize;
    public GameObject topPrizePosition;
    public Button button;

    public GuildWarEventRewardsTier RewardsTier { get; set; }

    public bool ButtonActive { get; set; }
    
    public IEnumerator Populate() {
        // With no tier, the text and prize are left as they were, but the panel button is still
        // rewired below.
        if (RewardsTier) {
            tierName.text = RewardsTier.GetTierTitle();
            tierSize.text = RewardsTier.GetTierSizeString();

            // Clearing old children first keeps repeated Populate calls from stacking prizes in
            // the slot.
            foreach (Transform t in topPrizePosition.transform) {
                Destroy(t.gameObject);
            }

            RewardContainer bestReward = RewardsTier.GetBestReward();
            GameObject go;
            if (bestReward.type == RewardContainerType.OnDemandCard) {
                // The on-demand card must finish loading before GetReference is used to
                // instantiate it.
                yield return bestReward.onDemandCard.Load(this);

                go = InstantiateCard(bestReward.onDemandCard.GetReference(), topPrizePosition.transform);
            } else if (bestReward.type == RewardContainerType.Card) {
                go = InstantiateCard(bestReward.card.gameObject, topPrizePosition.transform);
            } else {
                go = bestReward.CreateRewardGO(true, true);
                go.transform.SetParent(topPrizePosition.transform, false);
                go.transform.localPosition = Vector3.zero;
            }

            Button go_button = !go ? null : go.GetComponentInChildren<Button>();

            if (go_button) {
                // Removing listeners before adding keeps repopulating from opening the wheel more
                // than once per click.
                go_button.onClick.RemoveAllListeners();

                if (ButtonActive) {
                    go_button.onClick.AddListener(() => ShowRewardsWheel());
                }
            }
        }

        if (button) {
            button.onClick.RemoveAllListeners();

            if (ButtonActive) {
                button.onClick.AddListener(() => ShowRewardsWheel());
            }
        }
    }

    /// <summary>
    /// Returns the prefab instance even without a CardButton, in which case no card is attached.
    /// </summary>
    private GameObject InstantiateCard(GameObject reference, Transform parent) {
        GameObject go = Object.Instantiate(Globals.Instance.cardPrefab);
        CardButton cardButton = go.GetComponent<CardButton>();


        if (cardButton) {
            cardButton.transform.SetParent(parent, false);
            cardButton.transform.localPosition = Vector3.zero;
            GameObject cardGO = Object.Instantiate(reference);

            cardGO.GetComponent<Card>().SetAllMaxedOut();

            // Only direct children with Targeting are hidden; deeper descendants stay active.
            foreach (Transform t in cardGO.transform) {
                if (t.GetComponent<Targeting>() != null) {
                    t.gameObject.SetActive(false);
                }
            }

            cardGO.transform.SetParent(cardButton.transform, false);


            Card card = cardGO.GetComponent<Card>();
            cardButton.SetCard(card);
        }

        return go;
    }

    private void ShowRewardsWheel() {
        GameObject prefab = GuildWarController.Instance.InstantiateRewardWheelUI();
        

        // If the controller returns no object, the click does nothing.
        if (prefab) {
            GuildWarRewardWheelUI rewardUI = prefab.GetComponent<GuildWarRewardWheelUI>();
            rewardUI.RewardsTier = RewardsTier;
            rewardUI.Populate();
        }
    }
}

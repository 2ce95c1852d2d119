/*
 * Shows a single special-offer screen under the front-end canvas and hands it the offer, then
 * tears it down on request. Activate builds the screen only when none exists, and Deactivate
 * destroys it and clears the reference.
 */
using UnityEngine;

public partial class SpecialOfferController : Singleton<SpecialOfferController> {
	// Offer screens used when the offer has no screen of its own, by number of wildcards
	public GameObject NormalSpecialOfferPrefab;
	public GameObject OneWildcardSpecialOfferPrefab;
	public GameObject TwoWildcardsSpecialOfferPrefab;

	private GameObject CurrentSpecialOfferUI;

	public bool IsActive () {
		return (CurrentSpecialOfferUI != null);
	}

	public void Activate (SpecialOffer offer) {
		// When a screen already exists, it is reused and just given the new offer.
		if (CurrentSpecialOfferUI == null) {
			if (offer.ui != null) {
				CurrentSpecialOfferUI = GameObject.Instantiate(offer.ui) as GameObject;
			}
			else {
				// Three wildcards also picks the two-wildcard screen.
				if (offer.Wildcards.Count > 1) {
					CurrentSpecialOfferUI = GameObject.Instantiate(TwoWildcardsSpecialOfferPrefab) as GameObject;
				}
				else if (offer.Wildcards.Count > 0) {
					CurrentSpecialOfferUI = GameObject.Instantiate(OneWildcardSpecialOfferPrefab) as GameObject;
				}
				else {
					CurrentSpecialOfferUI = GameObject.Instantiate(NormalSpecialOfferPrefab) as GameObject;
				}
			}
			
			// Passing false keeps the prefab's own layout relative to the canvas.
			CurrentSpecialOfferUI.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
		}
	
		SpecialOfferUI specialOfferUI = CurrentSpecialOfferUI.GetComponent<SpecialOfferUI>();
		if (specialOfferUI) {
			specialOfferUI.Activate(offer);
		}
	}

	public void Deactivate () {
		SpecialOfferUI specialOfferUI = CurrentSpecialOfferUI.GetComponent<SpecialOfferUI>();
		if (specialOfferUI) {
			specialOfferUI.Deactivate();
		}

		Destroy(CurrentSpecialOfferUI);
		// Clearing lets IsActive report false so the next Activate builds afresh.
		CurrentSpecialOfferUI = null;
	}
}

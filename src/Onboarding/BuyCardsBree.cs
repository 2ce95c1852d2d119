/*
 * Guides the player through buying and opening one specific pack, driven by the state names of the
 * step's state machine. Entering CardShop hides the shop's other tabs and buttons. While in
 * CardShop, Update disables every other pack button each frame and pulses the target one.
 * BoughtPack sends the follow-up event and completes the step. PackOpened collects the revealed
 * card buttons, which Update then watches. Finished restores the shop UI, destroys the step and
 * closes the shop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding {
	public class BuyCardsBree : BuyCards {
		// Cards of the opened pack that the step waits on and pulses.
		private FeederCardButton FeederCardToReveal;
		private List<CardButton> ActionCardsToReveal;
		private CardButton ActionCardToPulse;

		public override bool SendEvent(string e) {
			// close buttons on map
			if (e == "Map") {
				foreach (Button b in MapHeaderUI.Instance.currencyButtons) {
					b.interactable = false;
				}
				foreach (Image i in MapHeaderUI.Instance.currencyPluses) {
					i.gameObject.SetActive (false);
				}
			}
			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// The shop UI is allowed only while the step is in CardShop or PackOpened.
		/// </summary>
		public override bool AllowUIDuringShop {
			get{
				return SM.CurrentState == "CardShop" || SM.CurrentState == "PackOpened";
			}
		}

		protected override void Update() {
			base.Update();

			if (SM.CurrentState == "PackOpened") {
				// apply a pulse effect for these card imgs because they default to face down
				if (FeederCardToReveal && FeederCardToReveal.FrontCanvas.alpha > 0) { 
					UIPulse pulse = FeederCardToReveal.gameObject.GetComponent<UIPulse> ();
					if (pulse == null)
						FeederCardToReveal.gameObject.AddComponent<UIPulse> ();
				}
				// ActionCardToPulse is the first collected card button; it gets a pulse only after
				// it turns face up.
				if (ActionCardToPulse && ActionCardToPulse.IsFaceUp) {
					UIPulse pulse = ActionCardToPulse.gameObject.GetComponent<UIPulse> ();
					if (pulse == null)
						ActionCardToPulse.gameObject.AddComponent<UIPulse> ();
				}

				// Once every collected card is face up, the next message is shown and all three
				// references are cleared, so this branch fires only once for each entry into
				// PackOpened.
				if (ActionCardsToReveal != null && ActionCardsToReveal.Count > 0) {
					if (ActionCardsToReveal.All (x => x.IsFaceUp)) {
						CreateNextMessageUI ();
						FeederCardToReveal = null;
						ActionCardsToReveal = null;
						ActionCardToPulse = null;
					}
				}
			} else if (SM.CurrentState == "CardShop") {
				// This runs every frame in CardShop, so pack entries that appear after the shop
				// opens are also disabled or pulsed.
				foreach (Transform t in ShopUI.Instance.itemsList.transform) {
					if (t.GetComponent<ShopPackButton> ()) {
						if (t.GetComponent<ShopPackButton>().Pack.Id != pack.Id) {
							DisableButton(t.gameObject);
						} else {
							// The last child of the target pack's entry is the object that gets
							// pulsed.
							Transform tCardButton = t.GetChild (t.childCount - 1);
							AddPulse (tCardButton.gameObject);
						}
					}
				}
			}
		}

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange (change);

			if (change.To == "CardShop") {
				ShopUI.Instance.backButton.gameObject.SetActive (false);
				ShopUI.Instance.dimmerButton.interactable = false;
				ShopUI.Instance.cardPacksButton.gameObject.SetActive (false);
				ShopUI.Instance.gemOffersButton.gameObject.SetActive (false);
				ShopUI.Instance.DisableSpecialOffersButton = true;
				ShopUI.Instance.materialsButton.gameObject.SetActive (false);
				DestroyUIElement ();
				CreateNextMessageUI ();

			} else if (change.To == "BoughtPack") {
				OnboardingManager.Instance.SendEvent (giveGemsStep);
				OnboardingManager.Instance.CompleteStep (this);
				DestroyUIElement ();
			} else if (change.To == "PackOpened") {
				// Collects every card button under the opening layout; First expects at least one
				// to be present.
				ActionCardsToReveal = CardOpeningUI.Instance.CardLayout.GetComponentsInChildren<CardButton> ().ToList ();
				ActionCardToPulse = ActionCardsToReveal.First ();
			}

			if (change.To == "Finished") {
				ShopUI.Instance.cardPacksButton.gameObject.SetActive (true);
				ShopUI.Instance.gemOffersButton.gameObject.SetActive (true);
				ShopUI.Instance.DisableSpecialOffersButton = false;
				ShopUI.Instance.materialsButton.gameObject.SetActive (true);
				ShopUI.Instance.dimmerButton.interactable = true;
				ShopUI.Instance.backButton.gameObject.SetActive (true);

				DestroyUIElement ();
				Destroy (gameObject);
				Shop.Instance.GetComponent<StateMachine> ().SendEvent ("Close");
			}
		}

		/// <summary>
		/// Only the PayForPacks event is reported as needing this step to complete.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "PayForPacks") {
				return true;
			}
			return false;
		}
	}
}

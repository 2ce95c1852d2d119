/*
 * The same guided pack purchase as the other pack steps, but it neither touches the map nor
 * watches the opened cards. While in CardShop, Update disables the other packs and pulses the
 * target one. BoughtPack fires the follow-up event and completes the step. Finished restores the
 * shop UI, destroys the step and closes the shop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding {
	public class BuyCardsBrom : BuyCards {
		/// <summary>
		/// Forwards any event the state machine has a transition for and reports whether it did.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			} else {
				return false;
			}
		}

		public override bool AllowUIDuringShop {
			get{
				return SM.CurrentState == "CardShop" || SM.CurrentState == "PackOpened";
			}
		}

		protected override void Update() {
			base.Update();

			// This runs every frame in CardShop, so pack entries added after the shop opens are
			// also handled.
			if (SM.CurrentState == "CardShop") {
				foreach (Transform t in ShopUI.Instance.itemsList.transform) {
					if (t.GetComponent<ShopPackButton> ()) {
						if (t.GetComponent<ShopPackButton>().Pack.Id != pack.Id) {
							DisableButton(t.gameObject);
						} else {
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

			// The shop's navigation buttons are hidden and the dimmer is made non-interactable,
			// which leaves only the pack list usable.
			if (change.To == "CardShop") {
				ShopUI.Instance.backButton.gameObject.SetActive (false);
				ShopUI.Instance.dimmerButton.interactable = false;
				ShopUI.Instance.cardPacksButton.gameObject.SetActive (false);
				ShopUI.Instance.gemOffersButton.gameObject.SetActive (false);
				ShopUI.Instance.DisableSpecialOffersButton = true;
				ShopUI.Instance.materialsButton.gameObject.SetActive (false);
				DestroyUIElement ();
				CreateNextMessageUI ();
			}else if (change.To == "BoughtPack") {
				OnboardingManager.Instance.SendEvent (giveGemsStep);
				OnboardingManager.Instance.CompleteStep (this);
				DestroyUIElement ();
			} else if (change.To == "PackOpened") {

			}

			// Finished undoes each change made on entering CardShop and then asks the shop's state
			// machine to close.
			if (change.To == "Finished") {
				ShopUI.Instance.cardPacksButton.gameObject.SetActive (true);
				ShopUI.Instance.DisableSpecialOffersButton = false;
				ShopUI.Instance.gemOffersButton.gameObject.SetActive (true);
				ShopUI.Instance.materialsButton.gameObject.SetActive (true);
				ShopUI.Instance.dimmerButton.interactable = true;
				ShopUI.Instance.backButton.gameObject.SetActive (true);

				DestroyUIElement ();
				Destroy (gameObject);
				Shop.Instance.GetComponent<StateMachine> ().SendEvent ("Close");
			}
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "PayForPacks") {
				return true;
			}
			return false;
		}
	}
}

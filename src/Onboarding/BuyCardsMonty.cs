/*
 * A guided pack purchase that starts from the map. An Intro state disables the other side buttons
 * and pulses the card shop button, and the player enters the shop from there. Update raises
 * ObjectiveOpenCardShop while the step is Inactive, the quest UI is Inactive, the CardUpgrade step
 * is complete and the buy quest is active. NeedsToComplete answers the onboarding manager's event
 * checks using the current state and that same quest condition. The state-change handler locks
 * down the shop, completes the step on purchase and restores the UI on Finished.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class BuyCardsMonty : BuyCards
	{
		public override bool SendEvent(string e)
		{
			// close buttons on map
			if (e == "Map") {
				// The card shop side button is disabled here together with the currency buttons;
				// entering Intro enables it again.
				DisableButton (FrontEnd.Instance.cardShopSideButton);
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

		public override bool AllowUIDuringShop {
			get{
				return SM.CurrentState == "CardShop" || SM.CurrentState == "PackOpened";
			}
		}

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange (change);

			// Intro leaves the card shop side button as the only usable side button and pulses it.
			if (change.To == "Intro") {
				CreateNextMessageUI ();
				DisableButton (FrontEnd.Instance.missionsSideButton);
				DisableButton (FrontEnd.Instance.heroesSideButton);
				DisableButton (FrontEnd.Instance.cardManagementButton);
				DisableButton (FrontEnd.Instance.mailBoxSideButton);
				EnableButton (FrontEnd.Instance.cardShopSideButton);
				AddPulse (FrontEnd.Instance.cardShopSideButton);
			} else if (change.To == "CardShop") {
				// Entering the shop removes the pulse and enables the side buttons that Intro
				// disabled.
				RemovePulse (FrontEnd.Instance.cardShopSideButton);

				EnableButton (FrontEnd.Instance.missionsSideButton);
				EnableButton (FrontEnd.Instance.heroesSideButton);
				EnableButton (FrontEnd.Instance.cardManagementButton);
				EnableButton (FrontEnd.Instance.mailBoxSideButton);

				ShopUI.Instance.backButton.gameObject.SetActive (false);
				ShopUI.Instance.dimmerButton.interactable = false;
				ShopUI.Instance.cardPacksButton.gameObject.SetActive (false);
				// The card packs and gem offers buttons are both hidden and disabled.
				DisableButton (ShopUI.Instance.cardPacksButton.gameObject);
				DisableButton (ShopUI.Instance.gemOffersButton.gameObject);
				ShopUI.Instance.gemOffersButton.gameObject.SetActive (false);
				ShopUI.Instance.DisableSpecialOffersButton = true;
				ShopUI.Instance.materialsButton.gameObject.SetActive (false);
				DestroyUIElement ();
				CreateNextMessageUI ();
				// Runs once on entering CardShop rather than every frame. Children without a
				// ShopPackButton (the store's items) are skipped, as the other pack steps do.
				foreach (Transform t in ShopUI.Instance.itemsList.transform) {
					if (!t.GetComponent<ShopPackButton> ())
						continue;
					if (t.GetComponent<ShopPackButton> ().Pack.Id != pack.Id) {
						DisableButton(t.gameObject);
					} else {
						Transform tCardButton = t.GetChild (t.childCount - 1);
						AddPulse (tCardButton.gameObject);
					}
				}
			} else if (change.To == "BoughtPack") {
				OnboardingManager.Instance.SendEvent (giveGemsStep);
				OnboardingManager.Instance.CompleteStep (this);
				DestroyUIElement ();
			} else if (change.To == "PackOpened") {
				// Only the first card button under the opening layout gets a pulse; if none is
				// found, the pulse is skipped but the next message still appears.
				CardButton cbu = CardOpeningUI.Instance.CardLayout.GetComponentInChildren<CardButton> ();
				if (cbu) {
					UIPulse pulse = cbu.gameObject.GetComponent<UIPulse> ();
					if (pulse == null)
						cbu.gameObject.AddComponent<UIPulse> ();
				}
				CreateNextMessageUI ();
			}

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

		protected override void Update()
		{
			base.Update ();
			// Example: with CardUpgrade complete and the buy quest in ActiveQuests, an Inactive
			// quest UI lets this send ObjectiveOpenCardShop on the next frame; the check repeats
			// every frame while these conditions hold.
			if (SM.CurrentState == "Inactive" && QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine> ().CurrentState == "Inactive" &&
			   OnboardingManager.Instance.HasCompleted ("CardUpgrade")) {
				Quest q = QuestManager.Instance.ActiveQuests.Find (x => x.Id == buyCardsQuest.Id);
				if (q) {
					SM.SendEvent ("ObjectiveOpenCardShop");
				}
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// Once the step has left Inactive, any map interaction needs it to complete.
			if (SM.CurrentState != "Inactive" && e == "InteractWithMap") {
				return true;
			}
			// ForceQuestCollection needs this step once it has started, or while it is Inactive if
			// CardUpgrade is complete and the buy quest is still active, the same condition Update
			// uses to start it.
			if (e == "ForceQuestCollection") {
				if (SM.CurrentState != "Inactive") {
					return true;
				}
				if (OnboardingManager.Instance.HasCompleted ("CardUpgrade")) {
					Quest q = QuestManager.Instance.ActiveQuests.Find (x => x.Id == buyCardsQuest.Id);
					if (q) {
						return true;
					}
				}
			}
			// Paying for packs needs the step only before the purchase, that is, in Intro or
			// CardShop.
			if (e == "PayForPacks") {
				if (SM.CurrentState == "Intro" || SM.CurrentState == "CardShop") {
					return true;
				}
			}
			// ShopCanOpen returns false only in Intro or CardShop, and true in every other state.
			if (e == "ShopCanOpen") {
				if (SM.CurrentState == "Intro" || SM.CurrentState == "CardShop") {
					return false;
				}
				return true;
			}
			// ShopUnlocked needs this step to complete in every state.
			if (e == "ShopUnlocked") {
				return true;
			}
			return false;
		}
	}
}

using UnityEngine;
using UnityEngine.UI;

public partial class FameIntroUI : MonoBehaviour {
	// Update is called once per frame
	private void Update () {
		// FameLevel is shown one higher than stored, so a stored level of 0 displays as "1".
		fameLevel.text = (Singleton<Session>.Instance.Player.FameLevel + 1).ToString();
		// Fill is the fraction of fame toward the next level, e.g. 250 / 1000 gives 0.25. The
		// float casts keep integer division from truncating it to 0.
		fameProgress.fillAmount = (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;
		// A null name is shown as an empty label instead of passing null to the text field.
		playerName.text = Singleton<Session>.Instance.Player.PlayerName == null ? string.Empty : Singleton<Session>.Instance.Player.PlayerName;
	}
}

namespace Onboarding
{
public class FragmentsIntro1 : OnboardingStep {
	public override bool SendEvent(string e) {
		if (SM.HasTransition(e)) {
			SM.SendEvent(e);
			return true;
		}
		return false;
	}
	public override bool AllowUIDuringShop { get { return true ; } }
	public void OnClickOk() {
		// Any card-opening screen still active is closed before the step finishes.
		if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive") {
			Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
		}

		// The destroy and quit run only when both the card screen and its rewards popup are open,
		// matching the second parenting case in the Intro state.
		if (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen() && Singleton<FrontEnd>.Instance.activeRewardsReceivedUI != null) {
			Singleton<CardManagement>.Instance.OnCloseDetails();
			GameObject.Destroy(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.gameObject);
			Singleton<CardManagement>.Instance.SM.SendEvent("Quit");
		}

		SM.SendEvent("Finish");
	}
	public override void OnStateMachineStateChange(StateMachine.StateChange change) {
		base.OnStateMachineStateChange(change);

		if (change.To == "Intro") {
			OnboardingMessageUI onboardingUi = CreateNextMessageUI(OnClickOk);

			//the next state ("FragmentsIntro2") is only available from the shop and 
			//milestone reward scene, so we need to create it on top of the appropriate ui
			if (Singleton<Pit>.Instance != null && Singleton<Pit>.Instance.milestoneRewardsController != null && Singleton<Pit>.Instance.milestoneRewardsController.RewardsReceivedUI != null) {
				onboardingUi.transform.SetParent(Singleton<Pit>.Instance.milestoneRewardsController.RewardsReceivedUI.transform, false);
			} else if (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen() && Singleton<FrontEnd>.Instance.activeRewardsReceivedUI != null) {
				onboardingUi.transform.SetParent(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.transform, false);
			} else if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive") {
				onboardingUi.transform.SetParent(Singleton<CardOpeningUI>.Instance.transform, false);
			}

			// The step is completed as soon as the message is shown, with no callback. Moving on
			// afterwards is driven by OnClickOk.
			Singleton<OnboardingManager>.Instance.CompleteStep(this, null);

		}
		else if (change.To == "Finished") {
			
			DestroyUIElement();

			// The next step is requested before this object is destroyed, while this step's
			// references are still valid.
			Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro2");
			Destroy(gameObject);
		}
	}
}


public class FragmentsIntro2 : OnboardingStep {
	public override bool SendEvent(string e) {
		if (SM.HasTransition(e)) {
			SM.SendEvent(e);
			return true;
		}
		return false;
	}
	public override bool AllowUIDuringShop { get { return true ; } }
	protected override void Update()
	{
		if (SM.CurrentState == "ShopOpen" && Singleton<Shop>.Instance && Singleton<Shop>.Instance.SM.CurrentState == "ShopOpen") {
			// Update runs every frame, so ShopAlreadySet makes the lock-down and the listener
			// registration happen once. Without it, a new listener would be added each frame.
			if (!ShopAlreadySet) {
				//deactivate the other shop options
				DisableButton(Singleton<ShopUI>.Instance.backButton.gameObject);
				DisableButton(Singleton<ShopUI>.Instance.cardPacksButton.gameObject);
				DisableButton(Singleton<ShopUI>.Instance.gemOffersButton.gameObject);
				DisableButton(Singleton<ShopUI>.Instance.materialsButton.gameObject);
				DisableButton(Singleton<ShopUI>.Instance.premiumTimeButton.gameObject);

				Singleton<ShopUI>.Instance.dimmerButton.interactable = false;
				Singleton<ShopUI>.Instance.DisableSpecialOffersButton = true;

				Singleton<ShopUI>.Instance.gemsPricesButton.enabled = false;
				AddPulse(Singleton<ShopUI>.Instance.fragmentsPricesButton.gameObject);

				// Only the first Button found under each pack item, inactive children included, is
				// made non-interactable.
				foreach ( Transform itemTransform in Singleton<ShopUI>.Instance.itemsList.transform ) {
					ShopPackButton item = itemTransform.GetComponent<ShopPackButton>();
					if (item) {
						Button[] buttonArray = item.gameObject.GetComponentsInChildren<Button>(true);
						if (buttonArray.Length > 0) {
							buttonArray[0].interactable = false;
						}
					}
				}

				// Clicking the fragment prices button is the only route from ShopOpen to
				// PriceSwitch in this step.
				Singleton<ShopUI>.Instance.fragmentsPricesButton.onClick.AddListener(() => {
					SM.SendEvent("SwitchPrice");
				});
				ShopAlreadySet = true;
				CreateNextMessageUI(null);
			}
		}
	}
	public override void OnStateMachineStateChange(StateMachine.StateChange change) {
		base.OnStateMachineStateChange(change);

		if (change.To == "ShopOpen") {
			if (Singleton<Pit>.Instance != null && Singleton<Pit>.Instance.milestoneRewardsController != null) {
				Singleton<Pit>.Instance.milestoneRewardsController.CloseUI();
			}
			// The shop is opened only when no ShopUI exists yet. The Update check then waits until
			// the Shop state machine reports ShopOpen.
			if (Singleton<ShopUI>.Instance == null) {
				Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
			}
			
		}
		else if (change.To == "PriceSwitch") {
			RemovePulse(Singleton<ShopUI>.Instance.fragmentsPricesButton.gameObject);
			Singleton<ShopUI>.Instance.fragmentsPricesButton.enabled = false;
			CreateNextMessageUI(() => { SM.SendEvent("Finish"); });
		}
		else if (change.To == "Finished") {
			DestroyUIElement();
			// Rewards are shown from the completion callback, after the step is completed.
			Singleton<OnboardingManager>.Instance.CompleteStep(this, () => { ShowRewards(); });
			Destroy(gameObject);
		}
	}

	private void ShowRewards() {
		GameObject rewards_ui_go = GameObject.Instantiate(rewardsPopUpPrefab);
		RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();

		if (rewards_ui) {
			// the next state ("FragmentsIntro3") is only available from the shop, so we need to create it on top of the shop ui
			rewards_ui.transform.SetParent(Singleton<ShopUI>.Instance.transform, false);
			rewards_ui.GenerateUI(OnboardingManager.rewardCategory);
			rewards_ui.SetupDismissButtons(() => {
				Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro3");
				GameObject.Destroy(rewards_ui_go);
			});
		}

		// The onboarding reward category is cleared after the popup's UI is generated from it.
		Singleton<ReceivedRewardsManager>.Instance.Clear(OnboardingManager.rewardCategory);
	}
}

}

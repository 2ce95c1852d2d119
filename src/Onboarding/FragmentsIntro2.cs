/*
 * Walks the player through switching the shop to fragments prices. Entering "ShopOpen" closes any
 * milestone rewards UI and opens the shop if no shop UI exists. Update then waits until both this
 * step and the shop are in "ShopOpen" and locks the shop down once, pulsing the fragments prices
 * button, whose click sends "SwitchPrice". Entering "PriceSwitch" shows a message whose callback
 * sends "Finish". "Finished" completes the step with a callback that shows a rewards popup, and
 * dismissing that popup starts "FragmentsIntro3".
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace Onboarding
{
    public class FragmentsIntro2 : OnboardingStep
    {
        /// <summary>
        /// Instantiated by ShowRewards. The popup is only shown if this prefab carries a
        /// RewardsReceivedUI component.
        /// </summary>
        public GameObject rewardsPopUpPrefab;

        /// <summary>
        /// Guards Update so the lockdown, the click listener and the message happen once. Without
        /// it, every frame would add another listener and another message.
        /// </summary>
        private bool ShopAlreadySet;

        public FragmentsIntro2() : base()
        {
        }

        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public override bool AllowUIDuringShop => true;

        /// <summary>
        /// The shop may only reach "ShopOpen" after this step's state change, so setup is polled
        /// each frame instead of being done in OnStateMachineStateChange.
        /// </summary>
        protected override void Update()
        {
            if(SM.CurrentState == "ShopOpen" && Shop.Instance && Shop.Instance.SM.CurrentState == "ShopOpen" && !ShopAlreadySet)
            {
                DisableButton(ShopUI.Instance.backButton.gameObject);
                DisableButton(ShopUI.Instance.cardPacksButton.gameObject);
                DisableButton(ShopUI.Instance.gemOffersButton.gameObject);
                DisableButton(ShopUI.Instance.materialsButton.gameObject);
                DisableButton(ShopUI.Instance.premiumTimeButton.gameObject);

                ShopUI.Instance.dimmerButton.interactable = false;
                ShopUI.Instance.DisableSpecialOffersButton = true;
                ShopUI.Instance.gemsPricesButton.enabled = false;

                AddPulse(ShopUI.Instance.fragmentsPricesButton.gameObject);

                foreach(Transform t in ShopUI.Instance.itemsList.transform)
                {
                    ShopPackButton pb = t.GetComponent<ShopPackButton>();
                    if(pb)
                    {
                        // Only the first Button in each pack row is made non-interactive, with
                        // inactive children included in the search. Rows with no buttons are left
                        // alone.
                        Button[] buttonsInPackRow = pb.gameObject.GetComponentsInChildren<Button>(true);

                        if (buttonsInPackRow.Length > 0)
                        {
                            buttonsInPackRow[0].interactable = false;
                        }
                    }
                }

                // The click only moves this step forward if its state machine has a "SwitchPrice"
                // transition from the current state.
                ShopUI.Instance.fragmentsPricesButton.onClick.AddListener(() =>
                {
                    SM.SendEvent("SwitchPrice");
                });

                ShopAlreadySet = true;
                CreateNextMessageUI();
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if(change.To == "ShopOpen")
            {
                if (Pit.Instance != null && Pit.Instance.milestoneRewardsController != null)
                {
                    Pit.Instance.milestoneRewardsController.CloseUI();
                }

                // An already open shop UI is reused. Otherwise the shop opens on the cards filter
                // with the "fragments_onboarding" source.
                if (ShopUI.Instance == null)
                {
                    Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
                }
            }
            else if (change.To == "PriceSwitch")
            {
                RemovePulse(ShopUI.Instance.fragmentsPricesButton.gameObject);

                // Disabling the Button component stops further price switches once the step has
                // moved on.
                ShopUI.Instance.fragmentsPricesButton.enabled = false;

                CreateNextMessageUI(() =>
                {
                    SM.SendEvent("Finish");
                });
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();

                // The rewards popup is shown from CompleteStep's callback rather than directly.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, () =>
                {
                    ShowRewards();
                });

                GameObject.Destroy(this.gameObject);
            }
        }

        private void ShowRewards()
        {
            // Parents the popup under the shop UI and fills it from
            // OnboardingManager.rewardCategory. Dismissing it sends "FragmentsIntro3" and destroys
            // the popup.
            GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
            RewardsReceivedUI ru = rewards_ui_go.GetComponent<RewardsReceivedUI>();
            if (ru)
            {
                ru.transform.SetParent(ShopUI.Instance.transform, false);
                ru.GenerateUI(OnboardingManager.rewardCategory);
                ru.SetupDismissButtons(() =>
                {
                    Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro3");
                    GameObject.Destroy(rewards_ui_go);
                });
            }

            // Runs after GenerateUI has read the category, and runs even when the prefab had no
            // RewardsReceivedUI.
            Singleton<ReceivedRewardsManager>.Instance.Clear(OnboardingManager.rewardCategory);
        }
    }
}

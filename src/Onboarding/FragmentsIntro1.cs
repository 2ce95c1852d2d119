/*
 * Runs the first fragments onboarding step. When its state machine enters "Intro", it creates a
 * message whose OK button calls OnClickOk and parents that message to whichever rewards or
 * card-opening screen is up. It marks the step complete at once. OnClickOk closes those screens if
 * they are open and sends "Finish". Entering "Finished" removes the message, starts
 * "FragmentsIntro2" through the onboarding manager and destroys this object.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace Onboarding
{
    public class FragmentsIntro1 : OnboardingStep
    {
        public FragmentsIntro1() : base()
        {
        }

        /// <summary>
        /// Forwards e only when the current state has a transition for it, so the return value
        /// tells callers whether this step took the event.
        /// </summary>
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

        public void OnClickOk()
        {
            if (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive")
			{
				CardOpeningUI.Instance.SM.SendEvent("Deactivate");
			}
            // The rewards popup is destroyed only while card management is open. Its details are
            // closed first and "Quit" is sent last.
            if(CardManagement.Instance != null && CardManagement.Instance.IsOpen() && FrontEnd.Instance.activeRewardsReceivedUI != null)
            {
                CardManagement.Instance.OnCloseDetails();
                GameObject.Destroy(FrontEnd.Instance.activeRewardsReceivedUI.gameObject);
                CardManagement.Instance.SM.SendEvent("Quit");
            }

            SM.SendEvent("Finish");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                OnboardingMessageUI newMessage = CreateNextMessageUI(OnClickOk);

                // Picks the parent in priority order: the milestone rewards popup, then the
                // front-end rewards popup over card management, then an active card-opening
                // screen. If none apply, the message keeps the parent CreateNextMessageUI gave it.
                if (Pit.Instance != null && Pit.Instance.milestoneRewardsController != null && Pit.Instance.milestoneRewardsController.RewardsReceivedUI != null)
                {
                    newMessage.transform.SetParent(Pit.Instance.milestoneRewardsController.RewardsReceivedUI.transform, false);
                }
                else
                {
                    if(CardManagement.Instance != null && CardManagement.Instance.IsOpen() && FrontEnd.Instance.activeRewardsReceivedUI != null)
                    {
                        newMessage.transform.SetParent(FrontEnd.Instance.activeRewardsReceivedUI.transform, false);
                    }
                    else
                    {
                        if (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive")
                        {
                            newMessage.transform.SetParent(CardOpeningUI.Instance.transform, false);
                        }
                    }
                }

                // The step is reported complete on entering "Intro", before the player presses OK.
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();

                Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro2");

                GameObject.Destroy(this.gameObject);
            }
        }
    }
}

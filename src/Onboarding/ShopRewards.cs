/*
 * Shows messages during the shop, which it permits by returning true from AllowUIDuringShop, and
 * forwards events to its state machine. Entering Active replaces the current message with the next
 * one. Entering Finished clears the message, completes the step and destroys its object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
    public class ShopRewards : OnboardingStep
    {
        public ShopRewards()
        {
        }

        public override bool AllowUIDuringShop
        {
            get
            {
                return true;
            }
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

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Active")
            {
                DestroyUIElement();
                CreateNextMessageUI();
            }
            if (change.To == "Finished")
            {
                DestroyUIElement();
                OnboardingManager.Instance.CompleteStep(this);
                GameObject.Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            // Reports false for every event.
            return false;
        }
    }
}

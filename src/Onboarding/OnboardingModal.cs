/*
 * A step that shows a modal conversation or message when its ActivateEvent arrives, and completes
 * itself once its state machine reaches "Finished". SendEvent turns ActivateEvent into the
 * machine's "Activate" event and passes on any other event the machine has a transition for. Its
 * config adds activateEvent to the base step config.
 */
using UnityEngine;

namespace Onboarding
{
    public partial class OnboardingModal : OnboardingStep
{
        // The onboarding event that shows this modal.
        public string ActivateEvent;

        protected partial class OnboardingModalConfig : OnboardingStep.OnboardingStepConfig
        {
            public string activateEvent;
        }

        public OnboardingModal()
        {
        }

        /// <summary>
        /// The subclass config is created before base.GetConfig so the base fills its shared fields
        /// into it. The cast below relies on the base keeping this object.
        /// </summary>
        public override void GetConfig(ref ConfigBase o)
        {
            o = new OnboardingModalConfig();
            base.GetConfig(ref o);
            OnboardingModalConfig mConfig = o as OnboardingModalConfig;
            mConfig.activateEvent = ActivateEvent;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            OnboardingModalConfig mConfig = o as OnboardingModalConfig;
            ActivateEvent = mConfig.activateEvent;
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingModalConfig>(this);
            }
        }

        /// <summary>
        /// Returning true for a handled event makes the manager's SendEvent stop delivering that
        /// event to later steps.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (e == ActivateEvent)
            {
                SM.SendEvent("Activate");
                return true;
            }
            else if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void OnClickedOk()
        {
            SM.SendEvent("OK");
        }

        /// <summary>
        /// On "Active", the UI shows the next conversation, or else the next message; if there is
        /// neither, the machine is deactivated. Its OK button sends "OK". On "Finished", the UI is
        /// removed, the step is completed through the manager and then destroyed, and the manager's
        /// Update prunes it.
        /// </summary>
        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Active")
            {
                DestroyUIElement();
                if (HasNextConversation())
                {
                    CreateNextConversation(OnClickedOk);
                }
                else if (HasNextMessage())
                {
                    CreateNextMessageUI(OnClickedOk);
                }
                else
                {
                    SM.SendEvent("Deactivate");
                }
            }
            if (change.To == "Finished")
            {
                DestroyUIElement();
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// While this modal is in activeSteps, the manager's HasCompleted(ActivateEvent) returns
        /// false.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if (e == ActivateEvent)
            {
                return true;
            }

            return false;
        } 
}
}

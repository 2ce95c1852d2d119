/*
 * Waits for the player's first fame level and then rewrites the mentor text on the season fame
 * reward progress screen. Each frame, Update walks a chain of null checks to see whether such an
 * event screen is showing with a mentor text field. Only then does it swap in the first configured
 * message, complete the step and destroy itself. SendEvent ignores every event, and OnClickOk
 * completes and removes the step directly.
 */
using UnityEngine;
using static StateMachine;

namespace Onboarding
{
    public class FameIntro : OnboardingStep
    {
        public FameIntro()
        {
        }


        public override bool SendEvent(string e)
        {
            return false;
        }

        protected override void Update()
        {
            base.Update();

            // If any link in the chain is missing, nothing happens and the check runs again next
            // frame.
            if (Singleton<Session>.Instance.Player.FameLevel > 0)
            {
                if (Singleton<ProgressEvents>.Instance)
                {
                    if (Singleton<ProgressEvents>.Instance.CurrentEventUI)
                    {
                        ProgressEventUI eventUI =
                            Singleton<ProgressEvents>.Instance.CurrentEventUI
                                .GetComponent<ProgressEventUI>();
                        if (eventUI)
                        {
                            if (eventUI.ProgressEvent != null)
                            {
                                if (eventUI.ProgressEvent.type ==
                                    ProgressEvent.Types.SEASON_FAME_REWARD)
                                {
                                    if (eventUI.mentorText)
                                    {
                                        // Only the first entry of Messages is used, localised
                                        // before display.
                                        eventUI.mentorText.text = Messages[0]
                                            .BodyText.Localise();
                                        
                                        Singleton<OnboardingManager>
                                            .Instance.CompleteStep(this);
                                        GameObject.Destroy(this.gameObject);
                                    }
                                }
                            }                            
                        }
                    }
                }
            }
        }

        public void OnClickOk()
        {
            DestroyUIElement();
            Singleton<OnboardingManager>.Instance.CompleteStep(this);
            GameObject.Destroy(this.gameObject);
        }
    }
}

/*
 * Reacts when the dungeon screen opens for a sequence whose first dungeon is open on Elite. In
 * that case it switches to the Elite tab if needed and sends "Activate". Active shows the next
 * message, or sends "Deactivate" when none is left. Finished completes and destroys the step.
 * NeedsToComplete always returns false.
 */
using System.Linq;
using UnityEngine;

namespace Onboarding
{
    public class OnboardingElite : OnboardingStep
    {
        public override bool SendEvent(string e)
        {
            // First() takes the sequence's first dungeon, so only that dungeon's Elite status is
            // checked.
            if (e == "OpenDungeonScreen" && Singleton<FrontEnd>.Instance.DungeonSequence &&
                Singleton<DungeonManager>.Instance.IsDungeonOpen(Singleton<FrontEnd>.Instance.DungeonSequence.dungeons.First(), DungeonBase.EDungeonDifficulty.ELITE))
            {
                if (Singleton<DungeonFlow>.Instance.Difficulty != DungeonBase.EDungeonDifficulty.ELITE)
                {
                    Singleton<FrontEnd>.Instance.dungeonsUI.OpenDifficultyTab(DungeonBase.EDungeonDifficulty.ELITE);
                }
                
                // "Activate" is sent without checking HasTransition, and the event counts as
                // handled either way.
                SM.SendEvent("Activate");
                return true;
            }

            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
            	return true;
            }

            return false;
        }

        public void OnClickedOk()
        {
            SM.SendEvent("OK");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Active")
            {
                // The previous message is cleared first, so each activation shows just the next
                // message.
                DestroyUIElement();

                if (HasNextMessage())
                {
                    CreateNextMessageUI(OnClickedOk);   
                }
                else
                {
                    // With no messages left, the step deactivates instead of waiting for an OK.
                    SM.SendEvent("Deactivate");
                }
            }

            if (change.To == "Finished")
            {
                DestroyUIElement();

                Singleton<OnboardingManager>.Instance.CompleteStep (this);
                Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            return false;
        }
    }
}

/*
 * Onboarding step that guides the player to collect quest rewards. Intro pulses the missions
 * button and shows a next-message UI, QuestScreen removes both, QuestRewards shows the UI again,
 * and Finished cleans up and completes the step. The Campaign location stays disabled for as long
 * as the step exists.
 */
using UnityEngine;
using AdvancedInspector;

namespace Onboarding
{
	public class CollectQuestRewards : OnboardingStep, IDisableMapItems
	{
		public CollectQuestRewards()
		{
		}

		// send event to state machine
		public override bool SendEvent (string e) {
			// The Map event disables the mail box and card management buttons before it is
			// forwarded, even when the state machine has no transition for it.
			if (e == "Map")
			{
				DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
				DisableButton(Singleton<FrontEnd>.Instance.cardManagementButton);
			}

			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			} else {
				return false;
			}
		}

		public bool IsDisabled (FrontEnd.MapLocation location) {
			// Campaign is disabled in every state of this step.
			if (location == FrontEnd.MapLocation.Campaign) {
				return true;
			} else {
				return false;
			}
		}

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Intro")
			{
				AddPulse(Singleton<FrontEnd>.Instance.missionsSideButton);
				CreateNextMessageUI();
			}
			else if (change.To == "QuestScreen")
			{
				RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);
				DestroyUIElement();
			}
			else if (change.To == "QuestRewards")
			{
				CreateNextMessageUI();
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}
	}
}

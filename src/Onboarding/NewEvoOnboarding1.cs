/*
 * Runs an onboarding step that passes events to its state machine but holds back "Map" and
 * "CloseQuestScreen" while the Apothecary is unavailable or the daily login calendar may appear.
 * Entering Intro arms the rewards button to deactivate the step. Finished completes the step,
 * shows rewards and destroys the object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class NewEvoOnboarding1 : OnboardingStep
	{
		public override bool SendEvent(string e)
		{
			// True when the calendar can show now, or when the player has not finished the
			// onboarding step the calendar requires.
			bool dailyLoginLoginCalendarIsVisible = DailyLogin.Instance && (DailyLogin.Instance.CanShowDailyLoginCalendar() || !Session.Instance.Player.HasCompletedOnboardingStep(DailyLogin.Instance.onboardingStepRequirement));
			if (e == "Map" || e == "CloseQuestScreen")
			{
				if (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || dailyLoginLoginCalendarIsVisible)
				{
					return false;
				}
			}
			if (this.SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Intro")
			{
				this.DestroyUIElement();
				if (EvoOnboardingUI.Instance)
				{
					EvoOnboardingUI.Instance.SM.SendEvent("Activate");
					// Old listeners are cleared first, so one click sends exactly one Deactivate.
					EvoOnboardingUI.Instance.collectRewardsButton.onClick.RemoveAllListeners();
					EvoOnboardingUI.Instance.collectRewardsButton.onClick.AddListener(delegate()
					{
						this.SM.SendEvent("Deactivate");
					});
				}
			}
			else if (change.To == "Finished")
			{
				this.DestroyUIElement();
				OnboardingManager.Instance.CompleteStep(this, delegate
				{
					EvoOnboardingUI.Instance.ShowRewards("EvoSecondStep");
				});
				UnityEngine.Object.Destroy(this.gameObject);
			}
		}
	}
}

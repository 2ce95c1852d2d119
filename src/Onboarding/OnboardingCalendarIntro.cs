/*
 * Runs an onboarding step that, on entering Active, shows the onboarding login calendar with
 * dismiss buttons wired to OnClickedOk. That handler sends OK to the calendar and deactivates the
 * step. Finished completes the step and destroys its object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class OnboardingCalendarIntro : OnboardingStep
	{
		public override bool SendEvent(string e)
		{
			if (this.SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public void OnClickedOk()
		{
			DailyLoginUI.Instance.SM.SendEvent("OK");
			this.SM.SendEvent("Deactivate");
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Active")
			{
				this.DestroyUIElement();
				if (DailyLoginUI.Instance)
				{
					DailyLogin.Instance.ShowOnboardingLoginCalendar();
					DailyLoginUI.Instance.SetupOnboardingDismissButtons(new Action(OnClickedOk));
				}
			}
			else if (change.To == "Finished")
			{
				this.DestroyUIElement();
				OnboardingManager.Instance.CompleteStep(this, null);
				UnityEngine.Object.Destroy(this.gameObject);
			}
		}

		/// <summary>
		/// Only "ShowCalendarLoginTease" requires this step to complete; any other event returns
		/// false.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "ShowCalendarLoginTease")
			{
				return true;
			}
			return false;
		}
	}
}

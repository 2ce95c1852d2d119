using UnityEngine;
using AdvancedInspector;

namespace Onboarding
{
	public class CardUpgradeWarnings : OnboardingStep
	{
		public CardUpgradeWarnings()
		{
		}

		// send event to state machine
		public override bool SendEvent (string e) {
			// Accepts no events, so every event is reported as unhandled.
			return false;
		}
	}
}

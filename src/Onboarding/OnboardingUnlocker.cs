using UnityEngine;
using AdvancedInspector;

namespace Onboarding
{	
	[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
	public partial class OnboardingUnlocker : MonoBehaviour 
	{
		// The step unlocked, by name, when Add is called.
		public OnboardingStep Step;

		public void Add()
		{
			// Destroy removes only this component, not its GameObject, so the unlock runs at most
			// once.
			Singleton<OnboardingManager>.Instance.UnlockStep(Step.name);
			Destroy (this);
		}
	}
}

/*
 * Completes and destroys itself on Start, and handles no events.
 */
namespace Onboarding
{
	public class InstantCompleteStep : OnboardingStep
	{
		void Start()
		{
			OnboardingManager.Instance.CompleteStep(this, null);
			Destroy(this.gameObject);
		}
		public override bool SendEvent(string e)
		{
			return false;
		}
	}
}

/*
 * A step that, when an event equal to Identifier arrives, completes itself through the manager
 * (which gives its rewards) and then destroys its object. Its config adds identifier to the base
 * step config.
 */
using UnityEngine;


namespace Onboarding
{
	public partial class OnboardingReward : OnboardingStep
    {
        // The onboarding event this step answers to.
        public string Identifier;

		protected partial class OnboardingRewardConfig : OnboardingStep.OnboardingStepConfig
        {
            public string identifier;
        }

        public OnboardingReward()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            o = new OnboardingRewardConfig();
            base.GetConfig(ref o);
            OnboardingRewardConfig rConfig = o as OnboardingRewardConfig;
            rConfig.identifier = Identifier;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            OnboardingRewardConfig rConfig = o as OnboardingRewardConfig;
            Identifier = rConfig.identifier;
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingRewardConfig>(this);
            }
        }

        /// <summary>
        /// Returns false even after completing, so the manager's SendEvent keeps delivering the
        /// event to later steps and does not count it as handled. The destroyed object is later
        /// removed from activeSteps by the manager's Update.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (e == Identifier)
            {
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
            return false;
        }
    }
}

/*
 * Introduces one dungeon sequence. The sequence is saved in config as its Id and loaded back from
 * that Id. When OnOpenDungeonSequence reports the same sequence, the next conversation is shown,
 * and its OK completes and destroys the step. SendEvent always returns false, so generic events
 * never drive it.
 */
using UnityEngine;

namespace Onboarding
{
	public class OnboardingDungeonIntro : OnboardingStep
	{
		// The dungeon sequence this step introduces.
		public DungeonSequence dungeonSequence;

		public override void GetConfig(ref ConfigBase o)
		{
			// The subclass config replaces o before base.GetConfig fills the shared fields, so the
			// cast below always succeeds.
			o = new OnboardingDungeonIntroConfig();
			
			base.GetConfig(ref o);
			
			OnboardingDungeonIntroConfig config = o as OnboardingDungeonIntroConfig;
			config.dungeonSequence = dungeonSequence.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			
			OnboardingDungeonIntroConfig config = o as OnboardingDungeonIntroConfig;
			dungeonSequence = ConfigBase.Load<DungeonSequence> (config.dungeonSequence);
		}
		
		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<OnboardingDungeonIntroConfig>(this, false);
			}
		}

		public override bool SendEvent(string e)
		{
			return false;
		}

		public void OnOpenDungeonSequence(DungeonSequence ds)
		{
			// Sequences are compared by Id; any other sequence is ignored.
			if (ds.Id == dungeonSequence.Id)
			{
				CreateNextConversation(OnClickedOk);
			}
		}

		public void OnClickedOk()
		{
			Singleton<OnboardingManager>.Instance.CompleteStep (this);
			Destroy (gameObject);
		}
		
		protected class OnboardingDungeonIntroConfig : OnboardingStepConfig
		{
			public string dungeonSequence;
		}
	}
}

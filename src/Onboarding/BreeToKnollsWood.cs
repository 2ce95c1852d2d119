/*
 * An onboarding step that waits for the player to leave the prologue chapter. It forwards
 * onboarding events to its own state machine, and it finishes by completing itself with the
 * onboarding manager and destroying its game object. The step can end in two ways: when a Map
 * event arrives after the chapter has moved on, or when its state machine reaches Finished. Its
 * config stores the chapter only by id, so GetConfig and LoadConfig round-trip the chapter
 * reference through that string.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class BreeToKnollsWood : OnboardingStep, IDisableMapItems
	{
		// The step completes once the quest chapter has moved past this one.
		public Chapter prologueChapter;

		protected class BreeToKnollsWoodConfig : OnboardingStepConfig
		{
			public string prologueChapterId;
		}
		/// <summary>
		/// The base call fills the shared step fields into the derived config created just before
		/// it, which is why the cast to BreeToKnollsWoodConfig holds; prologueChapter must already
		/// be assigned for its Id to be read.
		/// </summary>
		public override void GetConfig (ref ConfigBase o)
		{
			o = new BreeToKnollsWoodConfig ();
			base.GetConfig (ref o);
			BreeToKnollsWoodConfig pbc = (BreeToKnollsWoodConfig)o;
			pbc.prologueChapterId = prologueChapter.Id;
		}

		public override void LoadConfig (object o)
		{
			base.LoadConfig (o);
			BreeToKnollsWoodConfig pbc = o as BreeToKnollsWoodConfig;
			prologueChapter = Load<Chapter> (pbc.prologueChapterId);
		}

		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
				ConfigPatchManager.Instance.ApplyConfigPatches<BreeToKnollsWoodConfig> (this);
		}

		/// <summary>
		/// This step blocks no map location while it runs.
		/// </summary>
		public bool IsDisabled (FrontEnd.MapLocation location)
		{
			return false;
		}

		public override bool SendEvent (string e)
		{
			// A Map event completes the step at once when the current chapter differs from the
			// prologue chapter; a null current chapter skips this check.
			if (e == "Map" && QuestManager.Instance.CurrentChapter && QuestManager.Instance.CurrentChapter.Id != prologueChapter.Id) {
				OnboardingManager.Instance.CompleteStep (this);
				Destroy (gameObject);
			}
			// when in rating mode, Send AllowRatingPrompt so we don't skip past this
			if (SM.CurrentState != "Inactive" && e == "AllowRatingPrompt")
				return true;
			// Events the state machine has a transition for are forwarded and reported as handled;
			// any other event returns false.
			if (SM.HasTransition (e)) {
				SM.SendEvent (e);
				return true;
			}
			return false;
		}

		public void OnClickOk ()
		{
			SM.SendEvent ("OK");
		}

		protected override void Update ()
		{
			base.Update ();
		}

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange (change);
			// The rating prompt is offered only if the chapter has already moved past the
			// prologue, but the step completes and is destroyed either way.
			if (change.To == "Finished") {
				if (QuestManager.Instance.CurrentChapter && QuestManager.Instance.CurrentChapter.Id != prologueChapter.Id) {
					OnboardingManager.Instance.ImmediatePromptForRatingIfAppropriate ();
				}
				OnboardingManager.Instance.CompleteStep (this);
				Destroy (gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}

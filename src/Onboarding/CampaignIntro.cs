/*
 * Onboarding step that points the player first to the campaign location on the world map, and then
 * to the first open dungeon sequence on the campaign map. It does this with a god-ray object and
 * UIPulse components, reacting to state names from the step's state machine. Its config stores the
 * completing quest by Id and looks the quest up again on load. The step completes either when that
 * quest appears in the completed list, which Update checks each frame, or when the state machine
 * enters Finished. Both paths complete the step through OnboardingManager and destroy this
 * GameObject. While the state machine is Inactive, the campaign map location is reported as
 * disabled.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;
using System;

namespace Onboarding
{
	public class CampaignIntro : OnboardingStep, IDisableMapItems
	{
		// The quest whose completion also completes this step.
		public Quest QuestCompletesStep;
		public GameObject GodRayPrefab;
		/// <summary>
		/// Created the first time WorldMap is entered, reused by later state changes, and destroyed
		/// on Finished or in ClearMapHighlights.
		/// </summary>
		private GameObject GodRay;

		public CampaignIntro()
		{
		}

		protected class CampaignIntroConfig : OnboardingStep.OnboardingStepConfig
		{
			public CampaignIntroConfig ():base(){}
			public string questCompletesStep;
		}

		/// <summary>
		/// The derived config is created before calling base, so the base fills its shared fields
		/// on the same object. The quest is stored as its Id.
		/// </summary>
		public override void GetConfig(ref ConfigBase o)
		{
			o = new CampaignIntroConfig();		
			base.GetConfig(ref o);
			var config = o as CampaignIntroConfig;
			config.questCompletesStep = QuestCompletesStep.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			var config = o as CampaignIntroConfig;
			// Looks up the quest in ConfigResourceManager using the Id saved by GetConfig.
			QuestCompletesStep = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(config.questCompletesStep);
		}

		public override void ApplyConfigPatches()
		{
			// Patches are applied only when a ConfigPatchManager instance exists.
			if (ConfigPatchManager.Instance != null)
			{
				ConfigPatchManager.Instance.ApplyConfigPatches<CampaignIntroConfig>(this);
			}
		}

		// send event to state machine
		public override bool SendEvent (string e) {
			// Returns whether the state machine had a transition for the event; events without one
			// are dropped.
			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			} else {
				return false;
			}
		}

		public bool IsDisabled (FrontEnd.MapLocation location) {
			// Only the Campaign location is affected, and only while the state machine is in
			// Inactive.
			if (location == FrontEnd.MapLocation.Campaign) {
				if (SM.CurrentState == "Inactive") {
					return true;
				} else {
					return false;
				}
			} else {
				return false;
			}
		}

		void OnClickOk()
		{
			SM.SendEvent("OK");
		}

		/// <summary>
		/// Destroys the god ray and UI element, then removes pulses from the campaign location and
		/// from the location of OpenDungeonSequences[0]. A location that is not found gives a null
		/// pulse, which is skipped.
		/// </summary>
		private void ClearMapHighlights()
		{
			if (GodRay) Destroy(GodRay);
			DestroyUIElement();
			MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
			UIPulse pulse = mapLocation ? mapLocation.gameObject.GetComponent<UIPulse>() : null;
			if (pulse != null) pulse.Remove();
			DungeonSequenceLocation dungeonSequenceLocation = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && Singleton<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));
			pulse = dungeonSequenceLocation ? dungeonSequenceLocation.gameObject.GetComponent<UIPulse>() : null;
			if (pulse != null) pulse.Remove();
		}

		protected override void Update () {
			base.Update();
			if (Singleton<QuestManager>.Instance.CompletedQuests.Contains(QuestCompletesStep.Id))
			{
				// Highlights are cleared only in the two map states, because those are the states
				// whose transitions add the ray and pulses.
				if (SM.CurrentState == "WorldMap" || SM.CurrentState == "CampaignMap") ClearMapHighlights();
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "WorldMap")
			{
				// On the world map, the missions button is disabled and loses its pulse, and every
				// location other than the campaign one plays the Disappear trigger.
				DisableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);


				// find the dungeon sequence location linked to the first open dungeon sequence
				DungeonSequenceLocation dungeonSequenceLocation = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && Singleton<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));
				MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
				foreach (var item in Singleton<WorldMap>.Instance.mapLocations)
					if (item != mapLocation)
						item.SetTrigger("Disappear");

				if (mapLocation)
				{
					// The ray is created 9 units above the campaign location, drops onto it over 1
					// second, scales to 1, and the pulse moves there from the dungeon sequence
					// location.
					if (GodRay == null)
					{
						GodRay = Instantiate(GodRayPrefab);
						GodRay.transform.position = mapLocation.transform.position + new Vector3(0, 9, 0);
					}
					iTween.MoveTo(GodRay, iTween.Hash ( "position", mapLocation.transform.position,
						"islocal", false,
						"easetype", iTween.EaseType.easeOutQuad,
						"time", 1.0f));
					iTween.ScaleTo(GodRay, new Vector3(1, 1, 1), 1);

					// pulse on our location
					UIPulse pulse = mapLocation.gameObject.GetComponent<UIPulse>();
					if (pulse == null) pulse = mapLocation.gameObject.AddComponent<UIPulse>();

					// remove pulse from the other
					pulse = dungeonSequenceLocation ? dungeonSequenceLocation.gameObject.GetComponent<UIPulse>() : null;
					if (pulse != null) pulse.Remove();
				}
			}

			if (change.To == "CampaignMap")
			{
				DungeonSequenceLocation dungeonSequenceLocation = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && Singleton<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));
				MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
				// On the campaign map, the ray moves to the dungeon sequence location and narrows
				// to 0.5 on x and z, and the pulse moves from the campaign location to that
				// sequence.
				if (GodRay && dungeonSequenceLocation)
				{
					iTween.MoveTo(GodRay, iTween.Hash ( "position", dungeonSequenceLocation.transform.position,
						"islocal", false,
						"easetype", iTween.EaseType.easeOutQuad,
						"time", 1.0f));

					// when we go back to the campaign map we only want a thin beam
					iTween.ScaleTo(GodRay, new Vector3(0.5f, 1, 0.5f), 1);
				}

				// pulse on our location
				UIPulse pulse = dungeonSequenceLocation ? dungeonSequenceLocation.gameObject.GetComponent<UIPulse>() : null;
				if (pulse == null && dungeonSequenceLocation) pulse = dungeonSequenceLocation.gameObject.AddComponent<UIPulse>();
				// remove from current location
				pulse = mapLocation.gameObject.GetComponent<UIPulse>();
				if (pulse != null) pulse.Remove();
			}

			if (change.To == "Finished")
			{	
				// remove pulse
				var dungeonSequenceLocation = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && Singleton<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));
				var pulse = dungeonSequenceLocation ? dungeonSequenceLocation.gameObject.GetComponent<UIPulse>() : null;
				if (pulse != null) pulse.Remove();

				DestroyUIElement();
				if (GodRay)
				{
					// The ray rises 9 units over 0.5 seconds and is destroyed after 1 second, so
					// the move can finish first.
					iTween.MoveTo(GodRay, iTween.Hash ( "position", GodRay.transform.position + new Vector3(0, 9, 0),
						"islocal", false,
						"easetype", iTween.EaseType.easeInQuad,
						"time", 0.5f));
					Destroy(GodRay, 1);
				}
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}
	}
}

/*
 * Runs a bounty-board onboarding sequence by reacting to each state the state machine enters: it
 * shows conversations, highlights the bounty map location with a pulse and a falling light, opens
 * the board with its exits switched off, and restores the camera and UI at the end. The sequence
 * advances through events sent back to the machine. "OK" is sent after conversation choice 1 or 2,
 * or once the bounty pull has opened the board. "BountyCardClicked" comes from a listener placed
 * on the first bounty card. Camera movement stays locked from "PulseBountyBoard" until "Finished".
 */
using UnityEngine;
using UnityEngine.UI;
using StateMachine;
using Onboarding;

namespace Onboarding {
	public class BountyIntro : OnboardingStep, IDisableMapItems {
		public override void OnStateMachineStateChange( StateChange change ){
			base.OnStateMachineStateChange( change );
			
			switch ( change.To ){
			case "BountyBoardIntro":
				// Only choices 1 and 2 advance; any other index leaves the machine in this state.
				CreateNextConversation(null, delegate(int i){
					if (i == 1 || 2 == i) {
						SM.SendEvent("OK");
					}
				});
				break;
			case "PulseBountyBoard":
				// Show bounty board.
				PathedMapLocation bountyLocation = WorldMap.Instance.tavernSubLocations.Find (x => x.location == FrontEnd.MapLocation.Bounty);
				if (bountyLocation) {
				    // Initialize the god light
				    if (GodRay == null) {
				      // The light starts 9 units above the location, so the MoveTo below drops it
				      // onto the location over one second.
				      GodRay = Instantiate(GodRayPrefab);
				      GodRay.transform.position = bountyLocation.transform.position + new Vector3(0f, 9f, 0f);
				    }
					// move the god light
					iTween.MoveTo(GodRay, iTween.Hash( "position", bountyLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f ) );
					AddPulse( bountyLocation.gameObject );
				}
				WorldMap.Instance.TouchCamera.DisableMovement = true;
				break;
			case "OpenBountyBoard":
				PathedMapLocation taskBoardLocation = WorldMap.Instance.tavernSubLocations.Find (x => x.location == FrontEnd.MapLocation.Bounty);
				if (taskBoardLocation) {
					// The board opens and "OK" is sent only inside the pull callback; if the
					// bounty location is missing, this state never advances on its own.
					BountyManager.Instance.Pull(()=>{
						BountiesUI.Instance.Open();
						SM.SendEvent("OK");
					} );
				}
				if (BountiesUI.Instance != null) {
					// These stay off until "Finished" turns them back on.
					BountiesUI.Instance.BackButton.gameObject.SetActive(false);
					BountiesUI.Instance.DimmerButton.interactable = false;
				}
				break;
			case "PulseBountyCard":
				if (LetterBox.Instance) {
					LetterBox.Instance.TurnOn(false);
				}
				PathedMapLocation taskBoardLocation2 = WorldMap.Instance.tavernSubLocations.Find (x => x.location == FrontEnd.MapLocation.Bounty);
				if (taskBoardLocation2) {
					RemovePulse(taskBoardLocation2.gameObject);
					// tween closed the god ray
					if (GodRay) {
						// The light rises 9 units in 0.5 s and is destroyed after 1 s, once the
						// tween has ended.
						iTween.MoveTo(GodRay, iTween.Hash( "position", GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", .5f ) );
						Destroy(GodRay, 1);
					}
				}
				CreateNextConversation(null, null);
				GameObject bountyButton = BountiesUI.Instance.GetFirstBountyCard();
				// The first card may be absent, so the button lookup is guarded against null.
				Button unityButton = bountyButton == null ? null : bountyButton.GetComponent<Button>();
				if (unityButton) {
					unityButton.onClick.AddListener(HandleBountyButtonClicked);
				}
				// The pulse is added only when at least one bounty is available.
				if (BountyManager.Instance.AvailableBounties.Count > 0) {
					AddPulse(BountiesUI.Instance.GetFirstBountyCard() );
				}
				break;
			case "Team":
				CreateNextConversation(null, null);
				break;
			case "TheJoke":
				Singleton<OnboardingManager>.Instance.CompleteStep( this, null );
				CreateNextConversation(null, null);
				break;
			case "Finished":
				WorldMap.Instance.TouchCamera.DisableMovement = false;
				FrontEnd.Instance.teamOrderWindow.ClearPartyRestriction ();
				if(BountiesUI.Instance != null) {
					BountiesUI.Instance.BackButton.gameObject.SetActive (true);
					BountiesUI.Instance.DimmerButton.interactable = true;
				}
				DestroyUIElement();
				// Unity defers Destroy until the end of the frame, so the BountiesUI calls below
				// still run.
				Destroy( this.gameObject );
				BountiesUI.Instance.ClearUI ();
				BountiesUI.Instance.Back ();
				break;
			}
		}

		/// <summary>
		/// The listener removes itself after the first click. It also restricts the team to the
		/// onboarding archetype, and "Finished" clears that restriction.
		/// </summary>
		private void HandleBountyButtonClicked() {
			SM.SendEvent ("BountyCardClicked");
			FrontEnd.Instance.teamOrderWindow.SetPartyRestriction (Quest.PartyRequirement.SpecificArchetype, BountyManager.Instance.BountyOnboardingArchetype);

			GameObject bountyButton = BountiesUI.Instance.GetFirstBountyCard();
			Button unityButton = bountyButton.GetComponent<Button>();
			if (unityButton) {
				unityButton.onClick.RemoveListener(HandleBountyButtonClicked);
			}
		}
		public bool IsDisabled(FrontEnd.MapLocation location) {
			// This step disables no map location.
			return false;
		}
		public override bool SendEvent( string eventName ) {
			// The return value reports whether the current state accepted the event.
			if ( SM.HasTransition(eventName) ) {
				SM.SendEvent( eventName );
				return true;
			}
			return false;
		}
		public override bool NeedsToComplete( string stepName ) {			
			return (stepName == "BountyOnboarding");
		}			        	
	}
}

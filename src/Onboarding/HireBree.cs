/*
 * Drives the tavern hiring tutorial as a chain of state-machine states. While the step is
 * Inactive, the Tavern map location is disabled and Update steers the player toward the tavern
 * objective once they have fame. Each Pulse state drops a light beam onto its target and pulses
 * it, and the matching Intro state lifts the beam away; the shared GodRay field carries the beam
 * between the two. Conversations, a timer or direct calls send OK to move the chain on. Outside
 * Inactive, the tavern hero list is limited to ForcedArchetype, and Finished restores the tavern
 * UI and reports completion.
 */
namespace Onboarding
{
	using UnityEngine;

	public class HireBree : OnboardingStep, IDisableMapItems, IOverrideTavernHeroes
	{
		// The only hero the tavern offers during this step.
		public Archetype ForcedArchetype;
		public Quest hireBreeQuest;
		/// <summary>
		/// Instantiated into GodRay on entry to a Pulse state when no beam exists yet.
		/// </summary>
		public GameObject GodRayPrefab;
		/// <summary>
		/// Shared by the tavern and hero-hire spotlights; the null checks reuse a live beam instead
		/// of creating a second one.
		/// </summary>
		private GameObject GodRay;

		protected class HireBreeConfig : OnboardingStepConfig
		{
			public string forcedArchetype;
			public string hireBreeQuestId;
		}

		/// <summary>
		/// The subclass config must exist before base.GetConfig runs, so the base fills its shared
		/// fields into this instance; the step's own references are then stored as IDs.
		/// </summary>
		public override void GetConfig(ref ConfigBase o)
		{
			o = new HireBreeConfig();
			base.GetConfig(ref o);

			var config = o as HireBreeConfig;
			config.forcedArchetype = this.ForcedArchetype.Id;
			config.hireBreeQuestId = this.hireBreeQuest.Id;
		}

		/// <summary>
		/// Expects o to be a HireBreeConfig; the archetype is resolved through the resource
		/// manager, while the quest goes through ConfigBase.Load.
		/// </summary>
		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);

			var config = o as HireBreeConfig;
			this.ForcedArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(config.forcedArchetype);
			this.hireBreeQuest = ConfigBase.Load<Quest>(config.hireBreeQuestId);
		}

		/// <summary>
		/// Patching is skipped when no patch manager exists.
		/// </summary>
		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HireBreeConfig>(this, false);
			}
		}

		/// <summary>
		/// Returns true only when the current state has a transition for the event.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (this.SM.HasTransition(e))
			{
				this.SM.SendEvent(e);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Every other location stays enabled in any state.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if(location == FrontEnd.MapLocation.Tavern)
			{
				if(this.SM.CurrentState == "Inactive")
				{
					return true;
				}
				return false;
			}
			return false;
		}

		// IOverrideTavernHeroes
		public Archetype GetAllowedArchetype(bool hiring)
		{
			return this.ForcedArchetype;
		}

		/// <summary>
		/// The hiring flag is ignored, so both kinds of query are restricted.
		/// </summary>
		public bool RestrictTavernHeroes(bool hiring)
		{ 
			return this.SM.CurrentState != "Inactive";
		}

		/// <summary>
		/// Common advance path used by the timer, conversation callbacks and ShowTavern.
		/// </summary>
		public void OnClickOk()
		{
			SM.SendEvent("OK");
		}

		protected override void Update()
		{
			base.Update();
			// Checked first: if the player already owns the forced archetype, BreeInParty is tried
			// every frame while Inactive, and the tavern prompt below is not reached.
			if (this.SM.CurrentState == "Inactive" && Session.Instance.Player.HasArchetype(ForcedArchetype))
			{
				SendEvent("BreeInParty");
			}
			else if( this.SM.CurrentState == "Inactive" && FrontEnd.Instance && Session.Instance.Player.FameLevel > 0 )
			{
				// An open quest list is backed out of first; the tavern objective is sent only
				// when the quest UI state reads Inactive.
				if ( QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "QuestList" )
				{
					QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
				}
				
				if ( QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" )
				{
					OnboardingManager.Instance.SendEvent("ObjectiveOpenTavernScreen");
				}
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if(change.To == "PulseTavern")
			{
				if(LetterBox.Instance)
				{
					LetterBox.Instance.TurnOn(false);
					// With no tavern location, the beam and pulse are skipped, but the camera
					// still locks and the timer still advances.
					MapLocation tavernLocation = WorldMap.Instance.mapLocations.Find(delegate(MapLocation x) { return x.location == FrontEnd.MapLocation.Tavern; });
					if(tavernLocation)
					{
						if(GodRay == null)
						{
							GodRay = (GameObject)GameObject.Instantiate(GodRayPrefab);
							// The beam starts 9 units above the target and drops onto it in 1 s; a
							// tavern at (10,0,5) gives a start of (10,9,5).
							GodRay.transform.position = tavernLocation.transform.position + new Vector3(0f,9f,0f);
						}
					    iTween.MoveTo(GodRay, iTween.Hash("position", tavernLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
						AddPulse(tavernLocation.gameObject);
					}
					WorldMap.Instance.TouchCamera.DisableMovement  = true;
					
					// Advances 1.5 s later, after the 1 s drop has ended.
					Invoke("OnClickOk", 1.5f);
				}
			}
			else if(change.To == "Intro")
			{
				// OK is sent when the conversation ends, and the letterbox stays on.
				CreateNextConversation(() => OnClickOk()).LeaveLetterboxed = true;
				MapLocation tavernLocation = WorldMap.Instance.mapLocations.Find(delegate(MapLocation x) { return x.location == FrontEnd.MapLocation.Tavern; });
				RemovePulse(tavernLocation.gameObject);
				if(GodRay)
				{
					// Reverses the drop by rising 9 units in 0.5 s; the beam is destroyed after 1
					// s, once the rise is over.
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f,9f,0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					Destroy(GodRay, 1f);
				}
				
				WorldMap.Instance.TouchCamera.DisableMovement  = true;
				WorldMap.Instance.TouchCamera.ApplyOverride("MapZoomIn", tavernLocation.gameObject, iTween.EaseType.easeOutCubic);
			}
			else if(change.To == "ShowTavern")
			{
				MapLocation tavernLocation = WorldMap.Instance.mapLocations.Find(delegate(MapLocation x) { return x.location == FrontEnd.MapLocation.Tavern; });
				// Opens the tavern as if clicked, then advances at once without waiting for input.
				tavernLocation.OnClickFromCode(true);
				
				OnClickOk();
			}
			
			// The hero-hire states repeat the tavern sequence on the HeroHire sub-location.
			if(change.To == "PulseHeroHire")
			{
				if(LetterBox.Instance)
				{
					LetterBox.Instance.TurnOn(false);
					PathedMapLocation heroHireLocation = WorldMap.Instance.tavernSubLocations.Find(delegate(PathedMapLocation x) { return x.location == FrontEnd.MapLocation.HeroHire; });
					if(heroHireLocation)
					{
						if(GodRay == null)
						{
							GodRay = (GameObject)GameObject.Instantiate(GodRayPrefab);
							GodRay.transform.position = heroHireLocation.transform.position + new Vector3(0f,9f,0f);
						}
					    iTween.MoveTo(GodRay, iTween.Hash("position", heroHireLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
						AddPulse(heroHireLocation.gameObject);
					}
					WorldMap.Instance.TouchCamera.DisableMovement  = true;
					// Unlike PulseTavern, this state advances when the conversation ends rather
					// than on a timer.
					CreateNextConversation(() => SM.SendEvent("OK")).LeaveLetterboxed = true;
				}
			}
			else if(change.To == "IntroHeroHire")
			{
				PathedMapLocation heroHireLocation = WorldMap.Instance.tavernSubLocations.Find(delegate(PathedMapLocation x) { return x.location == FrontEnd.MapLocation.HeroHire; });
				RemovePulse(heroHireLocation.gameObject);
				if(GodRay)
				{
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f,9f,0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					Destroy(GodRay, 1f);
				}
				
				WorldMap.Instance.TouchCamera.DisableMovement  = true;
				SM.SendEvent("OK");
			}
			else if(change.To == "ShowHeroHire")
			{            
				CreateNextConversation();
				
				PathedMapLocation heroHireLocation = WorldMap.Instance.tavernSubLocations.Find(delegate(PathedMapLocation x) { return x.location == FrontEnd.MapLocation.HeroHire; });
			    heroHireLocation.OnClickFromCode(true);
				
				// Camera movement returns here, while the back button, dimmer and hero board stay
				// hidden until Finished restores them.
				WorldMap.Instance.TouchCamera.DisableMovement = false;
				
			    if (TavernUI.Instance != null)
			    {
			        TavernUI.Instance.backButton.gameObject.SetActive(false);
					TavernUI.Instance.dimmerButton.interactable = false;
			        TavernUI.Instance.heroBoard.SetActive(false);
			    }
                
			    var trainArchetypeDialog = TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>();
			    if (trainArchetypeDialog != null)
			    {
			        // The train button is pulsed only if the dialog is already among the tavern
			        // content's children.
			        AddPulse(trainArchetypeDialog.trainButton.gameObject);
			    }
			}
			else if(change.To == "Finished")
			{
				if (TavernUI.Instance != null)
				{
					TavernUI.Instance.backButton.gameObject.SetActive(true);
					TavernUI.Instance.dimmerButton.interactable = true;
					TavernUI.Instance.heroBoard.SetActive(true);
				}
				
				// Unity defers Destroy to the end of the frame, so the calls after it still run.
				OnboardingManager.Instance.CompleteStep(this, null);
				
				DestroyUIElement();
				Destroy(this.gameObject);
				
				if(WorldMap.Instance != null)
				{
					WorldMap.Instance.TouchCamera.DisableMovement = false;
				}
				
				TavernUI.Instance.SM.SendEvent("Back");
				CreateNextConversation();
			}
		}

		/// <summary>
		/// Claims CanShowQuestScreen and InteractWithMap in any state past Inactive; every other
		/// event, and any event while Inactive, returns false.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if(e == "CanShowQuestScreen" && SM.CurrentState != "Inactive")
			{
				return true;
			}
			if(SM.CurrentState != "Inactive" && e == "InteractWithMap")
			{
				return true;
			}
			return false;
		}
	}
}

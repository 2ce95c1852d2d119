/*
 * Plays the first world-map introduction. Entering PreIntro darkens the sun, hides every map and
 * dungeon location, and locks the touch camera. When a campaign location exists, it also flies the
 * camera from the clouds to that location and schedules the building reveal and an automatic "OK".
 * While the state stays PreIntro, Update eases the sun back up. Later states show a conversation
 * and pulse the missions button. Finished clears the UI, reports completion to OnboardingManager
 * and destroys the object.
 */
using UnityEngine;
using System.Collections;

namespace Onboarding
{
    public class MapIntro : OnboardingStep
    {
        // The world map's sun, faded in from dark to its own intensity during the intro.
        private Light SunLight;
        private float SunIntensity;

        public override bool SendEvent(string e)
        {
            // Returning false here leaves the state machine untouched, so the "Map" event is
            // swallowed without effect.
            if (e == "Map" && Singleton<OnboardingManager>.Instance.GetStep<ElementalFirstDungeon>() != null)
            {
                // don't actually trigger it if the user hasn't done the Elemental step yet
                return false;
            }
            
            // These side buttons are disabled whenever "Map" gets past the gate, even if the
            // current state has no "Map" transition.
            if (e == "Map")
            {
                DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
                DisableButton(Singleton<FrontEnd>.Instance.cardManagementButton);
            }

            // Events are forwarded only when the current state can take them; the return value
            // reports whether it was forwarded.
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }

            return false;
        }

        void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        void ShowBuildings()
        {
            StartCoroutine(RevealMap());
        }

        /// <summary>
        /// Fires each location's Appear trigger 0.1 s apart, so ten locations take about one second
        /// to finish appearing.
        /// </summary>
        IEnumerator RevealMap()
        {
            foreach (MapLocation l in Singleton<WorldMap>.Instance.mapLocations)
            {
                l.SetTrigger("Appear");
                yield return new WaitForSeconds(0.1f);
            }
        }

        protected override void Update()
        {
            base.Update();
        
            // Lerp with t = deltaTime * 2 closes a fixed share of the remaining gap each frame,
            // about 3% at 60 fps, so the sun eases in without ever jumping. This code stops
            // adjusting the intensity once the state leaves PreIntro.
            if (SM.CurrentState == "PreIntro")
            {
                if (SunLight)
                    SunLight.intensity = Mathf.Lerp(SunLight.intensity, SunIntensity, Time.deltaTime * 2f);
            }
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "PreIntro")
            {
                SunLight = Singleton<WorldMap>.Instance.Sun.GetComponentInChildren<Light>();
                
                // The sun may have no Light child, in which case no fade happens.
                if (SunLight)
                {
                    // The original intensity is saved before zeroing it, since Update fades back
                    // toward this value.
                    SunIntensity = SunLight.intensity;
                    SunLight.intensity = 0.0f;
                }

                
                // If no campaign location is found, the camera flight and both scheduled calls
                // below are skipped.
                MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);

                if (Singleton<WorldMap>.Instance.TouchCamera && mapLocation)
                {
                    // :( (because loadingui can take a frame to go away and the transition becomes a bit jarring)
                    if (Singleton<LetterBox>.Instance)
                        Singleton<LetterBox>.Instance.TurnOn(true);
                    
                    // The camera starts from the "InTheClouds" override and then eases into the
                    // "MapIntro" override around the campaign location.
                    Singleton<WorldMap>.Instance.TouchCamera.SetOverridePosition("InTheClouds", mapLocation.gameObject);
                    Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride("MapIntro", mapLocation.gameObject, iTween.EaseType.easeInOutQuad);
                
                    // Timing is keyed to the override's duration. For a 3 s flight, buildings
                    // start appearing at 2.75 s and "OK" is sent at 3.75 s. Invoke uses method
                    // names as strings, so renaming either method silently breaks this.
                    Invoke("ShowBuildings", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time - 0.25f);
                    Invoke("OnClickOk", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time + 0.75f);
                }
                
                // Every location is hidden so that RevealMap's Appear triggers bring them back
                // into view.
                foreach (MapLocation mL in Singleton<WorldMap>.Instance.mapLocations)
                {
                    mL.SetAnimState("Hidden");
                }
                foreach (DungeonSequenceLocation dL in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
                {
                    dL.SetAnimState("Hidden");
                }
                
                Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
            }
            else if (change.To == "Intro")
            {   
                // The conversation's completion calls OnClickOk, sending "OK" to advance the step.
                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "PromptQuest")
            {
                CreateNextMessageUI();

                AddPulse(Singleton<FrontEnd>.Instance.missionsSideButton);

                // Hides the parent object of the quest screen's lore text.
                Singleton<QuestUI>.Instance.loreText.transform.parent.gameObject.SetActive(false);
            }
            else if (change.To == "QuestScreen")
            {
                RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);

                CreateNextMessageUI();
            }
            else if (change.To == "Finished")
            {
                DestroyHighlight();
                DestroyUIElement();

                // The missions pulse is removed again here as well as on QuestScreen.
                RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);

                // Completion is reported before the object is destroyed; Unity defers the actual
                // destruction to the end of the frame.
                Singleton<OnboardingManager>.Instance.CompleteStep(this);

                Destroy(gameObject);
            }
            
        }
    }
}

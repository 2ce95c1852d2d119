/*
 * Guides the player to the Apothecary for the second evolution step. SendEvent holds back "Map"
 * until the Apothecary is available and no daily-login screen is due. EvoSecondStep shows a
 * conversation, drops a god ray onto the Apothecary, pulses that location and locks the camera.
 * GoToApothecary lifts and destroys the ray, then opens the evolution UI with the tutorial card
 * preselected. Finished completes the step with a callback that shows "EvoThirdStep" rewards.
 */
using UnityEngine;
using System.Collections;

namespace Onboarding
{
    public class NewEvoOnboarding2 : OnboardingStep
    {
        public GameObject GodRayPrefab;
        /// <summary>
        /// Instance spawned from GodRayPrefab; it is kept across states so it can be lifted away
        /// later.
        /// </summary>
        private GameObject GodRay;
        // The first evolution step's prefab; its RewardContainer names the card to evolve.
        public GameObject evoStep1Prefab;
    
        public override bool SendEvent(string e)
        {
            // True when DailyLogin exists and either its calendar can show or the player still
            // lacks its required onboarding step. It is false when there is no DailyLogin
            // instance, and only the "Map" event consults it.
            bool showingDailyLogin =
                Singleton<DailyLogin>.Instance &&
                (Singleton<DailyLogin>.Instance.CanShowDailyLoginCalendar() ||
                    !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<DailyLogin>.Instance.onboardingStepRequirement));
            if (e == "Map")
            {
                // stall here if we are not unlocked OR we are about to show the daily login screen
                if (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || showingDailyLogin)
                    return false;
            }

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
        
        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "EvoSecondStep")
            {
                CreateNextConversation(OnClickOk);
                
                // Without an Apothecary location there is no god ray or pulse, but the
                // conversation and camera lock still happen.
                MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
        
                if (mapLocation)
                {
                    // An existing ray is reused, so re-entering this state does not spawn a second
                    // one. A new ray starts 9 units above the location.
                    if (GodRay == null)
                    {
                        GodRay = Object.Instantiate(GodRayPrefab);
                        GodRay.transform.position = mapLocation.transform.position + new Vector3(0f, 9f, 0f);
                    }

                    // The ray descends the 9 units onto the location over 1 s with an ease-out.
                    iTween.MoveTo(GodRay, iTween.Hash(
                        "position", mapLocation.transform.position,
                        "islocal", false,
                        "easetype", iTween.EaseType.easeOutQuad,
                        "time", 1.0f
                    ));
                    
                    AddPulse(mapLocation.gameObject);
                }
                
                Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
            }
            else if (change.To == "GoToApothecary")
            {
                MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
                // Removes the pulse added on EvoSecondStep.
                RemovePulse(mapLocation.gameObject);

                if (GodRay)
                {
                    // The ray rises 9 units over 0.5 s. It is destroyed after 1 s, leaving time
                    // for the tween to finish.
                    iTween.MoveTo(GodRay, iTween.Hash(
                        "position", GodRay.transform.position + new Vector3(0f, 9f, 0f),
                        "islocal", false,
                        "easetype", iTween.EaseType.easeInQuad,
                        "time", 0.5f
                    ));
                
                    Object.Destroy(GodRay, 1f);
                }

                // Opening the evolution UI runs as a coroutine alongside the next conversation
                // rather than before it.
                StartCoroutine(OpenEvoUI());

                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();
                
                // The rewards callback is handed to CompleteStep instead of being called here.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, delegate() { Singleton<EvoOnboardingUI>.Instance.ShowRewards("EvoThirdStep"); });
                
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Takes the first RewardContainer on evoStep1Prefab that is a card or an on-demand card.
        /// For containers [other, on-demand, card], the on-demand card wins. An unloaded on-demand
        /// card shows ConnectingUI while loading and polls once per frame until it is loaded.
        /// </summary>
        IEnumerator OpenEvoUI()
        {
            Card cardToEvo = null;
            RewardContainer[] components = evoStep1Prefab.GetComponents<RewardContainer>();

            for (int i = 0; i < components.Length; i++)
            {
                RewardContainer container = components[i];
                if (container.IsCard())
                {
                    cardToEvo = container.card;
                    break;
                }

                if (container.IsOnDemandCard())
                {
                    if (!container.onDemandCard.IsLoaded)
                    {
                        Singleton<ConnectingUI>.Instance.Push();

                        // The load runs as its own coroutine on this component; the loop below
                        // only waits for its IsLoaded flag.
                        StartCoroutine(container.onDemandCard.Load(this));
                        
                        while (!container.onDemandCard.IsLoaded)
                            yield return new WaitForEndOfFrame();
                        
                        Singleton<ConnectingUI>.Instance.Pop();
                    }

                    // The card comes from the loaded reference's Card component, not from the
                    // container itself.
                    cardToEvo = container.onDemandCard.GetReference().GetComponent<Card>();
                    break;
                }
            }

            MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
            // Opens the Apothecary as if the player had clicked it, then switches the evolution UI
            // to its card list.
            mapLocation.OnClickFromCode(true);
            Singleton<EvolutionUI>.Instance.SM.SendEvent("CardList");

            // Picks the first card button whose card Id matches. If no card was resolved, nothing
            // is selected.
            foreach (Transform t in Singleton<EvolutionUI>.Instance.cardContainer.transform)
            {
                CardButton cb = t.GetComponentInChildren<CardButton>();

                if (cardToEvo && cb && cb.Card && cb.Card.Id == cardToEvo.Id)
                {
                    Singleton<EvolutionUI>.Instance.SelectCard(cb.Card);

                    break;
                }
            }
        }
    }
}

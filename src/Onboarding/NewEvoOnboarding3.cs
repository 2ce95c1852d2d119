/*
 * Drives the third evolution step inside the evolution UI. EvoThirdStep refreshes collection data,
 * then either refreshes the open details view or reopens the Apothecary list with the tutorial
 * card selected. It then disables the UI buttons and shows a conversation. Evolve pulses the
 * evolve button and hooks OnClickOk onto it, so pressing evolve advances the step. CardEvolved
 * undoes those changes and shows another conversation. SendEvent uses the same "Map" gate as
 * NewEvoOnboarding2.
 */
using UnityEngine;
using System.Collections;

namespace Onboarding
{    public class NewEvoOnboarding3 : OnboardingStep
    {
        // The first evolution step's prefab; its RewardContainer names the card to evolve.
        public GameObject evoStep1Prefab;
    
        public override bool SendEvent(string e)
        {
            // Same daily-login test as the second step; it is false without a DailyLogin instance
            // and matters only for "Map".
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

            if (change.To == "EvoThirdStep")
            {
                StartCoroutine(RefreshEvoUI());
            }
            else if (change.To == "Evolve")
            {
                AddPulse(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
                // The listener added here is removed on CardEvolved. Without that pairing, later
                // evolve clicks would keep sending "OK" to this state machine.
                Singleton<EvolutionUI>.Instance.evolveButton.onClick.AddListener(OnClickOk);
            }
            else if (change.To == "CardEvolved")
            {
                // Re-enables the buttons that RefreshEvoUI turned off.
                Singleton<EvolutionUI>.Instance.SetButtonsActive(true);
                RemovePulse(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
                Singleton<EvolutionUI>.Instance.evolveButton.onClick.RemoveListener(OnClickOk);

                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();

                // The rewards callback is handed to CompleteStep, here with no step argument.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, delegate() { Singleton<EvoOnboardingUI>.Instance.ShowRewards(); });
                
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// When no on-demand loading is needed, this coroutine never yields and finishes inside the
        /// StartCoroutine call.
        /// </summary>
        IEnumerator RefreshEvoUI()
        {
            if (Singleton<CardManagement>.Instance)
            {
                Singleton<CardManagement>.Instance.RefreshCollectionData();
            }

            // If the details view is already open it is just refreshed. Otherwise the card list is
            // opened and the tutorial card selected, as in NewEvoOnboarding2.
            if (Singleton<EvolutionUI>.Instance.SM.CurrentState == "Details")
            {
                Singleton<EvolutionUI>.Instance.RefreshUI();
            }
            else
            {
                Card cardToEvo = null;
                RewardContainer[] components = evoStep1Prefab.GetComponents<RewardContainer>();

                // The first card or on-demand card container wins; an unloaded on-demand card is
                // awaited behind ConnectingUI.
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

                            StartCoroutine(container.onDemandCard.Load(this));
                        
                            while (!container.onDemandCard.IsLoaded)
                                yield return new WaitForEndOfFrame();
                        
                            Singleton<ConnectingUI>.Instance.Pop();
                        }

                        cardToEvo = container.onDemandCard.GetReference().GetComponent<Card>();
                        break;
                    }
                }

                MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
                mapLocation.OnClickFromCode(true);
                Singleton<EvolutionUI>.Instance.SM.SendEvent("CardList");

                // Matching is by card Id; with no resolved card, nothing is selected.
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

            // Buttons stay off in both branches until CardEvolved turns them back on.
            Singleton<EvolutionUI>.Instance.SetButtonsActive(false);

            CreateNextConversation(OnClickOk);
        }
    }
}

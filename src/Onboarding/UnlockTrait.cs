/*
 * Leads the player into the tavern to unlock a trait for ForcedArchetype once unlockQuest is
 * active. While the state machine is outside Inactive and Finished, the tavern offers only
 * ForcedArchetype. Update waits for the quest to be active while the quest screen is closed, then
 * sends ObjectiveOpenPartyScreen through the onboarding manager. Intro hides the map and most side
 * buttons, and Unlock restores them and highlights the first ability action. Finished restores the
 * tavern controls, completes the step and destroys it. The hero and quest are saved in
 * UnlockTraitConfig by id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Onboarding
{
    public partial class UnlockTrait : OnboardingStep, IOverrideTavernHeroes, IDisableMapItems
    {
        // The hero whose trait the player is led to unlock.
        public Archetype ForcedArchetype;
        public Quest unlockQuest;

        protected partial class UnlockTraitConfig : OnboardingStepConfig
        {
            public string forcedArchetype;
            public string unlockQuestId;

            public UnlockTraitConfig()
            {
            }
        }

        public UnlockTrait()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            o = new UnlockTraitConfig();
            base.GetConfig(ref o);
            UnlockTraitConfig conf = o as UnlockTraitConfig;

            // Both ForcedArchetype and unlockQuest must be set, since their Ids are read directly.
            conf.forcedArchetype = ForcedArchetype.Id;
            conf.unlockQuestId = unlockQuest.Id;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            UnlockTraitConfig conf = o as UnlockTraitConfig;

            // Both references are resolved from the config resources using the saved ids.
            ForcedArchetype = ConfigResourceManager.Instance.GetResource<Archetype>(conf.forcedArchetype);
            unlockQuest = ConfigResourceManager.Instance.GetResource<Quest>(conf.unlockQuestId);
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<UnlockTraitConfig>(this, false);
            }
        }

        public Archetype GetAllowedArchetype(bool hiring)
        {
            // Offers ForcedArchetype whether hiring or not.
            return ForcedArchetype;
        }

        public bool IsDisabled(FrontEnd.MapLocation location)
        {
            // No map location is disabled through this interface; Intro and Unlock instead hide
            // and show every location with the Disappear and Appear triggers.
            return false;
        }

        public bool RestrictTavernHeroes(bool hiring)
        {
            // Tavern heroes are restricted in every state except Inactive and Finished.
            return (SM.CurrentState != "Inactive" && SM.CurrentState != "Finished");
        }

        public override bool SendEvent(string e)
        {
            if (e == "Map")
            {
                // On Map the hero management panel is hidden before the event reaches the state
                // machine, and Intro shows it again.
                FrontEnd.Instance.HideHeroManagement = true;
            }
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        protected override void Update()
        {
            base.Update();
            // Checked only while Inactive, and only when the quest screen exists and sits in its
            // own Inactive state. The objective event is sent on every such frame until this step
            // leaves Inactive.
            if (SM.CurrentState == "Inactive")
            {
                if (QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
                {
                    // unlockQuest is matched by Id against the active quests. Find yields null
                    // when the quest is not active, and the check below treats null as false.
                    Quest activeQuest = QuestManager.Instance.ActiveQuests.Find(x => x.Id == unlockQuest.Id);
                    if (activeQuest)
                    {
                        // end this state!
                        OnboardingManager.Instance.SendEvent("ObjectiveOpenPartyScreen");
                    }
                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Intro")
            {
                // Intro re-shows hero management and leaves only the heroes button enabled among
                // these side buttons. Every map location plays Disappear.
                FrontEnd.Instance.HideHeroManagement = false;
                CreateNextMessageUI();
                EnableButton(FrontEnd.Instance.heroesSideButton);
                DisableButton(FrontEnd.Instance.missionsSideButton);

                DisableButton(FrontEnd.Instance.cardManagementButton);
                DisableButton(FrontEnd.Instance.cardShopSideButton);
                DisableButton(FrontEnd.Instance.mailBoxSideButton);

                foreach (MapLocation d in WorldMap.Instance.mapLocations)
                {
                    d.SetTrigger("Disappear");
                }
            }
            else if (change.To == "Unlock")
            {
                // Any pulse on the heroes button is cleared, and the first ability element's
                // action in the tavern gets a pulse if the tavern lists any.
                UIPulse up = FrontEnd.Instance.heroesSideButton.GetComponentInChildren<Button>().gameObject.GetComponent<UIPulse>();
                if (up)
                {
                    up.Remove();
                }

                AbilityUIElement[] els = TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>();
                if (els.Length > 0)
                {
                    els[0].action.gameObject.AddComponent<UIPulse>();
                }

                // The tavern's back button and dimmer stay blocked until Finished restores them.
                TavernUI.Instance.backButton.gameObject.SetActive(false);
                TavernUI.Instance.dimmerButton.interactable = false;

                // The buttons disabled in Intro are re-enabled and the map locations reappear
                // before the message is replaced.
                EnableButton(FrontEnd.Instance.missionsSideButton);

                EnableButton(FrontEnd.Instance.cardManagementButton);
                EnableButton(FrontEnd.Instance.cardShopSideButton);
                EnableButton(FrontEnd.Instance.mailBoxSideButton);

                foreach (MapLocation d in WorldMap.Instance.mapLocations)
                {
                    d.SetTrigger("Appear");
                }

                DestroyUIElement();
                CreateNextMessageUI();
            }

            // Runs separately from the chain above. It removes the pulse from the first ability
            // action if present and restores the back button, dimmer and hero board, then
            // completes and destroys the step.
            if (change.To == "Finished")
            {
                AbilityUIElement[] els = TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>();
                if (els.Length > 0)
                {
                    UIPulse up = els[0].action.gameObject.GetComponent<UIPulse>();
                    if (up)
                    {
                        up.Remove();
                    }
                }

                TavernUI.Instance.backButton.gameObject.SetActive(true);
                TavernUI.Instance.dimmerButton.interactable = true;
                TavernUI.Instance.heroBoard.SetActive(true);

                DestroyUIElement();

                OnboardingManager.Instance.CompleteStep(this);
                GameObject.Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            // AllowTrainHeroes reports true in every state. InteractWithMap and ShopUnlocked
            // report true only once the state has left Inactive, and every other event reports
            // false.
            if (e == "AllowTrainHeroes")
            {
                return true;
            }
            else if (SM.CurrentState != "Inactive")
            {
                if (e == "InteractWithMap")
                {
                    return true;
                }
                if (e == "ShopUnlocked")
                {
                    return true;
                }
            }
            return false;
        }
    }
}

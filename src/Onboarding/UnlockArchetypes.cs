/*
 * Announces a set of newly unlocked heroes and waits for one to be picked, driven by its state
 * machine. Events are forwarded only when SM has a matching transition. Entering Map queues a
 * progress event listing archetypes, and entering NewHeroPicked completes and destroys the step.
 * The hero list is saved to and loaded from UnlockArchetypesConfig as ids.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
    public partial class UnlockArchetypes : OnboardingStep
    {
        // The heroes this step unlocks.
        public List<Archetype> archetypes = new List<Archetype>();

        private partial class UnlockArchetypesConfig : OnboardingStepConfig
        {
            public List<string> archetypes;

            public UnlockArchetypesConfig()
            {
            }
        }

        public UnlockArchetypes()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            // The base class fills its fields on the new config first, then each archetype is
            // stored by its Id in list order.
            o = new UnlockArchetypesConfig();
            base.GetConfig(ref o);

            UnlockArchetypesConfig conf = o as UnlockArchetypesConfig;
            conf.archetypes = new List<string>();
            foreach (Archetype a in archetypes)
            {
                conf.archetypes.Add(a.Id);
            }
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            UnlockArchetypesConfig conf = o as UnlockArchetypesConfig;

            // Ids with no matching resource are logged and skipped, so the loaded list can be
            // shorter than the saved one. For example, three ids with one unknown give two
            // archetypes.
            archetypes = new List<Archetype>();
            foreach (var id in conf.archetypes)
            {
                var r = ConfigResourceManager.Instance.GetResource<Archetype>(id);
                if (r == null)
                {
                    Debug.LogError("Failed to find Archetype with ID " + id);
                    continue;
                }
                archetypes.Add(r);
            }
        }

        public override void ApplyConfigPatches()
        {
            // Patching runs only when a ConfigPatchManager instance exists.
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<UnlockArchetypesConfig>(this, false);
            }
        }

        public override bool SendEvent(string e)
        {
            // Returns true only when SM has a transition for the event and receives it.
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
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Map")
            {
                ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventNewArchetypesUnlocked(archetypes));
            }
            else if (change.To == "NewHeroPicked")
            {
                OnboardingManager.Instance.CompleteStep(this);
                GameObject.Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            return false;
        }
    }
}

/*
 * Keeps selling cards locked until the player reaches sellCardsFameLevel or has completed every
 * quest in equipCardsQuests. Both conditions are checked each frame, and meeting either one
 * completes and destroys the step. The settings round-trip through SellCardsLockedConfig, with
 * quests stored by id, and ConfigPatchManager can patch them when an instance exists.
 */
using UnityEngine;
using System;
using System.Linq;

namespace Onboarding
{
    public partial class SellCardsLocked : OnboardingStep
    {
        // Selling cards stays locked until these quests are completed.
        public System.Collections.Generic.List<Quest> equipCardsQuests = new System.Collections.Generic.List<Quest>();
        // The fame level at which selling unlocks.
        public int sellCardsFameLevel;

        protected partial class SellCardsLockedConfig : OnboardingStepConfig
        {
            public System.Collections.Generic.List<string> equipCardsQuestsId;
            public int sellCardsFameLevel;

            public SellCardsLockedConfig()
            {
            }
        }

        public SellCardsLocked()
        {

        }

        public override void GetConfig(ref ConfigBase o)
        {
            // A fresh SellCardsLockedConfig is created before the base class fills its shared
            // fields. The quest list is then saved as ids and the fame level copied.
            o = new SellCardsLockedConfig();
            base.GetConfig(ref o);

            SellCardsLockedConfig conf = o as SellCardsLockedConfig;
            conf.equipCardsQuestsId = ConfigBase.Save(equipCardsQuests);
            conf.sellCardsFameLevel = sellCardsFameLevel;
        }

        public override void LoadConfig(object o)
        {
            // Expects the config shape written by GetConfig, and rebuilds the quests from their
            // saved ids.
            base.LoadConfig(o);
            SellCardsLockedConfig conf = o as SellCardsLockedConfig;
            equipCardsQuests = ConfigBase.Load<Quest>(conf.equipCardsQuestsId);
            sellCardsFameLevel = conf.sellCardsFameLevel;
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<SellCardsLockedConfig>(this, false);
            }
        }

        public override bool SendEvent(string e)
        {
            // Accepts no events; the step ends only through Update.
            return false;
        }

        protected override void Update()
        {
            bool unlock = false;

            if (Session.Instance.Player.FameLevel >= sellCardsFameLevel)
            {
                unlock = true;
            }

            // Every listed quest must be in the completed set. With an empty list this stays true,
            // so the step unlocks on its first Update.
            bool completedQuests = true;
            for (int i = 0; i < equipCardsQuests.Count; ++i)
            {
                if (!QuestManager.Instance.CompletedQuests.Contains(equipCardsQuests[i].Id))
                {
                    completedQuests = false;
                }
            }


            if (completedQuests)
            {
                unlock = true;
            }

            // Either condition alone is enough. For example, fame level 3 against a threshold of 5
            // still unlocks once all the quests are done.
            if (unlock)
            {
                OnboardingManager.Instance.CompleteStep(this);
                GameObject.Destroy(gameObject);
            }

            base.Update();
        }

        public override bool NeedsToComplete(string e)
        {
            // Reports true only for CanSellCards.
            if (e == "CanSellCards")
            {
                return true;
            }
            return false;
        }
    }
}

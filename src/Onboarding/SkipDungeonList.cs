/*
 * Completes itself as soon as any listed dungeon is open on normal difficulty. It polls each frame
 * after the base update and ignores all events.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
    public partial class SkipDungeonList : OnboardingStep
    {
        // Opening any of these dungeons completes the step.
        public System.Collections.Generic.List<Dungeon> dungeonsThatWillCompleteThis = new System.Collections.Generic.List<Dungeon>();

        public SkipDungeonList()
        {

        }

        public override bool SendEvent(string e)
        {
            return false;
        }

        protected override void Update()
        {
            base.Update();
            bool someUnlocked = false;
            // The search stops at the first open dungeon; with an empty list the step never
            // completes here.
            for (int i = 0; i < dungeonsThatWillCompleteThis.Count; ++i)
            {
                Dungeon d = dungeonsThatWillCompleteThis[i];
                if (DungeonManager.Instance.IsDungeonOpen(d, DungeonBase.EDungeonDifficulty.NORMAL))
                {
                    someUnlocked = true;
                    break;
                }
            }
            if (someUnlocked)
            {
                OnboardingManager.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            // Reports true only for CanChooseDungeon.
            if (e == "CanChooseDungeon")
            {
                return true;
            }
            return false;
        }
    }
}

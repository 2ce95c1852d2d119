/*
 * Keeps an onboarding step open until the player has completed one set dungeon, then reports it
 * complete to the onboarding manager and destroys its game object. The dungeon is saved to config
 * as an id and loaded back from it. SendEvent always returns false, and only "CanReplayDungeons"
 * counts as needing this step.
 */
using System;
using UnityEngine;
namespace Onboarding
{
	public class ReplayDungeonLocked : OnboardingStep
	{
		public DungeonBase needToCompleteDungeon;

        protected class ReplayDungeonLockedConfig : OnboardingStepConfig
        {
            public string needToCompleteDungeonId;
        }
        public ReplayDungeonLocked()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            // The derived config is created before the base fills its shared fields, so the cast
            // below gets this type rather than null.
            o = new ReplayDungeonLockedConfig();
            base.GetConfig(ref o);
            var config = o as ReplayDungeonLockedConfig;
            config.needToCompleteDungeonId = ConfigBase.Save(needToCompleteDungeon);
        }
        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            var config = o as ReplayDungeonLockedConfig;
            needToCompleteDungeon = ConfigBase.Load<DungeonBase>(config.needToCompleteDungeonId);
        }
        public override void ApplyConfigPatches()
        {
            if (Singleton<ConfigPatchManager>.Instance != null)
                Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ReplayDungeonLockedConfig>(this, false);
        }
        public override bool SendEvent(string e)
        {
            return false;
        }
		protected override void Update()
		{
			bool dungeonCompleted = false;
			if (Singleton<Session>.Instance.Player.HasCompletedDungeon(this.needToCompleteDungeon))
			{
				dungeonCompleted = true;
			}
			if (dungeonCompleted)
			{
				Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
				// Destroying the object stops later frames from reporting the step complete again.
				global::UnityEngine.Object.Destroy(base.gameObject);
			}
			base.Update();
		}

		public override bool NeedsToComplete(string e)
		{
			return e == "CanReplayDungeons";
		}
	}
}

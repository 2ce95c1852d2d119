/*
 * Onboarding step that checks every frame whether the player has completed a configured dungeon,
 * and completes and destroys itself once they have. Its config stores that dungeon as an id.
 */
using UnityEngine;

namespace Onboarding
{
	public partial class ReplayDungeonLocked : OnboardingStep
	{
		protected partial class ReplayDungeonLockedConfig : OnboardingStepConfig
		{
			public ReplayDungeonLockedConfig()
			{
			}
		}

		public ReplayDungeonLocked() 
		{
		}

		public override void GetConfig(ref ConfigBase o)
		{	
			// The subclass config must be created before the base call so the base fills this same
			// instance, which the cast below relies on.
			o = new ReplayDungeonLockedConfig();
			base.GetConfig(ref o);
			var c = o as ReplayDungeonLockedConfig;
			c.needToCompleteDungeonId = ConfigBase.Save(needToCompleteDungeon);
		}

		public override void LoadConfig(object o)
		{		
			base.LoadConfig(o);
			var c = o as ReplayDungeonLockedConfig;
			needToCompleteDungeon = ConfigBase.Load<DungeonBase>(c.needToCompleteDungeonId);
		}

		public override void ApplyConfigPatches() 
		{
			if(Singleton<ConfigPatchManager>.Instance != null)
			{
				// Skipped when no patch manager exists.
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ReplayDungeonLockedConfig>(this, false);
			}
		}

		public override bool SendEvent(string e)
	    {
			return false;
		}

		protected override void Update()
		{
			bool complete = false;
			if(Singleton<Session>.Instance.Player.HasCompletedDungeon(needToCompleteDungeon))
			{
				complete = true;
			}

			if(complete)
			{
				Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
				// Unity defers the destroy to the end of the frame, so base.Update below still
				// runs this frame.
				GameObject.Destroy(gameObject);
			}

			base.Update();
		}

		public override bool NeedsToComplete( string e )
	    {
			// Only this event name requires the step to be completed.
			if(e == "CanReplayDungeons")
			{
				return true;
			}
	        return false;
	    }
	}
}

/*
 * Refuses entry into DungeonToLock until QuestToComplete is done. The quest counts as done if it
 * is in the completed list or is an active quest flagged Complete. When a check finds it done,
 * Deactivate is sent; the checks run on entering Active, on a QuestComplete event and on every
 * CanEnterDungeon call. Finished reports completion and destroys the step.
 */
namespace Onboarding
{
    using System;
    using UnityEngine;

    public class LockDungeonUntilQuestComplete : OnboardingStep, IPreventDungeonEntry
	{
		public Quest QuestToComplete;
		public Dungeon DungeonToLock;

		protected class LockDungeonUntilQuestCompleteConfig : OnboardingStepConfig
		{
			public string questToComplete;
			public string dungeonToLock;
			
		}

		public override void GetConfig(ref ConfigBase o)
		{
			o = new LockDungeonUntilQuestCompleteConfig();
			base.GetConfig(ref o);

			var config = o as LockDungeonUntilQuestCompleteConfig;
			config.questToComplete = this.QuestToComplete.Id;
			config.dungeonToLock = this.DungeonToLock.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);

			var config = o as LockDungeonUntilQuestCompleteConfig;
			this.QuestToComplete = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(config.questToComplete);
			this.DungeonToLock = Singleton<ConfigResourceManager>.Instance.GetResource<Dungeon>(config.dungeonToLock);
		}

		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<LockDungeonUntilQuestCompleteConfig>(this, false);
			}
		}

		public override bool SendEvent(string e)
		{
			// A QuestComplete event for any other quest only passes through to the transition
			// check below.
			if (e == "QuestComplete" && Singleton<QuestManager>.Instance.CompletedQuests.Contains(this.QuestToComplete.Id))
			{
				this.SM.SendEvent("Deactivate");
			}
			if(this.SM.HasTransition(e))
			{
				this.SM.SendEvent(e);
				return true;
			}
			return false;
		}

		// IPreventDungeonEntry
		public bool CanEnterDungeon(DungeonBase d)
		{
			if (Singleton<QuestManager>.Instance.CompletedQuests.Contains(this.QuestToComplete.Id))
			{
				this.SM.SendEvent("Deactivate");
				return true;
			}

			// Covers a quest flagged Complete that is still listed as active rather than in
			// CompletedQuests.
			Quest completedQuest = Singleton<QuestManager>.Instance.ActiveQuests.Find(x => x.Id == this.QuestToComplete.Id);
			if (completedQuest != null && completedQuest.Complete)
			{
				this.SM.SendEvent("Deactivate");
				return true;
			}

			// Only the matching dungeon Id is blocked; all others return true.
			if(d.Id == this.DungeonToLock.Id)
			{
				return false;
			}
			return true;
		}

		public void ShowMessage()
		{
			DestroyUIElement();
            // Replaces any existing UI element, and dismissing the message calls DismissMessage.
            CreateMessageUI(0, new Action(DismissMessage));
		}

		public void DismissMessage()
		{
			DestroyUIElement();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if(change.To == "Active")
			{
				// Catches a quest that was already completed before the step became active.
				if( Singleton<QuestManager>.Instance.CompletedQuests.Contains( this.QuestToComplete.Id ) )
				{
					this.SM.SendEvent("Deactivate");
				}
			}
			else if(change.To == "Finished")
			{
				OnboardingManager.Instance.CompleteStep(this, null);
				Destroy(this.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}

/*
 * Limits tavern hiring to ForcedArchetype while the step is past Inactive. Any hiring query made
 * while QuestThatActivates is among the active quests sends ObjectiveOpenTavernScreen to the state
 * machine, so the step can start from inside these queries. A Map event disables the inventory
 * side button, and Finished re-enables it after closing the tavern and reporting completion.
 */
namespace Onboarding
{
	using System.Collections.Generic;

	public class HireBrom : OnboardingStep, IOverrideTavernHeroes
	{
		// The only hero the tavern offers while QuestThatActivates is active.
		public Archetype ForcedArchetype;
		public Quest QuestThatActivates;

		protected class HireBromConfig : OnboardingStepConfig
		{
			public string forcedArchetype;
			public string questThatActivates;
			
		}

		public override void GetConfig(ref ConfigBase o)
		{
			o = new HireBromConfig();
			base.GetConfig(ref o);

			var config = o as HireBromConfig;
			config.forcedArchetype = this.ForcedArchetype.Id;
			config.questThatActivates = this.QuestThatActivates.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);

			var config = o as HireBromConfig;
			this.ForcedArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(config.forcedArchetype);
			this.QuestThatActivates = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(config.questThatActivates);
		}

		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HireBromConfig>(this, false);
			}
		}

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				// The button is disabled even when the current state has no Map transition.
				this.DisableButton(FrontEnd.Instance.inventorySideButton);
			}
			if (this.SM.HasTransition(e))
			{
				this.SM.SendEvent(e);
				if (e == "ObjectiveOpenTavernScreen")
				{
					// This event is applied but reported as unhandled, unlike every other
					// transition.
					return false;
				}
				return true;
			}
			return false;
		}

		// IOverrideTavernHeroes
		public Archetype GetAllowedArchetype(bool hiring)
		{
			// Non-hiring queries always get null.
			if(hiring)
			{
				List<Quest> quests = QuestManager.Instance.ActiveQuests;
				
				// The quest is matched by Id; an unset QuestThatActivates skips straight to the
				// state check.
				if(this.QuestThatActivates && quests.Find(x => x.Id == this.QuestThatActivates.Id) != null)
				{
					// Asking for the allowed archetype can therefore change the step's state.
					this.SM.SendEvent("ObjectiveOpenTavernScreen");
					return this.ForcedArchetype;
				}
				else if(this.SM.CurrentState == "Inactive")
				{
					return null;
				}
				else
				{
					return this.ForcedArchetype;
				}
			}
			return null;
		}

		public bool RestrictTavernHeroes(bool hiring)
		{
			// Non-hiring queries are never restricted.
			if(hiring)
			{
				List<Quest> quests = QuestManager.Instance.ActiveQuests;
				if(this.QuestThatActivates && quests.Find(x => x.Id == this.QuestThatActivates.Id) != null)
				{
					this.SM.SendEvent("ObjectiveOpenTavernScreen");
				}
				if(this.SM.CurrentState != "Inactive")
				{
					return true;
				}
			}
			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if(change.To == "Finished")
			{
				// Closes the tavern screen before completing, and undoes the button disable from
				// Map.
				TavernUI.Instance.SM.SendEvent("Back");

				OnboardingManager.Instance.CompleteStep(this, null);
				this.EnableButton(FrontEnd.Instance.inventorySideButton);
				Destroy(this.gameObject);
			}
		}

		/// <summary>
		/// Never claims any event.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}

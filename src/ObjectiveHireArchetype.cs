/*
 * A hire objective with requirement-aware text, and Go routes the player to the Tavern or hands
 * over to onboarding.
 */
using UnityEngine;

public class ObjectiveHireArchetype : ObjectiveArchetype
{
	public override string Description
	{
		get
		{
			string text = string.Empty;
			if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				// A specific archetype names that hero and ignores quantity.
				text = string.Format("Hire {0} from the Tavern".Localise("QS_HIRE_SPECIFIC_HERO"), base.GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else if (this.quantity > 1)
			{
				text = string.Format("Hire {0} new Heroes from the Tavern".Localise("QS_HIRE_HEROES"), this.quantity);
			}
			else
			{
				text = "Hire a Hero from the Tavern".Localise("QS_HIRE_HERO");
			}
			// Class or element requirements add a second line through GetRequirementString.
			return text + this.GetRequirementString();
		}
	}

	public override void Go()
	{
		// SendEvent returns false when onboarding does not take the event; the hire screen is then
		// opened for the quest's archetype. When it returns true, the quest UI is sent "Quit" so
		// onboarding can drive the flow.
		if (!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenTavernScreen"))
		{
			Singleton<TavernUI>.Instance.OpenHireScreen(base.GetComponent<Quest>().archetype);
		}
		else
		{
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
	}
}

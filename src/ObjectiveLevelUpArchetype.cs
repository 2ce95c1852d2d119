/*
 * Counts hero level-ups as progress. The description is built in two stages: first a sentence for
 * a specific archetype or any hero, singular or plural by quantity. A class or element requirement
 * then adds a line with just that class or element name. Go mirrors ObjectiveHireArchetype: if
 * onboarding does not take the "ObjectiveOpenDungeon" event, it opens the dungeon picker and then
 * SetUpTeam; if it does, the quest UI is sent "Quit".
 */
using UnityEngine;

public class ObjectiveLevelUpArchetype : ObjectiveBase
{
	public override string Description
	{
		get
		{
			string text = string.Empty;
			if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				if (this.quantity > 1)
				{
					text = string.Format("Level up {0} {1} times".Localise("QS_LEVEL_UP_SPECIFIC_ARCHETYPE_TIMES"), base.GetComponent<Quest>().archetype.archetypeName.Localise(), this.quantity);
				}
				else
				{
					text = string.Format("Level up {0}".Localise("QS_LEVEL_UP_SPECIFIC_ARCHETYPE"), base.GetComponent<Quest>().archetype.archetypeName.Localise());
				}
			}
			else if (this.quantity > 1)
			{
				text = string.Format("Level up a Hero {0} times".Localise("QS_LEVEL_UP_ARCHETYPE_TIMES"), this.quantity);
			}
			else
			{
				text = string.Format("Level up a Hero".Localise("QS_LEVEL_UP_ARCHETYPE"), this.quantity);
			}
			// This check is separate from the one above, so a SpecificArchetype quest never gets a
			// second line.
			if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				text = text + ObjectiveBase.LINE_BREAK + Archetype.GetArchetypeClassString(base.GetComponent<Quest>().archetypeClass);
			}
			else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				text = text + ObjectiveBase.LINE_BREAK + Card.GetElementString(base.GetComponent<Quest>().archetypeElement);
			}
			return text;
		}
	}

	/// <summary>
	/// The levelled archetype is not compared with the requirement here; each call adds one.
	/// </summary>
	public int OnArchetypeLevelUp(Archetype archetype)
	{
		return base.AddProgress(1);
	}

	public override void Go()
	{
		if (!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenDungeon"))
		{
			GoToRelevantDungeonUI.Open(delegate()
			{
				this.SetUpTeam();
			});
		}
		else
		{
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
	}
}

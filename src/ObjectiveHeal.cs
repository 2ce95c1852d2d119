/*
 * Adds healing amounts to objective progress. Go opens the dungeon picker and sets up the team
 * once a dungeon is chosen. The description appends one line for any party requirement on the
 * Quest.
 */
using UnityEngine;

public class ObjectiveHeal : ObjectiveBase
{
	public override string Description
	{
		get
		{
			string text = string.Format("MISSION_HEAL".Localise(), this.quantity);
			// Only one requirement line is added, chosen by the quest's partyRequirement; other
			// values leave just the base text.
			if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-Using {0}".Localise("QS_PARTY_REQUIREMENT_USING_SPECIFIC"), base.GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(base.GetComponent<Quest>().archetypeClass));
			}
			else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(base.GetComponent<Quest>().archetypeElement));
			}
			return text;
		}
	}

	/// <summary>
	/// Only the healed amount counts; the healer and target combatants are not checked here.
	/// </summary>
	public int OnHeal(Combatant healer, int amount, Combatant c)
	{
		return base.AddProgress(amount);
	}

	public override void Go()
	{
		// SetUpTeam runs in the callback, after the dungeon UI has been opened.
		GoToRelevantDungeonUI.Open(delegate()
		{
			this.SetUpTeam();
		});
	}
}

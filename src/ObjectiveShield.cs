/// <summary>
/// Sums shielded amounts toward the quest total, describes any party requirement from the sibling
/// Quest component, and sends the player to a dungeon with the team set up.
/// </summary>
public class ObjectiveShield : ObjectiveBase
{
	public override string Description
	{
		get
		{
			string text = string.Format("MISSION_SHIELD".Localise(), this.quantity);
			// Each of the three requirement kinds appends one line; any other kind leaves only the
			// base text.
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

	public int OnShield(Combatant shielder, int amount, Combatant c)
	{
		// Progress grows by the amount shielded, not by the number of shields; for example,
		// shields of 20 and 15 add 35.
		return base.AddProgress(amount);
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate
		{
			this.SetUpTeam();
		});
	}
}

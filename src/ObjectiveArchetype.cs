/*
 * Quest objectives tied to heroes, called archetypes, share these helpers. They read the party
 * requirement from the Quest component on the same object: a specific archetype, an archetype
 * class or an element. OnHireArchetype records progress when a hire is reported.
 * GetRequirementString builds the extra description line that subclasses append to their own text.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public abstract class ObjectiveArchetype : ObjectiveBase
{
	/// <summary>
	/// Compares the hired archetype with the quest's requirement in turn: matching Id, then class,
	/// then whether its combatant prefab lists the required element. Every path ends in the same
	/// one-unit AddProgress call, and its return value is passed back.
	/// </summary>
	public virtual int OnHireArchetype(Archetype a)
	{
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype && base.GetComponent<Quest>().archetype.Id == a.Id)
		{
			return base.AddProgress(1);
		}
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass && base.GetComponent<Quest>().archetypeClass == a.archetypeClass)
		{
			return base.AddProgress(1);
		}
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement && a.combatantPrefab.Elements.Contains(base.GetComponent<Quest>().archetypeElement))
		{
			return base.AddProgress(1);
		}
		return base.AddProgress(1);
	}

	public string GetRequirementString()
	{
		// Starts empty so a SpecificArchetype or unrestricted quest adds nothing to the caller's
		// description.
		string text = string.Empty;
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			// Prefixed with LINE_BREAK so the requirement appears on its own line below the
			// objective text.
			text = text + ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(base.GetComponent<Quest>().archetypeClass));
		}
		else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
			text = text + ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(base.GetComponent<Quest>().archetypeElement));
		}
		return text;
	}
}

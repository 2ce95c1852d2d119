/// <summary>
/// Counts hero training that meets the quest's party requirement and builds a description from the
/// quantity and that requirement. Go opens the tavern upgrade screen for the quest's archetype.
/// </summary>
public class ObjectiveTrainArchetype : ObjectiveBase
{
	public override string Description
	{
		get
		{
			string text = string.Empty;
			// The count and whether a specific hero is required pick the main line; class and
			// element requirements add a second line below it.
			if (this.quantity > 1)
			{
				if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				{
					text = string.Format("Train {0} {1} times".Localise("QS_TRAIN_SPECIFIC_HERO_TIMES"), base.GetComponent<Quest>().archetype.archetypeName.Localise(), this.quantity);
				}
				else
				{
					text = string.Format("Train a hero {0} times".Localise("QS_TRAIN_HERO_TIMES"), this.quantity);
				}
			}
			else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				text = string.Format("Train {0}".Localise("QS_TRAIN_SPECIFIC_HERO"), base.GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else
			{
				text = "Train a hero".Localise("QS_TRAIN_HERO");
			}
			// A specific archetype is already named in the main line, so only class and element
			// requirements get a suffix line.
			if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(base.GetComponent<Quest>().archetypeClass));
			}
			else if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(base.GetComponent<Quest>().archetypeElement));
			}
			return text;
		}
	}

	public int OnTrainArchetype(Archetype a)
	{
		// Each branch checks both the requirement kind and the hero, so at most one adds a step;
		// any other requirement kind, or a hero that fails the check, returns 0.
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype && base.GetComponent<Quest>().archetype.Id == a.Id)
		{
			return base.AddProgress(1);
		}
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass && base.GetComponent<Quest>().archetypeClass == a.archetypeClass)
		{
			return base.AddProgress(1);
		}
		// The element check looks at the hero's combatant prefab elements, so a hero counts if any
		// of its elements is the required one.
		if (base.GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement && a.combatantPrefab.Elements.Contains(base.GetComponent<Quest>().archetypeElement))
		{
			return base.AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		Singleton<TavernUI>.Instance.OpenUpgradeScreen(base.GetComponent<Quest>().archetype);
	}
}

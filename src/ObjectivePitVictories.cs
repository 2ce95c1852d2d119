/*
 * Arena objective that counts only wins. Defeats give nothing, and when a brag is attached a win
 * counts only if that brag was completed. Description switches between a daily-quest text built
 * from the brag and the party requirement, and a regular text that depends only on quantity.
 */
using UnityEngine;

public partial class ObjectivePitVictories : ObjectivePitFights
{
	public ObjectivePitVictories()
	{
	}
	
	public override int OnPitVictory()
	{
		bool winCountsTowardsQuest = false;
		
		// If withBrag is set but no brag object is attached, every win counts.
		if (withBrag && brag != null)
		{			
			winCountsTowardsQuest = brag.Completed;
		}
		else
		{
			winCountsTowardsQuest = true;
		}
		
		if (winCountsTowardsQuest)
		{
			return base.OnPitVictory();
		}
		
		return 0;
	}
	
	public override int OnPitDefeat()
	{
		return 0;
	}

	public override string Description
	{
		get
		{
			if (IsDailyQuest())
			{
				return GetDailyQuestDescription ();
			}
			else
			{
				return GetRegularQuestDescription ();
			}
		}
	}

	public string GetRegularQuestDescription()
	{
		if (quantity > 1)
		{
			return string.Format (StringExtension.Localise ("Win {0} Arena fights", "QS_ARENA_WINS"), quantity);
		}
		else
		{
			return StringExtension.Localise("Win an Arena fight", "QS_ARENA_WIN");			
		}
	}

	public string GetDailyQuestDescription()
	{
		string description = string.Empty;
		string languageTag = string.Empty;
		Quest quest = GetComponent<Quest>();
		
		// The key is built by appending suffixes to this base: a brag adds its text tag, a
		// specific hero adds _HERO_SPECIFIC, and a class requirement adds _BRAG_CLASS_HEROES.
		languageTag = "DM_WIN_ARENA_BATTLES";

		if (withBrag && brag != null)
		{
			// If this quest also specifies a specific archetype - judge that first
			if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
			{
				// A brag together with a specific hero gives a key such as
				// DM_WIN_ARENA_BATTLES_HERO_SPECIFIC_ followed by the brag tag, formatted with
				// quantity and the hero name.
				languageTag += "_HERO_SPECIFIC_" + brag.TextTag;
				description = string.Format (StringExtension.Localise (languageTag), quantity, StringExtension.Localise(quest.archetype.archetypeName));						
			}
			else
			{
				languageTag += "_" + brag.TextTag;
				
				// Only elemental-damage brags pass a third format argument, which is the localised
				// element.
				if (brag is SpecificElementalDamageBrag)
				{
					description = string.Format (StringExtension.Localise (languageTag), quantity, ((SpecificElementalDamageBrag)brag).GetLocalisedElement());		
				}
				else
				{
					description = string.Format (StringExtension.Localise (languageTag), quantity);		
				}
			}
		}
		else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
		{
			languageTag += "_HERO_SPECIFIC";
			description = string.Format (StringExtension.Localise (languageTag), quantity, StringExtension.Localise(quest.archetype.archetypeName));
		}
		else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			languageTag += "_BRAG_CLASS_HEROES";
			
			description = string.Format (StringExtension.Localise (languageTag), quantity, StringExtension.Localise(quest.archetypeClass.ToString()));
		}
		else
		{
			description = string.Format (StringExtension.Localise (languageTag), quantity);
		}
		return description;
	}
}

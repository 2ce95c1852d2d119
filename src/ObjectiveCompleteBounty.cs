/*
 * Objective for finishing a number of bounties, with one progress counted per completed bounty. Go
 * starts the tavern coroutine, then either sends Quit to the quest UI while the bounty onboarding
 * step exists or opens the tavern's bounty menu. The description reads this object's Quest
 * component to append any party requirement.
 */
using UnityEngine;

public class ObjectiveCompleteBounty : ObjectiveBase
{
	public override void Go()
	{
		this.StartCoroutine(Singleton<WorldMap>.Instance.GoToTavern());
		
		if (Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BountyIntro >()!=null)
		{
			Singleton<QuestUI>.Instance.SM.SendEvent("Quit");
		}
		else
		{
			// this opens up the menu for bounty in tavern
			PathedMapLocation m = Singleton<WorldMap>.Instance.tavernSubLocations.Find( x => x.location == FrontEnd.MapLocation.Bounty );
			// Find yields null when no tavern sub-location has the Bounty location, and Unity's
			// bool check then skips the click.
			if( m ){
				m.OnClickFromCode(true);
			}
		}
	}
	
	public override string Description
	{
		get
		{
			Quest questComponent = this.GetComponent<Quest>();
			
			string description = string.Format("QS_COMPLETE_N_BOUNTIES".Localise(), this.quantity);
			
			// if quest has an elemental requirement, add it to the objective description
			if(questComponent.partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				description = description + LINE_BREAK + string.Format("QS_PARTY_REQUIREMENT_USING_ELEMENT".Localise(), questComponent.archetypeElement);
			}
			else if(questComponent.partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				description = description + LINE_BREAK + string.Format("QS_PARTY_REQUIREMENT_USING_SPECIFIC".Localise(), questComponent.archetype.archetypeName.Localise());
			}
			else if(questComponent.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				description = description + LINE_BREAK + string.Format("QS_PARTY_REQUIREMENT_USING_CLASS".Localise(), questComponent.archetypeClass);
			}

			return description;
		}
	}

	public int OnBountyCompleted(string bountyId)
	{
		// bountyId is not read, so every bounty counts as one.
		return this.AddProgress (1);
	}
}

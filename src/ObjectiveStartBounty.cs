/// <summary>
/// Counts started bounties and routes the player to the tavern, then to its bounty sub-location
/// unless the bounty onboarding step is present.
/// </summary>
public class ObjectiveStartBounty : ObjectiveBase
{
	public override void Go()
	{
		base.StartCoroutine(Singleton<WorldMap>.Instance.GoToTavern());
		if (Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BountyIntro>() != null)
		{
			// With the onboarding step present, the quest screen is quit and the sub-location is
			// not clicked.
			Singleton<QuestUI>.Instance.SM.SendEvent("Quit");
		}
		else
		{
			PathedMapLocation pathedMapLocation = Singleton<WorldMap>.Instance.tavernSubLocations.Find((PathedMapLocation x) => x.location == FrontEnd.MapLocation.Bounty);
			if (pathedMapLocation)
			{
				pathedMapLocation.OnClickFromCode(true);
			}
		}
	}

	public override string Description
	{
		get
		{
			return string.Format("QS_START_N_BOUNTIES".Localise(), this.quantity);
		}
	}

	public int OnBountyStarted(string bountyId)
	{
		return base.AddProgress(1);
	}
}

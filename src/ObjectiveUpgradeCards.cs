/// <summary>
/// Counts card level-ups toward the quest, adding the levels gained by a matching card, and opens
/// card management unless onboarding takes the event.
/// </summary>
public class ObjectiveUpgradeCards : ObjectiveCards
{
	public override string Description
	{
		get
		{
			string description = string.Empty;
			if (this.quantity > 1)
			{
				description = string.Format("Level Up ACTION cards {0} times".Localise("QS_UPGRADE_CARDS_TIMES"), this.quantity);
			}
			else
			{
				description = "Level Up an ACTION card".Localise("QS_UPGRADE_CARD");
			}
			return ((!(this.GetRequirementString() == string.Empty)) ? (description + this.GetRequirementString()) : description);
		}
	}

	public int OnUpgradeCard(Card card, int levels)
	{
		// The new absolute progress is turned back into a delta; for example, progress 3 and a
		// 2-level upgrade add 2, while a non-matching card adds 0.
		int newProgress = base.Progress;
		if (base.Match(card))
		{
			newProgress += levels;
		}
		return base.AddProgress(newProgress - base.Progress);
	}

	public override void Go()
	{
		if (!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenCardManagement"))
		{
			if (this.GetRequiredPartyArchetype() == null)
			{
				Singleton<CardManagement>.Instance.Open();
			}
			else
			{
				Singleton<CardManagement>.Instance.Open(this.GetRequiredPartyArchetype());
			}
		}
		else
		{
			// When onboarding handles the event, the quest screen is quit instead of opening card
			// management.
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
	}
}

/// <summary>
/// Counts matching cards put into a hero's deck toward the quest and builds the objective's
/// localised text. Go opens card management, filtered to the required hero when there is one,
/// unless the onboarding flow takes the event.
/// </summary>
public class ObjectivePutCardInDeck : ObjectiveCards
{
	public override string Description
	{
		get
		{
			string text = string.Empty;
			if (this.quantity > 1)
			{
				text = string.Format("Put {0} ACTION cards in one of your Heroes' DECK".Localise("QS_PUT_ACTION_CARDS_IN_DECK"), this.quantity);
			}
			else
			{
				text = "QS_PUT_ACTION_CARD_IN_DECK".Localise();
			}
			return ((!(this.GetRequirementString() == string.Empty)) ? (text + this.GetRequirementString()) : text);
		}
	}

	public int OnPutCardInDeck(Card card)
	{
		// Each matching card adds one step; any other card returns 0 and leaves progress alone.
		if (base.Match(card))
		{
			return base.AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		// When SendEvent returns true the onboarding flow handles it, so the quest screen is quit
		// instead.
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
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
	}
}

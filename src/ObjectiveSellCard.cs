/// <summary>
/// Counts matching cards sold and opens card management, filtered to the required hero when there
/// is one, unless onboarding takes the event.
/// </summary>
public class ObjectiveSellCard : ObjectiveCards
{
	public int OnSellCard(Card card)
	{
		// Each matching sale adds one step; other cards return 0.
		if (base.Match(card))
		{
			return base.AddProgress(1);
		}
		return 0;
	}

	public override string Description
	{
		get
		{
			string text = string.Empty;
			if (this.quantity > 1)
			{
				text = string.Format("Sell {0} ACTION cards".Localise("QS_SELL_ACTION_CARDS"), this.quantity);
			}
			else
			{
				text = "Sell an ACTION card".Localise("QS_SELL_ACTION_CARD");
			}
			return ((!(this.GetRequirementString() == string.Empty)) ? (text + this.GetRequirementString()) : text);
		}
	}

	public override void Go()
	{
		// When onboarding handles the event, no further step is taken here.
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
	}
}

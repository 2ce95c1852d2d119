/*
 * Counts card pack purchases, one per call. Go quits the quest UI, then opens the card shop unless
 * onboarding handles the event.
 */
using Onboarding;

public class ObjectiveBuyCardPack : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return string.Format("OBJECTIVE_BUY_CARD_PACK".Localise(), this.quantity);
		}
	}

	public int OnBuyCardPack()
	{
		return this.AddProgress(1);
	}

	public override void Go()
	{
		global::Singleton<global::QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		// When SendEvent returns true, the shop is not opened.
		if (!global::Singleton<global::Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenCardShop"))
		{
			global::Singleton<global::Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "quests");
		}
	}
}

/*
 * Runs an onboarding step that, after an intro conversation, picks a merge outcome for the
 * player's latest SSR card or finishes early. Each outcome state opens the merge UI and shows its
 * own conversation, and every conversation ends in Finish, which completes and destroys the step.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class LegendaryIntro : OnboardingStep
	{
	    public override bool SendEvent(string e)
	    {
	        if (SM.HasTransition(e))
	        {
	            SM.SendEvent(e);
	            return true;
	        }

	        return false;
	    }

		private void OnClickOk()
		{
			// Finish is sent if there is no latest SSR, it has no RelevantSRConfigId, or no SR
			// dupe exists. A dupe at EvolutionLevel 1 gives SRLowLevel; at 2 or above it gives
			// SREquipped if the dupe is in a deck, otherwise CanMerge.
			Card card = Session.Instance.Player.GetLatestSSR();
			if (card == null || card.RelevantSRConfigId == null) {
				SM.SendEvent("Finish");
				return;
			}
			Card bestCardToMergeWith = MergeLegendaryUI.GetBestSRDupe(card);
			if (bestCardToMergeWith != null) {
				if (bestCardToMergeWith.EvolutionLevel < 2) {
					SM.SendEvent("SRLowLevel");
				} else {
					var cardsInDecks = Session.Instance.Player.GetCardsInDecks();
					if (cardsInDecks.Contains(bestCardToMergeWith)) {
						SM.SendEvent("SREquipped");
					} else {
						SM.SendEvent("CanMerge");
					}
				}
			} else {
				SM.SendEvent("Finish");
			}
		}

		private void OpenMergeUI()
		{

			// Closes card opening, an open shop and an active guild war popup before the merge UI
			// opens on the latest SSR.
			if (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive")
				CardOpeningUI.Instance.SM.SendEvent("Deactivate");

			if (Shop.Instance && Shop.Instance.SM.CurrentState == "ShopOpen")
				Shop.Instance.SM.SendEvent("Close");

			if (GuildWarController.Instance != null && GuildWarController.Instance.IsEventPopUpActive())
			{
				GuildWarController.Instance.DeactivateEventPopUpAndRewardWheel();
			}

			MergeLegendaryUI.Instance.Activate(Session.Instance.Player.GetLatestSSR(), null);
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			switch (change.To)
			{
				case "Intro":
					{
						var cUI = CreateConversationUI(0, OnClickOk, null);

						if (GuildWarController.Instance != null && GuildWarController.Instance.IsEventPopUpActive()
							&& GuildWarController.Instance.RewardWheelUIInstance != null)
						{
							// While the guild war popup and its reward wheel are shown, the
							// conversation is moved under the wheel and keeps its local transform.
							cUI.transform.SetParent(GuildWarController.Instance.RewardWheelUIInstance.transform, false);
						}
						break;
					}
				case "SRLowLevel":
					OpenMergeUI();
					CreateConversationUI(2, delegate
					{
						SM.SendEvent("Finish");
					}, null);
					break;
				case "SREquipped":
					OpenMergeUI();
					CreateConversationUI(1, delegate
					{
						SM.SendEvent("Finish");
					}, null);
					break;
				case "CanMerge":
					OpenMergeUI();
					CreateConversationUI(3, delegate
					{
						SM.SendEvent("Finish");
					}, null);
					break;
				case "Finished":
					DestroyUIElement();
					OnboardingManager.Instance.CompleteStep(this, null);
					Destroy(gameObject);
					break;
			}
		}
	}
}

/*
 * Onboarding step that introduces card management through three message boxes, each queued when
 * the state machine enters a given state. While in DeckSizeIncrease, Update checks each frame and
 * sends CardManagementMessage once ProgressEvents is no longer showing. The first message's OK
 * opens CardManagement. The BoughtPack message's OK opens it again, completes the step and
 * destroys this GameObject.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

namespace Onboarding
{
	public class CardManagementIntro : OnboardingStep
	{
		public CardManagementIntro()
		{
		}

		// send event to state machine
		public override bool SendEvent (string e) {
			// Returns whether the state machine had a transition for the event; events without one
			// are ignored.
			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			} else {
				return false;
			}
		}
		
		protected override void Update () {
			base.Update();
			if (SM.CurrentState == "DeckSizeIncrease")
			{
				// Holds the message back until ProgressEvents stops showing.
				if (!Singleton<ProgressEvents>.Instance.IsShowing())
				{
					SM.SendEvent("CardManagementMessage");
				}
			}
			
		}
		
		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
            if (change.To == "CardManagementMessage")
			{
				Singleton<MessageBoxManager>.Instance.Enqueue("Now that your deck size has increased, let’s check out your cards and get you some new ones!", true,
					new System.Collections.Generic.List<MessageBox.ButtonData>()
					{
						new MessageBox.ButtonDataAction("OK", (x) => { Singleton<CardManagement>.Instance.Open();}, MessageBox.ButtonData.ButtonType.Generic)
					}
				);
			}
			if (change.To == "CardManagement")
			{
				Singleton<MessageBoxManager>.Instance.Enqueue("This is where you can edit your deck and check out your cards to see how they are progressing. Cards earn XP from fighting. When their XP is maxed out, you can use gold or keys to level them up. Remember! Cards don’t continue to earn XP nce they are maxed so be sure to level them up quickly! You can also buy card packs from here. The first one is on us!", true,
					new System.Collections.Generic.List<MessageBox.ButtonData>()
					{
						new MessageBox.ButtonDataAction("OK", (x) => {}, MessageBox.ButtonData.ButtonType.Generic)
					}
				);
			}
			// The step completes only when the player presses OK on this message, not when the
			// state is entered.
			if (change.To == "BoughtPack")
			{
				Singleton<MessageBoxManager>.Instance.Enqueue("Great! Card packs give out random cards. Buy the better packs for a better chance at great cards. Now let’s see what you got. You can swap cards between your deck and your collection by dragging them. Tap ‘EDIT DECK’ to access your collection.", true,
					new System.Collections.Generic.List<MessageBox.ButtonData>()
					{
						new MessageBox.ButtonDataAction("OK", (x) => { Singleton<CardManagement>.Instance.Open(); Singleton<OnboardingManager>.Instance.CompleteStep(this); Destroy(gameObject);}, MessageBox.ButtonData.ButtonType.Generic)
					}
				);
			}
		}
	}
}

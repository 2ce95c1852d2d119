/*
 * Runs the bounty-board tutorial by reacting to state changes of its state machine. Each named
 * state sets up a conversation, a highlight or a UI lock, and some states move the machine on by
 * sending events. The GodRay field is created in PulseBountyBoard and torn down in
 * PulseBountyCard. The camera and bounty UI locks set along the way are lifted only in Finished,
 * where the step also destroys itself.
 */
namespace Onboarding
{
	using static FrontEnd;
	using static StateMachine;
	using System;
	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.UI;

	public class BountyIntro : OnboardingStep, IDisableMapItems
	{
		public GameObject GodRayPrefab;
		private GameObject GodRay;

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			switch (change.To)
			{
				case "BountyBoardIntro":
					// Only reply index 1 or 2 advances the machine with "OK"; any other index
					// leaves it in this state.
					base.CreateNextConversation(null, delegate (int i) {
						if ((i == 1) || (i == 2))
						{
							this.SM.SendEvent("OK");
						}
					});
					break;

				case "PulseBountyBoard":
				{
					PathedMapLocation pathedMapLocation = Singleton<WorldMap>.Instance.tavernSubLocations.Find(x => x.location == MapLocation.Bounty);
					if (pathedMapLocation != null)
					{
						// Reuses an existing ray, so re-entering this state does not spawn a
						// second one.
						if (this.GodRay == null)
						{
							this.GodRay = UnityEngine.Object.Instantiate<GameObject>(this.GodRayPrefab);
							// The ray starts 9 units above the location, and the tween below drops
							// it onto the location over 1 second.
							this.GodRay.transform.position = pathedMapLocation.transform.position + new Vector3(0f, 9f, 0f);
						}
						iTween.MoveTo(this.GodRay, iTween.Hash(new object[] { "position", pathedMapLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f }));
						base.AddPulse(pathedMapLocation.gameObject);
					}
					// The camera is locked even when no bounty location is found, and it stays
					// locked until Finished.
					Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
					break;
				}

				case "OpenBountyBoard":
				{
					PathedMapLocation pathedMapLocation2 = Singleton<WorldMap>.Instance.tavernSubLocations.Find(x => x.location == MapLocation.Bounty);
					if (pathedMapLocation2 != null)
					{
						// "OK" is sent only from the Pull callback, so with no bounty location the
						// machine waits here.
						Singleton<BountyManager>.Instance.Pull(delegate {
							Singleton<BountiesUI>.Instance.Open();
							this.SM.SendEvent("OK");
						});
					}
					if (Singleton<BountiesUI>.Instance != null)
					{
						// Hiding Back and disabling the dimmer keeps the player on the board;
						// Finished restores both.
						Singleton<BountiesUI>.Instance.BackButton.gameObject.SetActive(false);
						Singleton<BountiesUI>.Instance.DimmerButton.interactable = false;
					}
					break;
				}

				case "PulseBountyCard":
				{
					if (Singleton<LetterBox>.Instance)
					{
						Singleton<LetterBox>.Instance.TurnOn(false);
					}
					PathedMapLocation pathedMapLocation3 = Singleton<WorldMap>.Instance.tavernSubLocations.Find(x => x.location == MapLocation.Bounty);
					if (pathedMapLocation3 != null)
					{
						base.RemovePulse(pathedMapLocation3.gameObject);
						if (this.GodRay)
						{
							// Mirrors the entry animation by raising the ray 9 units over 0.5
							// seconds, and destruction is delayed 1 second so the tween can finish
							// first.
							iTween.MoveTo(this.GodRay, iTween.Hash(new object[] { "position", this.GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f }));
							UnityEngine.Object.Destroy(this.GodRay, 1f);
						}
					}
					base.CreateNextConversation(null, null);
					GameObject firstBountyCard = Singleton<BountiesUI>.Instance.GetFirstBountyCard();
					Button component = (firstBountyCard == null) ? null : firstBountyCard.GetComponent<Button>();
					if (component)
					{
						component.onClick.AddListener(new UnityAction(this.HandleBountyButtonClicked));
					}
					// The first card is pulsed only when at least one bounty is available.
					if (Singleton<BountyManager>.Instance.AvailableBounties.Count > 0)
					{
						base.AddPulse(Singleton<BountiesUI>.Instance.GetFirstBountyCard());
					}
					break;
				}

				case "Team":
					base.CreateNextConversation(null, null);
					break;

				case "TheJoke":
					Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
					base.CreateNextConversation(null, null);
					break;

				case "Finished":
					Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = false;
					Singleton<FrontEnd>.Instance.teamOrderWindow.ClearPartyRestriction();
					if (Singleton<BountiesUI>.Instance != null)
					{
						Singleton<BountiesUI>.Instance.BackButton.gameObject.SetActive(true);
						Singleton<BountiesUI>.Instance.DimmerButton.interactable = true;
					}
					base.DestroyUIElement();
					// Unity defers the actual destroy to the end of the frame, so the BountiesUI
					// calls below still run.
					UnityEngine.Object.Destroy(base.gameObject);
					Singleton<BountiesUI>.Instance.ClearUI();
					Singleton<BountiesUI>.Instance.Back();
					break;
			}
		}

		private void HandleBountyButtonClicked()
		{
			this.SM.SendEvent("BountyCardClicked");
			// Limits the team order window to the onboarding archetype, which Finished clears.
			Singleton<FrontEnd>.Instance.teamOrderWindow.SetPartyRestriction(Quest.PartyRequirement.SpecificArchetype, Singleton<BountyManager>.Instance.BountyOnboardingArchetype);
			GameObject firstBountyCard = Singleton<BountiesUI>.Instance.GetFirstBountyCard();
			Button component = firstBountyCard.GetComponent<Button>();
			if (component)
			{
				// A new delegate for the same method on this instance compares equal, so this
				// removes the one-shot listener added in PulseBountyCard.
				component.onClick.RemoveListener(new UnityAction(this.HandleBountyButtonClicked));
			}
		}

		public bool IsDisabled(MapLocation location)
		{
			// No map location is ever disabled during this step.
			return false;
		}

		public override bool NeedsToComplete(string stepName)
		{
			return (stepName == "BountyOnboarding");
		}

		public override bool SendEvent(string eventName)
		{
			// Events the current state cannot handle are not sent, and false tells the caller they
			// were ignored.
			if (!this.SM.HasTransition(eventName))
			{
				return false;
			}
			this.SM.SendEvent(eventName);
			return true;
		}
	}
}

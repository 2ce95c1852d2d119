/*
 * Guides the player through upgrading one chosen card. It hides and disables front-end buttons,
 * pulses controls in turn (the card management button, the target card, the upgrade button, a
 * feeder card and the confirm button), and restores them at the end. The step's own state machine
 * SM drives the flow. OnStateMachineStateChange sets up or tears down UI on each state entry,
 * SendEvent filters which outside events reach SM, and Update polls the card management screen's
 * state machine to pick the message shown. The config stores each referenced resource by Id, with
 * an empty string meaning none.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public partial class UpgradeCard : OnboardingStep, IDisableMapItems
	{
		// The value is the index of the message shown for it; Intro and Invalid show none.
		private enum EMessageState
		{
			Invalid = -1,
			Intro = 0,
			TapCard = 1,
			ChooseFeeders = 2
		}

		// The card the player is led to upgrade, with which feeder card, once this dungeon is won.
		public Card forceUpgradeCard;
		public FeederCard feederCardToUse;
		public Dungeon dungeonToHaveCompleted;

		/// <summary>
		/// Last message state Update acted on. Entering the "CardManagement" state resets it to
		/// Intro, so the next differing result of GetMessageState rebuilds the message.
		/// </summary>
		private EMessageState CurrentMessageState = EMessageState.Invalid;

		protected partial class UpgradeCardConfig : global::Onboarding.OnboardingStep.OnboardingStepConfig
		{
			/// <summary>
			/// Resource Ids. An empty string means no reference, and LoadConfig maps it back to
			/// null.
			/// </summary>
			public string forceUpgradeCard;
			public string feederCardToUse;
			public string dungeonToHaveCompleted;

			public UpgradeCardConfig()
			{
				forceUpgradeCard = string.Empty;
				feederCardToUse = string.Empty;
				dungeonToHaveCompleted = string.Empty;
			}
		}

		public UpgradeCard()
		{
		}

		public override void GetConfig(ref ConfigBase o)
		{
			// The derived config is created first so base.GetConfig fills the shared fields into
			// this same object, which is then read back as UpgradeCardConfig.
			o = new UpgradeCardConfig();
			base.GetConfig(ref o);
			UpgradeCardConfig upgradeCardConfig = (UpgradeCardConfig)(o as UpgradeCardConfig);
			// Unity's bool conversion on Object treats unassigned or destroyed references as
			// false, so an unset reference leaves its Id empty.
			if ((bool)(UnityEngine.Object)forceUpgradeCard)
			{
				upgradeCardConfig.forceUpgradeCard = forceUpgradeCard.Id;
			}
			if ((bool)(UnityEngine.Object)feederCardToUse)
			{
				upgradeCardConfig.feederCardToUse = feederCardToUse.Id;
			}
			if ((bool)(UnityEngine.Object)dungeonToHaveCompleted)
			{
				upgradeCardConfig.dungeonToHaveCompleted = dungeonToHaveCompleted.Id;
			}
		}

		public override void LoadConfig(object o)
		{
			// o must be an UpgradeCardConfig; otherwise the as-cast yields null and the field
			// reads below throw.
			base.LoadConfig(o);
			UpgradeCardConfig upgradeCardConfig = o as UpgradeCardConfig;
			ConfigResourceManager instance = ConfigResourceManager.Instance;
			// An empty Id loads as null; any other Id is resolved by type through
			// ConfigResourceManager.
			forceUpgradeCard = (upgradeCardConfig.forceUpgradeCard != string.Empty) ? instance.GetResource<Card>(upgradeCardConfig.forceUpgradeCard) : null;
			feederCardToUse = (upgradeCardConfig.feederCardToUse != string.Empty) ? instance.GetResource<FeederCard>(upgradeCardConfig.feederCardToUse) : null;
			dungeonToHaveCompleted = (upgradeCardConfig.dungeonToHaveCompleted != string.Empty) ? instance.GetResource<Dungeon>(upgradeCardConfig.dungeonToHaveCompleted) : null;
		}

		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance)
			{
				ConfigPatchManager.Instance.ApplyConfigPatches<UpgradeCardConfig>(this, false);
			}
		}

		/// <summary>
		/// Returns true only when SM has a transition for e and has been sent it; earlier checks
		/// swallow some events by returning false.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				// Deck management is hidden whenever "Map" arrives, even if the event is then
				// dropped. "Map" passes only when bit value 4 of the dungeon's star mask is set:
				// stars 5 (binary 101) passes, stars 3 (binary 011) does not.
				FrontEnd.Instance.HideDeckManagement = true;
				if ((DungeonManager.Instance.GetDungeonStars(dungeonToHaveCompleted) & 4) == 0)
				{
					return false;
				}
			}
			if (DungeonFlow.Instance && DungeonFlow.Instance.Dungeon)
			{
				DungeonFlow instance = DungeonFlow.Instance;
				// While SM is still "Inactive", events raised inside any other dungeon are
				// dropped, so the step can only begin from the target dungeon.
				if (instance.Dungeon.Id != dungeonToHaveCompleted.Id && SM.CurrentState == "Inactive")
				{
					return false;
				}
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only the None location is ever reported as disabled, and only while SM is outside the
		/// "Inactive" state.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if (location == FrontEnd.MapLocation.None)
			{
				if (!(SM.CurrentState == "Inactive"))
				{
					return true;
				}
				return false;
			}
			return false;
		}

		protected override void Update()
		{
			base.Update();
			// Polled every frame, but the message UI is destroyed and rebuilt only when the state
			// differs from the last one acted on.
			if (SM.CurrentState == "CardManagement")
			{
				EMessageState messageState = GetMessageState();
				if (messageState != CurrentMessageState)
				{
					CurrentMessageState = messageState;
					DestroyUIElement();
					// The int cast is the message index: TapCard shows message 1 and ChooseFeeders
					// message 2.
					if (CurrentMessageState != EMessageState.Invalid && CurrentMessageState != 0)
					{
						CreateMessageUI((int)CurrentMessageState, null);
					}
				}
			}
			else
			{
				if (!(SM.CurrentState == "Outro"))
				{
					return;
				}
				StateMachine cardManagementStateMachine=((Component)CardManagement.Instance).GetComponent<StateMachine>();
				// During Outro, once card management is back on "ChooseHero" and conversations
				// remain, the next conversation plays and its callback sends "Finished" to SM.
				if (cardManagementStateMachine.CurrentState == "ChooseHero" && CurrentConversation < Converstations.Count)
				{
					RemovePulse(((Component)CardManagement.Instance.backButton).gameObject);
					CreateNextConversation(delegate
					{
						SM.SendEvent("Finished");
					}, null);
				}
			}
		}

		/// <summary>
		/// Maps the card management state to a message and adjusts pulses as a side effect.
		/// "ChooseHero" gives TapCard and pulses the target card. "CardDetails" removes those
		/// pulses and gives Invalid. "Upgrade" gives ChooseFeeders. Anything else, or a missing
		/// instance or state machine, gives Invalid.
		/// </summary>
		private EMessageState GetMessageState()
		{
			if (CardManagement.Instance)
			{
				StateMachine cardManagementStateMachine=((Component)CardManagement.Instance).GetComponent<StateMachine>();
				if (cardManagementStateMachine)
				{
					if (cardManagementStateMachine.CurrentState == "ChooseHero")
					{
						CardButton[] deckCardButtons=((Component)CardManagement.Instance.deckList).GetComponentsInChildren<CardButton>(true);
						CardButton[] cardButtons=deckCardButtons;
						foreach (CardButton cardButton in cardButtons)
						{
							if (cardButton.Card && cardButton.Card.Id == forceUpgradeCard.Id)
							{
								CardButtonDragAndDrop dragAndDrop=((Component)cardButton).GetComponent<CardButtonDragAndDrop>();
								if (dragAndDrop)
								{
									// Removes the target card's drag-and-drop component, leaving
									// it pulsing in place.
									UnityEngine.Object.Destroy(dragAndDrop);
								}
								AddPulse(((Component)cardButton).gameObject);
							}
						}
						return EMessageState.TapCard;
					}
					if (cardManagementStateMachine.CurrentState == "CardDetails")
					{
						CardButton[] deckCardButtons=((Component)CardManagement.Instance.deckList).GetComponentsInChildren<CardButton>(true);
						CardButton[] cardButtons=deckCardButtons;
						foreach (CardButton cardButton in cardButtons)
						{
							if (cardButton.Card && cardButton.Card.Id == forceUpgradeCard.Id)
							{
								RemovePulse(((Component)cardButton).gameObject);
							}
						}
						return EMessageState.Invalid;
					}
					if (cardManagementStateMachine.CurrentState == "Upgrade")
					{
						if (CardManagement.Instance && CardManagement.Instance.upgradeUI && CardManagement.Instance.upgradeUI.collection)
						{
							FeederCardButton feederCardButton=null;
							if (feederCardButton == null)
							{
								// Takes the first FeederCardButton found under the collection. It
								// pulses until any card has been used, then the pulse is removed.
								feederCardButton = ((Component)CardManagement.Instance.upgradeUI.collection).GetComponentInChildren<FeederCardButton>();
							}
							if (feederCardButton)
							{
								UIPulse feederPulse=((Component)feederCardButton).GetComponent<UIPulse>();
								if (feederPulse == null)
								{
									if (!CardManagement.Instance.upgradeUI.HasUsedAnyCards())
									{
										feederPulse = ((Component)feederCardButton).gameObject.AddComponent<UIPulse>();
									}
								}
								else if (CardManagement.Instance.upgradeUI.HasUsedAnyCards())
								{
									feederPulse.Remove();
								}
							}
							// The confirm button pulses only once at least one card has been used
							// for the upgrade.
							if (CardManagement.Instance.upgradeUI.HasUsedAnyCards())
							{
								AddPulse(((Component)CardManagement.Instance.upgradeUI.confirmButton).gameObject);
							}
							else
							{
								RemovePulse(((Component)CardManagement.Instance.upgradeUI.confirmButton).gameObject);
							}
						}
						return EMessageState.ChooseFeeders;
					}
				}
			}
			return EMessageState.Invalid;
		}

		/// <summary>
		/// Sends "Deactivate" to the dungeon completion screen's state machine. Passed as the
		/// callback of the GetFeeders conversation.
		/// </summary>
		private void BackToFrontEnd()
		{
			((Component)DungeonCompletion.Instance).GetComponent<StateMachine>().SendEvent("Deactivate");
		}

		private void ShowDeckManagement()
		{
			FrontEnd.Instance.HideDeckManagement = false;
			AddPulse(FrontEnd.Instance.cardManagementButton);
			CreateNextMessageUI(null);
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "GetFeeders")
			{
				if (Game.Instance && Game.Instance.completionUI)
				{
					// The completion screen's tap-to-continue prompt is hidden, so the
					// conversation callback is what leaves the screen.
					Game.Instance.completionUI.tapToContinue.SetActive(false);
				}
				CreateNextConversation(BackToFrontEnd, null);
				return;
			}
			if (change.To == "Intro")
			{
				FrontEnd.Instance.HideHeroManagement = true;
				FrontEnd.Instance.HideDeckManagement = true;
				// Invoke looks the method up by name, so renaming ShowDeckManagement breaks this
				// call without a compile error. The 0.3 s delay lets the other buttons be disabled
				// first.
				Invoke("ShowDeckManagement", 0.3f);
				DisableButton(FrontEnd.Instance.missionsSideButton);
				DisableButton(FrontEnd.Instance.heroesSideButton);
				DisableButton(FrontEnd.Instance.cardShopSideButton);
				EnableButton(FrontEnd.Instance.cardManagementButton);
				if (CardManagement.Instance && CardManagement.Instance.deckList)
				{
					DisableButton(((Component)CardManagement.Instance.editDeckButton).gameObject);
					DisableButton(((Component)CardManagement.Instance.heroAbilitiesButton).gameObject);
					DisableButton(((Component)CardManagement.Instance.collectionButton).gameObject);
				}
				return;
			}
			if (change.To == "CardManagementIntro")
			{
				RemovePulse(FrontEnd.Instance.cardManagementButton);
				EnableButton(FrontEnd.Instance.missionsSideButton);
				EnableButton(FrontEnd.Instance.heroesSideButton);
				// The shop button comes back only if the "ShopUnlocked" onboarding step is
				// complete; otherwise it stays disabled from Intro.
				if (OnboardingManager.Instance.HasCompleted("ShopUnlocked"))
				{
					EnableButton(FrontEnd.Instance.cardShopSideButton);
				}
				// The conversation index is set to 1 before CreateNextConversation. That
				// conversation's callback sends "OK" to SM.
				CurrentConversation = 1;
				DestroyUIElement();
				CreateNextConversation(delegate
				{
					SM.SendEvent("OK");
				}, null);
				DisableButton(((Component)CardManagement.Instance.backButton).gameObject);
				((Selectable)CardManagement.Instance.deckManagementUI.GetComponent<Button>()).interactable = false;
				((Selectable)((Component)CardManagement.Instance.upgradeUI).GetComponent<Button>()).interactable = false;
				CardManagement.Instance.DisableChangingArchetype();
				AddPulse(((Component)CardManagement.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton).gameObject);
				// Moves each matching button's parent to the first sibling position, so the target
				// card comes first in the deck list.
				CardButton[] deckCardButtons=((Component)CardManagement.Instance.deckList).GetComponentsInChildren<CardButton>(true);
				CardButton[] cardButtons=deckCardButtons;
				foreach (CardButton cardButton in cardButtons)
				{
					if (cardButton.Card && cardButton.Card.Id == forceUpgradeCard.Id)
					{
						((Component)cardButton).transform.parent.SetAsFirstSibling();
					}
				}
				return;
			}
			if (change.To == "CardManagement")
			{
				if (CardManagement.Instance && CardManagement.Instance.deckList)
				{
					CardButton[] deckCardButtons=((Component)CardManagement.Instance.deckList).GetComponentsInChildren<CardButton>(true);
					CardButton[] cardButtons=deckCardButtons;
					foreach (CardButton cardButton in cardButtons)
					{
						// Every other card button is made non-interactable so only the target card
						// can be chosen. Outro restores them.
						if (cardButton.Card && cardButton.Card.Id != forceUpgradeCard.Id)
						{
							Button button=((Component)cardButton).GetComponent<Button>();
							if (button)
							{
								((Selectable)button).interactable = false;
							}
						}
					}
				}
				// Intro shows no message. Update's next comparison then triggers a rebuild when
				// card management reports TapCard or ChooseFeeders.
				CurrentMessageState = EMessageState.Intro;
				return;
			}
			if (change.To == "Outro")
			{
				// Outro completes the step with OnboardingManager. It then undoes the locks and
				// pulses set in Intro, CardManagementIntro and CardManagement, and pulses the back
				// button to lead the player out.
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				OnboardingManager.Instance.CompleteStep(this, null);
				RemovePulse(((Component)CardManagement.Instance.upgradeUI.confirmButton).gameObject);
				EnableButton(((Component)CardManagement.Instance.backButton).gameObject);
				AddPulse(((Component)CardManagement.Instance.backButton).gameObject);
				((Selectable)CardManagement.Instance.deckManagementUI.GetComponent<Button>()).interactable = true;
				((Selectable)((Component)CardManagement.Instance.upgradeUI).GetComponent<Button>()).interactable = true;
				CardManagement.Instance.EnableChangingArchetype();
				if (CardManagement.Instance)
				{
					EnableButton(((Component)CardManagement.Instance.editDeckButton).gameObject);
					EnableButton(((Component)CardManagement.Instance.heroAbilitiesButton).gameObject);
					EnableButton(((Component)CardManagement.Instance.collectionButton).gameObject);
					RemovePulse(((Component)CardManagement.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton).gameObject);
				}
				if (CardManagement.Instance && CardManagement.Instance.deckList)
				{
					CardButton[] deckCardButtons=((Component)CardManagement.Instance.deckList).GetComponentsInChildren<CardButton>(true);
					CardButton[] cardButtons=deckCardButtons;
					foreach (CardButton cardButton in cardButtons)
					{
						if (!cardButton.Card)
						{
							continue;
						}
						// The target card only loses its pulse. Its Button was never disabled, so
						// only the other cards are re-enabled below.
						if (cardButton.Card.Id == forceUpgradeCard.Id)
						{
							UIPulse targetPulse=((Component)cardButton).gameObject.GetComponent<UIPulse>();
							if (targetPulse)
							{
								targetPulse.Remove();
							}
							continue;
						}
						Button button=((Component)cardButton).GetComponent<Button>();
						if (button)
						{
							((Selectable)button).interactable = true;
						}
					}
				}
				// The true argument includes inactive children, so pulses are cleared from hidden
				// feeder buttons too.
				FeederCardButton[] collectionFeederButtons=((Component)CardManagement.Instance.upgradeUI.collection).GetComponentsInChildren<FeederCardButton>(true);
				FeederCardButton[] feederButtons=collectionFeederButtons;
				foreach (FeederCardButton feederCardButton in feederButtons)
				{
					UIPulse feederPulse=((Component)feederCardButton).GetComponent<UIPulse>();
					if (feederPulse)
					{
						feederPulse.Remove();
					}
				}
			}
			else if (change.To == "Finished")
			{
				((Component)CardManagement.Instance).GetComponent<StateMachine>().SendEvent("Back");
				// Sends "Back" to card management, then destroys this step's GameObject, ending
				// the onboarding step.
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		/// <summary>
		/// "CardUpgrade" always requires completing this step. "ForceQuestCollection" requires it
		/// only once the target dungeon's star mask has bit value 4 set, the same test SendEvent
		/// applies to "Map".
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "CardUpgrade")
			{
				return true;
			}
			if (e == "ForceQuestCollection" && (DungeonManager.Instance.GetDungeonStars(dungeonToHaveCompleted) & 4) != 0)
			{
				return true;
			}
			return false;
		}
	}
}

/*
 * Routes the Escape key, which is how the Android Back button arrives, to whichever open screen
 * should handle it. Update polls for the key's release each frame and calls OnGoBack. OnGoBack
 * first closes the most recently registered closable UI. Only when none is left does it walk a
 * fixed priority chain of singleton screens and act on the first one that is present or active.
 * The order of that else-if chain decides which overlay wins over the screen beneath it, and in
 * the front end an unmatched press quits the application.
 */
using System.Collections.Generic;
using UnityEngine;
using Onboarding;

/// <summary>
/// Intercepts the Back button on Android and redirects it to the current window
/// </summary>
public partial class ButtonInputManager : Singleton<ButtonInputManager>
{
	/// <summary>
	/// Used as a stack: the last UI added is the first one closed, one per press.
	/// </summary>
	private List<IBackButtonClosable> uisToClose;

	public ButtonInputManager()
	{
		// Created at construction, so AddUIToClose and OnGoBack never see a null list.
		uisToClose = new List<IBackButtonClosable>();
	}

	public void AddUIToClose(IBackButtonClosable ui)
	{
		// Null entries are pruned on every add so dead references do not pile up. Duplicates are
		// not filtered, so a UI added twice gets Close called on two separate presses.
		uisToClose.RemoveAll(x => x == null);
		uisToClose.Add(ui);
	}

	void Update()
	{
		// GetKeyUp is true only on the release frame, so holding the key triggers a single back
		// action.
		if (Input.GetKeyUp(KeyCode.Escape))
		{
			OnGoBack();
		}
	}

	void OnGoBack()
	{
		if (uisToClose.Count > 0)
		{
			// Pruning before indexing makes the last entry a live one. For example, [A, null]
			// becomes [A] and A is closed. If every entry was null, the count drops to zero and
			// control falls through to the screen chain.
			uisToClose.RemoveAll(x => x == null);
			if (uisToClose.Count > 0)
			{
				uisToClose[uisToClose.Count-1].Close();
				uisToClose.RemoveAt(uisToClose.Count-1);
				// Returning here makes one press close exactly one registered UI and skip every
				// screen check.
				return;
			}
		}
		// In game, the front-end chain is skipped entirely. An in-game press that matches no
		// branch does nothing and never quits.
		if (Game.Instance) // in game
		{
			if (OnboardingManager.Instance && OnboardingManager.Instance.ActiveConversation) // onboarding
			{
				// A visible Next button in its Showing state marks the end of the conversation, so
				// back closes it. Otherwise back advances one item, never skipping the whole
				// conversation.
				if (OnboardingManager.Instance.ActiveConversation.NextButton.activeSelf && OnboardingManager.Instance.ActiveConversation.NextButton.GetComponent<UIShowHide>().GetState() == UIShowHide.EState.Showing) // at the end, close on back
				{
					OnboardingManager.Instance.ActiveConversation.Close();
				}
				else
				{
					OnboardingManager.Instance.ActiveConversation.ShowNextItem();
				}
			}
			else if (InfoBoxUI.Instance) // info box
			{
				InfoBoxUI.Instance.Close();
			}
			else if (Game.Instance.completionUI && Game.Instance.completionUI.gameObject.activeSelf) // dungeon completion
			{
				Game.Instance.completionUI.OnClickedOk();
			}
			else if (Settings.Instance) // settings page
			{
				// The event depends on the current state, so back in game closes settings when
				// they are active and opens them when they are not.
				if (Settings.Instance.SM.CurrentState == "Active")
				{
					Settings.Instance.SM.SendEvent("Deactivate");
				}
				else
				{
					Settings.Instance.SM.SendEvent("Activate");
				}
			}
		}
		else if (FrontEnd.Instance) // frontend
		{
			if (ConnectingUI.Instance && ConnectingUI.Instance.IsShowing())
			{
				// defocusing makes on iOS it thinks that the connecting UI should be shown
				//	so connecting will fall through to the back button event
				//	but we shouldn't go back from cancelling a connection
				//  so we ignore it
			}
			else if (OnboardingManager.Instance && OnboardingManager.Instance.ActiveConversation) // onboarding
			{
				if (OnboardingManager.Instance.ActiveConversation.NextButton.activeSelf && OnboardingManager.Instance.ActiveConversation.NextButton.GetComponent<UIShowHide>().GetState() == UIShowHide.EState.Showing) // at the end, close on back
				{
					OnboardingManager.Instance.ActiveConversation.Close();
				}
				else
				{
					OnboardingManager.Instance.ActiveConversation.ShowNextItem();
				}
			}
			else if (OnboardingManager.Instance && OnboardingManager.Instance.ActiveMessage && OnboardingManager.Instance.ActiveMessage.TapAnywhere && OnboardingManager.Instance.ActiveMessage.TapAnywhere.activeSelf && OnboardingManager.Instance.ActiveMessage.OkButton && OnboardingManager.Instance.ActiveMessage.OkButton.interactable)
			{
				OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke();
			}
			else if (MessageBoxManager.Instance && MessageBoxManager.Instance.IsShowingMessage()) // message box
			{
				MessageBoxManager.Instance.DismissActiveMessageBox();
			}
			else if (ProgressEvents.Instance && ProgressEvents.Instance.IsShowing()) // progress events
			{
				// The progress event is closed through its own state machine. A missing event UI
				// or state machine makes the press a no-op.
				var ev = ProgressEvents.Instance.CurrentEventUI;
				if (ev)
				{
					var sm = ev.GetComponent<StateMachine>();
					if (sm)
					{
						sm.SendEvent("Deactivate");
					}
				}
			}
			else if (FrontEnd.Instance.activeRewardsReceivedUI) // special case for when we are showing the rewards received window
			{
				// we assume that this view is standalone and not connected to anything
				var ui = FrontEnd.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>();
				if (ui && ui.tapToContinue)
				{
					ui.tapToContinue.onClick.Invoke();
				}
			}
			else if (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive")
			{
				// While cards are opening, back closes the details view. In ShowCards it
				// deactivates only once tapToContinue is visible, and in any other state the press
				// is ignored.
				if (CardOpeningUI.Instance.SM.CurrentState == "CardDetails")
				{
					CardOpeningUI.Instance.SM.SendEvent("CloseDetails");
				}
				else if (CardOpeningUI.Instance.SM.CurrentState == "ShowCards" && CardOpeningUI.Instance.tapToContinue.activeSelf)
				{
					CardOpeningUI.Instance.SM.SendEvent("Deactivate");
				}
			}
			else if (ShopUI.Instance)
			{
				// Several branches, here and below, require the on-screen back button to be
				// visible and interactable. This keeps the hardware key from doing what the
				// screen's own button currently cannot. When the check fails, the press is
				// swallowed, since the branch was still taken.
				if (ShopUI.Instance.backButton.gameObject.activeSelf && ShopUI.Instance.backButton.interactable)
				{
					ShopUI.Instance.Back();
				}
			}
			else if (GoldConversion.Instance && GoldConversion.Instance.IsOpen())
			{
				GoldConversion.Instance.Close();
			}
			else if (Settings.Instance && Settings.Instance.SM.CurrentState == "Active")
			{
				Settings.Instance.SM.SendEvent("Deactivate");
			}
			else if (PlayerProfileUI.Instance && PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState == "Active")
			{
				PlayerProfileUI.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
			}
			else if (GoToRelevantDungeonUI.Instance)
			{
				GoToRelevantDungeonUI.Instance.Close();
			}
			else if (QuestUI.Instance.SM.CurrentState != "Inactive" && QuestUI.Instance.CanShow())
			{
				if (QuestUI.Instance.backButton.gameObject.activeSelf && QuestUI.Instance.backButton.interactable)
				{
					QuestUI.Instance.SM.SendEvent("Back");
				}
			}
			else if (CatacombsUI.Instance && CatacombsUI.Instance.SM && CatacombsUI.Instance.SM.CurrentState != "Inactive")
			{
				// The nested checks follow the same order as the stack: the rewards popup first,
				// then the milestone window, then a child completion screen, and only then leaving
				// the catacombs screen.
				var milestoneRewardsController = Catacombs.Instance.GetComponent<MilestoneRewardsController>();
				if (milestoneRewardsController && milestoneRewardsController.RewardsReceivedUI) // back to close rewards window
				{
					var ui = milestoneRewardsController.RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
					if (ui && ui.tapToContinue)
					{
						ui.tapToContinue.onClick.Invoke();
					}
				}
				else if (milestoneRewardsController && milestoneRewardsController.UI) // back to close milestone window
				{
					milestoneRewardsController.Deactivate();
				}
				else
				{
					var completion = CatacombsUI.Instance.GetComponentInChildren<DungeonCompletionUI>();
					if (completion) // back to close dungeon completion screen
					{
						completion.OnClickedOk();
					}
					else // back to quit screen
					{
						CatacombsUI.Instance.SM.SendEvent("Back");
					}
				}
			}
			else if (PitUI.Instance && PitUI.Instance.SM && PitUI.Instance.SM.CurrentState != "Inactive")
			{
				// Mirrors the catacombs handling with the Pit's own controller and UI.
				var milestoneRewardsController = Pit.Instance.GetComponent<MilestoneRewardsController>();
				if (milestoneRewardsController && milestoneRewardsController.RewardsReceivedUI) // back to close rewards window
				{
					var ui = milestoneRewardsController.RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
					if (ui && ui.tapToContinue)
					{
						ui.tapToContinue.onClick.Invoke();
					}
				}
				else if (milestoneRewardsController && milestoneRewardsController.UI) // back to close milestone window
				{
					milestoneRewardsController.Deactivate();
				}
				else
				{
					var completion = PitUI.Instance.GetComponentInChildren<DungeonCompletionUI>();
					if (completion) // back to close dungeon completion screen
					{
						completion.OnClickedOk();
					}
					else // back to quit screen
					{
						PitUI.Instance.SM.SendEvent("Back");
					}
				}
			}
			else if (EvolutionUI.Instance && EvolutionUI.Instance.SM && EvolutionUI.Instance.SM.CurrentState != "Inactive")
			{
				EvolutionUI.Instance.SM.SendEvent("Back");
			}
			else if (InventoryUI.Instance && InventoryUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
			{
				InventoryUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
			}
			else if (MailBoxUI.Instance && MailBoxUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
			{
				MailBoxUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
			}
			else if (TavernUI.Instance && TavernUI.Instance.SM.CurrentState != "Inactive")
			{
				if (TavernUI.Instance.backButton.gameObject.activeSelf && TavernUI.Instance.backButton.interactable)
				{
					TavernUI.Instance.SM.SendEvent("Back");
				}
			}
			else if (FrontEnd.Instance.dungeons.CurrentState != "Inactive")
			{
				if (FrontEnd.Instance.dungeonsUI.backButton.gameObject.activeSelf && FrontEnd.Instance.dungeonsUI.backButton.interactable)
				{
					FrontEnd.Instance.dungeonsUI.Back();
				}
			}
			else if (CardManagement.Instance.SM.CurrentState != "Inactive")
			{
				if (CardManagement.Instance.backButton.gameObject.activeSelf && CardManagement.Instance.backButton.interactable)
				{
					// Inside card management, back from the details view returns to the list, and
					// from any other state it leaves the screen.
					if (CardManagement.Instance.SM.CurrentState == "CardDetails")
					{
						CardManagement.Instance.SM.SendEvent("CloseDetails");
					}
					else
					{
						CardManagement.Instance.SM.SendEvent("Back");
					}
				}
			}
			else if (GuildUI.Instance && GuildUI.Instance.SM.CurrentState != "Inactive")
			{
				GuildUI.Instance.Back();
			}
			else if (SpecialOfferController.Instance && SpecialOfferController.Instance.IsActive())
			{
				SpecialOfferController.Instance.Deactivate();
			}
			else if (WorldMap.Instance != null && WorldMap.Instance.Campaign)
			{
				// With a campaign showing on the world map, back goes through the same handler as
				// tapping the campaign.
				WorldMap.Instance.OnCampaignTapped();
			}
			else // all checks fail
			{
				// Reached only in the front end when no screen claimed the press, so back on the
				// bare main view exits the app.
				Application.Quit();
			}
		}
	}
}

/*
 * Defines an onboarding step that walks the player through swapping specific cards into and out of
 * their deck for one quest. GetConfig and LoadConfig convert the card and quest references to and
 * from id strings, so the step can be saved and restored. Update polls each frame for the
 * conditions that start the step. OnStateMachineStateChange then drives the step's state machine
 * through Intro, CardManagement, Deck, EditedDeck, Outro and Finished. Along the way it locks,
 * unlocks and pulses front-end and card-management controls, and it restores them in Outro and
 * Finished.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using Newtonsoft.Json;

namespace Onboarding
{
	public partial class EquipCards : OnboardingStep
	{
		// Cards the player is led to put into and take out of the deck.
		public List<Card> swapIn = new List<Card>();
		public List<Card> swapOut = new List<Card>();
		// The quest whose objective this step walks through.
		public Quest equipCardsQuest;

		protected partial class EquipCardsConfig : OnboardingStepConfig
		{
			public List<string> swapIn;
			public List<string> swapOut;
			public string equipCardsQuestId;

			/// <summary>
			/// The lists start empty, so GetConfig can append to them and LoadConfig can iterate
			/// them even when nothing was added.
			/// </summary>
			public EquipCardsConfig()
			{
				swapIn = new List<string>();
				swapOut = new List<string>();
			}
		}
		
		public override void GetConfig(ref ConfigBase o)
		{
			// The derived config is created before the base call, so the base fills its shared
			// fields on this same instance.
			o = new EquipCardsConfig();
			base.GetConfig(ref o);
			
			var c = o as EquipCardsConfig;
			foreach (var card in swapIn)
				c.swapIn.Add(card.Id);
			foreach (var card in swapOut)
				c.swapOut.Add(card.Id);

			// Only the quest id is stored, and LoadConfig resolves it back through
			// ConfigBase.Load.
			c.equipCardsQuestId = equipCardsQuest.Id;
		}
		
		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			
			var c = o as EquipCardsConfig;
			
			// The lists are cleared first, so loading twice replaces the cards instead of
			// appending duplicates.
			swapIn.Clear();
			swapOut.Clear();
			
			foreach (var card in c.swapIn)
			{
				// Ids that resolve to null are skipped, so the loaded list can be shorter than the
				// stored id list.
				var cc = ConfigResourceManager.Instance.GetResource<Card>(card);
				if (cc != null)
					swapIn.Add(cc);
			}
			
			foreach (var card in c.swapOut)
			{
				var cc = ConfigResourceManager.Instance.GetResource<Card>(card);
				if (cc != null)
					swapOut.Add(cc);
			}

			equipCardsQuest = ConfigBase.Load<Quest>(c.equipCardsQuestId);
		}
		
		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
				ConfigPatchManager.Instance.ApplyConfigPatches<EquipCardsConfig>(this);
		}

		public override bool SendEvent(string e)
		{
			// The event is forwarded only when the current state has a transition for it, and the
			// return value tells the caller whether it was handled.
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}
		
		protected override void Update()
		{
			base.Update();
			
			// The step starts only while it is itself Inactive, the quest UI is Inactive, and both
			// the CardUpgrade and ShopUnlocked steps are completed. Because this check runs every
			// frame, it fires as soon as all of these hold and the quest is active.
			if (SM.CurrentState == "Inactive" && QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" &&
				OnboardingManager.Instance.HasCompleted("CardUpgrade") && OnboardingManager.Instance.HasCompleted("ShopUnlocked"))
			{
				var q = QuestManager.Instance.ActiveQuests.Find(x => x.Id == equipCardsQuest.Id);
				if (q)
					SM.SendEvent("ObjectiveOpenCardManagement");
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// Once the step has left Inactive, InteractWithMap and ShopUnlocked require it to
			// finish first. ForceQuestCollection requires this in every state except Finished.
			if (SM.CurrentState != "Inactive")
			{
				if (e == "InteractWithMap")
					return true;
				if (e == "ShopUnlocked")
					return true;
			}
			if (e == "ForceQuestCollection" && SM.CurrentState != "Finished")
				return true;
			return false;
		}

		// EVENT
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			// Intro locks the other side buttons so the pulsing card-management button is the only
			// way forward.
			if (change.To == "Intro")
			{
				CreateNextMessageUI();

				DisableButton(FrontEnd.Instance.mailBoxSideButton);
				DisableButton(FrontEnd.Instance.missionsSideButton);
				DisableButton(FrontEnd.Instance.heroesSideButton);
				DisableButton(FrontEnd.Instance.cardShopSideButton);
				
				EnableButton(FrontEnd.Instance.cardManagementButton);
				
				AddPulse(FrontEnd.Instance.cardManagementButton);
			}
			else if (change.To == "CardManagement")
			{
				RemovePulse(FrontEnd.Instance.cardManagementButton);
				
				EnableButton(FrontEnd.Instance.mailBoxSideButton);
				EnableButton(FrontEnd.Instance.missionsSideButton);
				EnableButton(FrontEnd.Instance.heroesSideButton);
				EnableButton(FrontEnd.Instance.cardShopSideButton);
				
				// Inside card management, every route away is disabled and only the edit-deck and
				// hero buttons pulse.
				DisableButton(CardManagement.Instance.backButton.gameObject);
				DisableButton(CardManagement.Instance.storeButton.gameObject);
				CardManagement.Instance.deckManagementUI.GetComponent<Button>().interactable = false;
				CardManagement.Instance.upgradeUI.GetComponent<Button>().interactable = false;
				DisableButton(CardManagement.Instance.heroAbilitiesButton.gameObject);
				DisableButton(CardManagement.Instance.collectionButton.gameObject);
				CardManagement.Instance.editDeckButton.gameObject.AddComponent<UIPulse>();
				foreach (Transform heroButton in CardManagement.Instance.heroes)
					heroButton.gameObject.AddComponent<UIPulse>();
				
				// Each deck card's Button component is turned off, so tapping a card does nothing
				// during the walkthrough.
				foreach (var b in CardManagement.Instance.deckList.GetComponentsInChildren<CardButton>())
					b.GetComponent<Button>().enabled = false;
				
				CreateNextMessageUI();
			}
			else if (change.To == "Deck")
			{
				DisableButton(CardManagement.Instance.doneButton.gameObject);
				DisableButton(CardManagement.Instance.sortButton.gameObject);
				CardManagement.Instance.DisableChangingArchetype();
				
				// Collection cards listed in swapIn get a pulse, and all other collection cards
				// have dragging disabled. If none of them is in swapIn, the loop below pulses and
				// enables the first card in the collection list instead.
				var swapInAllActiveIsOurs = false;
				foreach (var b in CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
				{
					if (swapIn.Find(x => x.Id == b.Card.Id) != null)
					{
						b.gameObject.AddComponent<UIPulse>();
						swapInAllActiveIsOurs = true;
					}
					else
					{
						DisableButton(b.gameObject);
						
						var dad = b.GetComponent<CardButtonDragAndDrop>();
						if (dad != null)
							dad.enabled = false;
					}
					// The Button component is turned off on every card, matched or not, so tapping
					// a card does nothing. Dragging stays available only where the drag component
					// was left enabled.
					b.GetComponent<Button>().enabled = false;
				}
				if (!swapInAllActiveIsOurs)
				{
					foreach (var b in CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
					{
						b.gameObject.AddComponent<UIPulse>();
						EnableButton(b.gameObject);
						
						var dad = b.GetComponent<CardButtonDragAndDrop>();
						if (dad != null)
							dad.enabled = true;
						
						break;
					}
				}
				
				var swapOutOtherActiveIsOurs = false;
				// The index starts at -2 and is raised by 2 before each use, so matched deck cards
				// move to sibling slots 0, 2, 4 and so on. For example, two swapOut cards land at
				// slots 0 and 2.
				var tutDeckSlot = -2;
				foreach (var b in CardManagement.Instance.deckList.GetComponentsInChildren<CardButton>())
				{
					if (swapOut.Find(x => x.Id == b.Card.Id) != null)
					{
						b.gameObject.AddComponent<UIPulse>();
						b.transform.parent.SetSiblingIndex(tutDeckSlot += 2);
						swapOutOtherActiveIsOurs = true;
					}
					else
					{
						DisableButton(b.gameObject);

						var dad = b.GetComponent<CardButtonDragAndDrop>();
						if (dad != null)
							dad.enabled = false;
					}
					b.GetComponent<Button>().enabled = false;
				}
				// The counter is reset, so the fallback card below moves to slot 0.
				tutDeckSlot = -2;
				if (!swapOutOtherActiveIsOurs)
				{
					foreach (var b in CardManagement.Instance.deckList.GetComponentsInChildren<CardButton>())
					{
						b.gameObject.AddComponent<UIPulse>();
						b.transform.parent.SetSiblingIndex(tutDeckSlot += 2);
						EnableButton(b.gameObject);

						var dad = b.GetComponent<CardButtonDragAndDrop>();
						if (dad != null)
							dad.enabled = true;
						
						break;
					}
				}
				
				CreateNextMessageUI();
			}
			else if (change.To == "EditedDeck")
			{
				// After the swap, the cards that moved lose their drag and pulse, so they cannot
				// be dragged back. The swapOut cards now sit in the collection list, and the
				// swapIn cards now sit in the deck list.
				foreach (var b in CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
				{
					if (swapOut.Find(x => x.Id == b.Card.Id) != null)
					{
						var dad = b.GetComponent<CardButtonDragAndDrop>();
						if (dad != null)
							dad.enabled = false;
						
						var pulse = b.gameObject.GetComponent<UIPulse>();
						if (pulse != null)
						{
							Destroy(pulse);
						}
					}
				}
				foreach (var b in CardManagement.Instance.deckList.GetComponentsInChildren<CardButton>())
				{
					if (swapIn.Find(x => x.Id == b.Card.Id) != null)
					{
						var dad = b.GetComponent<CardButtonDragAndDrop>();
						if (dad != null)
							dad.enabled = false;
						
						var pulse = b.gameObject.GetComponent<UIPulse>();
						if (pulse != null)
						{
							Destroy(pulse);
						}
					}
				}

				// EditedDeck needs no input, so it moves straight on to Outro.
				SM.SendEvent("Outro");
			}
			else if (change.To == "Outro")
			{
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				
				// The step is marked complete before the closing message is shown. Finished is
				// sent only when that message's callback runs.
				OnboardingManager.Instance.CompleteStep(this);
				
				CreateNextMessageUI(() => {
					SM.SendEvent("Finished");
				});
				
				foreach (var b in CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
				{
					var pulse = b.gameObject.GetComponent<UIPulse>();
					if (pulse != null)
					{
						Destroy(pulse);
					}
	
					// Every card button in both lists is re-enabled, including the ones the Deck
					// state disabled.
					EnableButton(b.gameObject);
				}
				foreach (var b in CardManagement.Instance.deckList.GetComponentsInChildren<CardButton>())
				{
					var pulse = b.gameObject.GetComponent<UIPulse>();
					if (pulse != null)
					{
						Destroy(pulse);
					}
					
					EnableButton(b.gameObject);
				}
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				// Unity defers Destroy until the end of the frame, so the cleanup below still runs
				// on this object.
				Destroy(gameObject);
				
				EnableButton(CardManagement.Instance.heroAbilitiesButton.gameObject);
				EnableButton(CardManagement.Instance.collectionButton.gameObject);
				EnableButton(CardManagement.Instance.backButton.gameObject);
				EnableButton(CardManagement.Instance.storeButton.gameObject);
				CardManagement.Instance.deckManagementUI.GetComponent<Button>().interactable = true;
				CardManagement.Instance.upgradeUI.GetComponent<Button>().interactable = true;
				EnableButton(CardManagement.Instance.doneButton.gameObject);
				EnableButton(CardManagement.Instance.sortButton.gameObject);
				CardManagement.Instance.EnableChangingArchetype();

				var cardManagementDeckEditPulse = CardManagement.Instance.editDeckButton.GetComponent<UIPulse>();
				if (cardManagementDeckEditPulse != null)
					cardManagementDeckEditPulse.Remove();
				foreach (Transform heroButton in CardManagement.Instance.heroes)
				{
					// Every pulse on the hero button is removed, so it ends with no pulse.
					foreach (var heroPulse in heroButton.GetComponents<UIPulse>())
						heroPulse.Remove();
				}
				
				// Back is sent twice in a row to the card-management state machine.
				CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
				CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
				
				// If the quest UI reports that collection should be forced, it is activated after
				// the card screens are left.
				if (QuestUI.Instance && QuestUI.Instance.ShouldForceCollection())
					QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
			}
		}
	}
}

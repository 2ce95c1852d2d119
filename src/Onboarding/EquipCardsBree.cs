/*
 * Drives an onboarding step that walks the player through swapping cards in one hero's deck,
 * reacting to the states of its own state machine. The swapIn and swapOut cards and the quest are
 * saved to and restored from an EquipCardsConfig by card and quest ids. Those fields, with the
 * archetype, are then used when the state machine enters CardManagement, Deck, EditedDeck and
 * Finished. Each state locks the card management screen down to the one path the player should
 * take and highlights the next target. On EditedDeck it unlocks everything again, completes the
 * step and grants the reward feeder card. Update separately completes the step once all follow-on
 * steps are done.
 */
using UnityEngine;
using UnityEngine.UI;
using static StateMachine;

namespace Onboarding
{
    public partial class EquipCardsBree : OnboardingStep
    {
        // Cards the player is led to put into and take out of the deck.
        public System.Collections.Generic.List<Card> swapIn = new System.Collections.Generic.List<Card>();
        public System.Collections.Generic.List<Card> swapOut = new System.Collections.Generic.List<Card>();
        // The quest whose objective this step walks through.
        public Quest equipCardsQuest;
        // The hero whose deck is edited.
        public Archetype archetype;
        // The feeder card given once the deck has been edited.
        public FeederCard RewardFeeder;

        public EquipCardsBree()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            // The config must be created as the subtype before the base call, so the base fills
            // its shared fields into the same object that the card and quest ids are then appended
            // to; only ids are stored, never the Card or Quest objects.
            o = new EquipCardsConfig();
            base.GetConfig(ref o);
            var castedO = o as EquipCardsConfig;
            foreach (var card in swapIn)
            {
                castedO.swapIn.Add(card.Id);
            }
            foreach (var card in swapOut)
            {
                castedO.swapOut.Add(card.Id);
            }
            castedO.equipCardsQuestId = equipCardsQuest.Id;
        }

        public override void LoadConfig(object o)
        {
            // Base fields are loaded first, and both lists are cleared so that loading twice does
            // not duplicate cards.
            base.LoadConfig(o);
            var castedO = o as EquipCardsConfig;
            swapIn.Clear();
            swapOut.Clear();
            foreach (string cardId in castedO.swapIn)
            {
                Card card =
                    Singleton<ConfigResourceManager>.Instance.GetResource<Card>(
                        cardId);
                // An id that the resource manager cannot resolve is dropped without error, so
                // swapIn may end up shorter than the saved id list; the same holds for swapOut
                // below.
                if (card != null)
                {
                    swapIn.Add(card);
                }
            }
            foreach (string cardId in castedO.swapOut)
            {
                Card card =
                    Singleton<ConfigResourceManager>.Instance.GetResource<Card>(
                        cardId);
                if (card != null)
                {
                    swapOut.Add(card);
                }
            }
            // The quest is resolved through the base class's Load helper rather than the resource
            // manager used for the cards.
            equipCardsQuest = Load<Quest>(castedO.equipCardsQuestId);
        }

        public override void ApplyConfigPatches()
        {
            // Patching is skipped entirely when no patch manager instance exists.
            if (Singleton<ConfigPatchManager>.Instance != null)
            {
                Singleton<ConfigPatchManager>.Instance
                    .ApplyConfigPatches<EquipCardsConfig>(this, false);
            }
        }

        public override bool SendEvent(string e)
        {
            // Returns true only when the state machine has a transition for e and the event was
            // forwarded; otherwise nothing changes and the event is reported back as unhandled.
            if (this.SM.HasTransition(e))
            {
                this.SM.SendEvent(e);
                return true;
            }
            return false;
        }

        
        protected override void Update()
        {
            base.Update();

            // The step finishes only once it has follow-on steps and every one is completed.
            bool completed = FollowOnSteps.Count > 0;
            for (int i = 0; i < FollowOnSteps.Count; ++i)
            {
                if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(FollowOnSteps[i]))
                {
                    completed = false;
                }
            }
            // Completion also destroys this object, so the step is not completed again on later
            // frames.
            if (completed)
            {
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                GameObject.Destroy(this.gameObject);
            }
        }
        /// <summary>
        /// Example: while in CardManagement, "InteractWithMap" or "ShopUnlocked" returns true, but
        /// in Inactive both return false; "ForceQuestCollection" returns true in every state except
        /// Finished, Inactive included.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if (SM.CurrentState != "Inactive")
            {
                if (e == "InteractWithMap")
                {
                    return true;
                }
                else if (e == "ShopUnlocked")
                {
                    return true;
                }
            }

            if (e == "ForceQuestCollection" && SM.CurrentState != "Finished")
            {
                return true;
            }
            return false;
        }

        public override void OnStateMachineStateChange(StateChange change)
        {
            base.OnStateMachineStateChange(change);

            // On entering CardManagement the navigation controls are disabled, the configured hero
            // is selected, and the edit deck button is pulsed as the way forward.
            if (change.To == "CardManagement")
            {
                DisableButton(CardManagement.Instance.backButton.gameObject);
                DisableButton(CardManagement.Instance.storeButton.gameObject);
                CardManagement.Instance.deckManagementUI.GetComponent<Button>()
                    .interactable = false;
                CardManagement.Instance.upgradeUI.GetComponent<Button>()
                    .interactable = false;
                DisableButton(
                    CardManagement.Instance.heroAbilitiesButton.gameObject);
                DisableButton(CardManagement.Instance.collectionButton.gameObject);

                CardManagement.Instance.SetArchetype(archetype, false);

                AddPulse(CardManagement.Instance.editDeckButton.gameObject);
                foreach (Transform hero in CardManagement.Instance.heroes)
                {
                    // Heroes are compared by archetype Id, not by reference; a hero entry without
                    // a HeroCollectionItem falls into the else branch and is greyed out and
                    // disabled.
                    HeroCollectionItem heroItem =
                        hero.GetComponentInChildren<HeroCollectionItem>();
                    if (heroItem && heroItem.Archetype.Id == archetype.Id)
                    {

                        hero.gameObject.AddComponent<UIPulse>();
                    }
                    else
                    {
                        UIDesaturate desaturate =
                            hero.gameObject.GetComponent<UIDesaturate>();
                        // An existing desaturate component is reused, so entering this state again
                        // does not add a second one.
                        if (desaturate == null)
                        {
                            desaturate =
                                hero.gameObject.AddComponent<UIDesaturate>();
                        }
                        desaturate.SetDesaturation(1.0f);
                        DisableButton(hero.gameObject);
                    }
                }

                // Deck cards are locked here; the Deck state unlocks only the ones the player must
                // move.
                foreach (CardButton button in CardManagement.Instance.deckList
                    .GetComponentsInChildren<CardButton>())
                {
                    DisableButton(button.gameObject);
                }
                
                CreateNextMessageUI();
            }
            else if (change.To == "Deck")
            {
                // The edit deck pulse added in CardManagement is removed once the deck screen is
                // open.
                UIPulse pulse =
                    CardManagement.Instance.editDeckButton.gameObject
                        .GetComponent<UIPulse>();
                if (pulse != null)
                {
                    GameObject.Destroy(pulse);
                }
                DisableButton(CardManagement.Instance.doneButton.gameObject);
                DisableButton(CardManagement.Instance.sortButton.gameObject);
                CardManagement.Instance.DisableChangingArchetype();

                bool addedPulse = false;
                // Inactive cards are included, so cards not currently shown are locked too. Cards
                // in swapIn are pulsed and enabled, all others are disabled with drag-and-drop
                // off, and the plain Button component is switched off on every card either way.
                foreach (CardButton button in CardManagement.Instance
                    .deckScreenCollectionList
                    .GetComponentsInChildren<CardButton>(true))
                {
                    if (swapIn.Find(
                        x => x.Id == button.Card.Id) !=
                        null)
                    {
                        button.gameObject.AddComponent<UIPulse>();
                        addedPulse = true;
                        EnableButton(button.gameObject);
                    }
                    else
                    {
                        DisableButton(button.gameObject);
                        CardButtonDragAndDrop dragAndDrop =
                            button.GetComponent<CardButtonDragAndDrop>();
                        if (dragAndDrop != null)
                        {
                            dragAndDrop.enabled = false;
                        }
                    }
                    button.GetComponent<Button>().enabled = false;
                }
                // Fallback when none of the swapIn cards is in the collection list: the first card
                // found is pulsed with drag-and-drop turned on, and the loop stops after it so
                // exactly one card is offered.
                if (!addedPulse)
                {
                    foreach (CardButton button in CardManagement.Instance
                        .deckScreenCollectionList
                        .GetComponentsInChildren<CardButton>(true))
                    {
                        button.gameObject.AddComponent<UIPulse>();
                        EnableButton(button.gameObject);
                        CardButtonDragAndDrop dragAndDrop =
                            button.GetComponent<CardButtonDragAndDrop>();
                        if (dragAndDrop != null)
                        {
                            dragAndDrop.enabled = true;
                        }
                        break;
                    }
                }

                bool addedToDeckPulse = false;
                // Starting at -2 and adding 2 before each use places the parents of matching deck
                // entries at sibling indices 0, 2, 4 and so on. For example, with two swapOut
                // cards found, the first card's parent goes to index 0 and the second's to index
                // 2, moving them toward the top of the list.
                int deckIndex = -2;
                foreach (CardButton button in CardManagement.Instance.deckList
                    .GetComponentsInChildren<CardButton>(true))
                {
                    // Same rule as the collection side, applied to the cards the player should
                    // take out of the deck.
                    if (swapOut.Find(
                        x => x.Id == button.Card.Id) != null)
                    {
                        button.gameObject.AddComponent<UIPulse>();
                        button.transform.parent.SetSiblingIndex(deckIndex += 2);
                        addedToDeckPulse = true;
                        EnableButton(button.gameObject);
                    }
                    else
                    {
                        DisableButton(button.gameObject);
                        CardButtonDragAndDrop dragAndDrop =
                            button.GetComponent<CardButtonDragAndDrop>();
                        if (dragAndDrop != null)
                        {
                            dragAndDrop.enabled = false;
                        }
                    }
                    button.GetComponent<Button>().enabled = false;
                }
                // Reset so the fallback below also places its single card's parent at index 0.
                deckIndex = -2;
                if (!addedToDeckPulse)
                {
                    foreach (CardButton button in CardManagement.Instance
                        .deckList
                        .GetComponentsInChildren<CardButton>(true))
                    {
                        button.gameObject.AddComponent<UIPulse>();
                        button.transform.parent.SetSiblingIndex(deckIndex += 2);
                        EnableButton(button.gameObject);
                        CardButtonDragAndDrop dragAndDrop =
                            button.GetComponent<CardButtonDragAndDrop>();
                        if (dragAndDrop != null)
                        {
                            dragAndDrop.enabled = true;
                        }
                        break;
                    }
                }

                CreateNextMessageUI();
            }
            else if (change.To == "EditedDeck")
            {
                // Everything locked in the earlier states is released here: drag-and-drop, Button
                // components and pulses on both card lists, then pulse, button and desaturation on
                // every hero.
                DestroyUIElement();
                foreach (CardButton button in CardManagement.Instance
                    .deckScreenCollectionList
                    .GetComponentsInChildren<CardButton>())
                {
                    CardButtonDragAndDrop dragAndDrop =
                        button.GetComponent<CardButtonDragAndDrop>();
                    if (dragAndDrop != null)
                    {
                        dragAndDrop.enabled = true;
                    }
                    UIPulse pulse = button.gameObject.GetComponent<UIPulse>();
                    if (pulse != null)
                    {
                        GameObject.Destroy(pulse);
                    }
                    button.GetComponent<Button>().enabled = true;
                    EnableButton(button.gameObject);
                }
                foreach (CardButton button in CardManagement.Instance.deckList
                    .GetComponentsInChildren<CardButton>())
                {
                    CardButtonDragAndDrop dragAndDrop =
                        button.GetComponent<CardButtonDragAndDrop>();
                    if (dragAndDrop != null)
                    {
                        dragAndDrop.enabled = true;
                    }
                    UIPulse pulse = button.gameObject.GetComponent<UIPulse>();
                    if (pulse != null)
                    {
                        GameObject.Destroy(pulse);
                    }
                    button.GetComponent<Button>().enabled = true;
                    EnableButton(button.gameObject);
                }

                foreach (Transform hero in CardManagement.Instance.heroes)
                {
                    UIPulse pulse =
                        hero.gameObject.GetComponent<UIPulse>();
                    if (pulse != null)
                    {
                        GameObject.Destroy(pulse);
                    }
                    EnableButton(hero.gameObject);
                    UIDesaturate desaturate =
                        hero.gameObject.GetComponent<UIDesaturate>();
                    if (desaturate)
                    {
                        // Desaturation is reset to zero before the component is removed, because
                        // Unity destroys components only at the end of the frame.
                        desaturate.SetDesaturation(0);
                        GameObject.Destroy(desaturate);
                    }
                }
                // The done button is unlocked and pulsed as the next target; its pulse is removed
                // again in the Finished state.
                EnableButton(CardManagement.Instance.doneButton.gameObject);

                AddPulse(CardManagement.Instance.doneButton.gameObject);
                
                DestroyUIElement();
                // The step is completed and the reward feeder granted on reaching EditedDeck, not
                // when the player presses done.
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                Singleton<Session>.Instance.Player.AddFeederCard(RewardFeeder, true, 1, false);
            }
            else if (change.To == "Finished")
            {
                // The sort button, disabled since the Deck state, is given back before this object
                // is destroyed.
                EnableButton(
                    CardManagement.Instance.sortButton.gameObject);
                RemovePulse(
                    CardManagement.Instance.doneButton.gameObject);
                GameObject.Destroy(this.gameObject);
            }
        }
        protected partial class EquipCardsConfig : OnboardingStep.OnboardingStepConfig
        {
            public System.Collections.Generic.List<string> swapIn;
            public System.Collections.Generic.List<string> swapOut;
            public string equipCardsQuestId;

            /// <summary>
            /// Both id lists start empty so GetConfig can append to a freshly created config.
            /// </summary>
            public EquipCardsConfig()
            {
                swapIn = new System.Collections.Generic.List<string>();
                swapOut = new System.Collections.Generic.List<string>();
            }
        }
    }
}

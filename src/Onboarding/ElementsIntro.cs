/*
 * Guides a battle that introduces elements. State changes drive an intro overlay, conversations,
 * messages and which card may be dragged. The fixed player deck is held as Card references and
 * handed out as GameObjects, and the enemy deck is always empty. In DragCard only the second slot
 * is enabled and made draggable while the first enemy's strengths and weaknesses fade in, and
 * Outro enables every filled slot again. Config stores the deck as IDs through ConfigBase.Save and
 * Load. Finished removes the message UI, completes the step and destroys this object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
    public partial class ElementsIntro : OnboardingStep, IOverrideDeck, ICardController
    {
        // The player's deck for the guided battle.
        public List<Card> deck = new List<Card>();
        /// <summary>
        /// Overlay shown during Intro. Its instance is destroyed on entering DragCard.
        /// </summary>
        public GameObject ElementsIntroUIPrefab;
        private GameObject ElementsIntroUI;

        private partial class ElementsIntroConfig : OnboardingStepConfig
        {
            public List<string> deck;

            public ElementsIntroConfig()
            {
                deck = new List<string>();
            }
        }
        #region IConfigurable
        public override void GetConfig(ref ConfigBase o)
        {
            o = new ElementsIntroConfig();
            base.GetConfig(ref o);

            var cfg = o as ElementsIntroConfig;
            // The deck is written as ID strings by the ConfigBase helper.
            cfg.deck = ConfigBase.Save<Card>(deck);
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            var cfg = o as ElementsIntroConfig;
            // Replaces the whole deck list with the cards loaded from the stored IDs.
            deck = ConfigBase.Load<Card>(cfg.deck);
        }
        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<ElementsIntroConfig>(this, false);
            }
        }
        #endregion

        #region IOverrideDeck
        /// <summary>
        /// Builds a new list on every call, so callers can change it without touching deck. The
        /// archetype is ignored.
        /// </summary>
        public List<GameObject> GetPlayerDeck(Archetype a)
        {
            List<GameObject> cards = new List<GameObject>();

            foreach(Card c in deck)
            {
                cards.Add(c.gameObject);
            }

            return cards;
        }
        public List<GameObject> GetEnemyDeck(int i)
        {
            return new List<GameObject>();
        }
        #endregion

        #region ICardController
        /// <summary>
        /// During DragCard only slot index 1 may be shown. For example, i = 0 gives false there,
        /// while any index passes in other states.
        /// </summary>
        public bool CanShowCard(int i)
        {
            if (SM.CurrentState == "DragCard" && i != 1)
                return false;
            
            return true;
        }

        /// <summary>
        /// Cards stay hidden while the Intro or BreeIntro conversation is up.
        /// </summary>
        public bool CanShowCards()
        {
            if (SM.CurrentState == "Intro" || SM.CurrentState == "BreeIntro")
                return false;

            return true;
        }
        #endregion

        #region StateMachine
        /// <summary>
        /// Events with no transition from the current state are dropped and reported as false.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (SM.HasTransition (e)) {
                SM.SendEvent(e);

                return true;
            }

            return false;
        }
        #endregion

        protected override void Update()
        {
            base.Update();

        }

        #region Conversation
        private void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        public override void OnStateMachineStateChange (StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                ElementsIntroUI = Instantiate(ElementsIntroUIPrefab) as GameObject;
                ElementsIntroUI.transform.SetParent(Game.Instance.OnboardingUILayer, false);

                if (Singleton<Session>.Instance.iPhoneX)
                {
                    ElementsIntroUI.GetComponent<RectTransform>().offsetMin = new Vector2(-Singleton<Session>.Instance.iPhoneXSpacer, 0);
                    ElementsIntroUI.GetComponent<RectTransform>().offsetMax = new Vector2(Singleton<Session>.Instance.iPhoneXSpacer, 0);
                }

                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "DragCard")
            {
                // The overlay and any earlier message are removed before the drag instruction
                // appears.
                Destroy(ElementsIntroUI);
                DestroyUIElement();

                CreateNextMessageUI();

                // now let them shuffle if they want
                CombatantCardUI cui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (cui)
                {
                    // i counts every slot, so only the second position is enabled and made
                    // draggable. The other slots are left unchanged.
                    int i = 0;
                    foreach (CombatantCardUI.CardSlot cs in cui.CardSlots)
                    {
                        if (cs.CardUI && cs.CardUI.Card && i == 1)
                        {
                            cs.CardUI.Card.Disabled = false;
                            cs.CardUI.DisableDrag = false;
                        }

                        i++;
                    }
                }

                // Needs GetEnemies(0) to have at least one entry, whereas BreeIntro checks Count
                // first.
                Combatant e = Game.Instance.GetEnemies(0)[0];
                if (e)
                {
                    e.UI.StrengthsAndWeaknessesFader.Show(0.25f, 100f, 0.25f);
                }
            }
            else if (change.To == "WaitForCard")
            {
                DestroyUIElement();
            }
            else if (change.To == "Outro")
            {
                CreateNextMessageUI();

                CombatantCardUI cui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (cui)
                {
                    foreach (CombatantCardUI.CardSlot cs in cui.CardSlots)
                    {
                        if (cs.CardUI && cs.CardUI.Card)
                        {
                            cs.CardUI.Card.Disabled = false;
                        }
                    }
                }
            }
            else if (change.To == "WaitForFirstRound")
            {
                DestroyUIElement();
            }
            else if (change.To == "BreeIntro")
            {
                // Count is checked, so an empty enemy list skips the intro animation but still
                // starts the conversation.
                List<Combatant> e = Game.Instance.GetEnemies(0);
                if (e.Count > 0)
                {
                    e[0].Performer.DoIntro();
                }

                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();

                // The step is marked complete before this object is destroyed.
                Singleton<Onboarding.OnboardingManager>.Instance.CompleteStep(this);

                GameObject.Destroy(this.gameObject);
            }
        }

        public override bool NeedsToComplete(string e) {
            // ShowBattleProgress counts as needed only while a message UI instance exists.
            if (e == "ShowBattleProgress" && UIElementInstance) {return true;}
            if (e == "ShuffleCards") {return true;}
            if (e == "ShowWeaknesses") {return true;}
            if (e == "AllowQuitDungeon") {return true;}
            return false;
        }
        #endregion
    }
}

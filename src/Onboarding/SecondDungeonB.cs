/*
 * Scripts a guided dungeon battle through the step's state machine SM. Events come in through
 * SendEvent, which forwards only those SM has a transition for, and only while the current dungeon
 * matches dungeon. Each resulting state change runs OnStateMachineStateChange. It locks and
 * unlocks the player's second card, adds and removes pulse highlights, and places taunt and
 * forced-miss effects on the first two enemies. The interface methods supply fixed decks, refuse
 * perks and hide cards by state. The step completes and grants RewardCard when the battle-over
 * state is entered through GiveDungeonRewards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
    public partial class SecondDungeonB : OnboardingStep, IOverrideDeck, IModifyPlayerCapabilities, ICardController
    {
        // The dungeon this step scripts; events from other dungeons are refused.
        public Dungeon dungeon;
        // The fixed decks used in its battles: enemyDeck for the first enemy team, secondEnemyDeck
        // for the others.
        public List<GameObject> playerDeck = new List<GameObject>();
        public List<GameObject> enemyDeck = new List<GameObject>();
        public List<GameObject> secondEnemyDeck = new List<GameObject>();
        // Effects spawned over the combatants while the battle is scripted.
        public GameObject tauntPrefab;
        public GameObject forceMissEffect;
        // The card given as the dungeon's reward.
        public Card RewardCard;

        public SecondDungeonB()
        {

        }

        /// <summary>
        /// Returns the same deck whatever archetype is passed.
        /// </summary>
        public List<GameObject> GetPlayerDeck(Archetype a)
        {
            return playerDeck;
        }

        public List<GameObject> GetEnemyDeck(int i)
        {
            // Index 0 gets enemyDeck and every other value, negatives included, gets
            // secondEnemyDeck, so i = 2 returns secondEnemyDeck.
            if (i == 0)
            {
                return enemyDeck;
            }
            else
            {
                return secondEnemyDeck;
            }
        }

        /// <summary>
        /// Perks are refused for this step, although the Intro state still triggers the second
        /// card's perk directly through ForcePerk.
        /// </summary>
        public bool CanPerk()
        {
            return false;
        }

        public override bool SendEvent(string e)
        {
            // On Map the mailbox and card management buttons are disabled before the dungeon
            // check, so this happens even when the event is then refused.
            if (e == "Map")
            {
                DisableButton(FrontEnd.Instance.mailBoxSideButton);
                DisableButton(FrontEnd.Instance.cardManagementButton);
            }

            // The dungeon match is enforced only when the flow, its dungeon and this step's
            // dungeon are all set; if any is missing, the event goes straight on to the state
            // machine.
            if (DungeonFlow.Instance && DungeonFlow.Instance.Dungeon && dungeon)
            {
                if (DungeonFlow.Instance.Dungeon.Id != dungeon.Id)
                    return false;
            }
            // Returns true only when SM accepted the event; events without a transition report
            // false.
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public bool CanShowCard(int i)
        {
            // In the four scripted states only card index 1 is shown. For example, CanShowCard(0)
            // is false in DragFirstCard while CanShowCard(1) is true. In every other state all
            // cards show.
            return ((SM.CurrentState != "DragFirstCard" && SM.CurrentState != "WaitForFirstCard" && SM.CurrentState != "Intro" &&
                SM.CurrentState != "EnemyMissed") || i == 1);
        }

        public bool CanShowCards()
        {
            // Cards are hidden only in PreIntro; any other state, the later scripted ones
            // included, returns true here.
            if (SM.CurrentState == "PreIntro")
            {
                return false;
            }
            return true;
        }

        protected override void Update()
        {
            // During Intro the message is recreated whenever none is on screen, but only once the
            // game manager reports that cards should be shown, so no message appears before that
            // point.
            if (SM.CurrentState == "Intro")
            {
                if (UIElementInstance == null)
                {
                    if (Game.Instance.GameManager.ShouldShowCards())
                    {
                        CreateNextMessageUI();
                    }
                }
            }
            base.Update();
        }

        void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        void BackToFrontEnd()
        {
            DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
            SM.SendEvent("FrontEnd");
        }

        /// <summary>
        /// Adds a pulse at 1.5 times scale to the first enemy's speed display, or removes that
        /// pulse if one is present. Only the first enemy is touched.
        /// </summary>
        void PulseNumbers(bool active)
        {
            if (active)
            {
                Combatant c = Game.Instance.GetEnemies()[0];
                if (c)
                {
                    UIPulse p = c.UI.Speed.gameObject.AddComponent<UIPulse>();
                    p.MaxScale = 1.5f;
                }
            }
            else
            {
                Combatant c = Game.Instance.GetEnemies()[0];
                if (c)
                {
                    UIPulse p = c.UI.Speed.gameObject.GetComponent<UIPulse>();
                    if (p)
                    {
                        p.Remove();
                    }
                }
            }
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "PreIntro")
            {
                // The conversation's OK button feeds OK back into SM through OnClickOk.
                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "Intro")
            {
                CombatantCardUI ui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (ui)
                {
                    // count advances for every slot, empty ones included, so count == 1 picks the
                    // second slot position rather than the second card found.
                    int count = 0;
                    foreach (CombatantCardUI.CardSlot c in ui.CardSlots)
                    {
                        if (c.CardUI && c.CardUI.Card)
                        {
                            if (count == 1)
                            {
                                // The second card is locked in place and its perk is forced on.
                                // The first child of its status icons gets a pulse, which
                                // DragFirstCard later removes.
                                c.CardUI.DisableDrag = true;
                                PerkActivator ec = c.CardUI.Card.GetComponent<PerkActivator>();
                                if (ec)
                                {
                                    ec.ForcePerk();
                                }

                                Transform t = c.CardUI.StatusIcons.transform.GetChild(0);
                                t.gameObject.AddComponent<UIPulse>();
                            }
                        }
                        ++count;
                    }
                }
            }
            else if (change.To == "DragFirstCard")
            {
                // Repeats the slot walk from Intro: the second slot's card becomes draggable again
                // and the pulse Intro put on its first status icon is removed. This branch relies
                // on that pulse still being there.
                CreateNextMessageUI();

                CombatantCardUI ui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (ui)
                {
                    int count = 0;
                    foreach (CombatantCardUI.CardSlot c in ui.CardSlots)
                    {
                        if (c.CardUI && c.CardUI.Card)
                        {
                            if (count == 1)
                            {
                                c.CardUI.DisableDrag = false;
                                
                                Transform t = c.CardUI.StatusIcons.transform.GetChild(0);
                                UIPulse p = t.gameObject.GetComponent<UIPulse>();
                                p.Remove();
                            }
                        }
                        ++count;
                    }
                }

                // A taunt effect is parented under the first enemy before OnEffectAdded is called
                // with it.
                Combatant enemy = Game.Instance.GetEnemies()[0];
                if (enemy)
                {
                    GameObject gm = Instantiate(tauntPrefab) as GameObject;
                    gm.transform.parent = enemy.transform;
                    enemy.OnEffectAdded(gm);
                }
            }
            else if (change.To == "WaitForFirstCard")
            {
                // Clears any speed pulse on the first enemy and the current message. Then every
                // card in the hand is enabled and loses its speed-text pulse, if it has one.
                PulseNumbers(false);

                DestroyUIElement();
                CombatantCardUI ui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (ui)
                {
                    foreach (CombatantCardUI.CardSlot c in ui.CardSlots)
                    {
                        if (c.CardUI && c.CardUI.Card)
                        {
                            c.CardUI.Card.Disabled = false;

                            UIPulse p = c.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
                            if (p)
                            {
                                p.Remove();
                            }
                        }
                    }
                }

                Combatant enemy = Game.Instance.GetEnemies()[0];
                if (enemy)
                {
                    // The forced-miss effect's accuracy modifier is computed at level 0 and hidden
                    // before the effect is attached, so it is fully set up by the time the first
                    // enemy is notified.
                    GameObject gm = Instantiate(forceMissEffect) as GameObject;
                    AccuracyModifier mod = gm.GetComponent<AccuracyModifier>();
                    mod.ComputeLevelValues(0);
                    mod.Hidden = true;
                    gm.transform.parent = enemy.transform;
                    enemy.OnEffectAdded(gm);
                }
            }
            else if (change.To == "EnemyMissed")
            {
                // The taunt moves from the first enemy to the second. The first listed Taunt on
                // enemy 0 is reported removed before its object is destroyed, and a fresh taunt is
                // attached to enemy 1.
                Combatant enemy = Game.Instance.GetEnemies()[0];
                if (enemy)
                {
                    List<Taunt> ls = enemy.GetActiveEffectsOfType<Taunt>();
                    if (ls.Count > 0)
                    {
                        enemy.OnEffectRemoved(ls[0]);
                        Destroy(ls[0].gameObject);
                    }
                }

                enemy = Game.Instance.GetEnemies()[1];
                if (enemy)
                {
                    GameObject gm = Instantiate(tauntPrefab) as GameObject;
                    gm.transform.parent = enemy.transform;
                    enemy.OnEffectAdded(gm);
                }

                CreateNextMessageUI();
            }
            else if (change.To == "WaitForBattleOver")
            {
                // The step completes and RewardCard is queued as a dungeon reward only when this
                // state is entered through GiveDungeonRewards; other triggers just clear the
                // message.
                if (change.EventTrigger == "GiveDungeonRewards")
                {
                    OnboardingManager.Instance.CompleteStep(this);
                    ReceivedRewardsManager.Instance.AddCardReward("dungeon", RewardCard);
                }
                DestroyUIElement();
            }
            else if (change.To == "Outro")
            {
                // Ending the outro conversation deactivates the dungeon completion screen and
                // sends FrontEnd to SM. Meanwhile the completion UI's tap-to-continue prompt is
                // hidden.
                CreateNextConversation(BackToFrontEnd);
                Game.Instance.completionUI.tapToContinue.SetActive(false);
            }
            else if (change.To == "Finished")
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Reports true for ShuffleCards, FixEnemyCardOrder, ShowWeaknesses and AllowQuitDungeon in
        /// every state, and for ShowBattleProgress only while a message UI is shown. It reports
        /// false for anything else.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if (e == "ShowBattleProgress")
            {
                if (UIElementInstance)
                {
                    return true;
                }
            }

            if (e == "ShuffleCards")
            {
                return true;
            }

            if (e == "FixEnemyCardOrder")
            {
                return true;
            }

            if (e == "ShowWeaknesses")
            {
                return true;
            }

            if (e == "AllowQuitDungeon")
            {
                return true;
            }

            return false;
        }
    }
}

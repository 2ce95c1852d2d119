/*
 * Drives a scripted first battle as an onboarding step by reacting to state changes. It sets up
 * and starts the dungeon, shows conversations and messages, limits which cards are visible and
 * enabled, and pulses speed numbers on the player's cards and on the first enemy. Through the deck
 * interface it supplies a fixed player deck and an empty enemy deck, and it always refuses perks.
 * Config round-trips through string IDs: GetConfig writes the serialized references as IDs, and
 * LoadConfig resolves them back through ConfigResourceManager, logging each ID it cannot find.
 * Update adds card speed pulses each frame in DragSecondCard and FinishHim, and entering a wait
 * state removes them. GiveDungeonRewards completes the step and queues RewardCard, and the Outro
 * conversation ends by deactivating the completion screen and destroying this object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
    public partial class ElementalFirstDungeon : OnboardingStep, IOverrideDeck, IModifyPlayerCapabilities, ICardController
        {
            // Serialized with the prefab, so the copy the manager makes of the step keeps them.
            [SerializeField]
            private DungeonSequence dungeonSequence;
            [SerializeField]
            private Dungeon dungeon;
            // The fixed deck the player fights this first battle with.
            [SerializeField]
            private List<GameObject> deck = new List<GameObject>();

            // The card given as this dungeon's reward.
            public Card RewardCard;
            /// <summary>
            /// Optional prefab shown behind the AmethystIntro conversation. Its instance is kept in
            /// the next field so the conversation's end callback can destroy it.
            /// </summary>
            public GameObject amethystIntroBackground;
            private GameObject amethystIntroBackgroundInstance;

            private partial class ElementalFirstDungeonConfig : OnboardingStepConfig
            {
                /// <summary>
                /// These string IDs stand in for the serialized object references so the config
                /// holds no object links. LoadConfig turns them back into objects.
                /// </summary>
                public string dungeonSequence;
                public string dungeon;
                public List<string> deck;

                public ElementalFirstDungeonConfig()
                {
                    // A newly constructed config starts with an empty, non-null deck list.
                    deck = new List<string>();
                }
            }
            #region IConfigurable
            public override void GetConfig(ref ConfigBase o)
            {
                // The derived config is created before the base call, so base fields and this
                // step's IDs land in the same object. Whatever o held on entry is replaced.
                o = new ElementalFirstDungeonConfig();
                base.GetConfig(ref o);

                var cfg = o as ElementalFirstDungeonConfig;
                // A missing reference leaves its ID unset instead of throwing.
                if (dungeonSequence != null) cfg.dungeonSequence = dungeonSequence.Id;
                if (dungeon != null) cfg.dungeon = dungeon.Id;
                cfg.deck = new List<string>();
                foreach (GameObject g in deck)
                {
                    // Every deck entry must carry a Card component. Only its ID is stored, not the
                    // GameObject.
                    cfg.deck.Add(g.GetComponent<Card>().Id);
                }
            }

            public override void LoadConfig(object o)
            {
                base.LoadConfig(o);

                var cfg = o as ElementalFirstDungeonConfig;
                // A failed lookup is logged but still assigned, so the field becomes null.
                dungeonSequence = Singleton<ConfigResourceManager>.Instance.GetResource<DungeonSequence>(cfg.dungeonSequence) as DungeonSequence;
                if (dungeonSequence == null) Debug.LogError("Failed to find DungeonSequence with ID " + cfg.dungeonSequence);
                dungeon = Singleton<ConfigResourceManager>.Instance.GetResource<Dungeon>(cfg.dungeon) as Dungeon;
                if (dungeon == null) Debug.LogError("Failed to find Dungeon with ID " + cfg.dungeon);
                // Clearing first makes the deck match the config exactly. Because unresolved IDs
                // are skipped, the loaded deck can be shorter than cfg.deck, for example 4 IDs
                // with 1 unknown give 3 cards.
                deck.Clear();
                foreach (string s in cfg.deck)
                {
                    Card c = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(s) as Card;
                    if (c != null)
                    {
                        deck.Add(c.gameObject);
                    }
                    else
                    {
                        Debug.LogError("Failed to find Card with ID " + s);
                    }
                }
            }
            public override void ApplyConfigPatches()
            {
                // Without a patch manager instance, the step keeps its loaded config unchanged.
                if (ConfigPatchManager.Instance != null)
                {
                    ConfigPatchManager.Instance.ApplyConfigPatches<ElementalFirstDungeonConfig>(this, false);
                }
            }

            #endregion

            #region IOverrideDeck
            /// <summary>
            /// Returns the stored list itself and ignores the archetype, so every archetype fights
            /// with this same deck and callers hold the live list.
            /// </summary>
            public List<GameObject> GetPlayerDeck(Archetype a)
        {
            return deck;
        }
        /// <summary>
        /// The enemy deck is a new empty list for any index.
        /// </summary>
        public List<GameObject> GetEnemyDeck(int i)
        {
            return new List<GameObject>();
        }
        #endregion

        #region IModifyPlayerCapabilities
        /// <summary>
        /// Perks are never allowed during this step.
        /// </summary>
        public bool CanPerk()
        {
            return false;
        }
            #endregion

            #region ICardController
            /// <summary>
            /// Cards stay hidden during Intro and GoToBattle, and while a letterbox exists and is
            /// not fully off. The letterbox test is skipped when there is no instance.
            /// </summary>
            public bool CanShowCards()
            {
                if(SM.CurrentState == "GoToBattle" || SM.CurrentState == "Intro")
                    return false;

                if(LetterBox.Instance && !LetterBox.Instance.IsFullyOff())
                    return false;


                return true;
            }

            /// <summary>
            /// In the four drag and wait states, only slot index 1 may be shown. For example, in
            /// DragFirstCard i = 0 gives false and i = 1 gives true. In every other state, any
            /// index is allowed.
            /// </summary>
            public bool CanShowCard(int i)
            {
                if ((SM.CurrentState == "DragFirstCard" ||
                     SM.CurrentState == "WaitForFirstCard" ||
                     SM.CurrentState == "DragSecondCard" ||
                     SM.CurrentState == "WaitForSecondCard") &&
                     i != 1)
                    return false;

                return true;
            }
#endregion

#region StateMachine
            /// <summary>
            /// Forwards the event only when the current state has a transition for it, and reports
            /// whether it was consumed. Other events are dropped.
            /// </summary>
            public override bool SendEvent(string e)
            {
                if (SM.HasTransition(e))
                {
                    SM.SendEvent(e);
                    return true;
                }

                return false;
            }

#endregion

            protected override void Update()
            {
                base.Update();

                // Runs every frame so card UIs that appear after the state was entered still get a
                // pulse. The GetComponent check keeps it to one pulse per speed text.
                if(SM.CurrentState == "DragSecondCard")
                {
                    CombatantCardUI cui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                    if (cui)
                    {
                        // i counts every slot, filled or not, so i == 1 always means the second
                        // slot position.
                        int i = 0;
                        foreach (CombatantCardUI.CardSlot cs in cui.CardSlots)
                        {
                            if (cs.CardUI && cs.CardUI.Card && i == 1)
                            {
                                UIPulse el = cs.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
                                if (el == null)
                                {
                                    el = cs.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
                                    el.MaxScale = 1.5f;
                                }
                            }
                            i++;
                        }
                    }
                }

                // Unlike DragSecondCard, every filled slot gets a pulse here, not just the second.
                if(SM.CurrentState == "FinishHim")
                {
                    CombatantCardUI cui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                    if (cui)
                    {
                        foreach (CombatantCardUI.CardSlot cs in cui.CardSlots)
                        {
                            if (cs.CardUI && cs.CardUI.Card)
                            {
                                UIPulse el = cs.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
                                if (el == null)
                                {
                                    el = cs.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
                                    el.MaxScale = 1.5f;
                                }
                            }
                        }
                    }
                }
            }

#region Conversation
            private void OnClickOk()
        {
            // Used as the Intro conversation callback, so closing it advances the state machine
            // with OK.
            SM.SendEvent("OK");
        }
            #endregion

#region StateMachine
            /// <summary>
            /// Used as the Outro conversation callback. It tells the completion screen's state
            /// machine to deactivate, then destroys this step.
            /// </summary>
            private void BackToFrontEnd()
            {
                DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
                Destroy(this.gameObject);
            }

            /// <summary>
            /// Needs GetEnemies(0) to return at least one entry. Both branches target the speed
            /// display of that first enemy. Removal goes through UIPulse.Remove and does nothing
            /// when no pulse is present.
            /// </summary>
            private void PulseNumbers(bool active)
            {
                if (active)
                {
                    Combatant e = Game.Instance.GetEnemies(0)[0];
                    if (e)
                    {
                        UIPulse up = e.UI.Speed.gameObject.AddComponent<UIPulse>();
                        up.MaxScale = 1.5f;
                    }
                }
                else
                {
                    Combatant e = Game.Instance.GetEnemies(0)[0];
                    if (e)
                    {
                        UIPulse up = e.UI.Speed.gameObject.GetComponent<UIPulse>();
                        if (up)
                        {
                            up.Remove();
                        }
                    }
                }
            }

            protected override void LateUpdate()
            {
                base.LateUpdate();
            }

            void DelayedShowNextMessage()
            {
                CreateNextMessageUI();
            }

            /// <summary>
            /// Called by name through Invoke two seconds after DragFirstCard is entered, so
            /// renaming it breaks that string. The extra UI is hidden now and shown again one
            /// second later.
            /// </summary>
            void DelayedIntro()
            {
                CreateNextMessageUI();

                HideExtraUIElements();
                Invoke("ShowExtraUIElements", 1);
            }

            public override void OnStateMachineStateChange (StateMachine.StateChange change)
            {
                base.OnStateMachineStateChange(change);

                // Sets the dungeon, sequence, scene name and mode, and builds a one-member player
                // team of the current archetype, all before StartDungeon runs.
                if (change.To == "GoToBattle")
                {
                    // record player flag for introducing
                    Session.Instance.Player.OnLocationIntroduced(dungeonSequence.Id);

                    // continue into dungeon now
                    DungeonFlow.Instance.Dungeon = dungeon;
                    DungeonFlow.Instance.DungeonSequence = dungeonSequence;
                    DungeonFlow.Instance.SceneName = dungeonSequence.sceneName;
                    DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
                    DungeonFlow.Instance.PlayerTeam.Initialise(1);
                    DungeonFlow.Instance.PlayerTeam.AddTeamMember(Session.Instance.Player.CurrentArchetype, false, false);
                    DungeonFlow.Instance.StartDungeon();
                }
                else if (change.To == "AmethystIntro")
                {
                    // The background is made only when both the main canvas and the prefab exist.
                    // It is parented under the onboarding UI layer without keeping world position.
                    if (Game.Instance.MainCanvas != null && amethystIntroBackground != null)
                    {
                        amethystIntroBackgroundInstance = GameObject.Instantiate(amethystIntroBackground) as GameObject;
                        amethystIntroBackgroundInstance.transform.SetParent(Game.Instance.OnboardingUILayer, false);

                        // On iPhone X the rect is widened by the spacer on each side. For example,
                        // a spacer of 40 gives offsetMin.x = -40 and offsetMax.x = 40.
                        if (Singleton<Session>.Instance.iPhoneX)
                        {
                            amethystIntroBackgroundInstance.GetComponent<RectTransform>().offsetMin = new Vector2(-Singleton<Session>.Instance.iPhoneXSpacer, 0);
                            amethystIntroBackgroundInstance.GetComponent<RectTransform>().offsetMax = new Vector2(Singleton<Session>.Instance.iPhoneXSpacer, 0);
                        }
                    }

                    // When the conversation ends, the background is removed first, then the scene
                    // is connected and the game begins loading.
                    CreateNextConversation (() => {
                        // AMETHYST APOLOGY BEFORE BATTLE
                        if (amethystIntroBackgroundInstance != null)
                        {
                            GameObject.Destroy(amethystIntroBackgroundInstance);
                        }
                        Game.Instance.ConnectToScene();
                        AsyncLevelLoader.Instance.BeginGame();
                    });
                }
                else if (change.To == "Intro")
                {
                    // wait for OK to be clicked
                    CreateNextConversation(OnClickOk);

                    Session.Instance.CheckForSocialAccountProgress();
                }
                else if (change.To == "DragFirstCard")
                {
                    // do second part of intro in a bit
                    Invoke("DelayedIntro", 2);
                }
                else if (change.To == "DragSecondCard")
                {
                    // give them instructions to drag 2nd card
                    CreateNextMessageUI();

                    // ShowExtraUIElements is invoked by name one second later, restoring what is
                    // hidden here.
                    HideExtraUIElements();
                    Invoke("ShowExtraUIElements", 1);

                    // The enemy speed pulse added here lasts until a wait state calls
                    // PulseNumbers(false).
                    PulseNumbers(true);

                    // dim all the two cards; and enable the 2nd one
                    CombatantCardUI cui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                    if (cui)
                    {
                        // i counts every slot. The second filled slot is enabled and pulsed, and
                        // every other filled slot is marked disabled.
                        int i = 0;
                        foreach (CombatantCardUI.CardSlot cs in cui.CardSlots)
                        {
                            if (cs.CardUI && cs.CardUI.Card && i == 1)
                            {
                                cs.CardUI.Card.Disabled = false;
                                UIPulse el = cs.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
                                el.MaxScale = 1.5f;
                            }
                            else if (cs.CardUI && cs.CardUI.Card)
                            {
                                cs.CardUI.Card.Disabled = true;
                            }
                            i++;
                        }
                    }
                }
                else if (change.To == "WaitForFirstCard" ||
                         change.To == "WaitForSecondCard" ||
                         change.To == "WaitForBattleOver")
                {
                    // Entering a wait state clears the enemy pulse and every card's speed pulse,
                    // including those Update added, before the message UI is destroyed.
                    PulseNumbers(false);
                    // destroy any intro UI
                    CombatantCardUI cui = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                    if (cui)
                    {
                        foreach (CombatantCardUI.CardSlot cs in cui.CardSlots)
                        {
                            if (cs.CardUI && cs.CardUI.Card)
                            {
                                RemovePulse(cs.CardUI.SpeedText.gameObject);
                            }
                        }
                    }
                    DestroyUIElement();
                }
                else if (change.To == "FinishHim")
                {
                    // FinishHim adds the enemy pulse again, while Update supplies the pulses on
                    // all filled cards.
                    PulseNumbers(true);
                    CreateNextMessageUI();
                }
                else if(change.To == "GiveDungeonRewards")
                {
                    // The step is marked complete before the reward card is queued under the
                    // "dungeon" key.
                    Singleton<Onboarding.OnboardingManager>.Instance.CompleteStep(this);

                    Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", RewardCard);
                }
                else if (change.To == "Outro")
                {
                    // Turn off tap to continue so we can customize
                    Game.Instance.completionUI.tapToContinue.SetActive(false);
                    // The tap prompt is turned off first so that closing this conversation,
                    // through BackToFrontEnd, is what leaves the battle.
                    CreateNextConversation(BackToFrontEnd);
                }
                else if (change.To == "Finished")
                {
                    // just want to finish here
                }
            }

            /// <summary>
            /// Returns true only for these five event names. Any other value returns false.
            /// </summary>
            public override bool NeedsToComplete(string e) {
                if (e == "ShowBattleProgress") {return true;}
                if (e == "ShowStars") {return true;}
                if (e == "ShuffleCards") {return true;}
                if (e == "ShowWeaknesses") {return true;}
                if (e == "AllowQuitDungeon") {return true;}
                return false;
            }
            #endregion
        }
    }

/*
 * End-to-end battle tests that drive the running game the way a player would, from map to result
 * and back. Each test makes its own GameHost and disposes it at the end, sometimes editing the
 * server's player state through Battles.Server before entering a dungeon. The tests wait with
 * Battles.Fight, which steps frames at 1/60 s until a condition holds or the time runs out.
 * Results are checked in three places: the battle objects, the client Session, and the server's
 * PlayerState, which is read under its SyncRoot lock.
 */
extern alias game;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Battles;
using BattleGame = game::Game;

namespace Game.Tests
{
    using static Battles;

    /// <summary>
    /// Battles, from the map: a campaign location's dungeon is picked, the team enters, the heroes'
    /// cards are dragged onto their targets and the battle runs on to its result and back to the map.
    /// </summary>
    public class BattleTests
    {
        /// <summary>
        /// The whole first dungeon is won with the knight's strike. Both the client's record and
        /// the server's player state must show the win.
        /// </summary>
        [Fact]
        public void ADungeonWonByPlayingCardsIsBookedAndTheMapOpensAgain()
        {
            // Starting state comes from the GameHost defaults: a single knight, 100 health,
            // against one 40-health goblin.
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant goblin = Enemies().Single();
                Assert.Equal(100, Health(knight));
                Assert.Equal(40, Health(goblin));

                // Play waits until the strike card is interactable, drags it onto the goblin's
                // panel and checks that it became the knight's card in play.
                Play(knight, "CARD_KNIGHT_STRIKE", goblin);
                Assert.True(Fight(() => Health(goblin) < 40));
                // The strike takes 30: 40 - 30 = 10, the same figure the card's info box shows in
                // the tapped-card test.
                Assert.Equal(10, Health(goblin));
                Assert.True(Fight(() => Health(knight) < 100));
                // The goblin's reply costs the knight 10: 100 - 10 = 90.
                Assert.Equal(90, Health(knight));

                // Strikes are played at the first living enemy until the completion screen
                // appears. Each pass waits for whichever comes first, so the loop also ends if the
                // battle finishes between turns.
                while (BattleGame.Instance.completionUI.gameObject.activeInHierarchy == false)
                {
                    // Fight returns false only when its default 60 seconds pass without the
                    // condition, which would fail here instead of hanging the loop.
                    Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => Health(x) > 0));
                    }
                }
                // One room and a success flag is what this dungeon's win looks like.
                Assert.Equal(1, DungeonFlow.Instance.CurrentRoomNumber);
                Assert.True(DungeonFlow.Instance.Success);
                Continue(game);

                // Enter opens dungeonSequenceLocations[0], so the entered dungeon is the first of
                // the first sequence.
                Assert.True(Session.Instance.Player.HasCompletedDungeon(DungeonManager.Instance.dungeonSequences[0].dungeons[0]));
                // game.RunUntil is used here instead of Fight, because the stamina value may only
                // settle once the game has exchanged data with the server.
                Assert.True(game.RunUntil(() => Session.Instance.Player.Stamina == 15, 5f));
                // The same lock that Battles.Server takes keeps the server from changing
                // PlayerState while it is read.
                lock (game.Server.SyncRoot)
                {
                    Assert.Contains("dungeon_meadow_1", game.Server.PlayerState["completedDungeons"].Values<string>());
                    Assert.Equal(15, (int)game.Server.PlayerState["stamina"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// A lost dungeon still costs stamina but is not recorded as completed, on the client or on
        /// the server.
        /// </summary>
        [Fact]
        public void AHeroFallingLosesTheDungeonWhichCostsItsStaminaAndIsNotBooked()
        {
            using (GameHost game = new GameHost())
            {
                // The first dungeon is written into the server state as completed, with a star
                // entry, before the game logs in. Only then is the second one entered.
                Server(game, s => { s["completedDungeons"] = new JArray("dungeon_meadow_1"); s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 }; });
                Enter(game, "dungeon_meadow_2");
                Combatant knight = Hero("HERO_KNIGHT");
                // The second dungeon holds a single ogre, and the knight is expected to lose to
                // it.
                Assert.Equal(new[] { "MONSTER_OGRE" }, Enemies().Select(x => x.Title));

                while (!BattleGame.Instance.completionUI.gameObject.activeInHierarchy)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => x.Title == "MONSTER_OGRE"));
                    }
                }
                // The knight's health reaches exactly 0 while some enemy still lives.
                Assert.Equal(0, Health(knight));
                Assert.True(Enemies().Exists(x => Health(x) > 0));
                Assert.False(DungeonFlow.Instance.Success);
                Continue(game);

                // The second dungeon of the first sequence is the one that was entered.
                Assert.False(Session.Instance.Player.HasCompletedDungeon(DungeonManager.Instance.dungeonSequences[0].dungeons[1]));
                lock (game.Server.SyncRoot)
                {
                    // Stamina ends at 15, as it does after the win, so losing is charged the same.
                    Assert.Equal(15, (int)game.Server.PlayerState["stamina"]);
                    Assert.DoesNotContain("dungeon_meadow_2", game.Server.PlayerState["completedDungeons"].Values<string>());
                }
            }
        }

        /// <summary>
        /// With a star value seeded for the dungeon, the knight is played by its CombatantAI
        /// instead of a hand. The AI settings changed in the card UI reach both the AI and
        /// PlayerPrefs.
        /// </summary>
        [Fact]
        public void AThreeStarDungeonIsFoughtByTheAIToItsEndWithItsSettingsKept()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s => s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7 });
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                CombatantAI ai = knight.GetComponent<CombatantAI>();
                Assert.NotNull(ai);
                // An AI-driven hero has no CardUI of its own; the shared hand UI shows the AI
                // controls instead.
                Assert.Null(knight.CardUI);
                CardUI hands = BattleGame.Instance.CardUI;
                Assert.True(Fight(() => hands.AIControls.activeSelf));

                // The player keeps the trait for later and makes the AI bolder.
                hands.AutoUseTrait.isOn = false;
                // Setting the slider's value raises its change event, and the AI and the stored
                // preference pick up that event.
                hands.AgressionSlider.value = 0.5f;
                Assert.False(ai.AutoUseTrait);
                Assert.Equal(0.5f, ai.AggressionModifier);
                // The default of 1 means an unwritten key would fail this assert, so the 0 must
                // have been stored.
                Assert.Equal(0, PlayerPrefs.GetInt("AutoUseTraitCampaign0", 1));
                Assert.Equal(0.5f, PlayerPrefs.GetFloat("AggressionModifierCampaign0"));

                // The AI needs longer than the default: 120 seconds, or 7200 frames, to finish the
                // dungeon unaided.
                Assert.True(Fight(() => BattleGame.Instance.completionUI.gameObject.activeInHierarchy, 120f));
                Assert.True(DungeonFlow.Instance.Success);
                Assert.Equal(1, DungeonFlow.Instance.CurrentRoomNumber);
                // Success here means every enemy, not just one, is at 0 health.
                Assert.True(Enemies().TrueForAll(x => Health(x) == 0));
                Continue(game);
            }
        }

        /// <summary>
        /// Sets up two heroes with open traits. The knight's limit-break bar charges through
        /// fighting, and once full, its button plays the trait card.
        /// </summary>
        [Fact]
        public void AHeroesTraitChargesFromTheFightAndItsLimitBreakPlaysAfterTheHeroesSwitch()
        {
            using (GameHost game = new GameHost())
            {
                // Adds the mage's cards, hero entry and team place to the server state, and opens
                // both heroes' traits.
                Server(game, TwoHeroesWithTraits);
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant mage = Hero("HERO_MAGE");
                Assert.True(Fight(() => ReadyToPlay(knight)));
                // Uncharged, the limit-break button shows the trait card's info.
                knight.CardUI.LimitBreakButton.onClick.Invoke();
                Assert.Equal("CARD_KNIGHT_FURY", InfoBoxUI.Instance.InfoCard.Title);
                // No text in the box, including inactive children, may still hold the placeholder
                // marker.
                Assert.DoesNotContain(InfoBoxUI.Instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true), x => x.text.Contains("*** TEMP"));
                Assert.Null(knight.CardInPlay);

                // The mage plays first once the heroes switch.
                BattleGame.Instance.CardUI.SwitchHeroButton.onClick.Invoke();
                Assert.True(Fight(() => ReadyToPlay(mage)));
                // The lower-level check is asked directly, because ReadyToPlay also needs the hand
                // to be showing. Here the knight must not be ready at all.
                Assert.False(BattleGame.Instance.IsCombatantReadyToPlayCard(knight));
                Play(mage, "CARD_MAGE_WARD", knight);

                // The knight's trait fills from the damage it deals and takes.
                Image fill = knight.CardUI.LimitBreakChargeFill;
                // Until the bar is full, the mage's ward goes on the knight whenever the mage is
                // ready. Otherwise, the knight strikes the first living enemy.
                while (fill.fillAmount < 1f)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || ReadyToPlay(mage)));
                    if (ReadyToPlay(mage))
                    {
                        Play(mage, "CARD_MAGE_WARD", knight);
                    }
                    else
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => Health(x) > 0));
                        // Waiting for the strike to finish means the fill is checked again only
                        // after that blow has counted.
                        Assert.True(Fight(() => !knight.CardInPlay));
                    }
                }
                // A full bar still needs the knight's turn, so the mage keeps warding until then.
                while (!ReadyToPlay(knight))
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || ReadyToPlay(mage)));
                    if (ReadyToPlay(mage))
                    {
                        Play(mage, "CARD_MAGE_WARD", knight);
                    }
                }
                // The living goblins are captured before the limit break, so the assert below sees
                // these same combatants die.
                List<Combatant> goblins = Enemies().FindAll(x => Health(x) > 0);
                Assert.NotEmpty(goblins);
                knight.CardUI.LimitBreakButton.onClick.Invoke();
                Assert.Equal("CARD_KNIGHT_FURY", knight.CardInPlay.Title);
                // The trait card alone must finish off every goblin that was still standing.
                Assert.True(Fight(() => goblins.TrueForAll(x => Health(x) == 0)));
                Assert.Equal("Hero trait!", BattleGame.Instance.LimitBreakAnnounce.Title.text);
                Assert.Equal("Fury", BattleGame.Instance.LimitBreakAnnounce.ItemDesc.text);
                Assert.True(Fight(() => BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                Assert.True(DungeonFlow.Instance.Success);
            }
        }

        /// <summary>
        /// Pressing and releasing a card without dragging opens its info box. Tapping an enemy's
        /// panel opens a box that pauses the battle until Escape closes it.
        /// </summary>
        [Fact]
        public void ATappedCardShowsItsValuesInItsInfoBox()
        {
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Assert.True(Fight(() => ReadyToPlay(knight) && Card(knight, "CARD_KNIGHT_STRIKE").GetComponent<Button>().interactable));
                CardButtonMovement strike = Card(knight, "CARD_KNIGHT_STRIKE").GetComponent<CardButtonMovement>();
                // The pointer event sits at the card's own position. No drag events are sent, so
                // the press and release count as a tap.
                PointerEventData tap = new PointerEventData(EventSystem.current) { position = strike.transform.position };
                strike.OnPointerDown(tap);
                strike.OnPointerUp(tap);

                InfoBoxUI info = InfoBoxUI.Instance;
                Assert.Equal("CARD_KNIGHT_STRIKE", info.InfoCard.Title);
                Assert.Equal("Strike (Level 1/10)", info.title.text);
                Assert.Contains("Deals 30 damage to one enemy", info.infoItems.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(x => x.text));
                // The card's box leaves the battle running.
                Assert.False(info.ShouldPauseGame());

                // A tap on the goblin's panel shows its box, holding the cards back until Back closes it.
                Combatant goblin = Enemies().Single();
                goblin.UI.GetComponent<Button>().onClick.Invoke();
                // Instance is read again, since the enemy's box is checked through whatever
                // InfoBoxUI.Instance now is.
                info = InfoBoxUI.Instance;
                Assert.Same(goblin, info.InfoCombatant);
                Assert.Equal("Goblin (Level 1)", info.title.text);
                Assert.Contains("Health 40/40", info.healthItems.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(x => x.text));
                // The enemy's box pauses the game and holds back the hand until it is closed.
                Assert.True(info.ShouldPauseGame());
                Assert.False(BattleGame.Instance.GameManager.ShouldShowCards());
                // Escape is the Back key. Within 2 seconds, the box must be gone and the cards
                // shown again.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(Fight(() => InfoBoxUI.Instance == null && BattleGame.Instance.GameManager.ShouldShowCards(), 2f));
            }
        }

        /// <summary>
        /// Quitting through the pause panel charges stamina, logs a quit event and returns to the
        /// map. The dungeon is not recorded on the server.
        /// </summary>
        [Fact]
        public void QuittingFromThePausePanelPaysTheStaminaReportsTheQuitAndOpensTheMap()
        {
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                // A card is played first, so the quit happens mid-battle.
                Play(knight, "CARD_KNIGHT_STRIKE", Enemies().Single());

                Settings pause = UnityEngine.Object.FindObjectOfType<Settings>();
                // The pause button is found by name as a sibling of the Settings object, under the
                // same parent.
                pause.transform.parent.Find("PauseButton").GetComponent<Button>().onClick.Invoke();
                // A condition that never holds just runs the game for 0.2 seconds, giving the
                // panel time to open.
                game.RunUntil(() => false, 0.2f);
                Assert.Equal("Active", pause.SM.CurrentState);
                Assert.Equal(0f, Time.timeScale);
                Assert.True(pause.quitDungeon.interactable);
                pause.quitDungeon.onClick.Invoke();

                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
                Assert.Equal("Inactive", DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState);
                Assert.Equal(1f, Time.timeScale);
                // The quit must appear in the analytics event list.
                Assert.Contains(KongregateAPI.GetAPI().Analytics.Events, x => x.Key == "quit_battle");
                Assert.True(game.RunUntil(() => Session.Instance.Player.Stamina == 15, 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(15, (int)game.Server.PlayerState["stamina"]);
                    // The default server state has no completedDungeons key, and the JObject
                    // indexer gives null for a missing key. So after a quit, the key must still be
                    // absent.
                    Assert.Null(game.Server.PlayerState["completedDungeons"]);
                }
            }
        }

        /// <summary>
        /// Covers the developer action debugger: its panels list the combatants and their cards,
        /// and its buttons create and cast a chosen card. It can also swap one combatant for
        /// another in its slot.
        /// </summary>
        [Fact]
        public void TheActionDebuggerListsTheCombatantsAndItsButtonsPlayAHerosAndAMonstersPickedCards()
        {
            using (GameHost game = new GameHost())
            {
                // The same two-hero setup as the trait test, plus a star entry for the first
                // dungeon, before the ogre's dungeon is entered.
                Server(game, s => { TwoHeroesWithTraits(s); s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 }; });
                Enter(game, "dungeon_meadow_2");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant ogre = Enemies().Single();
                int ogre_health = Health(ogre);

                // A developer switches the debugger on.
                GameFlow.Instance.DebugActions = true;
                ActionDebugger debugger = BattleGame.Instance.MainCanvas.GetComponentInChildren<ActionDebugger>(true);
                debugger.gameObject.SetActive(true);
                // One panel each: knight, mage, ogre.
                Assert.True(Fight(() => debugger.CharacterPanelContainer.childCount == 3));
                ActionDebuggerCharacter[] panels = debugger.CharacterPanelContainer.GetComponentsInChildren<ActionDebuggerCharacter>();
                // The panel names are the combatants' GameObject names, so each carries Unity's
                // "(Clone)" suffix.
                Assert.Equal(new[] { "combatant_knight(Clone)", "combatant_mage(Clone)", "combatant_ogre(Clone)" }, panels.Select(x => x.CharacterName.text));
                Assert.Equal(new[] { "Fury" }, panels[0].CardList.GetComponentsInChildren<ActionDebuggerCard>().Select(x => x.Title.text));
                Assert.Equal(new[] { "Smash" }, panels[2].CardList.GetComponentsInChildren<ActionDebuggerCard>().Select(x => x.Title.text));
                // A row for each hero the debugger can swap in, named by its combatant.
                string[] rows = panels[0].CombatantList.GetComponentsInChildren<ActionDebuggerCharacterListItem>(true).Select(x => x.title.text).ToArray();
                // The hero rows follow the order of ArchetypeManager's archetypes and use their
                // prefab names without a suffix.
                Assert.Equal(ArchetypeManager.Instance.archetypes.Select(x => x.combatantPrefab.name), rows);
                Assert.Contains("combatant_mage", rows);
                // The knight is selected before any card is picked.
                Assert.Same(knight, ActionDebugger.SelectedCombatant);

                // The knight's trait card is picked in its panel, made and cast by the debugger's buttons.
                panels[0].CardList.GetComponentInChildren<ActionDebuggerCard>().Button.onClick.Invoke();
                Assert.Equal("Fury", panels[0].CardName.text);
                // Tap looks the button up by child name under the debugger, so renaming these
                // objects breaks the test.
                Tap(debugger, "CreateCardInstance");
                Tap(debugger, "CastCard");
                Assert.Equal("CARD_KNIGHT_FURY", knight.CardInPlay.Title);
                Assert.True(Fight(() => Health(ogre) < ogre_health));
                // The cast is finished when the knight holds no card and the game is back to
                // selecting cards.
                Assert.True(Fight(() => knight.CardInPlay == null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards));

                // The ogre's card, picked in its panel, is made by the debugger's button and played by the panel's;
                // with KeepAlive switched off in the heroes' panels, the hero it hits stays hurt.
                Combatant mage = Hero("HERO_MAGE");
                // Keep-alive is switched off in both hero panels, so that a hero hit by the ogre
                // stays hurt.
                panels[0].KeepAliveToggle.isOn = false;
                panels[1].KeepAliveToggle.isOn = false;
                panels[2].CardList.GetComponentInChildren<ActionDebuggerCard>().Button.onClick.Invoke();
                // Picking a card in the ogre's panel also moves the selection to the ogre.
                Assert.Same(ogre, ActionDebugger.SelectedCombatant);
                Tap(debugger, "CreateCardInstance");
                // Unlike CastCard, DoCardAction sits under the ogre's own panel, not under the
                // debugger.
                Tap(panels[2], "DoCardAction");
                Assert.Equal("CARD_OGRE_SMASH", ogre.CardInPlay.Title);
                Assert.True(Fight(() => Health(knight) < 100 || Health(mage) < 100));
                Assert.True(Fight(() => ogre.Performer.HasFinishedCurrentAction() && ogre.CardInPlay == null));
                // One of the two heroes, whichever the smash hit, ends at 40 health.
                Assert.Contains(40, new[] { Health(knight), Health(mage) });

                // The ogre is swapped for the goblin from its panel's list: the goblin stands in its slot and takes the knight's blow.
                CombatantSlot slot = BattleGame.Instance.EnemyPositions.Single(x => x.Occupant == ogre);
                panels[2].CombatantList.GetComponentsInChildren<ActionDebuggerCharacterListItem>(true).Single(x => x.title.text == "combatant_goblin").button.onClick.Invoke();
                Assert.True(Fight(() => debugger.CharacterPanelContainer.GetComponentsInChildren<ActionDebuggerCharacter>().Any(x => x.MyCombatant.Title == "MONSTER_GOBLIN")));
                Combatant goblin = Enemies().Single();
                Assert.Equal("MONSTER_GOBLIN", goblin.Title);
                Assert.Same(goblin, slot.Occupant);
                // The knight is looked up again from the battle's current combatants before its
                // panel is matched after the swap.
                knight = Hero("HERO_KNIGHT");
                debugger.CharacterPanelContainer.GetComponentsInChildren<ActionDebuggerCharacter>().First(x => x.MyCombatant == knight).CardList.GetComponentInChildren<ActionDebuggerCard>().Button.onClick.Invoke();
                Tap(debugger, "CreateCardInstance");
                Tap(debugger, "CastCard");
                // The knight's first debugger card must now hurt the new goblin.
                Assert.True(Fight(() => Health(goblin) < 40));
            }
        }

        /// <summary>
        /// The rules the battle rests on, in one fight of both heroes against the ogre (the
        /// knight's guard draws its blows): a shield takes damage before health, a heal stops at
        /// full health, a slow card acts once its notches have passed, and a fallen hero takes no
        /// turns until a resurrection brings it back.
        /// </summary>
        [Fact]
        public void ShieldsHealsChargesDeathsAndResurrectionsFollowTheCardsValues()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s => { TwoHeroesWithTraits(s); s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 }; });
                Enter(game, "dungeon_meadow_2");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant mage = Hero("HERO_MAGE");
                Combatant ogre = Enemies().Single();
                int ogre_health = Health(ogre);

                Play(knight, "CARD_KNIGHT_GUARD", knight);
                Play(mage, "CARD_MAGE_WARD", knight);
                // Waits for two things: the knight's shield to exist and the mage's ward to
                // resolve.
                Assert.True(Fight(() => knight.CurrentShield != null && mage.CardInPlay == null));
                // The shield holds 40 while the knight's own health is still untouched.
                Assert.Equal(40, knight.CurrentShield.CurrentHealth);
                Assert.Equal(100, Health(knight));

                // The bolt is slow: it acts three notches after it is played.
                Play(knight, "CARD_KNIGHT_GUARD", knight);
                Play(mage, "CARD_MAGE_BOLT", ogre);
                // The turn number is recorded when the bolt is played, so its delay can be
                // counted.
                int played = DungeonFlow.Instance.CurrentTurn;
                Assert.True(Fight(() => Health(knight) < 100));
                Assert.Equal(80, Health(knight));
                Assert.Null(knight.CurrentShield);
                // The knight keeps guarding until the bolt lands. The condition is checked again
                // after each wait, because the wait may have ended on the ogre's health instead.
                while (Health(ogre) == ogre_health)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || Health(ogre) < ogre_health));
                    if (Health(ogre) == ogre_health)
                    {
                        Play(knight, "CARD_KNIGHT_GUARD", knight);
                    }
                }
                // The bolt takes 45 from the ogre, landing exactly three turns after it was
                // played.
                Assert.Equal(ogre_health - 45, Health(ogre));
                Assert.Equal(played + 3, DungeonFlow.Instance.CurrentTurn);

                // The knight guards on until it falls; the mage tends itself.
                while (Health(knight) > 0)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || ReadyToPlay(mage) || Health(knight) == 0));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_GUARD", knight);
                    }
                    else if (ReadyToPlay(mage))
                    {
                        Play(mage, "CARD_MAGE_WARD", mage);
                    }
                }
                // The expectation here is false: over 5 seconds, the fallen knight must never
                // become ready or hold a card.
                Assert.False(Fight(() => BattleGame.Instance.IsCombatantReadyToPlayCard(knight) || knight.CardInPlay != null, 5f));

                Assert.True(Fight(() => ReadyToPlay(mage) && mage.CardUI.LimitBreakChargeFill.fillAmount >= 1f));
                mage.CardUI.LimitBreakButton.onClick.Invoke();
                Assert.Equal("CARD_MAGE_REVIVE", mage.CardInPlay.Title);
                Assert.True(Fight(() => Health(knight) > 0));
                Assert.Equal(50, Health(knight));
                Assert.True(Fight(() => ReadyToPlay(knight)));
            }
        }
    }
}

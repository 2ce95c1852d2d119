extern alias game;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Shared;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>
    /// Battles, from the map: a campaign location's dungeon is picked, the team enters, the heroes'
    /// cards are dragged onto their targets and the battle runs on to its result and back to the map.
    /// </summary>
    public class BattleTests
    {
        [Fact]
        public void ADungeonWonByPlayingCardsIsBookedAndTheMapOpensAgain()
        {
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant goblin = Enemies().Single();
                Assert.Equal(100, Health(knight));
                Assert.Equal(40, Health(goblin));

                Play(knight, "CARD_KNIGHT_STRIKE", goblin);
                Assert.True(Fight(() => Health(goblin) < 40));
                Assert.Equal(10, Health(goblin));
                Assert.True(Fight(() => Health(knight) < 100));
                Assert.Equal(90, Health(knight));

                while (BattleGame.Instance.completionUI.gameObject.activeInHierarchy == false)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => Health(x) > 0));
                    }
                }
                Assert.Equal(1, DungeonFlow.Instance.CurrentRoomNumber);
                Assert.True(DungeonFlow.Instance.Success);
                Continue(game);

                Assert.True(Session.Instance.Player.HasCompletedDungeon(DungeonManager.Instance.dungeonSequences[0].dungeons[0]));
                Assert.True(game.RunUntil(() => Session.Instance.Player.Stamina == 15, 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Contains("dungeon_meadow_1", game.Server.PlayerState["completedDungeons"].Values<string>());
                    Assert.Equal(15, (int)game.Server.PlayerState["stamina"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AHeroFallingLosesTheDungeonWhichCostsItsStaminaAndIsNotBooked()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s => { s["completedDungeons"] = new JArray("dungeon_meadow_1"); s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 }; });
                Enter(game, "dungeon_meadow_2");
                Combatant knight = Hero("HERO_KNIGHT");
                Assert.Equal(new[] { "MONSTER_OGRE" }, Enemies().Select(x => x.Title));

                while (!BattleGame.Instance.completionUI.gameObject.activeInHierarchy)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => x.Title == "MONSTER_OGRE"));
                    }
                }
                Assert.Equal(0, Health(knight));
                Assert.True(Enemies().Exists(x => Health(x) > 0));
                Assert.False(DungeonFlow.Instance.Success);
                Continue(game);

                Assert.False(Session.Instance.Player.HasCompletedDungeon(DungeonManager.Instance.dungeonSequences[0].dungeons[1]));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(15, (int)game.Server.PlayerState["stamina"]);
                    Assert.DoesNotContain("dungeon_meadow_2", game.Server.PlayerState["completedDungeons"].Values<string>());
                }
            }
        }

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
                Assert.Null(knight.CardUI);
                CardUI hands = BattleGame.Instance.CardUI;
                Assert.True(Fight(() => hands.AIControls.activeSelf));

                // The player keeps the trait for later and makes the AI bolder.
                hands.AutoUseTrait.isOn = false;
                hands.AgressionSlider.value = 0.5f;
                Assert.False(ai.AutoUseTrait);
                Assert.Equal(0.5f, ai.AggressionModifier);
                Assert.Equal(0, PlayerPrefs.GetInt("AutoUseTraitCampaign0", 1));
                Assert.Equal(0.5f, PlayerPrefs.GetFloat("AggressionModifierCampaign0"));

                Assert.True(Fight(() => BattleGame.Instance.completionUI.gameObject.activeInHierarchy, 120f));
                Assert.True(DungeonFlow.Instance.Success);
                Assert.Equal(1, DungeonFlow.Instance.CurrentRoomNumber);
                Assert.True(Enemies().TrueForAll(x => Health(x) == 0));
                Continue(game);
            }
        }

        [Fact]
        public void AHeroesTraitChargesFromTheFightAndItsLimitBreakPlaysAfterTheHeroesSwitch()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, TwoHeroesWithTraits);
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant mage = Hero("HERO_MAGE");
                Assert.True(Fight(() => ReadyToPlay(knight)));

                // The mage plays first once the heroes switch.
                BattleGame.Instance.CardUI.SwitchHeroButton.onClick.Invoke();
                Assert.True(Fight(() => ReadyToPlay(mage)));
                Assert.False(BattleGame.Instance.IsCombatantReadyToPlayCard(knight));
                Play(mage, "CARD_MAGE_WARD", knight);

                // The knight's trait fills from the damage it deals and takes.
                Image fill = knight.CardUI.LimitBreakChargeFill;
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
                        Assert.True(Fight(() => !knight.CardInPlay));
                    }
                }
                while (!ReadyToPlay(knight))
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || ReadyToPlay(mage)));
                    if (ReadyToPlay(mage))
                    {
                        Play(mage, "CARD_MAGE_WARD", knight);
                    }
                }
                List<Combatant> goblins = Enemies().FindAll(x => Health(x) > 0);
                Assert.NotEmpty(goblins);
                knight.CardUI.DoLimitBreak();
                Assert.Equal("CARD_KNIGHT_FURY", knight.CardInPlay.Title);
                Assert.True(Fight(() => goblins.TrueForAll(x => Health(x) == 0)));
                Assert.Equal("Hero trait!", BattleGame.Instance.LimitBreakAnnounce.Title.text);
                Assert.Equal("Fury", BattleGame.Instance.LimitBreakAnnounce.ItemDesc.text);
                Assert.True(Fight(() => BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                Assert.True(DungeonFlow.Instance.Success);
            }
        }

        [Fact]
        public void ATappedCardShowsItsValuesInItsInfoBox()
        {
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Assert.True(Fight(() => ReadyToPlay(knight) && Card(knight, "CARD_KNIGHT_STRIKE").GetComponent<Button>().interactable));
                CardButtonMovement strike = Card(knight, "CARD_KNIGHT_STRIKE").GetComponent<CardButtonMovement>();
                PointerEventData tap = new PointerEventData(EventSystem.current) { position = strike.transform.position };
                strike.OnPointerDown(tap);
                strike.OnPointerUp(tap);

                InfoBoxUI info = InfoBoxUI.Instance;
                Assert.Equal("CARD_KNIGHT_STRIKE", info.InfoCard.Title);
                Assert.Equal("Strike (Level 1/10)", info.title.text);
                Assert.Contains("Deals 30 damage to one enemy", info.infoItems.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(x => x.text));
                Assert.False(info.ShouldPauseGame());
            }
        }

        [Fact]
        public void QuittingFromThePausePanelPaysTheStaminaReportsTheQuitAndOpensTheMap()
        {
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Play(knight, "CARD_KNIGHT_STRIKE", Enemies().Single());

                Settings pause = UnityEngine.Object.FindObjectOfType<Settings>();
                pause.transform.parent.Find("PauseButton").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.Equal("Active", pause.SM.CurrentState);
                Assert.Equal(0f, Time.timeScale);
                Assert.True(pause.quitDungeon.interactable);
                pause.quitDungeon.onClick.Invoke();

                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
                Assert.Equal("Inactive", DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState);
                Assert.Equal(1f, Time.timeScale);
                Assert.Contains(KongregateAPI.GetAPI().Analytics.Events, x => x.Key == "quit_battle");
                Assert.True(game.RunUntil(() => Session.Instance.Player.Stamina == 15, 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(15, (int)game.Server.PlayerState["stamina"]);
                    Assert.Null(game.Server.PlayerState["completedDungeons"]);
                }
            }
        }

        [Fact]
        public void TheActionDebuggerListsTheCombatantsAndPlaysAPickedCardsActions()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, TwoHeroesWithTraits);
                Enter(game, "dungeon_meadow_1");
                Combatant knight = Hero("HERO_KNIGHT");
                Combatant goblin = Enemies().Single();

                // A developer switches the debugger on.
                GameFlow.Instance.DebugActions = true;
                ActionDebugger debugger = BattleGame.Instance.MainCanvas.GetComponentInChildren<ActionDebugger>(true);
                debugger.gameObject.SetActive(true);
                Assert.True(Fight(() => debugger.CharacterPanelContainer.childCount == 3));
                ActionDebuggerCharacter[] panels = debugger.CharacterPanelContainer.GetComponentsInChildren<ActionDebuggerCharacter>();
                Assert.Equal(new[] { "combatant_knight(Clone)", "combatant_mage(Clone)", "combatant_goblin(Clone)" }, panels.Select(x => x.CharacterName.text));
                Assert.Equal(new[] { "Fury" }, panels[0].CardList.GetComponentsInChildren<ActionDebuggerCard>().Select(x => x.Title.text));
                Assert.Equal(new[] { "Stab" }, panels[2].CardList.GetComponentsInChildren<ActionDebuggerCard>().Select(x => x.Title.text));
                Assert.Equal(2, panels[0].CombatantList.childCount);
                Assert.Same(knight, ActionDebugger.SelectedCombatant);

                // The knight's trait card is picked in its panel and played on demand.
                panels[0].CardList.GetComponentInChildren<ActionDebuggerCard>().Button.onClick.Invoke();
                Assert.Equal("Fury", panels[0].CardName.text);
                panels[0].CreateCardInstance();
                panels[0].DoCardAction();
                Assert.Equal("CARD_KNIGHT_FURY", knight.CardInPlay.Title);
                Assert.True(Fight(() => Health(goblin) == 0));
                Assert.True(Fight(() => knight.Performer.HasFinishedCurrentAction() && knight.CardInPlay == null));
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
                Assert.True(Fight(() => knight.CurrentShield != null && mage.CardInPlay == null));
                Assert.Equal(40, knight.CurrentShield.CurrentHealth);
                Assert.Equal(100, Health(knight));

                // The bolt is slow: it acts three notches after it is played.
                Play(knight, "CARD_KNIGHT_GUARD", knight);
                Play(mage, "CARD_MAGE_BOLT", ogre);
                int played = DungeonFlow.Instance.CurrentTurn;
                Assert.True(Fight(() => Health(knight) < 100));
                Assert.Equal(80, Health(knight));
                Assert.Null(knight.CurrentShield);
                while (Health(ogre) == ogre_health)
                {
                    Assert.True(Fight(() => ReadyToPlay(knight) || Health(ogre) < ogre_health));
                    if (Health(ogre) == ogre_health)
                    {
                        Play(knight, "CARD_KNIGHT_GUARD", knight);
                    }
                }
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
                Assert.False(Fight(() => BattleGame.Instance.IsCombatantReadyToPlayCard(knight) || knight.CardInPlay != null, 5f));

                Assert.True(Fight(() => ReadyToPlay(mage) && mage.CardUI.LimitBreakChargeFill.fillAmount >= 1f));
                mage.CardUI.DoLimitBreak();
                Assert.Equal("CARD_MAGE_REVIVE", mage.CardInPlay.Title);
                Assert.True(Fight(() => Health(knight) > 0));
                Assert.Equal(50, Health(knight));
                Assert.True(Fight(() => ReadyToPlay(knight)));
            }
        }

        // ---- the player's taps ----

        /// <summary>Boots to the map, opens the campaign location, picks the dungeon and enters it with the team.</summary>
        static void Enter(GameHost game, string dungeon)
        {
            game.BootToMap();
            WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<CampaignNodeUI>().Any(x => x.Dungeon.Id == dungeon), 5f));
            UnityEngine.Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon.Id == dungeon).GetComponent<Button>().onClick.Invoke();
            game.RunUntil(() => false, 0.2f);
            FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
            Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
        }

        /// <summary>Drags a card of the hero's hand onto the target's panel.</summary>
        static void Play(Combatant hero, string title, Combatant target)
        {
            Assert.True(Fight(() => ReadyToPlay(hero) && Card(hero, title) != null && Card(hero, title).GetComponent<Button>().interactable));
            CardButton card = Card(hero, title);
            CardButtonMovement movement = card.GetComponent<CardButtonMovement>();
            PointerEventData pointer = new PointerEventData(EventSystem.current) { position = card.transform.position };
            movement.OnBeginDrag(pointer);
            pointer.position = target.UI.transform.position;
            movement.OnDrag(pointer);
            movement.OnEndDrag(pointer);
            Assert.Equal(title, hero.CardInPlay.Title);
        }

        /// <summary>The card of the hero's hand with the title, if it holds one.</summary>
        static CardButton Card(Combatant hero, string title)
        {
            return hero.CardUI.GetComponentsInChildren<CardButton>(true).FirstOrDefault(x => x.Card && x.Card.Title == title);
        }

        /// <summary>Looks at the completion screen a moment, closes it and waits for the map.</summary>
        static void Continue(GameHost game)
        {
            game.RunUntil(() => false, 1.5f);
            BattleGame.Instance.completionUI.tapToContinue.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
        }

        /// <summary>The mage joins the knight (with its cards and its place in the team), and both heroes' traits are open.</summary>
        static void TwoHeroesWithTraits(JObject state)
        {
            JArray cards = (JArray)state["cards"];
            foreach (string[] card in new[] { new[] { "c4", "card_mage_bolt" }, new[] { "c5", "card_mage_ward" }, new[] { "c6", "card_mage_frost" } })
            {
                JObject copy = (JObject)cards[0].DeepClone();
                copy["id"] = card[0];
                copy["configId"] = card[1];
                cards.Add(copy);
            }
            JArray heroes = (JArray)state["archetypes"];
            heroes[0]["abilityLevels"] = new JObject { ["ability_knight_trait"] = 0 };
            heroes.Add(new JObject { ["id"] = "hero_mage", ["level"] = 0, ["experience"] = 0, ["abilityLevels"] = new JObject { ["ability_mage_trait"] = 0 }, ["deck"] = new JArray("c4", "c5", "c6") });
            state["teamOrders"]["Campaign"] = new JArray("hero_knight", "hero_mage");
        }

        /// <summary>The server's data for the player, before the game logs in.</summary>
        static void Server(GameHost game, Action<JObject> change)
        {
            lock (game.Server.SyncRoot)
            {
                change(game.Server.PlayerState);
            }
        }

        // ---- what the battle shows ----

        static Combatant Hero(string title)
        {
            return BattleGame.Instance.Combatants.Single(x => x.Faction == Faction.Player && x.Title == title);
        }

        static List<Combatant> Enemies()
        {
            return BattleGame.Instance.GetEnemies(Faction.Player);
        }

        static int Health(Combatant combatant)
        {
            return combatant.GetComponent<HealthComponent>().CurrentHealth;
        }

        static bool ReadyToPlay(Combatant hero)
        {
            return BattleGame.Instance != null && BattleGame.Instance.IsCombatantReadyToPlayCard(hero) && hero.CardUI.IsInState(CombatantCardUI.State.Showing);
        }
    }
}

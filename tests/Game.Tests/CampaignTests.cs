/*
 * Plays the campaign through its UI the way a player would, and checks both the client's Session
 * and the player state held by the GameServer.Server that GameHost runs. A test builds a GameHost
 * in a using block, mostly edits the server's player state through Server first, boots to the map,
 * taps buttons by invoking their onClick, and waits with RunUntil for screens and state machines
 * to change. The tap helpers must follow screen order: OpenLocation, Pick, then battle, and
 * OpenGauntlet before EnterGauntlet. The reading helpers read the UI, or lock the server's
 * SyncRoot to read its state. Dungeon stars are a bitmask with normal stars in bits 0 to 2 and
 * elite stars in bits 3 to 5. The extern alias reaches the game's Game type, which the Game.Tests
 * namespace would otherwise hide.
 */
extern alias game;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Battles;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>
    /// The campaign from the map: a location's dungeons at a difficulty, their stamina, stars, raids,
    /// objectives, loot and video bonus, the "where do I get this?" list, the timed challenge at the
    /// Gauntlet building and the Gauntlet's floors ("Doom Tower") with their milestone rewards.
    /// </summary>
    public class CampaignTests
    {
        [Fact]
        public void ADungeonStartedAtADifficultySpendsItsStamina()
        {
            using (GameHost game = new GameHost())
            {
                // Star value 1 sets only bit 0, the first normal star of meadow_1; with it the
                // Elite tab offers meadow_1, while meadow_2 stays non-interactable.
                Server(game, s => s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 });
                OpenLocation(game);
                Tab(game, DungeonBase.EDungeonDifficulty.ELITE);
                Assert.Equal("Goblin Glade (Elite)", Node("dungeon_meadow_1").DungeonName.text);
                Assert.False(Node("dungeon_meadow_2").GetComponent<Button>().interactable);
                Pick(game, "dungeon_meadow_1");
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                Assert.Equal(DungeonBase.EDungeonDifficulty.ELITE, DungeonFlow.Instance.Difficulty);

                // Quitting through the pause menu instead of winning shows that the stamina spent
                // at the start is not given back.
                Settings pause = Object.FindObjectOfType<Settings>();
                // The pause button is found by its name under the Settings object's parent, so
                // renaming it in the scene makes Find return null and this line throw.
                pause.transform.parent.Find("PauseButton").GetComponent<Button>().onClick.Invoke();
                pause.quitDungeon.onClick.Invoke();
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && BattleGame.Instance == null, 20f));
                // The Session's stamina changes first; the server's copy is read next, and both
                // must reach 15.
                Assert.True(game.RunUntil(() => Session.Instance.Player.Stamina == 15, 5f));
                Assert.Equal(15, (int)State(game, "stamina"));
                // Commands flattens every packet the server received, so this passes if any
                // dungeon_paykeys command carried difficulty 1 for the Elite start.
                Assert.Contains(Commands(game, "dungeon_paykeys"), x => (int)x["args"]["difficulty"] == 1);
            }
        }

        [Fact]
        public void AOneStarDungeonIsRaidedForItsRewardsAtOnce()
        {
            using (GameHost game = new GameHost())
            {
                // One raid ticket allows exactly one raid; the second attempt below finds none
                // left.
                Server(game, s => { s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 }; s["raidKeys"] = 1; });
                OpenLocation(game);
                Assert.Equal(1, StarsShown(Node("dungeon_meadow_1")));
                Pick(game, "dungeon_meadow_1");
                Button raid = FrontEnd.Instance.dungeonsUI.raidButton;
                Assert.True(raid.gameObject.activeInHierarchy);
                raid.onClick.Invoke();

                // A raid grants its rewards without a battle: the rewards window opens at once and
                // BattleGame.Instance stays null.
                RaidRewardsReceivedUI received = Object.FindObjectOfType<RaidRewardsReceivedUI>();
                Assert.Equal(new[] { "x50" }, Shown(received.gameObject));
                Assert.Null(BattleGame.Instance);
                // 550 is 50 above the gold these tests start from, which also gives 600 after a
                // doubled raid and 520 after the consolation.
                Assert.Equal(550, Session.Instance.Player.Gold);
                // The Session changes at once, while the server's copy waits for the queued
                // command to be sent, hence the wait.
                Assert.True(game.RunUntil(() => (int)State(game, "gold") == 550, 3f));
                Assert.Equal(0, (int)State(game, "raidKeys"));
                Assert.Equal(15, (int)State(game, "stamina"));

                // Without a ticket left, a raid is refused.
                received.dimmer.onClick.Invoke();
                raid.onClick.Invoke();
                // Gold is checked again to show that the refused raid granted nothing; an empty
                // Errors means nothing was logged as an error or exception.
                Assert.Equal("You have no raid tickets", MapTests.WaitForMessage(game).body.text);
                Assert.Equal(550, Session.Instance.Player.Gold);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ADungeonsObjectivesAndLootAreShown()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s => s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 });
                OpenLocation(game);
                CampaignNodeUI node = Node("dungeon_meadow_1");
                Assert.Equal("2", node.NumBattles.text);
                // Only the last word of DungeonNumber is compared, so any prefix before it may
                // change freely.
                Assert.Equal("I", node.DungeonNumber.text.Split(' ').Last());
                Pick(game, "dungeon_meadow_1");
                FrontEnd.Instance.dungeonsUI.infoButton.onClick.Invoke();

                CampaignObjectivesPopUp popup = Object.FindObjectOfType<CampaignObjectivesPopUp>();
                Assert.Equal(new[] { "Complete the dungeon", "Win within 6 turns", "Finish with at least 50% of the team's health" }, popup.ObjectiveText.Select(x => x.text));
                // Only the first objective's star is lit, matching star value 1: bit 0 is set and
                // bits 1 and 2 are clear.
                Assert.Equal(new[] { true, false, false }, popup.ObjectiveStars.Select(x => x.gameObject.activeSelf));
                Assert.Equal(new[] { "x50" }, Shown(popup.gameObject));
                // The pop-up fades in; an alpha above 0.9 shows that the fade has run almost to
                // its end.
                Assert.True(game.RunUntil(() => popup.contentCanvas.alpha > 0.9f, 2f));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheCampaignVideoShowsOnlyWhenOneCanPlayAndItsBonusDoublesTheLoot()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s => { s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 1 }; s["raidKeys"] = 1; });
                OpenLocation(game);
                Button video = FrontEnd.Instance.dungeonsUI.videoButton;
                // With no video available, the button is hidden even though the location's list is
                // open.
                Assert.False(video.gameObject.activeInHierarchy);

                IronSource.MakeVideoAvailable();
                Assert.True(game.RunUntil(() => video.gameObject.activeInHierarchy, 1f));
                video.onClick.Invoke();
                IronSource.FinishVideo();
                // The bonus sets the loot multiplier to 2 in the Session and then on the server.
                Assert.True(game.RunUntil(() => Session.Instance.Player.LootMultiplier == 2f, 3f));
                Assert.Equal(2, (int)State(game, "lootMultiplier"));
                // A 0.1 s pause, six counted frames, gives the UI time to hide the button once the
                // bonus is active.
                game.RunUntil(() => false, 0.1f);
                Assert.False(video.gameObject.activeInHierarchy);

                Pick(game, "dungeon_meadow_1");
                FrontEnd.Instance.dungeonsUI.raidButton.onClick.Invoke();
                // With the multiplier at 2, the raid's x50 becomes x100, and gold reaches 600
                // instead of 550.
                Assert.Equal(new[] { "x100" }, Shown(Object.FindObjectOfType<RaidRewardsReceivedUI>().gameObject));
                Assert.True(game.RunUntil(() => (int)State(game, "gold") == 600, 3f));
            }
        }

        [Fact]
        public void AWonDungeonsRewardsAndStarsReachThePlayerAndTheServer()
        {
            using (GameHost game = new GameHost())
            {
                Enter(game, "dungeon_meadow_1");
                Win();
                Assert.Equal(new[] { "x50" }, Shown(BattleGame.Instance.completionUI.gameObject));
                // GetDungeonStars takes the dungeon definition, here the first dungeon of the
                // first sequence. Only bit 0, completing the dungeon, is required, and Bits below
                // counts whatever else was earned.
                int stars = Session.Instance.Player.GetDungeonStars(DungeonManager.Instance.dungeonSequences[0].dungeons[0]);
                Assert.Equal(1, stars & 1);
                Continue(game);

                Assert.Equal(550, Session.Instance.Player.Gold);
                Assert.True(game.RunUntil(() => (int)State(game, "gold") == 550, 3f));
                // The server stores the same bitmask the Session holds.
                Assert.Equal(stars, (int)State(game, "dungeonStars.dungeon_meadow_1"));
                CampaignMapLocationLabel label = WorldMap.Instance.dungeonSequenceLocations[0].UI.GetComponent<CampaignMapLocationLabel>();
                Assert.Equal("The Meadow", label.locationTitle.text);
                Assert.False(label.leftLock.activeSelf);
                // The map is already open after Continue, so no second boot is made.
                OpenLocation(game, false);
                // Each set low bit fills one star; for example, stars 3 would show two: Bits(3) =
                // 1 + 1 + 0.
                Assert.Equal(Bits(stars), StarsShown(Node("dungeon_meadow_1")));
                // After the win, the next dungeon of the location becomes interactable.
                Assert.True(Node("dungeon_meadow_2").GetComponent<Button>().interactable);
            }
        }

        [Fact]
        public void WhereToGetAMaterialListsTheDungeonsThatDropItAndAChoiceOpensOne()
        {
            using (GameHost game = new GameHost())
            {
                // 63 sets all six bits of meadow_1, every normal and elite star, and 7 sets the
                // three normal stars of meadow_2.
                Server(game, s => { s["fameLevel"] = 2; s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 63, ["dungeon_meadow_2"] = 7 }; });
                game.BootToMap();
                EvolutionUI evolution = Screens.OpenEvolution(game, "c4");
                // The go button of the first EvolutionMaterialUI in the details group opens the
                // list of places that drop the material.
                evolution.detailsGroup.GetComponentInChildren<EvolutionMaterialUI>().goButton.onClick.Invoke();

                GoToDungeonButton[] places = Object.FindObjectsOfType<GoToDungeonButton>();
                // Titles are sorted, so the assertion does not depend on the order in which
                // FindObjectsOfType returns them.
                Assert.Equal(new[] { "The Meadow I. Goblin Glade (Epic)", "Whispering Forest I. Forest Edge" }, places.Select(x => x.title.text).OrderBy(x => x));
                places.First(x => x.title.text.EndsWith("(Epic)")).GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.1f);

                // Choosing a place opens the dungeon list at that dungeon's location and
                // difficulty.
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "DungeonList", 5f));
                Assert.Equal("sequence_meadow", FrontEnd.Instance.DungeonSequence.Id);
                Assert.Equal(DungeonBase.EDungeonDifficulty.EPIC, DungeonFlow.Instance.Difficulty);
                Assert.Equal("Goblin Glade (Epic)", Node("dungeon_meadow_1").DungeonName.text);
                // The == null check uses Unity's overloaded operator, which is true for a
                // destroyed object as well; Assert.Null would not treat a destroyed object as
                // null.
                Assert.True(GoToRelevantDungeonUI.Instance == null);
                Assert.Equal("Inactive", evolution.SM.CurrentState);
            }
        }

        [Fact]
        public void AnActiveChallengeOpensAtTheGauntletBuildingAndItsDungeonIsPlayed()
        {
            using (GameHost game = new GameHost())
            {
                Server(game, s =>
                {
                    s["fameLevel"] = 1;
                    // 3600 seconds keeps the challenge running for the whole test.
                    s["challenges"] = new JObject { ["active_challenge"] = "challenge_goblin_raid", ["seconds_left"] = 3600 };
                    s["dungeonStars"] = new JObject { ["dungeon_challenge_1"] = 7 };
                });
                game.BootToMap();
                MapTests.Tap(FrontEnd.MapLocation.Gauntlet);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "DungeonList", 5f));
                Assert.Equal("Goblin Raid", FrontEnd.Instance.dungeonsUI.titleText.text);
                Assert.True(Challenges.Instance.SecondsToChallengeEnd > 0);
                Pick(game, "dungeon_challenge_1");
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();

                // The test plays no card here, so it depends on the challenge battle reaching its
                // completion window by itself within 60 s of game time.
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.completionUI.gameObject.activeInHierarchy, 60f));
                Assert.Equal(DungeonFlow.EGameMode.ChallengeFloor, DungeonFlow.Instance.GameMode);
                Assert.True(DungeonFlow.Instance.Success);
                Continue(game);
                Assert.True(game.RunUntil(() => (int)State(game, "stamina") == 15, 3f));
                // Values<string> reads the completedDungeons array as ids, and the challenge
                // dungeon must be among them.
                Assert.Contains("dungeon_challenge_1", State(game, "completedDungeons").Values<string>());
            }
        }

        [Fact]
        public void AChallengeThatEndsLeavesTheGauntletComingSoonAndBelowItsFameLevelItIsLocked()
        {
            using (GameHost game = new GameHost())
            {
                // Only 4 seconds are left, so the challenge ends while the list is open.
                Server(game, s => { s["fameLevel"] = 1; s["challenges"] = new JObject { ["active_challenge"] = "challenge_goblin_raid", ["seconds_left"] = 4 }; });
                game.BootToMap();
                MapTests.Tap(FrontEnd.MapLocation.Gauntlet);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "DungeonList", 5f));
                // At its end the list closes and the challenge is gone from the map.
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive" && Challenges.Instance.ActiveChallenge == null, 300f));
                MapTests.Tap(FrontEnd.MapLocation.Gauntlet);
                // A tap after the end brings a message instead of the list, and the list stays
                // Inactive.
                Assert.Equal("Coming soon!", MapTests.WaitForMessage(game).body.text);
                Assert.Equal("Inactive", FrontEnd.Instance.dungeons.CurrentState);
            }
            using (GameHost game = new GameHost())
            {
                // No fameLevel is set, so the player is below the Gauntlet's level, and an active
                // challenge does not open it.
                Server(game, s => s["challenges"] = new JObject { ["active_challenge"] = "challenge_goblin_raid", ["seconds_left"] = 3600 });
                game.BootToMap();
                MapTests.Tap(FrontEnd.MapLocation.Gauntlet);
                Assert.Equal("Reach fame level 2.", MapTests.WaitForMessage(game).body.text);
                Assert.Equal("Inactive", FrontEnd.Instance.dungeons.CurrentState);
            }
        }

        [Fact]
        public void AGauntletFloorWonIsClimbedAndItsHeroKeepsItsWounds()
        {
            using (GameHost game = new GameHost())
            {
                // teamOrders must already be an object in the player state; otherwise the indexer
                // returns null and the assignment throws.
                Server(game, s => s["teamOrders"]["Catacombs"] = new JArray("hero_knight"));
                game.BootToMap();
                OpenGauntlet(game);
                Assert.Equal("The Old Crypt", CatacombsUI.Instance.levelNameText.text);
                // "0/2" is floors cleared out of floors in the climb.
                Assert.Equal("0/2", CatacombsUI.Instance.progressText.text);
                EnterGauntlet(game);
                Combatant knight = Hero("HERO_KNIGHT");
                Assert.Equal(100, Health(knight));
                Win();
                // The health left after the win is kept, to compare with the server and with the
                // next floor.
                int health = Health(knight);

                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && CatacombsUI.Instance.SM.CurrentState == "LevelSelect", 20f));
                // The milestones count up to the floors cleared.
                Assert.True(game.RunUntil(() => Milestones() == "Finished", 3f));
                Assert.True(game.RunUntil(() => Object.FindObjectOfType<MilestoneRewardsUI>().score.text == "1", 1f));
                Assert.Equal("1/2", CatacombsUI.Instance.progressText.text);
                // The floor index moves from 0 to 1, and the knight's wounds are saved by hero id.
                Assert.Equal(1, (int)State(game, "catacombs.dungeonIndex"));
                Assert.Equal(health, (int)State(game, "catacombs.health.hero_knight"));
                Object.FindObjectOfType<MilestoneRewardsUI>().continueButton.onClick.Invoke();

                // The next floor starts with the wounds of the last.
                CatacombsUI.Instance.partyButton.onClick.Invoke();
                CatacombsUI.Instance.battleButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                // Single throws unless the next floor holds exactly one enemy.
                Assert.Equal("MONSTER_GOBLIN", Enemies().Single().Title);
                Assert.Equal(health, Health(Hero("HERO_KNIGHT")));
            }
        }

        [Fact]
        public void ALostGauntletFloorGivesItsConsolationAndBankingTheMilestonesResetsTheClimb()
        {
            using (GameHost game = new GameHost())
            {
                // Starting at dungeonIndex 1 with only 10 health puts the knight on the second
                // floor, badly wounded.
                Server(game, s => s["catacombs"] = new JObject
                {
                    ["level"] = 0, ["dungeonIndex"] = 1, ["archetypes"] = new JArray("hero_knight"),
                    ["health"] = new JObject { ["hero_knight"] = 10 }, ["completedLevels"] = new JArray(),
                });
                game.BootToMap();
                OpenGauntlet(game);
                EnterGauntlet(game);
                Combatant knight = Hero("HERO_KNIGHT");
                Assert.Equal(10, Health(knight));
                while (Health(knight) > 0)
                {
                    // Battles.Fight returns when the knight can act or is down. A strike is played
                    // only when it can act, so the loop ends once health reaches zero.
                    Assert.True(Battles.Fight(() => ReadyToPlay(knight) || Health(knight) == 0));
                    if (ReadyToPlay(knight))
                    {
                        Play(knight, "CARD_KNIGHT_STRIKE", Enemies().Single());
                    }
                }

                // Back on the map, the consolation is given and shown.
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && Object.FindObjectsOfType<RewardsReceivedUI>().Any(x => Shown(x.gameObject).Length > 0), 30f));
                // Several RewardsReceivedUI may exist. The one on show is the one whose Shown is
                // not empty, since Shown only finds active RewardUIs.
                RewardsReceivedUI consolation = Object.FindObjectsOfType<RewardsReceivedUI>().First(x => Shown(x.gameObject).Length > 0);
                Assert.Equal(new[] { "x20" }, Shown(consolation.gameObject));
                // 520 is the consolation's 20 added to the starting gold.
                Assert.True(game.RunUntil(() => (int)State(game, "gold") == 520, 3f));
                // The knight's health is saved as 0, not removed.
                Assert.Equal(0, (int)State(game, "catacombs.health.hero_knight"));
                consolation.dimmer.onClick.Invoke();
                Assert.True(game.RunUntil(() => Milestones() == "Finished", 3f));
                Object.FindObjectOfType<MilestoneRewardsUI>().continueButton.onClick.Invoke();
                // A 0.2 s pause, twelve counted frames, lets the milestone screen close before the
                // button below is tapped.
                game.RunUntil(() => false, 0.2f);

                // The milestone reached (the first floor) is banked, and the climb starts again.
                CatacombsUI.Instance.milestonesButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => Object.FindObjectOfType<MilestoneRewardsUI>() != null, 3f));
                MilestoneRewardsUI milestones = Object.FindObjectOfType<MilestoneRewardsUI>();
                // The bank button is shown because a milestone was reached before the loss.
                Assert.True(milestones.bankRewards.gameObject.activeSelf);
                milestones.bankRewards.onClick.Invoke();
                MapTests.WaitForMessage(game);
                // Banking asks for confirmation, and "Yes" goes ahead with it.
                MapTests.PressMessageButton("Yes");
                // Banking ends the attempt and shows the milestone's x100.
                Assert.True(game.RunUntil(() => Catacombs.Instance.CurrentAttempt == null && Object.FindObjectsOfType<RewardsReceivedUI>().Any(x => Shown(x.gameObject).Contains("x100")), 5f));
                // 620 is 520 plus the banked 100.
                Assert.True(game.RunUntil(() => (int)State(game, "gold") == 620, 3f));
                // The server resets level to -1 and the floor index to 0, and the client's
                // Catacombs returns to index 0 too.
                Assert.Equal(-1, (int)State(game, "catacombs.level"));
                Assert.Equal(0, (int)State(game, "catacombs.dungeonIndex"));
                Assert.Equal(0, Catacombs.Instance.DungeonIndex);
            }
        }

        [Fact]
        public void TheGauntletsLastFloorWonGivesEveryMilestoneAndEndsTheClimb()
        {
            using (GameHost game = new GameHost())
            {
                // dungeonIndex 1 is the second of the climb's two floors, and full health lets the
                // knight win it.
                Server(game, s => s["catacombs"] = new JObject
                {
                    ["level"] = 0, ["dungeonIndex"] = 1, ["archetypes"] = new JArray("hero_knight"),
                    ["health"] = new JObject { ["hero_knight"] = 100 }, ["completedLevels"] = new JArray(),
                });
                game.BootToMap();
                OpenGauntlet(game);
                EnterGauntlet(game);
                Win();

                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && Milestones() == "ReceivedRewards", 30f));
                RewardsReceivedUI received = Object.FindObjectsOfType<RewardsReceivedUI>().First(x => Shown(x.gameObject).Length > 0);
                // Sorted because the window's reward order is not fixed; the gold and gems below
                // rise by these amounts.
                Assert.Equal(new[] { "x100", "x5" }, Shown(received.gameObject).OrderBy(x => x));
                Assert.True(game.RunUntil(() => (int)State(game, "gold") == 600 && (int)State(game, "gems") == 55, 3f));
                // The finished level 0 is recorded, and the server's level returns to -1.
                Assert.Equal(new[] { 0 }, State(game, "catacombs.completedLevels").Values<int>());
                Assert.Equal(-1, (int)State(game, "catacombs.level"));
                received.dimmer.onClick.Invoke();
                // Closing the rewards leaves the Gauntlet screen Inactive with no attempt running.
                Assert.Equal("Inactive", CatacombsUI.Instance.SM.CurrentState);
                Assert.Null(Catacombs.Instance.CurrentAttempt);
                Assert.Equal(0, Catacombs.Instance.Level);
            }
        }

        // ---- the rules ----

        [Fact]
        public void WithoutTheStaminaADungeonCostsItDoesNotStart()
        {
            using (GameHost game = new GameHost())
            {
                // 4 stamina is one short of the 5 that meadow_1 costs.
                Server(game, s => s["stamina"] = 4);
                OpenLocation(game);
                Pick(game, "dungeon_meadow_1");
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Assert.Equal("Not enough stamina: this dungeon needs 5", MapTests.WaitForMessage(game).body.text);
                // The refused start leaves DungeonFlow Inactive and the list on ChooseTeam, so the
                // player can pick again.
                Assert.Equal("Inactive", DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState);
                Assert.Equal("ChooseTeam", FrontEnd.Instance.dungeons.CurrentState);
            }
        }

        [Fact]
        public void StarsAreKeptPerDifficulty()
        {
            using (GameHost game = new GameHost())
            {
                // 7 is the three normal stars of meadow_1, with every elite bit clear.
                Server(game, s => s["dungeonStars"] = new JObject { ["dungeon_meadow_1"] = 7 });
                OpenLocation(game);
                Tab(game, DungeonBase.EDungeonDifficulty.ELITE);
                // The Elite tab reads bits 3 to 5, which are all clear, so no star shows.
                Assert.Equal(0, StarsShown(Node("dungeon_meadow_1")));
                Pick(game, "dungeon_meadow_1");
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                Fight(game);
                Win();
                // The Elite win shows x120, where the normal raid and win above show x50.
                Assert.Equal(new[] { "x120" }, Shown(BattleGame.Instance.completionUI.gameObject));
                Continue(game);

                int stars = (int)State(game, "dungeonStars.dungeon_meadow_1");
                Assert.Equal(7, stars & 7);
                // Bit 3, the value 8, is the first elite star, completing the dungeon at Elite.
                Assert.NotEqual(0, stars & (1 << 3));
                OpenLocation(game, false);
                // Shifting right by 3 moves the elite bits into Bits' range; for example, stars 15
                // gives 15 >> 3 = 1, one star.
                Assert.Equal(Bits(stars >> 3), StarsShown(Node("dungeon_meadow_1")));
                Tab(game, DungeonBase.EDungeonDifficulty.NORMAL);
                // The normal stars are untouched by the Elite win: Bits(7) = 3.
                Assert.Equal(3, StarsShown(Node("dungeon_meadow_1")));
                Tab(game, DungeonBase.EDungeonDifficulty.ELITE);
                Assert.Equal(Bits(stars >> 3), StarsShown(Node("dungeon_meadow_1")));
            }
        }

        // ---- the player's taps ----

        /// <summary>Opens the first campaign location (booting to the map first) and waits for its dungeons.</summary>
        static void OpenLocation(GameHost game, bool boot = true)
        {
            // Pass boot false when the map is already open, as after a battle's Continue.
            if (boot)
            {
                game.BootToMap();
            }
            // SendMessage calls OnMouseUp on the location's components as a click would, and
            // DontRequireReceiver keeps it quiet if none handles it.
            WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
            // The list is ready once at least one node has its Dungeon set.
            Assert.True(game.RunUntil(() => Object.FindObjectsOfType<CampaignNodeUI>().Any(x => x.Dungeon != null), 5f));
        }

        static CampaignNodeUI Node(string dungeon)
        {
            // Nodes without a Dungeon are skipped, and First throws if the list holds no node with
            // that id, so the list must be open.
            return Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon != null && x.Dungeon.Id == dungeon);
        }

        /// <summary>Taps a dungeon of the list: the team for it is chosen next.</summary>
        static void Pick(GameHost game, string dungeon)
        {
            Node(dungeon).GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "ChooseTeam", 2f));
        }

        /// <summary>Switches the dungeon list to a difficulty's tab.</summary>
        static void Tab(GameHost game, DungeonBase.EDungeonDifficulty difficulty)
        {
            // The tabs are indexed by the enum's value, so their order in difficultyTabs must
            // follow the enum's order.
            FrontEnd.Instance.dungeonsUI.difficultyTabs[(int)difficulty].onClick.Invoke();
            // A 0.1 s pause lets the nodes redraw for the chosen difficulty.
            game.RunUntil(() => false, 0.1f);
        }

        /// <summary>Taps the Doom Tower: the Gauntlet's screen opens on its level.</summary>
        static void OpenGauntlet(GameHost game)
        {
            MapTests.Tap(FrontEnd.MapLocation.DoomTower);
            Assert.True(game.RunUntil(() => CatacombsUI.Instance.SM.CurrentState == "LevelSelect", 5f));
        }

        /// <summary>Taps the team, then the battle button of the Gauntlet's screen.</summary>
        static void EnterGauntlet(GameHost game)
        {
            // The team is confirmed before battle, in the order the screen expects.
            CatacombsUI.Instance.partyButton.onClick.Invoke();
            CatacombsUI.Instance.battleButton.onClick.Invoke();
            Fight(game);
        }

        /// <summary>Waits for the battle to be fought.</summary>
        static void Fight(GameHost game)
        {
            // SelectingCards means the battle has loaded and waits for the first card.
            Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
        }

        /// <summary>The knight strikes the enemies until the battle is won.</summary>
        static void Win()
        {
            Combatant knight = Hero("HERO_KNIGHT");
            StateMachine flow = DungeonFlow.Instance.GetComponent<StateMachine>();
            // The loop lasts while DungeonFlow is in "Room", so it covers every room of the
            // dungeon. Leaving that state ends it, whether won or lost, and Success is checked
            // after.
            while (flow.CurrentState == "Room")
            {
                Assert.True(Battles.Fight(() => ReadyToPlay(knight) || flow.CurrentState != "Room"));
                if (ReadyToPlay(knight))
                {
                    // Dead enemies are skipped, so each strike goes to the first enemy still
                    // alive.
                    Play(knight, "CARD_KNIGHT_STRIKE", Enemies().First(x => Health(x) > 0));
                }
            }
            Assert.True(DungeonFlow.Instance.Success);
        }

        // ---- what the player sees and the server holds ----

        /// <summary>The state of the Gauntlet's milestone screen.</summary>
        static string Milestones()
        {
            return Catacombs.Instance.GetComponent<StateMachine>().CurrentState;
        }

        static int StarsShown(CampaignNodeUI node)
        {
            // Only active FilledStars count, so a node's shown stars are the number switched on.
            return node.FilledStars.Count(x => x.gameObject.activeSelf);
        }

        static int Bits(int stars)
        {
            // Counts the set bits among the lowest three only; for example, Bits(5) = 1 + 0 + 1 =
            // 2. Callers shift by 3 to count elite stars.
            return (stars & 1) + (stars >> 1 & 1) + (stars >> 2 & 1);
        }

        /// <summary>The amounts the rewards under an object show.</summary>
        static string[] Shown(GameObject window)
        {
            // GetComponentsInChildren leaves out inactive objects, so hidden rewards and closed
            // windows give nothing.
            return window.GetComponentsInChildren<RewardUI>().Select(x => x.quantity.text).ToArray();
        }

        static JToken State(GameHost game, string path)
        {
            // The lock keeps the server from changing PlayerState while it is read.
            lock (game.Server.SyncRoot)
            {
                // A dotted path such as "catacombs.health.hero_knight" walks nested keys.
                // DeepClone hands back a copy the server cannot change later, and a missing path
                // gives null.
                return game.Server.PlayerState.SelectToken(path)?.DeepClone();
            }
        }

        static JObject[] Commands(GameHost game, string cmd)
        {
            lock (game.Server.SyncRoot)
            {
                // Every packet's "commands" array is flattened, so matches from all packets since
                // the start are returned, in the order received.
                return game.Server.ReceivedPackets.SelectMany(x => x["commands"].OfType<JObject>()).Where(x => (string)x["cmd"] == cmd).ToArray();
            }
        }
    }
}

/*
 * Drives the bounty board and the King's Arena end to end, tapping through the map and checking
 * both what the client shows and what the server's player state records. Each test builds a host
 * with Boot, which hires extra heroes and lets the test change the server's JSON before the client
 * boots, so every screen starts from that data. The helpers below press buttons, click heroes
 * through the event system, and find cards, opponents and leaderboard rows by component. Between
 * taps, RunUntil advances the game until a condition holds or time runs out. Server state is
 * always read under the lock that Boot also takes when writing it.
 */
extern alias game;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Battles;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>
    /// The bounty board and the King's Arena, each job from the map as the player's taps run it:
    /// bounties dispatched, boosted by a video, collected and refreshed; the arena's opponents found
    /// and fought, the result scored, keys bought, the leaderboard and rewards viewed, an ended
    /// tournament's reward collected, the notifications and a reported opponent; then the rules.
    /// </summary>
    public class ArenaTests
    {
        // ---- bounties ----

        [Fact]
        public void BelowItsFameLevelTheBountyBoardTellsWhatItWaitsFor()
        {
            // Drops the last archetype from the state and leaves the fame level as it is, so
            // neither unlock condition holds and the board lists both.
            using (GameHost game = Boot(s => ((JArray)s["archetypes"]).Last.Remove()))
            {
                // The board stays in its Inactive state, so no cards are ever drawn.
                OpenBounties(game);
                Assert.Equal("The Bounty Board unlocks at fame level 2.\r\n\r\nReach fame level 2.\r\nHire the bounty hunter in the tavern.", MapTests.WaitForMessage(game).body.text);
                Assert.Equal("Inactive", BountiesUI.Instance.StateMachine.CurrentState);
            }
        }

        [Fact]
        public void ABountyIsDispatchedWithAHeroWhoseLevelAndElementRaiseItsBonus()
        {
            // Bounties only raises the fame level; the three bounties are the server's default
            // offer.
            using (GameHost game = Boot(Bounties))
            {
                OpenBounties(game);
                // Cards are built after the tavern and board open, so the test waits up to five
                // seconds for all three.
                Assert.True(game.RunUntil(() => Cards().Length == 3, 5f));
                Assert.Equal(new[] { "Bandits on the Road", "Wolves at the Mill", "The Ember Wraith" }, Cards().Select(x => x.Title.text));
                Assert.Equal(new[] { "2 heroes wanted", "1 hero wanted", "1 hero wanted" }, Cards().Select(x => x.Subtitle.text));
                // Clicking a card opens the team window on the same Button the player taps.
                Card("Wolves at the Mill").GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(FrontEnd.Instance.teamOrderWindow.IsOpen, 2f));

                // The knight's level gives 5%, its fire beats the wolves' earth: 60% more.
                TapHero(game, "hero_knight");
                // The bonus is read before dispatch; the same 65 must reach the server unchanged.
                Assert.Equal("65%", BountiesUI.Instance.BonusLootLevelText.text);
                BountiesUI.Instance.DispatchButton.onClick.Invoke();

                // The card stays on the board but now carries a collect button, and the manager
                // holds exactly one active bounty.
                Assert.True(game.RunUntil(() => Cards().Length == 3 && Card("Wolves at the Mill").CollectButton != null && BountyManager.Instance.ActiveBounties.Count == 1, 5f));
                Assert.False(FrontEnd.Instance.teamOrderWindow.IsOpen());
                BountyButton sent = Card("Wolves at the Mill");
                Assert.Equal("Bonus loot chance: 65%", sent.Subtitle.text);
                // A just-started one-hour bounty shows between 3590 and 3600 seconds, allowing for
                // the frames spent getting here.
                Assert.InRange(TimeSpan.Parse(sent.TimeRemaining.text).TotalSeconds, 3590, 3600);
                // The collect button exists but stays hidden until the time runs out.
                Assert.False(sent.CollectButton.gameObject.activeSelf);
                lock (game.Server.SyncRoot)
                {
                    JObject active = (JObject)game.Server.PlayerState["bounties"]["activeBounties"].Single();
                    Assert.Equal("bounty_wolves", (string)active["bountyId"]);
                    Assert.Equal(65, (int)active["bonusLootPercentage"]);
                    Assert.Equal(new[] { "hero_knight" }, active["archetypeIds"].Values<string>());
                    // The dispatched hero starts a 30-minute rest, 1800 seconds.
                    Assert.Equal(1800, (long)game.Server.PlayerState["bounties"]["bountyArchetypeCooldowns"].Single()["cooldownDuration"]);
                }

                // Away from the app, the phone tells when the heroes are back.
                EtceteraAndroid.Scheduled.Clear();
                // Pausing the application is what schedules the local notifications; clearing
                // first leaves only this pause's entries.
                PlayerLoop.PauseApplication(true);
                // Notifications are keyed by the bounty id's string hash, the same key the client
                // uses to schedule them.
                Assert.Equal("Your heroes are back from their bounty!", EtceteraAndroid.Scheduled["bounty_wolves".GetHashCode()].subtitle);
                Assert.InRange(EtceteraAndroid.Scheduled["bounty_wolves".GetHashCode()].secondsFromNow, 3590, 3600);
                PlayerLoop.PauseApplication(false);
                // Any error logged during the whole run fails the test.
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Before any video is available the button must stay hidden, and after one is watched it
        /// must hide again.
        /// </summary>
        [Fact]
        public void AWatchedVideoAddsItsBonusOnlyWhenAVideoIsThere()
        {
            using (GameHost game = Boot(Bounties))
            {
                OpenBounties(game);
                Assert.True(game.RunUntil(() => Cards().Length == 3, 5f));
                Card("The Ember Wraith").GetComponent<Button>().onClick.Invoke();
                // Runs the game for 0.2 s with a condition that never holds, giving the card's
                // screen time to settle.
                game.RunUntil(() => false, 0.2f);
                Assert.False(BountiesUI.Instance.MoreLootButton.gameObject.activeInHierarchy);

                // Once a video is reported available, the more-loot button shows within a second.
                IronSource.MakeVideoAvailable();
                Assert.True(game.RunUntil(() => BountiesUI.Instance.MoreLootButton.gameObject.activeInHierarchy, 1f));
                BountiesUI.Instance.MoreLootButton.onClick.Invoke();
                // Finishing the video grants 25% before any hero is chosen.
                IronSource.FinishVideo();
                Assert.True(game.RunUntil(() => BountiesUI.Instance.BonusLootLevelText.text == "25%", 5f));
                Assert.False(BountiesUI.Instance.MoreLootButton.gameObject.activeInHierarchy);

                // The mage's water beats the wraith's fire.
                TapHero(game, "hero_mage");
                // 25% from the video plus the mage's 65% gives 90%, the same 5% and 60% the knight
                // earned against the wolves.
                Assert.Equal("90%", BountiesUI.Instance.BonusLootLevelText.text);
                BountiesUI.Instance.DispatchButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => BountyManager.Instance.ActiveBounties.Count == 1, 5f));
                lock (game.Server.SyncRoot)
                {
                    // The server remembers which bounty the video was watched for, so the video
                    // bonus is not offered for it again.
                    Assert.Equal(new[] { "bounty_wraith" }, game.Server.PlayerState["bounties"]["bountyIdsWithBonusVideoWatched"].Values<string>());
                    Assert.Equal(90, (int)game.Server.PlayerState["bounties"]["activeBounties"][0]["bonusLootPercentage"]);
                }
            }
        }

        [Fact]
        public void AFinishedBountysRewardAndBonusLootAreCollected()
        {
            // Starts with one finished bounty and nothing else to offer, so the board shows a
            // single card.
            using (GameHost game = Boot(s =>
            {
                Bounties(s);
                // Started 4000 seconds ago, longer than the wolves' hour, so the bounty is already
                // done.
                s["bounties"]["activeBounties"] = new JArray(Active("bounty_wolves", 4000, 100, "hero_knight"));
                s["bounties"]["availableBounties"] = new JArray();
                // New bounties are ten minutes away, so once this one is collected the board is
                // empty until then.
                s["bounties"]["newBountiesAt"] = NowSeconds() + 600;
            }))
            {
                OpenBounties(game);
                Assert.True(game.RunUntil(() => Cards().Length == 1, 5f));
                BountyButton done = Cards().Single();
                // The embers are read before collecting so a bonus of 3 can be told apart from the
                // starting stock.
                int embers = Session.Instance.Player.GetCraftingMaterial("material_ember");
                Assert.True(done.CollectButton.gameObject.activeSelf);
                // A finished bounty hides its timer and shows collect in its place.
                Assert.False(done.TimeRemaining.gameObject.activeSelf);
                done.CollectButton.onClick.Invoke();

                RewardsReceivedUI rewards = null;
                // The lambda stores the popup it finds so the test can press its dimmer next.
                Assert.True(game.RunUntil(() => (rewards = Shown("BountyRewards(Clone)")) != null, 5f));
                // The gold is credited before the first popup is closed.
                Assert.Equal(650, Session.Instance.Player.Gold);
                rewards.dimmer.onClick.Invoke();
                // The bonus loot popup only follows once the main reward popup is dismissed.
                Assert.True(game.RunUntil(() => (rewards = Shown("BountyBonusRewards(Clone)")) != null, 2f));
                rewards.dimmer.onClick.Invoke();

                // The board is drawn again: the next bounties come in ten minutes.
                Assert.True(game.RunUntil(() => Shown("BountyBonusRewards(Clone)") == null && BountiesUI.Instance.BountyList.GetComponentInChildren<ClearedBountiesButton>() != null, 5f));
                Assert.Empty(BountyManager.Instance.ActiveBounties);
                lock (game.Server.SyncRoot)
                {
                    JObject s = game.Server.PlayerState;
                    Assert.Equal(650, (int)s["gold"]);
                    // The bonus is one of the pool's: 10 gems or 3 embers.
                    Assert.True((int)s["gems"] == 60 || (int)s["craftingMaterials"]["material_ember"] == embers + 3);
                    Assert.True(Session.Instance.Player.Gems == 60 || Session.Instance.Player.GetCraftingMaterial("material_ember") == embers + 3);
                    Assert.Empty(s["bounties"]["activeBounties"]);
                }
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void NewBountiesAreBoughtWithGemsBeforeTheirTime()
        {
            // The only bounty is under way and the next offer is an hour off, so the timer and
            // refresh button are shown.
            using (GameHost game = Boot(s =>
            {
                Bounties(s);
                s["bounties"]["activeBounties"] = new JArray(Active("bounty_bandits", 60, 20, "hero_knight", "hero_mage"));
                s["bounties"]["availableBounties"] = new JArray();
                s["bounties"]["newBountiesAt"] = NowSeconds() + 3600;
            }))
            {
                OpenBounties(game);
                Assert.True(game.RunUntil(() => Cards().Length == 1, 5f));
                Assert.True(BountiesUI.Instance.NewBountiesTimerText.gameObject.activeInHierarchy);
                // The refresh button is found by name under the board's UI root.
                BountiesUI.Instance.UI.transform.Find("RefreshButton").GetComponent<Button>().onClick.Invoke();

                Assert.True(game.RunUntil(() => Cards().Length == 3, 5f));
                // The order on the board is not fixed: OrderBy puts the bandits first, since false
                // sorts before true, and ThenBy puts the wraith last.
                Assert.Equal(new[] { "Bandits on the Road", "Wolves at the Mill", "The Ember Wraith" }, Cards().Select(x => x.Title.text).OrderBy(x => x != "Bandits on the Road").ThenBy(x => x.Contains("Ember")));
                // The refresh costs 20 gems, leaving 30.
                Assert.Equal(30, Session.Instance.Player.Gems);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(30, (int)game.Server.PlayerState["gems"]);
                    // The active bandits are left out of the new offer, so only the other two are
                    // available.
                    Assert.Equal(new[] { "bounty_wolves", "bounty_wraith" }, game.Server.PlayerState["bounties"]["availableBounties"].Values<string>());
                }
            }
        }

        /// <summary>
        /// A hero on a bounty, or resting after one, is not sent again; a bounty under way shows its
        /// time, not its reward.
        /// </summary>
        [Fact]
        public void AHeroOnABountyOrRestingIsNotSentAndABountyUnderWayIsNotCollected()
        {
            using (GameHost game = Boot(s =>
            {
                Bounties(s);
                // The knight is on a bounty that started a minute ago.
                s["bounties"]["activeBounties"] = new JArray(Active("bounty_wolves", 60, 65, "hero_knight"));
                // The mage rests for 1800 s, started 60 s ago, so 1740 s remain.
                s["bounties"]["bountyArchetypeCooldowns"] = new JArray(new JObject { ["archetypeId"] = "hero_mage", ["cooldownStartTime"] = NowSeconds() - 60, ["cooldownDuration"] = 1800 });
                s["bounties"]["availableBounties"] = new JArray("bounty_bandits");
                s["bounties"]["newBountiesAt"] = NowSeconds() + 3600;
            }))
            {
                OpenBounties(game);
                Assert.True(game.RunUntil(() => Cards().Length == 2, 5f));
                BountyButton running = Card("Wolves at the Mill");
                Assert.False(running.CollectButton.gameObject.activeSelf);
                Assert.True(running.TimeRemaining.gameObject.activeSelf);
                // 3600 minus the 60 seconds already run leaves 3540 at most.
                Assert.InRange(TimeSpan.Parse(running.TimeRemaining.text).TotalSeconds, 3530, 3540);

                Card("Bandits on the Road").GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(FrontEnd.Instance.teamOrderWindow.IsOpen, 2f));
                TapHero(game, "hero_knight");
                TapHero(game, "hero_mage");
                // 1740 seconds left reads 00:29:00, and the prefix allows a second or so of drift.
                Assert.StartsWith("Mage is resting after a bounty. Ready again in 00:2", MapTests.WaitForMessage(game).body.text);
                MapTests.PressMessageButton("OK");
                TapHero(game, "hero_archer");
                // The knight on a bounty and the resting mage are both refused, so the two-hero
                // team holds only the archer and an empty slot.
                Assert.Equal(new[] { "hero_archer", null }, FrontEnd.Instance.teamOrderWindow.SelectedTeam.Select(x => x?.Archetype.Id));
                BountiesUI.Instance.DispatchButton.onClick.Invoke();
                // Half a second is enough for a begin_bounty command to reach the server if
                // dispatch had gone through.
                game.RunUntil(() => false, 0.5f);
                Assert.False(Sent(game, "begin_bounty"));
            }
        }

        // ---- the arena ----

        /// <summary>
        /// A fight on auto-battle, reported from the pause panel, won in a streak: the opponent's
        /// points and the streak's bonus are scored, and the result is shown on the map.
        /// </summary>
        [Fact]
        public void AnArenaFightOnAutoBattleIsWonInAStreakScoredAndToldOnTheMap()
        {
            // Starts 5 points below the 50-point milestone on a two-win streak with 1000 seconds
            // left in it.
            using (GameHost game = Boot(s =>
            {
                Arena(s);
                s["pit"]["playerEvent"] = "arena_event_1";
                s["pit"]["score"] = 45;
                s["pit"]["winStreak"] = 2;
                s["pit"]["secondsToWinStreakEnd"] = 1000;
            }))
            {
                OpenArena(game);
                Assert.Equal(new[] { "Aldric", "Brenna", "Corwin" }, Opponents().Select(x => x.playerName.text));
                // Each opponent is worth a different score, and the first one, Aldric, gives +10.
                Assert.Equal(new[] { "+10", "+20", "+30" }, Opponents().Select(x => x.points.text));
                Opponents()[0].battleButton.onClick.Invoke();
                // Choosing an opponent moves the arena to Entry, where the team is picked.
                Assert.Equal("Entry", PitUI.Instance.SM.CurrentState);
                TapHero(game, "hero_knight");
                TapHero(game, "hero_mage");
                PitUI.Instance.autoBattleToggle.isOn = true;
                PitUI.Instance.battleButton.onClick.Invoke();
                // Up to 30 s for the battle scene to load and reach card selection.
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                // Four combatants: the player's knight and mage and two more with the same titles
                // on the other side.
                Assert.Equal(new[] { "HERO_KNIGHT", "HERO_MAGE", "HERO_KNIGHT", "HERO_MAGE" }, BattleGame.Instance.Combatants.Select(x => x.Title));

                // The player reports the opponent from the pause panel.
                Settings pause = UnityEngine.Object.FindObjectOfType<Settings>();
                pause.transform.parent.Find("PauseButton").GetComponent<Button>().onClick.Invoke();
                // Gives the pause panel a tenth of a second to open before its buttons are
                // pressed.
                game.RunUntil(() => false, 0.1f);
                pause.reportCheat.onClick.Invoke();
                pause.resume.onClick.Invoke();
                // The report is sent as a report_cheat command; the fight resumes while it goes
                // out.
                Assert.True(game.RunUntil(() => Sent(game, "report_cheat"), 5f));

                // Auto-battle plays the fight out; Fight waits up to 180 s for the battle scene to
                // close.
                Assert.True(Fight(() => BattleGame.Instance == null, 180f));
                // The map comes back with the completion screen over it.
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && UnityEngine.Object.FindObjectOfType<DungeonCompletionUI>() != null, 20f));
                Assert.Equal("Victory", PitUI.Instance.SM.CurrentState);
                // 10 for the opponent and 10 for a streak of two.
                Assert.Equal(65, Pit.Instance.Score);
                // The streak goes from 2 to 3 with this win.
                Assert.Equal(3, Pit.Instance.WinStreak);
                lock (game.Server.SyncRoot)
                {
                    JObject pit = (JObject)game.Server.PlayerState["pit"];
                    // One key was spent entering the fight.
                    Assert.Equal(4, (int)pit["stamina"]);
                    Assert.Equal(65, (int)pit["score"]);
                    Assert.Equal(3, (int)pit["winStreak"]);
                    // With 65 points the player is stored at rank 1.
                    Assert.Equal(1, (int)pit["playerEventRank"]);
                    Assert.Equal("arena_event_1", (string)pit["playerEvent"]);
                    // The report names the opponent being fought, Aldric.
                    Assert.Equal("Aldric", (string)game.Server.PlayerState["reportedCheats"].Single()["name"]);
                }

                // Away from the app: a key comes back, the heroes rest, the streak ends.
                EtceteraAndroid.Scheduled.Clear();
                PlayerLoop.PauseApplication(true);
                Assert.Equal("You have a new key for the King's Arena!", EtceteraAndroid.Scheduled["pit_stamina".GetHashCode()].subtitle);
                // The heroes just used rest for 1800 s, less the time the fight took.
                Assert.InRange(EtceteraAndroid.Scheduled["pit_cooldown".GetHashCode()].secondsFromNow, 1700, 1800);
                // The win restarted the streak's timer at about 3000 s, well past the 1000 it had
                // before.
                Assert.InRange(EtceteraAndroid.Scheduled["pit_win_streak".GetHashCode()].secondsFromNow, 2900, 3000);
                PlayerLoop.PauseApplication(false);

                // The result closes on the event's milestone screen, which gave the 50 points' reward.
                UnityEngine.Object.FindObjectOfType<DungeonCompletionUI>().tapToContinue.GetComponent<Button>().onClick.Invoke();
                // The milestone reward adds 20 gems, bringing the total to 70.
                Assert.True(game.RunUntil(() => (int)game.Server.PlayerState["gems"] == 70, 5f));
                Assert.Equal(70, Session.Instance.Player.Gems);
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Without keys the battle asks for a key instead of entering; the keys bought for gems let
        /// the battle start. A resting hero is not picked.
        /// </summary>
        [Fact]
        public void WithoutKeysTheFightWaitsForKeysBoughtWithGemsAndARestingHeroIsNotPicked()
        {
            using (GameHost game = Boot(s =>
            {
                Arena(s);
                // No keys, and the next one is 20 minutes off.
                s["pit"]["stamina"] = 0;
                s["pit"]["secondsToMoreStamina"] = 1200;
                // The archer rests for another 600 seconds, so the message shows 00:09 or 00:10.
                s["pit"]["archetypeCooldowns"] = new JObject { ["hero_archer"] = 600 };
            }))
            {
                OpenArena(game);
                Opponents()[1].battleButton.onClick.Invoke();
                TapHero(game, "hero_archer");
                Assert.StartsWith("Archer is resting after a fight. Ready again in 00:", MapTests.WaitForMessage(game).body.text);
                MapTests.PressMessageButton("OK");
                TapHero(game, "hero_knight");
                TapHero(game, "hero_mage");
                // The refused archer takes no slot; the knight and mage fill the team.
                Assert.Equal(new[] { "hero_knight", "hero_mage" }, FrontEnd.Instance.teamOrderWindow.SelectedTeam.Select(x => x.Archetype.Id));
                PitUI.Instance.battleButton.onClick.Invoke();
                // With no key, the battle button opens the key offer and nothing is sent to the
                // server.
                Assert.Equal("GetExtraKey", PitUI.Instance.SM.CurrentState);
                game.RunUntil(() => false, 0.2f);
                // The key price is shown in gems; paying it leaves 30.
                Assert.Equal("20", PitUI.Instance.keyPrice.text);
                Assert.False(Sent(game, "pit_enter"));

                PitUI.Instance.buyKeyButton.onClick.Invoke();
                // Buying the key also enters the fight, so a pit_enter command follows on its own.
                Assert.True(game.RunUntil(() => Sent(game, "pit_enter"), 5f));
                Assert.Equal(30, Session.Instance.Player.Gems);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(30, (int)game.Server.PlayerState["gems"]);
                    // The purchase is counted so the server can track keys bought.
                    Assert.Equal(1, (int)game.Server.PlayerState["pit"]["purchasedStamina"]);
                    Assert.Equal(4, (int)game.Server.PlayerState["pit"]["stamina"]);
                }
                Assert.True(game.RunUntil(() => BattleGame.Instance != null, 30f));
            }
        }

        [Fact]
        public void TheLeaderboardShowsThePlayersRankItsTierAndTheRewards()
        {
            // 70 points puts the player second, behind Aldric.
            using (GameHost game = Boot(s => { Arena(s); s["pit"]["playerEvent"] = "arena_event_1"; s["pit"]["score"] = 70; }))
            {
                OpenArena(game);
                Assert.Equal("2", PitUI.Instance.rank.text);
                PitUI.Instance.leaderboardButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => PitUI.Instance.leaderboardEntries.transform.childCount > 0 && PitUI.Instance.leaderboardWindow.activeInHierarchy, 5f));
                // Five rows, the player's among them.
                Assert.Equal(new[] { "#1 :", "#2 :", "#3 :", "#4 :", "#5 :" }, Rows().Select(x => x.playerRank.text));
                // The player's own row has an empty name and is highlighted by its background.
                Assert.Equal(new[] { "Aldric", "", "Brenna", "Corwin", "Dagny" }, Rows().Select(x => x.playerName.text));
                Assert.True(Rows()[1].bg.enabled);
                // The player's tier covers ranks 2 and 3.
                Assert.Equal("Contender", PitUI.Instance.currentRankedReward.title.text);
                Assert.Equal("#2 - #3", PitUI.Instance.currentRankedReward.tierSize.text);

                // The tier above: the champion's.
                PitUI.Instance.nextLeaderboardTierButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => PitUI.Instance.currentRankedReward.title.text == "Champion", 5f));
                // Only the first rank belongs to the champion tier.
                Assert.Equal(new[] { "Aldric" }, Rows().Select(x => x.playerName.text));

                PitUI.Instance.tournamentRewardsButton.onClick.Invoke();
                RankedRewardsUI ranked = UnityEngine.Object.FindObjectOfType<RankedRewardsUI>();
                // Gives the rewards window time to fill its rows before they are read.
                game.RunUntil(() => false, 0.2f);
                Assert.Equal("2", ranked.currentRank.text);
                // Tiers are listed from the highest down.
                Assert.Equal(new[] { "Champion", "Contender", "Challenger" }, ranked.GetComponentsInChildren<RankedRewardUI>().Select(x => x.title.text));
                ranked.backButton.onClick.Invoke();

                PitUI.Instance.backButton.onClick.Invoke();
                // Back on the arena screen, the milestone rewards window opens with the event's
                // name in its title.
                PitUI.Instance.arenaRewardsButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<MilestoneRewardsUI>() != null, 2f));
                Assert.Equal("Arena - Spring Tournament", UnityEngine.Object.FindObjectOfType<MilestoneRewardsUI>().title.text);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AnEndedTournamentsRankRewardIsCollectedAndTheArenaStartsAgain()
        {
            // The player's event differs from the current one, so opening the arena shows the
            // ended tournament's results first.
            using (GameHost game = Boot(s =>
            {
                Arena(s);
                s["pit"]["playerEvent"] = "arena_event_0";
                s["pit"]["playerEventRank"] = 0;
                s["pit"]["score"] = 150;
            }))
            {
                // Taps the map directly instead of using OpenArena, which expects the opponents
                // screen.
                Tap(FrontEnd.MapLocation.KingsArena);
                Assert.True(game.RunUntil(() => PitEventUI.IsActive() && PitEventUI.Instance.GetComponent<StateMachine>().CurrentState == "ShowResults", 5f));
                // The stored rank 0 is shown as 1.
                Assert.Equal("1", PitEventUI.Instance.resultRank.text);
                Assert.Equal("150", PitEventUI.Instance.resultScore.text);
                PitEventUI.Instance.collectButton.onClick.Invoke();

                RewardsReceivedUI rewards = null;
                Assert.True(game.RunUntil(() => (rewards = Shown("MilestoneRewardsReceived(Clone)")) != null, 2f));
                // First place in the ended tournament pays 150 gems.
                Assert.Equal(150, Session.Instance.Player.Gems);
                rewards.dimmer.onClick.Invoke();
                // Dismissing the reward moves on to the new tournament's opponents.
                Assert.True(game.RunUntil(() => PitUI.Instance != null && PitUI.Instance.SM.CurrentState == "ChooseOpponent", 5f));
                Assert.Equal("Spring Tournament", PitEventUI.Instance.eventName.text);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(150, (int)game.Server.PlayerState["gems"]);
                    // Collecting clears the player's event and resets the score, so the results
                    // are not shown again.
                    Assert.Null((string)game.Server.PlayerState["pit"]["playerEvent"]);
                    Assert.Equal(0, (int)game.Server.PlayerState["pit"]["score"]);
                }
            }
        }

        // ---- the player's taps ----

        /// <summary>Boots to the map with the mage and the archer hired beside the knight, and the server's data changed.</summary>
        static GameHost Boot(Action<JObject> state)
        {
            // The host is disposed here on failure, since the caller's using block only takes over
            // once Boot returns.
            GameHost game = new GameHost();
            try
            {
                lock (game.Server.SyncRoot)
                {
                    // The mage and archer are added before the test's changes, so a test can still
                    // alter or remove them.
                    AddHero(game.Server, "hero_mage", 0, "card_mage_bolt", "card_mage_ward", "card_mage_frost");
                    AddHero(game.Server, "hero_archer", 0, "card_archer_shot", "card_archer_volley", "card_archer_dodge");
                    state(game.Server.PlayerState);
                }
                // The client boots only after the state is changed, so it loads the changed data.
                game.BootToMap();
            }
            catch
            {
                game.Dispose();
                throw;
            }
            return game;
        }

        /// <summary>The bounty board's fame level (its hunter, the archer, is hired).</summary>
        static void Bounties(JObject state)
        {
            // Fame level 1 is enough for the board once the archer is hired.
            state["fameLevel"] = 1;
        }

        /// <summary>The arena's spring tournament under way for a week; the player's heroes at the level cap of their fame.</summary>
        static void Arena(JObject state)
        {
            // Every hero in the state, including the ones Boot added, is set to level 10.
            foreach (JToken hero in state["archetypes"])
            {
                hero["level"] = 10;
            }
            state["pit"]["currentEvent"] = "arena_event_1";
            // 604800 seconds is 7 × 86400, seven days.
            state["pit"]["secondsToCurrentEventEnd"] = 604800;
        }

        /// <summary>
        /// Builds an active bounty whose start time lies the given number of seconds in the past.
        /// </summary>
        static JObject Active(string bounty, long started_seconds_ago, int bonus, params string[] heroes)
        {
            return new JObject { ["bountyId"] = bounty, ["startTime"] = NowSeconds() - started_seconds_ago, ["archetypeIds"] = new JArray(heroes), ["bonusLootPercentage"] = bonus };
        }

        /// <summary>
        /// Unix seconds in UTC, the unit the state's start times and deadlines use.
        /// </summary>
        static long NowSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Forwards to the map tests' tap on a map location.
        /// </summary>
        static void Tap(FrontEnd.MapLocation location)
        {
            MapTests.Tap(location);
        }

        /// <summary>
        /// The board is reached through the tavern, with 0.3 s after each tap for its screen to
        /// open.
        /// </summary>
        static void OpenBounties(GameHost game)
        {
            Tap(FrontEnd.MapLocation.Tavern);
            game.RunUntil(() => false, 0.3f);
            Tap(FrontEnd.MapLocation.Bounty);
            game.RunUntil(() => false, 0.3f);
        }

        /// <summary>Opens the arena on its opponents and closes the event's details over them.</summary>
        static void OpenArena(GameHost game)
        {
            Tap(FrontEnd.MapLocation.KingsArena);
            // Waits up to 10 s for the opponents screen with at least one opponent listed.
            Assert.True(game.RunUntil(() => PitUI.Instance != null && PitUI.Instance.SM != null && PitUI.Instance.SM.CurrentState == "ChooseOpponent" && Opponents().Length > 0, 10f));
            // The event's details panel may open over the opponents; closing it lets their buttons
            // be pressed.
            if (PitEventUI.IsActive())
            {
                PitEventUI.Instance.closeButton.onClick.Invoke();
            }
            game.RunUntil(() => false, 0.2f);
        }

        /// <summary>
        /// Reads the cards that are drawn now; each call searches the list again, so it follows
        /// redraws.
        /// </summary>
        static BountyButton[] Cards()
        {
            return BountiesUI.Instance.BountyList.GetComponentsInChildren<BountyButton>();
        }

        static BountyButton Card(string title)
        {
            // Throws if no card has this title, which fails the test at that point.
            return Cards().First(x => x.Title.text == title);
        }

        static PitOpponentUI[] Opponents()
        {
            return PitUI.Instance.matchmakingList.GetComponentsInChildren<PitOpponentUI>();
        }

        static ArenaLeaderboardEntryUI[] Rows()
        {
            return PitUI.Instance.leaderboardEntries.GetComponentsInChildren<ArenaLeaderboardEntryUI>();
        }

        /// <summary>
        /// Unity names a spawned prefab with "(Clone)", so popups are told apart by their prefab's
        /// name; returns null if none is shown.
        /// </summary>
        static RewardsReceivedUI Shown(string name)
        {
            return UnityEngine.Object.FindObjectsOfType<RewardsReceivedUI>().FirstOrDefault(x => x.name == name);
        }

        /// <summary>A tap on a hero of the team window's collection.</summary>
        static void TapHero(GameHost game, string id)
        {
            HeroCollectionItem hero = null;
            // Waits up to 2 s for the hero's item in the collection, skipping items with no
            // archetype; the message names the missing hero.
            Assert.True(game.RunUntil(() => (hero = FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentsInChildren<HeroCollectionItem>().FirstOrDefault(x => x.Archetype && x.Archetype.Id == id)) != null, 2f), "no hero " + id);
            // The click goes through the event system to the item's pointer handler, as a real tap
            // would.
            ExecuteEvents.Execute<IPointerClickHandler>(hero.gameObject, new PointerEventData(EventSystem.current), (h, d) => h.OnPointerClick((PointerEventData)d));
            game.RunUntil(() => false, 0.1f);
        }

        /// <summary>
        /// True if any packet the server has received carries a command with this name.
        /// </summary>
        static bool Sent(GameHost game, string cmd)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.ReceivedPackets.Any(p => p["commands"].Any(c => (string)c["cmd"] == cmd));
            }
        }
    }
}

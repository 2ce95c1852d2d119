/*
 * Plays the game's daily login calendar, story quests, achievements, daily quests and brags by
 * invoking buttons' onClick handlers and pumping frames with RunUntil until a screen's state
 * machine reaches the expected state. Each check is made twice where it matters: on the client's
 * Session and on the fake server's PlayerState JSON, which is read only under the server's
 * SyncRoot lock. Boot creates a host, lets a callback edit the server's state before the client
 * loads it, and boots to the map. To reach a later day, a test deep-clones the server's state,
 * moves dailyLogin.lastClaimTime back by 86400 seconds and boots a fresh host with that clone.
 * Dungeons are entered, fought and left through the statically imported Battles helpers.
 */
extern alias game;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using BattleGame = game::Game;

namespace Game.Tests
{
    using static Battles;

    /// <summary>
    /// The daily login calendar, the story quests and achievements, the daily quests, brags and the
    /// progress toasts, from the map; then the rules they rest on.
    /// </summary>
    public class QuestTests
    {
        // ---- the daily login calendar ----

        [Fact]
        public void TheCalendarShowsByItselfAndTodaysRewardIsClaimed()
        {
            // With no preparation the server starts from its default state, and the calendar must
            // open by itself at boot.
            using (GameHost game = Boot())
            {
                DailyLoginUI calendar = DailyLoginUI.Instance;
                Assert.Equal("Active", calendar.SM.CurrentState);
                Assert.True(calendar.ui.activeInHierarchy);
                // Progress counts seven days while the list holds six items; the last day's card
                // is shown in cardContainer and claimed with claimButton, as the last-day test
                // below does.
                Assert.Equal("Collected 0/7", calendar.progressText.text);
                Assert.Equal(6, calendar.rewardsList.transform.childCount);

                // On a fresh state GetCurrentDay is 0, so Today returns the first item's button.
                Today(calendar).onClick.Invoke();
                // The claim goes through the server, so frames are pumped for up to 5 seconds
                // until the popup state is reached.
                Assert.True(game.RunUntil(() => calendar.SM.CurrentState == "RewardPopUp", 5f));
                Assert.Equal("Today's Reward", calendar.rewardPopUp.title.text);
                Assert.Equal(600, Session.Instance.Player.Gold);
                // The fake server's state and packet log are shared with the running host, so each
                // read here takes SyncRoot.
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(600, (int)game.Server.PlayerState["gold"]);
                    // Day 0 is marked claimed and canCollectReward is cleared, which is what
                    // refuses a second claim the same day.
                    Assert.True((bool)game.Server.PlayerState["dailyLogin"]["dailyRewards"][0]);
                    Assert.False((bool)game.Server.PlayerState["dailyLogin"]["canCollectReward"]);
                }
                calendar.rewardPopUp.tapToContinue.onClick.Invoke();
                Assert.True(game.RunUntil(() => calendar.SM.CurrentState == "Inactive", 2f));
                // Nothing may have been recorded in the host's error list during the whole flow.
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TodaysRewardIsRefusedOnceClaimedAndTheCalendarComesBackTheNextDay()
        {
            // Declared outside the first using so the cloned state outlives that host and seeds
            // the later boots.
            JObject state;
            using (GameHost game = Boot())
            {
                Today(DailyLoginUI.Instance).onClick.Invoke();
                Assert.True(game.RunUntil(() => DailyLoginUI.Instance.SM.CurrentState == "RewardPopUp", 5f));
                DailyLoginUI.Instance.rewardPopUp.tapToContinue.onClick.Invoke();
                // A predicate that is never true just runs frames for the given time, here letting
                // the popup close.
                game.RunUntil(() => false, 0.5f);

                // Opened again from its side button, the day shows claimed and a tap claims nothing.
                FrontEnd.Instance.calendarLoginSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                Assert.True(game.RunUntil(() => DailyLoginUI.Instance.SM.CurrentState == "Active", 5f));
                game.RunUntil(() => false, 0.2f);
                // The claim made above now counts, moving progress from 0/7 to 1/7.
                Assert.Equal("Collected 1/7", DailyLoginUI.Instance.progressText.text);
                Assert.True(DailyLoginUI.Instance.backButton.gameObject.activeSelf);
                // Tapping the already claimed day must leave the screen Active and the gold at
                // 600.
                Today(DailyLoginUI.Instance).onClick.Invoke();
                game.RunUntil(() => false, 1f);
                Assert.Equal("Active", DailyLoginUI.Instance.SM.CurrentState);
                Assert.Equal(600, Session.Instance.Player.Gold);
                lock (game.Server.SyncRoot)
                {
                    // Single requires exactly one claim_daily_reward command across every packet,
                    // so the second tap sent nothing.
                    Assert.Single(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "claim_daily_reward"));
                    // Cloned inside the lock so later edits to the copy never touch the live
                    // server object.
                    state = (JObject)game.Server.PlayerState.DeepClone();
                }
            }
            // The same day the calendar waits for its side button.
            using (GameHost game = Boot(s => { s.RemoveAll(); s.Merge(state); }))
            {
                // Same day, already claimed: the calendar stays Inactive until its side button
                // opens it.
                Assert.Equal("Inactive", DailyLoginUI.Instance.SM.CurrentState);
            }
            // A day after the claim it shows by itself on the next day's reward.
            state["dailyLogin"]["lastClaimTime"] = (long)state["dailyLogin"]["lastClaimTime"] - 86400;
            // RemoveAll then Merge replaces the default state wholesale with the saved one. Moving
            // lastClaimTime back 86400 seconds makes the claim a day old, so GetCurrentDay goes
            // from 0 to 1 and that day is unclaimed.
            using (GameHost game = Boot(s => { s.RemoveAll(); s.Merge(state); }))
            {
                Assert.Equal("Active", DailyLoginUI.Instance.SM.CurrentState);
                Assert.Equal(1, DailyLogin.Instance.GetCurrentDay());
                Assert.False(DailyLogin.Instance.CurrentDayAlreadyClaimed());
            }
        }

        [Fact]
        public void TheSuperRareCardIsClaimedOnTheCalendarsLastDayAndTheNextMonthOpensWithItsCard()
        {
            JObject state;
            using (GameHost game = Boot(s =>
            {
                JObject login = (JObject)s["dailyLogin"];
                // currentDay 6 with six true flags and one false puts the player on the seventh
                // and last day, so progress reads 6/7.
                login["currentDay"] = 6;
                login["dailyRewards"] = new JArray(true, true, true, true, true, true, false);
                login["claimedDailyRewards"] = new JArray("login_gold", "login_gold", "login_gems", "login_gold", "login_gold", "login_gold");
            }))
            {
                DailyLoginUI calendar = DailyLoginUI.Instance;
                Assert.Equal("Active", calendar.SM.CurrentState);
                Assert.Equal("Collected 6/7", calendar.progressText.text);
                // The card's Title is its uppercase key; its Id, checked after the claim, is the
                // lowercase card_mage_bolt.
                Assert.Equal("CARD_MAGE_BOLT", calendar.cardContainer.GetComponentInChildren<CardButton>().Card.Title);
                // Recorded so the claim can be shown to add exactly one card.
                int owned = Session.Instance.Player.Collection.Count;

                // The last day is claimed through claimButton, not through an item of the rewards
                // list.
                calendar.claimButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => calendar.SM.CurrentState == "RewardPopUp", 5f));
                Assert.Equal("Super Rare Card!", calendar.rewardPopUp.title.text);
                Assert.Equal(owned + 1, Session.Instance.Player.Collection.Count);
                Assert.Equal("card_mage_bolt", Session.Instance.Player.Collection.Last().Id);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal("card_mage_bolt", (string)game.Server.PlayerState["cards"].Last()["configId"]);
                    // The server records the claimed card with 0 as the only entry of
                    // claimedSRCards.
                    Assert.Equal(new[] { 0 }, game.Server.PlayerState["dailyLogin"]["claimedSRCards"].Values<int>());
                    state = (JObject)game.Server.PlayerState.DeepClone();
                }
                Assert.Empty(game.Errors);
            }
            // A day later the next month opens by itself, on its first day and its card (the data's one card again).
            state["dailyLogin"]["lastClaimTime"] = (long)state["dailyLogin"]["lastClaimTime"] - 86400;
            // A day after the last day the calendar starts over at 0/7, shows the same card and
            // reports it unclaimed despite the stored entry.
            using (GameHost game = Boot(s => { s.RemoveAll(); s.Merge(state); }))
            {
                DailyLoginUI calendar = DailyLoginUI.Instance;
                Assert.Equal("Active", calendar.SM.CurrentState);
                Assert.Equal("Collected 0/7", calendar.progressText.text);
                Assert.Equal("CARD_MAGE_BOLT", calendar.cardContainer.GetComponentInChildren<CardButton>().Card.Title);
                Assert.False(DailyLogin.Instance.CurrentSRCardAlreadyClaimed());
                Assert.Empty(game.Errors);
            }
        }

        // ---- story quests, achievements and toasts ----

        [Fact]
        public void AQuestsGoLeadsToItsPlaceItsProgressToastsAndItsCollectionFinishesTheChapter()
        {
            // Three quests already completed out of the chapter's four give 75%, leaving
            // quest_upgrade_card as the only quest in the list.
            string[] others = { "quest_win_dungeon", "quest_hire_hero", "quest_buy_pack" };
            using (GameHost game = Boot(s => s["missions"]["completedQuests"] = new JArray(others)))
            {
                QuestUI quests = OpenQuests(game);
                Assert.Equal("Chapter 1: The Meadow", quests.chapterTitle.text);
                Assert.Equal("75% complete", quests.chapterProgressText.text);
                // QuestButtons drops buttons without a quest; Single then fails unless exactly one
                // quest remains.
                QuestButton upgrade = QuestButtons(quests).Single();
                Assert.Equal("Sharpen Your Skills", upgrade.title.text);

                upgrade.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => quests.SM.CurrentState == "QuestDetails", 2f));
                // The short wait lets the objective list fill before it is read.
                game.RunUntil(() => false, 0.2f);
                ObjectiveButton objective = quests.objectiveList.GetComponentInChildren<ObjectiveButton>();
                Assert.Equal("Level Up an ACTION card", objective.description.text);
                Assert.Equal("0/1", objective.progressText.text);

                // "Go" opens the cards; a card's upgrade counts and its toast shows.
                objective.GetComponent<Button>().onClick.Invoke();
                // The objective's Go navigates to the card screens rather than staying on the
                // quest screen.
                Assert.NotEqual("Inactive", CardManagement.Instance.SM.CurrentState);
                CardManagement cards = CardManagement.Instance;
                cards.collectionButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                HeroTests.CardIn(cards.collectionScreenCollectionList, "c1").GetComponent<Button>().onClick.Invoke();
                cards.cardDetails.GetComponentInChildren<CardDetails>(true).upgradeButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                HeroTests.Feed(cards.upgradeUI, 2);
                cards.upgradeUI.confirmButton.onClick.Invoke();
                ToastNotificationObjective toast = null;
                // The toast is captured inside the predicate so the reference found by RunUntil is
                // usable after it.
                Assert.True(game.RunUntil(() => (toast = ToastNotifier.Instance.GetComponentInChildren<ToastNotificationObjective>()) != null, 5f));
                Assert.Equal("Level Up an ACTION card", toast.Description.text);
                // The toast's progress text is polled until it reads 1/1 rather than read once.
                Assert.True(game.RunUntil(() => toast.ProgressText.text == "1/1", 2f));

                // Back on the quest list, the quest is collected with the chapter's rewards.
                for (int back = 0; back < 4 && CardManagement.Instance.SM.CurrentState != "Inactive"; back++)
                {
                    (cards.collectionBackButton.gameObject.activeInHierarchy ? cards.collectionBackButton : cards.backButton).onClick.Invoke();
                    // Up to four back taps are made, using the collection's back button while it
                    // is visible and the card screen's otherwise, each given 0.3 s; the assert
                    // that follows checks the card screens really closed.
                    game.RunUntil(() => false, 0.3f);
                }
                Assert.Equal("Inactive", CardManagement.Instance.SM.CurrentState);
                // Closing the card screens returns to the quest list, which is rebuilt, so the
                // button is looked up again.
                Assert.True(game.RunUntil(() => quests.ui.activeInHierarchy && quests.SM.CurrentState == "QuestList", 5f));
                game.RunUntil(() => false, 0.2f);
                upgrade = QuestButtons(quests).Single();
                // The collect button shows only once the objective is met, in contrast with the
                // hire quest in the next test.
                Assert.True(upgrade.button.gameObject.activeSelf);
                upgrade.button.onClick.Invoke();
                Assert.True(game.RunUntil(() => quests.SM.CurrentState == "ShowRewards", 2f));
                Assert.Equal("Quest Complete!", quests.rewardsReceivedUI.title.text);
                // 50 starting gems plus the quest's 20 give 70, and collecting the last quest
                // moves the chapter from 1 to 2.
                Assert.Equal(50 + 20, Session.Instance.Player.Gems);
                Assert.Equal(2, QuestManager.Instance.CurrentChapterNumber);
                // The client updates first; the server's gems are polled until they reach the same
                // 70.
                Assert.True(game.RunUntil(() => (int)game.Server.PlayerState["gems"] == 70, 5f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Contains("quest_upgrade_card", game.Server.PlayerState["missions"]["completedQuests"].Values<string>());
                    Assert.Equal(new[] { "chapter_1" }, game.Server.PlayerState["missions"]["completedChapters"].Values<string>());
                    Assert.Equal(70, (int)game.Server.PlayerState["gems"]);
                }

                // Closing the quest's rewards fills the chapter's bar, and the chapter's panel shows its card.
                quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
                // Closing the quest's rewards opens the front end's rewards screen for the
                // chapter, which must hold card_knight_cleave.
                Assert.True(game.RunUntil(() => FrontEnd.Instance.activeRewardsReceivedUI != null, 5f));
                Assert.Contains(FrontEnd.Instance.activeRewardsReceivedUI.GetComponentsInChildren<CardButton>(true), x => x.Card.Id == "card_knight_cleave");
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AQuestIsNotCollectedBeforeItsObjectiveIsMetAndTheAchievementsAreBrowsed()
        {
            using (GameHost game = Boot())
            {
                QuestUI quests = OpenQuests(game);
                // The hire quest's objective is unmet, so its collect button is hidden; invoking
                // its onClick anyway must still collect nothing.
                QuestButton hire = QuestButtons(quests).Single(x => x.Quest.Id == "quest_hire_hero");
                Assert.False(hire.button.gameObject.activeSelf);
                hire.button.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("QuestList", quests.SM.CurrentState);
                // Gems stay at the default 50 and the quest is not completed.
                Assert.Equal(50, Session.Instance.Player.Gems);
                Assert.DoesNotContain("quest_hire_hero", QuestManager.Instance.CompletedQuests);

                quests.AchievementTab.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => quests.SM.CurrentState == "AchievementList", 2f));
                game.RunUntil(() => false, 0.2f);
                AchievementButton achievement = quests.achievementsList.GetComponentInChildren<AchievementButton>();
                Assert.Equal("Dungeon Delver", achievement.title.text);
                // No dungeon has been won yet, so the achievement shows 0/3 and hides its collect
                // button.
                Assert.Equal("0/3", achievement.progressText.text);
                Assert.False(achievement.collectButton.gameObject.activeSelf);
                lock (game.Server.SyncRoot)
                {
                    // No collect_quest command may ever have reached the server.
                    Assert.DoesNotContain(game.Server.ReceivedPackets, p => p["commands"].Any(c => (string)c["cmd"] == "collect_quest"));
                }
            }
        }

        // ---- daily quests and brags ----

        [Fact]
        public void ADailyQuestWonInADungeonIsCollectedForItsReward()
        {
            // Built directly instead of through Boot, so the server keeps its default state.
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                DailyQuestsUI daily = DailyQuestsUI.Instance;
                Assert.Equal("Active", daily.SM.CurrentState);
                // The expiry text is a countdown in two-digit hours, minutes and seconds.
                Assert.Matches(@"^New quests in \d\d:\d\d:\d\d$", daily.expiryText.text);
                Assert.Equal("Daily Victory", daily.dailyQuestButtons.Single().title.text);
                daily.backButton.onClick.Invoke();

                // One win advances three quests at once: the daily is complete, and the story
                // quest and the achievement each reach progress 1.
                WinDungeon(game, "CARD_KNIGHT_STRIKE");
                Assert.True(Quest("daily_win_dungeon").Complete);
                Assert.Equal(1, Quest("quest_win_dungeon").GetComponent<ObjectiveBase>().Progress);
                Assert.Equal(1, Quest("achievement_dungeons").GetComponent<ObjectiveBase>().Progress);

                // The map opened again after the battle, with its screens.
                daily = DailyQuestsUI.Instance;
                // daily was fetched again from DailyQuestsUI.Instance because the map reopened
                // after the battle; the side button then reopens the screen.
                FrontEnd.Instance.dailyQuestsSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                Assert.True(game.RunUntil(() => daily.SM.CurrentState == "Active", 2f));
                DailyQuestButton button = daily.dailyQuestButtons.Single();
                Assert.True(button.collectButton.gameObject.activeSelf);
                button.collectButton.onClick.Invoke();
                Assert.True(game.RunUntil(() => daily.SM.CurrentState == "ShowRewards", 2f));
                // 50 starting gems plus the daily's 5 give 55.
                Assert.Equal(55, Session.Instance.Player.Gems);
                Assert.Equal("1/1", FrontEnd.Instance.dailyQuestsCompleted.text);
                // With the day's quests collected, the countdown's wording switches to "More
                // quests in ".
                Assert.True(game.RunUntil(() => daily.expiryText.text.StartsWith("More quests in "), 1f));
                // The server records the collection later than the client, so its collectedQuests
                // count is polled.
                Assert.True(game.RunUntil(() => game.Server.PlayerState["dailyQuests"]["collectedQuests"].Count() == 1, 2f));
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(55, (int)game.Server.PlayerState["gems"]);
                    // The story quest is still in progress, so it stays in the server's list of
                    // quests.
                    Assert.Contains(game.Server.PlayerState["missions"]["quests"], q => (string)q["id"] == "quest_win_dungeon");
                }
            }
        }

        [Fact]
        public void TheDailySetChangesAtTheReset()
        {
            // resetsAt two seconds ahead makes the reset fall inside the test; up to 60 seconds
            // are allowed for it.
            using (GameHost game = Boot(s => s["dailyQuests"]["resetsAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2))
            {
                Assert.Equal(new[] { "daily_win_dungeon" }, DailyQuests.Instance.todayEasyQuests);
                Assert.True(game.RunUntil(() => DailyQuests.Instance.todayEasyQuests.SequenceEqual(new[] { "daily_no_shield" }), 60f));
                // After the reset the next one is scheduled between 1 second and a day away.
                Assert.InRange(DailyQuests.Instance.secondsToNextDailyQuests, 1, 86400);
                // The new daily quest joins the active quests and the old one leaves them.
                Assert.Contains(QuestManager.Instance.ActiveQuests, q => q.Id == "daily_no_shield");
                Assert.DoesNotContain(QuestManager.Instance.ActiveQuests, q => q.Id == "daily_win_dungeon");
                Assert.True(DailyQuests.Instance.ShouldShowDailyQuests());
            }
        }

        [Fact]
        public void ABragCountsOnlyTheBattleThatKeptItsCondition()
        {
            // The day's easy quests are replaced so the brag is the active daily quest.
            using (GameHost game = Boot(s => s["dailyQuests"]["easyQuests"] = new JArray("daily_no_shield")))
            {
                Assert.Equal("Win 1 dungeon without playing a shield card", Quest("daily_no_shield").GetComponent<ObjectiveBase>().Description);
                // The knight's guard shields it: the battle is won, but not as the brag asks.
                WinDungeon(game, "CARD_KNIGHT_GUARD");
                // The guard was played, so the brag stays at 0 while the plain story quest still
                // counts the win.
                Assert.Equal(0, Quest("daily_no_shield").GetComponent<ObjectiveBase>().Progress);
                Assert.Equal(1, Quest("quest_win_dungeon").GetComponent<ObjectiveBase>().Progress);

                // A second win with only strikes keeps the brag's condition and completes it.
                WinDungeon(game, "CARD_KNIGHT_STRIKE");
                Assert.True(Quest("daily_no_shield").Complete);
            }
        }

        // ---- the player's taps ----

        /// <summary>The game booted to the map, the server's state prepared first.</summary>
        static GameHost Boot(Action<JObject> prepare = null)
        {
            // Created before the try so a failure while preparing or booting can dispose it.
            GameHost game = new GameHost();
            try
            {
                lock (game.Server.SyncRoot)
                {
                    // Runs under the lock and before BootToMap, so the client loads the already
                    // edited state.
                    prepare?.Invoke(game.Server.PlayerState);
                }
                game.BootToMap();
            }
            catch
            {
                // Disposing before rethrowing releases the host while keeping the original
                // exception.
                game.Dispose();
                throw;
            }
            return game;
        }

        /// <summary>Today's day of the calendar.</summary>
        static Button Today(DailyLoginUI calendar)
        {
            // Indexed by GetCurrentDay, so day 0 is the first item; the list holds six items, and
            // the last day is claimed through claimButton instead.
            return calendar.rewardsList.GetComponentsInChildren<DailyLoginItem>()[DailyLogin.Instance.GetCurrentDay()].GetComponentInChildren<Button>();
        }

        /// <summary>
        /// Opens the quest screen from its side button, waits for the list state with the screen
        /// visible, then gives the list 0.2 s to fill.
        /// </summary>
        static QuestUI OpenQuests(GameHost game)
        {
            FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => QuestUI.Instance.SM.CurrentState == "QuestList" && QuestUI.Instance.ui.activeInHierarchy, 2f));
            game.RunUntil(() => false, 0.2f);
            return QuestUI.Instance;
        }

        /// <summary>Opens the achievement's details from the quest screen's achievements tab and taps its Go.</summary>
        public static void GoForAchievement(GameHost game, string id)
        {
            QuestUI quests = OpenQuests(game);
            quests.AchievementTab.GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => quests.SM.CurrentState == "AchievementList", 2f));
            game.RunUntil(() => false, 0.2f);
            // Single fails unless exactly one achievement with that id is listed.
            quests.achievementsList.GetComponentsInChildren<AchievementButton>().Single(x => x.Quest.Id == id).GetComponent<Button>().onClick.Invoke();
            Assert.True(game.RunUntil(() => quests.SM.CurrentState == "AchievementDetails", 2f));
            quests.AchievementGoButton.onClick.Invoke();
            game.RunUntil(() => false, 0.2f);
        }

        static QuestButton[] QuestButtons(QuestUI quests)
        {
            // Buttons without a quest are dropped so only real quests are counted.
            return quests.questList.GetComponentsInChildren<QuestButton>().Where(x => x.Quest != null).ToArray();
        }

        static Quest Quest(string id)
        {
            // Single fails if the quest is not active or appears more than once.
            return QuestManager.Instance.ActiveQuests.Single(x => x.Id == id);
        }

        /// <summary>Enters the meadow's first dungeon from the map, plays the card first (the guard on the knight itself), then strikes until the battle is won.</summary>
        static void WinDungeon(GameHost game, string first)
        {
            // Each call enters the same meadow dungeon, so repeated wins go through the same
            // battle.
            Enter(game, "dungeon_meadow_1");
            Combatant knight = Hero("HERO_KNIGHT");
            string card = first;
            // Loops until the battle's completion screen shows, playing one card each time the
            // knight is ready.
            while (!BattleGame.Instance.completionUI.gameObject.activeInHierarchy)
            {
                // Fight must stop either because the knight can play or because the battle ended.
                Assert.True(Fight(() => ReadyToPlay(knight) || BattleGame.Instance.completionUI.gameObject.activeInHierarchy));
                if (ReadyToPlay(knight))
                {
                    // The guard targets the knight itself, any other card the first enemy still
                    // alive; after the first play every card is a strike.
                    Play(knight, card, card == "CARD_KNIGHT_GUARD" ? knight : Enemies().First(x => Health(x) > 0));
                    card = "CARD_KNIGHT_STRIKE";
                }
            }
            Assert.True(DungeonFlow.Instance.Success);
            // After the win the battle is left so the map opens again.
            Continue(game);
        }
    }
}

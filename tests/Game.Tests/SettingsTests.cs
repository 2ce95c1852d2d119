/*
 * Drives the game from the map through the player's taps, and checks each outcome in several
 * places: the server's player state, the client's Session and UI objects, PlayerPrefs, and the
 * platform calls the game makes. Each test builds its own GameHost. Several tests write player
 * state under game.Server.SyncRoot before BootToMap so the boot sees it, and most end by asserting
 * that game.Errors is empty. State and Sent are the shared probes: State copies one JSON path out
 * of the server's state, and Sent searches the received packets for a command. Tests that touch
 * static state outside the host, such as the Facebook login, the Kongregate sign-in and the fields
 * NewRun resets, undo it in finally blocks so later tests do not inherit it.
 */
extern alias game;
using System.Linq;
using Facebook.Unity;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using BattleGame = game::Game;

namespace Game.Tests
{
    /// <summary>Mail, settings, name entry, rating, tips, notifications, ads, sign-in and the rewards popups, from the map.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Reads under the server's lock so the read does not interleave with the server's own
        /// updates. DeepClone hands back a copy that the caller can keep using after the lock is
        /// released. A missing path gives null through ?., and the callers' (int?), (long?) and
        /// (string) casts turn that null into null rather than throwing, so RunUntil can keep
        /// polling until the value appears.
        /// </summary>
        static JToken State(GameHost game, string path)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.PlayerState.SelectToken(path)?.DeepClone();
            }
        }

        /// <summary>
        /// Collects the quantity text of every RewardUI under the popup and sorts it as text, so a
        /// test can compare against a fixed array whatever the layout order is. "x100" sorts before
        /// "x2" because '1' comes before '2'.
        /// </summary>
        static string[] Shown(GameObject popup)
        {
            return popup.GetComponentsInChildren<RewardUI>().Select(x => x.quantity.text).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void ReadingTheWelcomeMailCollectsItsGoldAndMaterialsAndShowsThem()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                // The side button must be showing while unread mail exists, or the tap below would
                // open nothing.
                GameObject side = FrontEnd.Instance.mailBoxSideButton;
                Assert.True(side.activeSelf);
                side.GetComponent<Button>().onClick.Invoke();
                // A condition that never holds makes RunUntil wait out the full time given, here
                // long enough for the mailbox to open.
                game.RunUntil(() => false, 0.5f);

                MailBoxUI mail = MailBoxUI.Instance;
                Assert.True(mail.ui.activeSelf);
                // The veteran's message waits for a higher fame level.
                Button row = Assert.Single(mail.messageList.GetComponentsInChildren<Button>());
                // The row's first Text is its title.
                Assert.Equal("Welcome, hero!", row.GetComponentsInChildren<Text>()[0].text);
                row.onClick.Invoke();

                // Polls the server until the material lands, so the checks that follow see the
                // state after the mail was collected.
                Assert.True(game.RunUntil(() => (int?)State(game, "craftingMaterials.material_fire_common") == 2, 5f));
                Assert.Equal(600, (int)State(game, "gold"));
                Assert.Equal(new[] { "mail_welcome" }, State(game, "mail.read").Values<string>());
                Assert.Equal(600, Session.Instance.Player.Gold);
                Assert.Equal(2, Session.Instance.Player.GetCraftingMaterial("material_fire_common"));
                GameObject popup = FrontEnd.Instance.activeRewardsReceivedUI;
                // The popup shows what was received, not the totals: two fire materials, and a
                // gold entry of x100 against a balance of 600.
                Assert.Equal(new[] { "x100", "x2" }, Shown(popup));
                // A read message leaves the list.
                Assert.Empty(mail.messageList.GetComponentsInChildren<Button>());

                popup.GetComponent<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
                mail.backButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                // A destroyed Unity object compares equal to null through Unity's overloaded ==,
                // so the check is written as popup == null rather than with Assert.Null.
                Assert.True(popup == null);
                // With nothing left to read, the side button hides.
                Assert.False(side.activeSelf);
                Assert.Empty(game.Errors);
            }
        }

        /// <summary>
        /// Finds the button by its child name SettingsButton under the map header, so renaming that
        /// object breaks every test that uses this helper. The short wait lets the panel open
        /// before its ui is checked.
        /// </summary>
        static Settings OpenSettings(GameHost game)
        {
            FrontEnd.Instance.header.transform.Find("SettingsButton").GetComponent<Button>().onClick.Invoke();
            game.RunUntil(() => false, 0.2f);
            Assert.True(Settings.Instance.ui.activeSelf);
            return Settings.Instance;
        }

        /// <summary>
        /// True when any packet the server received carries a command named cmd. With arg null only
        /// the name counts; otherwise args[arg] must equal value as a string. The lock keeps
        /// ReceivedPackets from changing during the search.
        /// </summary>
        static bool Sent(GameHost game, string cmd, string arg, string value)
        {
            lock (game.Server.SyncRoot)
            {
                return game.Server.ReceivedPackets.Any(p => p["commands"].Any(c => (string)c["cmd"] == cmd && (arg == null || (string)c["args"][arg] == value)));
            }
        }

        [Fact]
        public void SettingsKeepTheVolumesQualityAndPowerSavingAndApplyThem()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                Settings settings = OpenSettings(game);
                settings.masterVolume.value = 0.5f;
                settings.musicVolume.value = 0.4f;
                settings.qualityLevel.value = 1f;
                // OnPointerClick with a null event is enough to flip the toggle and run its
                // handlers.
                settings.powerSaveToggle.OnPointerClick(null);
                game.RunUntil(() => false, 1f);

                // 0.2 is master 0.5 times music 0.4, compared to three decimal places.
                Assert.Equal(0.2f, MusicManager.Instance.GetComponent<AudioSource>().volume, 3);
                Assert.Equal(1, QualitySettings.GetQualityLevel());
                Assert.Equal(1, PlayerPrefs.GetInt("GraphicsQuality"));
                // Power saving caps the frame rate at 15. Turning it off again further down brings
                // it back to 30.
                Assert.Equal(15, Application.targetFrameRate);
                Assert.Equal(1, PlayerPrefs.GetInt("PowerSave"));
                // While the panel is open the master volume is not yet stored: the key is either
                // absent or holds a value other than 0.5.
                Assert.False(PlayerPrefs.HasKey("audio_master_volume") && PlayerPrefs.GetFloat("audio_master_volume") == 0.5f);

                settings.ui.transform.Find("CloseButton").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.False(settings.ui.activeSelf);
                // Closing the panel is what writes the volumes to PlayerPrefs.
                Assert.Equal(0.5f, PlayerPrefs.GetFloat("audio_master_volume"));
                Assert.Equal(0.4f, PlayerPrefs.GetFloat("audio_music_volume"));

                settings.powerSaveToggle.OnPointerClick(null);
                Assert.Equal(30, Application.targetFrameRate);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ChangingTheLanguageReachesTheServerAndTheTextsShownAndALanguageWithNoPackageIsLeftAgain()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                Settings settings = OpenSettings(game);
                settings.languagesButton.onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.True(settings.languagesPanel.activeSelf);
                Assert.True(settings.english.isOn);
                settings.french.OnPointerClick(null);
                // Waits on the server's copy, since the language change is sent and applied
                // asynchronously.
                Assert.True(game.RunUntil(() => (string)State(game, "language") == "French", 5f));
                Assert.Equal("French", LocalisationManager.Instance.ActiveLanguage);
                Assert.False(settings.english.isOn);
                // The null default makes a missing key fail the comparison instead of matching an
                // empty string.
                Assert.Equal("French", PlayerPrefs.GetString("language", null));

                // Events sent straight to the settings state machine close the languages panel and
                // then settings, without going through their buttons.
                settings.SM.SendEvent("Back");
                settings.SM.SendEvent("Deactivate");
                FrontEnd.Instance.mailBoxSideButton.GetComponent<Button>().onClick.Invoke();
                // Waits until the mailbox has built a row before its text is read.
                Assert.True(game.RunUntil(() => MailBoxUI.Instance.messageList.GetComponentInChildren<Button>() != null, 5f));
                Assert.Equal("Bienvenue, héros !", MailBoxUI.Instance.messageList.GetComponentInChildren<Text>().text);

                // What French lacks is read in English.
                MailBoxUI.Instance.backButton.onClick.Invoke();
                // The clear-cache question comes out in English while French is active.
                OpenSettings(game).clearCacheButton.onClick.Invoke();
                Assert.Equal("Clear the downloaded content? It is removed the next time the game starts.", MapTests.WaitForMessage(game).body.text);
                // Answering No leaves the downloaded content in place.
                MapTests.PressMessageButton("No");

                // German has no package: it stays chosen, in English, and English can be chosen back.
                settings.languagesButton.onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                settings.german.OnPointerClick(null);
                Assert.True(game.RunUntil(() => (string)State(game, "language") == "German", 5f));
                Assert.Equal("German", LocalisationManager.Instance.ActiveLanguage);
                Assert.True(settings.german.isOn && !settings.english.isOn);
                settings.english.OnPointerClick(null);
                Assert.True(game.RunUntil(() => (string)State(game, "language") == "English", 5f));
                Assert.Equal("English", LocalisationManager.Instance.ActiveLanguage);
                Assert.Equal("English", PlayerPrefs.GetString("language", null));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void FacebookSignInIsCancelledUntilTheAccountSignsInAndThenBindsIt()
        {
            // try/finally is used instead of using so that FB.LogOut runs even when an assertion
            // fails. FB's login state is static and outlives this GameHost.
            GameHost game = new GameHost();
            try
            {
                game.BootToMap();
                Settings settings = OpenSettings(game);
                Assert.True(settings.facebookButton.gameObject.activeSelf);
                // The first attempt is not accepted: nothing is logged in, the button stays, and
                // no bind_social_account command goes out.
                settings.facebookButton.onClick.Invoke();
                game.RunUntil(() => false, 0.5f);
                Assert.False(FB.IsLoggedIn);
                Assert.True(settings.facebookButton.gameObject.activeSelf);
                Assert.False(Sent(game, "bind_social_account", null, null));

                // Makes the next login succeed with the id fb-42.
                FB.AcceptNextLogin("fb-42");
                settings.facebookButton.onClick.Invoke();
                // The stored id is the last step to poll for; the server's socialAccounts and the
                // request log are checked once it is set.
                Assert.True(game.RunUntil(() => PlayerPrefs.GetString("bound_facebook_id", null) == "fb-42", 5f));
                Assert.Contains("fb-42", State(game, "socialAccounts").Values<string>());
                // At least one logged request must mention both socialprogress and the id.
                Assert.Contains(game.Server.RequestLog, x => x.Contains("socialprogress") && x.Contains("fb-42"));
                game.RunUntil(() => false, 0.2f);
                // Once bound, the sign-out button shows in place of the sign-in.
                Assert.True(settings.facebookSignOutButton.gameObject.activeSelf);

                settings.facebookSignOutButton.onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.False(FB.IsLoggedIn);
                Assert.Equal("", FacebookWrapperAPP.Instance.FacebookUserId);
                Assert.True(settings.facebookButton.gameObject.activeSelf);
                Assert.Empty(game.Errors);
            }
            finally
            {
                game.Dispose();
                FB.LogOut();
            }
        }

        [Fact]
        public void TheNameAchievementsGoOpensTheProfileWhichSavesANameOnlyWhenItIsNotBlank()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                // Following the achievement's go link closes the quests and opens the profile's
                // name entry.
                QuestTests.GoForAchievement(game, "achievement_player_name");
                Assert.False(QuestUI.Instance.ui.activeInHierarchy);
                EnterYourName entry = PlayerProfileUI.Instance.GetComponentInChildren<EnterYourName>();
                Assert.True(entry.gameObject.activeInHierarchy);
                // Whitespace-only input makes OK uninteractable. The click is made anyway, and the
                // later check that no set_player_name was sent with "   " shows it did nothing.
                entry.inputField.text = "   ";
                game.RunUntil(() => false, 0.1f);
                Assert.False(entry.okButton.interactable);
                entry.okButton.OnPointerClick(null);

                // The surrounding spaces are trimmed, so both the client and the server store
                // "Aria".
                entry.inputField.text = " Aria ";
                game.RunUntil(() => false, 0.1f);
                Assert.True(entry.okButton.interactable);
                entry.okButton.OnPointerClick(null);
                Assert.True(game.RunUntil(() => Session.Instance.Player.PlayerName == "Aria" && (string)State(game, "name") == "Aria", 5f));
                Assert.Equal("Aria", Session.Instance.Player.PlayerName);
                Assert.False(Sent(game, "set_player_name", "name", "   "));
                // The JSONPath filter picks the quest by id and reads its first objective's
                // progress. When nothing matches, the cast yields null and the poll goes on.
                Assert.True(game.RunUntil(() => (int?)State(game, "missions.quests[?(@.id == 'achievement_player_name')].objectives[0].progress") == 1, 5f));
                Assert.True(QuestManager.Instance.ActiveQuests.Single(x => x.Id == "achievement_player_name").Complete);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheRatingPromptOpensTheStoreOrAsksForFeedback()
        {
            using (GameHost game = new GameHost())
            {
                // The same preparation as the Later test below, written directly under the lock
                // instead of through Battles.Server.
                lock (game.Server.SyncRoot)
                {
                    game.Server.PlayerState["showRatingPrompt"] = true;
                    game.Server.PlayerState["completedDungeons"] = new JArray("dungeon_challenge_1");
                    Battles.TwoHeroesWithTraits(game.Server.PlayerState);
                }
                game.BootToMap();
                Assert.True(Session.Instance.Player.ShowRatingPrompt);
                Assert.True(game.RunUntil(() => RatingPrompt.Instance != null, 5f));
                RatingPrompt prompt = RatingPrompt.Instance;
                // The prompt must show itself after boot; RunUntil waits for its instance first.
                Assert.Equal("Enjoying the game? Tell us how many stars you'd give it!", prompt.MentorText.text);

                // Two stars takes the feedback branch: the banner hides and the feedback button
                // shows.
                prompt.RatingBanner.transform.Find("Star2").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.Equal("Sorry to hear that. What could we do better?", prompt.MentorText.text);
                Assert.True(prompt.ProvideFeedbackButton.activeSelf);
                Assert.False(prompt.RatingBanner.activeSelf);
                prompt.MessageText.text = "More heroes";
                prompt.ProvideFeedbackButton.GetComponent<Button>().onClick.Invoke();
                // The typed text is sent as the message argument of rate_game.
                Assert.True(game.RunUntil(() => Sent(game, "rate_game", "message", "More heroes"), 5f));
                game.RunUntil(() => false, 0.2f);
                Assert.True(RatingPrompt.Instance == null);
                // After feedback the server clears the flag, and the client's copy follows.
                Assert.False((bool)State(game, "showRatingPrompt"));
                Assert.False(Session.Instance.Player.ShowRatingPrompt);
                // A low rating opens no store URL.
                Assert.Empty(Application.OpenedURLs);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AfterLaterTheRatingPromptComesBackWhenTheMapNextOpens()
        {
            using (GameHost game = new GameHost())
            {
                // Past the prologue and its gate: the Gauntlet's challenge won, and two heroes.
                Battles.Server(game, s =>
                {
                    s["showRatingPrompt"] = true;
                    s["completedDungeons"] = new JArray("dungeon_challenge_1");
                    Battles.TwoHeroesWithTraits(s);
                });
                game.BootToMap();
                Assert.True(game.RunUntil(() => RatingPrompt.Instance != null, 5f));
                RatingPrompt.Instance.transform.Find("CloseButton").GetComponent<Button>().onClick.Invoke();
                // Closing the prompt counts as "later": the command is sent, the prompt goes away,
                // and the server keeps the flag set so the prompt can return.
                Assert.True(game.RunUntil(() => Sent(game, "rate_game", "status", "later"), 5f));
                Assert.True(RatingPrompt.Instance == null);
                Assert.True((bool)State(game, "showRatingPrompt"));

                // A dungeon entered and quit: the map opens again, and so does the prompt.
                WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                Assert.True(game.RunUntil(() => Object.FindObjectsOfType<CampaignNodeUI>().Any(), 5f));
                // The campaign node for dungeon_meadow_1 is picked from all the nodes found.
                Object.FindObjectsOfType<CampaignNodeUI>().First(x => x.Dungeon.Id == "dungeon_meadow_1").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
                // BattleGame names the game assembly's Game type through the extern alias, because
                // inside namespace Game.Tests the plain name Game resolves to the namespace. The
                // battle gets up to 30 seconds to reach card selection.
                Assert.True(game.RunUntil(() => BattleGame.Instance != null && BattleGame.Instance.GameManager.CurrentState == SynchronizedGame.State.SelectingCards, 30f));
                // In battle the pause menu is a Settings object, and its parent holds the
                // PauseButton.
                Settings pause = Object.FindObjectOfType<Settings>();
                pause.transform.parent.Find("PauseButton").GetComponent<Button>().onClick.Invoke();
                pause.quitDungeon.onClick.Invoke();
                // Quitting returns to the map, and the prompt must appear again there.
                Assert.True(game.RunUntil(() => Start.Boot.MapOpened() && RatingPrompt.Instance != null, 20f));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheNotificationsAreScheduledWhenTheAppGoesAwayAndCancelledWhenItComesBack()
        {
            using (GameHost game = new GameHost())
            {
                lock (game.Server.SyncRoot)
                {
                    // Timers are set before boot: the daily bonus in an hour, the win streak
                    // ending in two hours, and a knight cooldown of ten minutes.
                    game.Server.PlayerState["dailyLogin"]["canCollectReward"] = false;
                    game.Server.PlayerState["dailyLogin"]["secondsToNextDailyBonus"] = 3600;
                    game.Server.PlayerState["pit"]["winStreak"] = 2;
                    game.Server.PlayerState["pit"]["secondsToWinStreakEnd"] = 7200;
                    game.Server.PlayerState["pit"]["archetypeCooldowns"] = new JObject { ["hero_knight"] = 600 };
                }
                game.BootToMap();
                // Clearing after boot means only what the pause schedules is counted.
                EtceteraAndroid.Scheduled.Clear();
                PlayerLoop.PauseApplication(true);
                // The arena's keys are full, so no key notification; the boss lair adds its own.
                Assert.Equal("Your daily reward is waiting for you!", EtceteraAndroid.Scheduled[DailyLogin.Instance.notificationOwner.GetHashCode()].subtitle);
                Assert.Equal("Your heroes are again ready to fight in the King's Arena!", EtceteraAndroid.Scheduled["pit_cooldown".GetHashCode()].subtitle);
                // The streak's warning comes the arena's secondsBeforeWarningWinStreak (600) before its end.
                Assert.InRange(EtceteraAndroid.Scheduled["pit_win_streak".GetHashCode()].secondsFromNow, 6590, 6600);
                Assert.False(EtceteraAndroid.Scheduled.ContainsKey("pit_stamina".GetHashCode()));
                PlayerLoop.PauseApplication(false);
                // Resuming the app cancels every scheduled notification.
                Assert.Empty(EtceteraAndroid.Scheduled);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ATipIsDrawnFromTheTipsData()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                // The tip is compared whole, including its rich-text colour tag and blank line.
                Assert.Equal("<color=#00ff00>Elements:</color>\n\nFire beats nature, nature beats water, and water beats fire.", TipOfTheDay.Instance.GetTip());
            }
        }

        [Fact]
        public void TheKongregateAchievementsGoOpensTheWindowAndItCompletesWithTheSignIn()
        {
            // Resets the statics first so an earlier test's sign-in state does not leak in.
            NewRun();
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                // Counts from the current number of openings so that openings by other tests do
                // not matter.
                int opened = KongregateAPI.GetAPI().Mobile.WindowOpenings;
                QuestTests.GoForAchievement(game, "achievement_kongregate_login");
                // The achievement's go closes the quests and opens the Kongregate window once; the
                // settings button opens it a second time.
                Assert.Equal("Inactive", QuestUI.Instance.SM.CurrentState);
                Assert.Equal(opened + 1, KongregateAPI.GetAPI().Mobile.WindowOpenings);
                Settings settings = OpenSettings(game);
                settings.ui.transform.Find("KongregateButton").GetComponent<Button>().onClick.Invoke();
                Assert.Equal(opened + 2, KongregateAPI.GetAPI().Mobile.WindowOpenings);
                // Without a sign-in, neither the objective flag nor set_kongregate_id is produced.
                Assert.False(Session.ShouldCompleteKongregateLoginObjective);
                Assert.False(Sent(game, "set_kongregate_id", null, null));
            }

            // Signed in at the publisher, the next run of the app tells the server and completes the objective.
            KongregateAPI.GetAPI().Services.SignIn(77);
            // The second host must start as a fresh launch, so FrontEnd's static flag is reset
            // again.
            NewRun();
            try
            {
                using (GameHost game = new GameHost())
                {
                    game.BootToMap();
                    // The id is read as long?, and the poll waits until the server has stored it.
                    Assert.True(game.RunUntil(() => (long?)State(game, "kongregateId") == 77, 5f));
                    Assert.True(Session.ShouldCompleteKongregateLoginObjective);
                    Assert.True(game.RunUntil(() => (int?)State(game, "missions.quests[?(@.id == 'achievement_kongregate_login')].objectives[0].progress") == 1, 5f));
                    Assert.True(QuestManager.Instance.ActiveQuests.Single(x => x.Id == "achievement_kongregate_login").Complete);
                }
            }
            finally
            {
                // Signs out with 0 and resets the statics even if an assertion failed, so no later
                // test starts signed in.
                KongregateAPI.GetAPI().Services.SignIn(0);
                NewRun();
            }
        }

        /// <summary>A new run of the app starts with the statics of a new process.</summary>
        static void NewRun()
        {
            // Reflection reaches the private static KongIdAdded on FrontEnd. If that field is
            // renamed, GetField returns null and SetValue throws a NullReferenceException.
            typeof(FrontEnd).GetField("KongIdAdded", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
            Session.ShouldCompleteKongregateLoginObjective = false;
        }

        [Fact]
        public void ARewardedVideoPlaysOnlyWhenOneIsAvailableMutingTheGameUntilWatched()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                Advertising ads = Shop.Instance.GetComponent<Advertising>();
                // With no video available, the request shows nothing and the volume stays at 1.
                Assert.False(ads.IsAvailable());
                ads.ShowRewardedVideo("bounties");
                Assert.Equal(1f, Session.Instance.Player.MasterVolume);

                IronSource.MakeVideoAvailable();
                Assert.True(ads.IsAvailable());
                ads.ShowRewardedVideo("bounties");
                // While the video plays the game is muted to 0, and the video counts as no longer
                // available.
                Assert.Equal(0f, Session.Instance.Player.MasterVolume);
                Assert.False(ads.IsAvailable());
                IronSource.FinishVideo();
                // Finishing the video restores the volume, and the watch is then reported to the
                // server.
                Assert.Equal(1f, Session.Instance.Player.MasterVolume);
                Assert.True(game.RunUntil(() => Sent(game, "watch_incentivised_video", null, null), 5f));
            }
        }

        [Fact]
        public void AMailMessageShowsOnceItsFameLevelIsReachedAndNotAfterItIsRead()
        {
            using (GameHost game = new GameHost())
            {
                lock (game.Server.SyncRoot)
                {
                    // Fame level 2 brings in the veteran's message, and the welcome is already
                    // read.
                    game.Server.PlayerState["fameLevel"] = 2;
                    game.Server.PlayerState["mail"]["read"] = new JArray("mail_welcome");
                }
                game.BootToMap();
                FrontEnd.Instance.mailBoxSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => MailBoxUI.Instance.messageList.GetComponentInChildren<Button>() != null, 5f));
                // Only unread messages whose fame level has been reached are listed.
                Assert.Equal(new[] { "A veteran's reward" }, MailBoxUI.Instance.messageList.GetComponentsInChildren<Button>().Select(x => x.GetComponentInChildren<Text>().text));
            }
        }
    }
}

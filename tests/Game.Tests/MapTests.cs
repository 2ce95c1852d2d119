/*
 * Drives the world map through a GameHost that boots the game against a local GameServer, with
 * each test tapping buildings, pressing buttons or keys and then reading screen state machines,
 * message boxes, the wallet, the session state or the server's player state. Tap, ShownMessage,
 * WaitForMessage, PressMessageButton and State are the shared steps the tests build on. Server
 * routes and player state are edited before BootToMap so that login and the first loads see the
 * changes. The tests that read or check server state from the test thread lock SyncRoot first.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The world map: its buildings, side buttons, wallet, message boxes, back button and boot problems.</summary>
    public class MapTests
    {
        /// <summary>A tap on a building of the map (the engine's mouse-up on its collider).</summary>
        public static void Tap(FrontEnd.MapLocation location)
        {
            // First throws if no MapLocation component carries this location, and
            // DontRequireReceiver keeps SendMessage quiet when no component handles OnMouseUp.
            Object.FindObjectsOfType<MapLocation>().First(x => x.location == location).SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>The message box on screen, if any.</summary>
        public static MessageBox ShownMessage()
        {
            // Returns null when no box exists, so callers can use it both to fetch the box and to
            // test that none is shown.
            return Object.FindObjectsOfType<MessageBox>().FirstOrDefault();
        }

        /// <summary>Waits until a message box is on screen with its text and buttons.</summary>
        public static MessageBox WaitForMessage(GameHost game, float seconds = 2f)
        {
            // The failure text carries the session state, so a timeout shows where boot or login
            // stopped.
            Assert.True(game.RunUntil(() => ShownMessage() != null, seconds), "no message box; the session is " + game.SessionState);
            // A predicate that is never true turns RunUntil into a plain 0.1 second wait, which
            // gives the new box time to fill its body text and buttons before it is returned.
            game.RunUntil(() => false, 0.1f);
            return ShownMessage();
        }

        /// <summary>Presses the button of the shown message box that carries this label.</summary>
        public static void PressMessageButton(string label)
        {
            // Throws if no box is shown (ShownMessage returns null) or if no button's label
            // matches exactly, so a wrong label fails the test instead of pressing nothing.
            ShownMessage().buttons.GetComponentsInChildren<Button>().First(x => x.GetComponentInChildren<TextMeshProUGUI>().text == label).onClick.Invoke();
        }

        static string State(Component screen)
        {
            // Screens keep their current state as a name string on a StateMachine component beside
            // them, and the tests compare against these names.
            return screen.GetComponent<StateMachine>().CurrentState;
        }

        [Fact]
        public void ABuildingOpensItsScreenAndALockedOneShowsItsMessage()
        {
            using (GameHost game = new GameHost())
            {
                // Each building is tapped after the last screen closes, so each check sees one
                // screen open at a time.
                game.BootToMap();

                Tap(FrontEnd.MapLocation.Tavern);
                Assert.True(WorldMap.Instance.Tavern);
                Tap(FrontEnd.MapLocation.HeroHire);
                // The hire screen is not checked at once: half a second of frames runs first so
                // that its state and dialog are in place.
                game.RunUntil(() => false, 0.5f);
                Assert.Equal("HireScreen", State(TavernUI.Instance));
                Assert.Equal("Mage", TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>().TitleText.text);

                TavernUI.Instance.backButton.onClick.Invoke();
                Tap(FrontEnd.MapLocation.Campaign);
                Assert.True(WorldMap.Instance.Campaign);
                // This taps the first dungeon sequence on the campaign view directly, since it has
                // no entry of its own in the location enum.
                WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                Assert.Equal("DungeonList", FrontEnd.Instance.dungeons.CurrentState);
                Assert.Equal("sequence_meadow", FrontEnd.Instance.DungeonSequence.Id);

                // Escape is handled during frames, so the dungeon list is polled until it reads
                // Inactive rather than checked at once.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive", 2f));
                Tap(FrontEnd.MapLocation.Apothecary);
                // The Apothecary is locked here: the tap shows a message, and EvolutionUI, checked
                // next, must stay Inactive.
                Assert.Equal("The Apothecary unlocks at fame level 3", WaitForMessage(game).body.text);
                Assert.Equal("Inactive", State(EvolutionUI.Instance));
                PressMessageButton("OK");
                Assert.True(game.RunUntil(() => ShownMessage() == null, 2f));
                // Errors collects failures logged during the whole run, so this checks every step
                // above, not only the last one.
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void AHeroWithTooManyCopiesOfACardHoldsTheCampaignBackAndItsYesOpensTheDeck()
        {
            using (GameHost game = new GameHost())
            {
                // Two full copies of the first card are added, each the same in every field but
                // the id, so the hero's deck can hold one card more than once.
                JArray cards = (JArray)game.Server.PlayerState["cards"];
                foreach (string id in new[] { "copy1", "copy2" })
                {
                    JObject copy = (JObject)cards[0].DeepClone();
                    copy["id"] = id;
                    cards.Add(copy);
                }
                // The deck is written before BootToMap, so the login reply already carries it and
                // the Campaign tap meets the rule at once.
                game.Server.PlayerState["archetypes"][0]["deck"] = new JArray("c1", "copy1", "copy2");
                game.BootToMap();

                Tap(FrontEnd.MapLocation.Campaign);
                WaitForMessage(game);
                // While the message is up, the campaign view has not opened; Yes leads to the Deck
                // state of card management for the hero whose deck broke the rule.
                Assert.False(WorldMap.Instance.Campaign);
                PressMessageButton("Yes");

                Assert.True(game.RunUntil(() => State(CardManagement.Instance) == "Deck", 2f), State(CardManagement.Instance));
                Assert.Equal("hero_knight", CardManagement.Instance.Archetype.Id);
            }
        }

        [Fact]
        public void TheSideButtonsOpenTheirScreens()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                FrontEnd map = FrontEnd.Instance;

                // Several screens switch state during the click itself, so they are read at once;
                // the calendar and the inventory are polled because their state changes a few
                // frames later.
                map.mailBoxSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Active", State(MailBoxUI.Instance));
                map.missionsSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("QuestList", State(QuestUI.Instance));
                map.heroesSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("UpgradeScreen", State(TavernUI.Instance));
                map.cardManagementButton.GetComponent<Button>().onClick.Invoke();
                Assert.Equal("ChooseHero", State(CardManagement.Instance));
                // The include-inactive flag finds the calendar and shop buttons even when their
                // objects are hidden.
                map.calendarLoginSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                Assert.True(game.RunUntil(() => State(DailyLoginUI.Instance) == "Active", 2f));
                map.cardShopSideButton.GetComponentInChildren<Button>(true).onClick.Invoke();
                Assert.Equal("ShopOpen", Shop.Instance.SM.CurrentState);
                map.inventorySideButton.GetComponent<Button>().onClick.Invoke();
                // InventoryUI.Instance stays null until the inventory screen exists, so it is
                // tested before its state is read.
                Assert.True(game.RunUntil(() => InventoryUI.Instance != null && State(InventoryUI.Instance) == "Active", 5f));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TheWalletFollowsTheGoldAHeroesTrainingSpends()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                CurrenciesUI wallet = Object.FindObjectOfType<CurrenciesUI>();
                // The host's default player starts with 500 gold and 50 gems; one training takes
                // this down to 400, which the UI and the server must both show.
                Assert.Equal("500", wallet.gold.text);
                Assert.Equal("50", wallet.gems.text);

                FrontEnd.Instance.heroesSideButton.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>() != null, 2f));
                TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton.onClick.Invoke();

                Assert.True(game.RunUntil(() => wallet.gold.text == "400", 5f), wallet.gold.text);
                // The server thread writes PlayerState, so the gold is read under SyncRoot; both
                // sides are polled because the spend reaches them at different times.
                Assert.True(game.RunUntil(() => { lock (game.Server.SyncRoot) return (int)game.Server.PlayerState["gold"] == 400; }, 5f));
            }
        }

        [Fact]
        public void TheBackButtonClosesTheTopWindow()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                FrontEnd.Instance.mailBoxSideButton.GetComponent<Button>().onClick.Invoke();
                FrontEnd.Instance.inventorySideButton.GetComponent<Button>().onClick.Invoke();
                Assert.True(game.RunUntil(() => InventoryUI.Instance != null && State(InventoryUI.Instance) == "Active", 5f));

                // The inventory opened last is the top window, so the first Escape closes it (its
                // Instance becomes null) and leaves the mailbox Active; only the second Escape
                // closes the mailbox.
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => InventoryUI.Instance == null, 2f));
                Assert.Equal("Active", State(MailBoxUI.Instance));
                PlayerLoop.PressKey(KeyCode.Escape);
                Assert.True(game.RunUntil(() => State(MailBoxUI.Instance) == "Inactive", 2f));
            }
        }

        [Fact]
        public void MaintenanceAtLoginIsToldAndRetryReachesTheMap()
        {
            using (GameHost game = new GameHost())
            {
                // The real login handler is kept so the replacement can fall back to it: call 1
                // gets a 503 maintenance error and every later call goes to the real login.
                System.Func<GameServer.ApiRequest, GameServer.ApiReply> login = game.Server.Routes["POST /v1/player/login"];
                int logins = 0;
                game.Server.Route("POST", "/v1/player/login", r => ++logins == 1 ? GameServer.ApiReply.Error(503, "maintenance") : login(r));

                Assert.Equal("The server is down for maintenance. Please try again soon.", WaitForMessage(game, 30f).body.text);
                Assert.Equal("Maintenance", game.SessionState);
                PressMessageButton("Retry");

                Assert.True(game.RunUntil(Start.Boot.MapOpened, 30f), game.SessionState);
                // The count proves that Retry made exactly one more login and that boot made no
                // others before the map opened.
                Assert.Equal(2, logins);
            }
        }

        [Fact]
        public void AServerUnreachableAtTheStartIsToldInWordsAndRetryReachesTheMap()
        {
            using (GameHost game = new GameHost())
            {
                // The port is saved so the server can come back where the client still looks for
                // it.
                int port = game.Server.Port;
                game.Server.Stop();

                // Ten pings a second apart fail first. The localisation loads only after the content:
                // the default language answers before.
                Assert.Equal("Couldn't reach the server. Check your connection and try again.", WaitForMessage(game, 200f).body.text);
                Assert.Equal("NetworkError", game.SessionState);
                // The server restarts with both the API and the content port before Retry, so the
                // retried boot can reach the map.
                game.Server.Start(port, Start.Program.ContentPort);
                PressMessageButton("Retry");
                Assert.True(game.RunUntil(Start.Boot.MapOpened, 30f), game.SessionState);
            }
        }

        [Fact]
        public void AContentHostGoneDuringTheDownloadIsToldAndOneRetryLogsInAsThePlayer()
        {
            using (GameHost game = new GameHost())
            {
                // The server answers the ping, the content host does not: the sizes' download fails.
                int port = game.Server.Port;
                game.Server.Stop();
                // Without the content port only the API answers, so the ping passes and the
                // content download is what fails.
                game.Server.Start(port);
                Assert.Equal("Couldn't reach the server. Check your connection and try again.", WaitForMessage(game, 60f).body.text);
                Assert.Equal("NetworkError", game.SessionState);

                // The content host is back: one Retry logs in as the player, and the map's pulls are answered.
                game.Server.Stop();
                game.Server.Start(port, Start.Program.ContentPort);
                PressMessageButton("Retry");
                // BootToMap after Retry carries the boot on to the map, and the checks after it
                // compare the session's player id and gold with the server's values under the
                // lock.
                game.BootToMap();
                Assert.Null(ShownMessage());
                Assert.Equal("LoggedIn", game.SessionState);
                lock (game.Server.SyncRoot)
                {
                    Assert.Equal(game.Server.PlayerId, Session.Instance.PlayerId);
                    Assert.Equal((int)game.Server.PlayerState["gold"], Session.Instance.Player.Gold);
                }
            }
        }

        [Fact]
        public void ClearCacheEmptiesTheBundleCacheAtTheNextStart()
        {
            // Both paths are kept outside the first host, because the second host reuses the same
            // prefs folder and checks that same cache.
            string cache;
            string prefs;
            using (GameHost game = new GameHost())
            {
                game.BootToMap();
                cache = Path.Combine(game.PrefsFolder, "AssetBundles");
                prefs = game.PrefsFolder;
                Assert.NotEmpty(Directory.GetFiles(cache));
                FrontEnd.Instance.header.transform.Find("SettingsButton").GetComponent<Button>().onClick.Invoke();
                game.RunUntil(() => false, 0.2f);
                Assert.True(Settings.Instance.clearCacheButton.gameObject.activeInHierarchy);
                Settings.Instance.clearCacheButton.onClick.Invoke();
                Assert.Equal("Clear the downloaded content? It is removed the next time the game starts.", WaitForMessage(game).body.text);
                PressMessageButton("Yes");
                game.RunUntil(() => false, 0.2f);
                // Clearing is deferred: right after Yes the bundles are still on disk.
                Assert.NotEmpty(Directory.GetFiles(cache));
                // KeepPrefs keeps the prefs folder after this host is disposed, so the next host
                // can start from it with the clear request still pending.
                game.KeepPrefs = true;
            }
            using (GameHost game = new GameHost(prefs))
            {
                // Today's calendar reward is claimed, so no calendar loads its card at the opening.
                game.Server.PlayerState["dailyLogin"]["canCollectReward"] = false;
                game.RunUntil(() => Session.Instance != null, 10f);
                // By the time a session exists, the cache is gone or empty, which shows the clear
                // ran at startup before any download.
                Assert.False(Directory.Exists(cache) && Directory.GetFiles(cache).Length > 0);
                game.BootToMap();
                // Boot alone does not download the configs bundle; only Download all, below,
                // brings both ui and configs back.
                Assert.False(File.Exists(Path.Combine(cache, "configs")));

                FrontEnd.Instance.header.transform.Find("SettingsButton").GetComponent<Button>().onClick.Invoke();
                Settings.Instance.downloadAllButton.onClick.Invoke();
                Assert.Equal("Download all the game's content now?", WaitForMessage(game).body.text);
                PressMessageButton("Yes");
                Assert.True(game.RunUntil(() => File.Exists(Path.Combine(cache, "ui")) && File.Exists(Path.Combine(cache, "configs")), 5f));
            }
        }
    }
}

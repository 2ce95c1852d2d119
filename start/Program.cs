// The host's part, as short as it can be: it starts the game-server stand-in on a free port of
// 127.0.0.1 (with its content on the port the game's local content address names), registers the
// scenes, builds the first one and steps the engine's player loop; the game logs to standard output.
// Usage: Start [--data DIR] [--player FILE] [--forever] (--player: the player's state the server
// stand-in starts from, e.g. data/fresh_player.json for a new player; data/new_player.json by default)
// Once logged in and the config patches are in, the game opens the map; the start prints that the
// map opened (for a new player, that the tutorial's first battle began) and the pulls its opening
// made, and (without --forever) stops a few seconds later. It fails if neither happens within a minute.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Start
{
    public static class Program
    {
        /// <summary>ContentDownloader's address for content in Local mode: http://&lt;LocalServerIP&gt;:7888/.</summary>
        public const int ContentPort = 7888;

        public static int Main(string[] args)
        {
            string data = FindData();
            string player = "new_player.json";
            bool forever = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                {
                    data = args[++i];
                }
                else if (args[i] == "--player" && i + 1 < args.Length)
                {
                    // A path, or a file's name under the data folder.
                    player = File.Exists(args[++i]) ? Path.GetFullPath(args[i]) : args[i];
                }
                else if (args[i] == "--forever")
                {
                    forever = true;
                }
            }
            GameServer.Server server = new GameServer.Server(data) { PlayerFile = player };
            server.Start(0, ContentPort);
            Console.WriteLine("Game server stand-in on http://127.0.0.1:" + server.Port + "/");
            Scenes.Register(data, "http://127.0.0.1:" + server.Port + "/");
            Scenes.BuildFirstScene();

            bool onMap = false;
            int frame = 0;
            while (!PlayerLoop.QuitRequested)
            {
                Thread.Sleep(16);
                PlayerLoop.Step(1f / 60f);
                frame++;
                if (!onMap && (Boot.MapOpened() || Boot.BattleBegan()))
                {
                    onMap = true;
                    frame = 0;
                }
                else if (onMap && frame == 5 * 60)
                {
                    // The map's pulls have had a few seconds to be answered; a failed one would
                    // have put the session in a failure state.
                    // A new player's map hands on at once to the tutorial's first battle.
                    Console.WriteLine((FrontEnd.Instance != null ? "The map opened" : "The first battle began") + " for " + Session.Instance.PlayerId + "; the session is " + Boot.SessionState() + ".");
                    Console.WriteLine("Pulls answered: " + string.Join(", ", Boot.Pulls(server)));
                    Console.WriteLine(server.ReceivedPackets.Count + " command packets reached the server.");
                    if (!forever)
                    {
                        break;
                    }
                }
                else if (!onMap && frame > 60 * 60)
                {
                    Console.WriteLine("The map did not open within a minute; the session is in " + Boot.SessionState());
                    server.Stop();
                    return 1;
                }
            }
            server.Stop();
            return 0;
        }

        /// <summary>data/ beside the working folder or above the program's folder.</summary>
        static string FindData()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string candidate = Path.Combine(d.FullName, "data");
                if (Directory.Exists(Path.Combine(candidate, "configs")))
                {
                    return candidate;
                }
            }
            return "data";
        }
    }

    /// <summary>Where the boot chain stands.</summary>
    public static class Boot
    {
        public static string SessionState()
        {
            return Session.Instance == null ? "(no session)" : Session.Instance.GetComponent<StateMachine>().CurrentState;
        }

        /// <summary>The paths the game pulled from the server (GETs other than the connection check).</summary>
        public static IEnumerable<string> Pulls(GameServer.Server server)
        {
            lock (server.SyncRoot)
            {
                return server.RequestLog.Where(x => x.StartsWith("GET /v1/") && !x.StartsWith("GET /v1/config/")).Select(x => x.Substring(4).Split('?')[0]).Distinct().ToList();
            }
        }

        public static bool IsLoggedIn()
        {
            return SessionState() == Session.STATE_LOGGED_IN;
        }

        /// <summary>The map is loaded (which happens once the patches are in) and its loading screen is gone.</summary>
        public static bool MapOpened()
        {
            return FrontEnd.Instance != null && !AsyncLevelLoader.Instance.LoadingUI.activeSelf;
        }

        public static bool BattleBegan()
        {
            return Game.Instance != null && !AsyncLevelLoader.Instance.LoadingUI.activeSelf;
        }
    }
}

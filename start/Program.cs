// The host's part, as short as it can be: it starts the game-server stand-in on a free port of
// 127.0.0.1 (with its content on the port the game's local content address names), registers the
// scenes, builds the first one and steps the engine's player loop; the game logs to standard output.
// Usage: Start [--data DIR] [--forever]
// Without --forever it stops a few seconds after the player is logged in and the config patches
// are applied, and fails if that does not happen within a minute.
using System;
using System.IO;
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
            bool forever = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                {
                    data = args[++i];
                }
                else if (args[i] == "--forever")
                {
                    forever = true;
                }
            }
            GameServer.Server server = new GameServer.Server(data);
            server.Start(0, ContentPort);
            Console.WriteLine("Game server stand-in on http://127.0.0.1:" + server.Port + "/");
            Scenes.Register(data, "http://127.0.0.1:" + server.Port + "/");
            Scenes.BuildFirstScene();

            float loggedInAt = -1f;
            int frame = 0;
            while (!PlayerLoop.QuitRequested)
            {
                Thread.Sleep(16);
                PlayerLoop.Step(1f / 60f);
                frame++;
                if (loggedInAt < 0f && Boot.IsLoggedIn())
                {
                    loggedInAt = Time.time;
                }
                if (forever)
                {
                    continue;
                }
                if (loggedInAt >= 0f && Time.time - loggedInAt > 3f && Boot.MapOpened())
                {
                    Console.WriteLine("Logged in as " + Session.Instance.PlayerId + "; " + server.ReceivedPackets.Count + " command packets reached the server.");
                    break;
                }
                if (loggedInAt < 0f && frame > 60 * 60)
                {
                    Console.WriteLine("Not logged in after a minute; the session is in " + Boot.SessionState());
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

        public static bool IsLoggedIn()
        {
            return SessionState() == Session.STATE_LOGGED_IN;
        }

        /// <summary>The map is loaded (which happens once the patches are in) and its loading screen is gone.</summary>
        public static bool MapOpened()
        {
            return FrontEnd.Instance != null && !AsyncLevelLoader.Instance.LoadingUI.activeSelf;
        }
    }
}

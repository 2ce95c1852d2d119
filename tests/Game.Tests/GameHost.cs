using System;
using System.IO;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>
    /// The game as the start runs it: the server stand-in on a free port with data/, the scenes
    /// registered and the first one built; the engine is stepped in real time while waiting.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public readonly GameServer.Server Server;

        /// <summary>The folder of the game's PlayerPrefs and persistent data.</summary>
        public readonly string PrefsFolder;

        /// <summary>The next start keeps this folder, for another GameHost to take.</summary>
        public bool KeepPrefs { get; set; }

        /// <summary>Errors and exceptions the game logged, in order.</summary>
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();

        /// <summary>
        /// A start of the game; given the folder of an earlier start, it keeps that one's PlayerPrefs
        /// and cache; given a player file of data/ (a new player's "fresh_player.json"), the server
        /// starts from that player's state.
        /// </summary>
        public GameHost(string prefs = null, string player = "new_player.json")
        {
            Application.logMessageReceivedThreaded += OnLog;
            EngineLoop.Reset();
            // A new start holds none of the last one's handlers on the game's static events, as a
            // new process would.
            BossLairManager.OnBossEventLoaded = null;
            BossLairManager.OnPersistanceLoaded = null;
            BossLairManager.OnGuildHeroChanged = null;
            PrefsFolder = prefs ?? Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", PrefsFolder);
            string data = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "data");
            Server = new GameServer.Server(data) { PlayerFile = player };
            Server.Start(0, Start.Program.ContentPort);
            Start.Scenes.Register(data, "http://127.0.0.1:" + Server.Port + "/");
            Start.Scenes.BuildFirstScene();
        }

        /// <summary>
        /// Steps frames of 1/60 s of game time until the condition holds, for at most that much game
        /// time. A frame waits a millisecond of real time, so the server's replies arrive; game
        /// time thus runs ahead of the clock on the wall, which the server and the game's
        /// second-counters (RealtimeManager) follow. A frame that begins with an answer on its way
        /// (Awaiting) is not counted, for up to a minute of real time in all, so a busy machine's
        /// late answers arrive and are handled before the wait gives up.
        /// </summary>
        public bool RunUntil(Func<bool> condition, float seconds = 30f)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 0; frame < (int)(seconds * 60f);)
            {
                if (condition())
                {
                    return true;
                }
                if (!Awaiting() || clock.Elapsed.TotalMinutes >= 1)
                {
                    frame++;
                }
                System.Threading.Thread.Sleep(1);
                PlayerLoop.Step(1f / 60f);
            }
            return condition();
        }

        public void BootToLoggedIn()
        {
            if (!RunUntil(Start.Boot.IsLoggedIn))
            {
                throw new InvalidOperationException("not logged in; the session is in " + Start.Boot.SessionState());
            }
        }

        /// <summary>Boots on to the map, with its loading screen gone and its pulls answered.</summary>
        public void BootToMap()
        {
            BootToLoggedIn();
            if (!RunUntil(Start.Boot.MapOpened))
            {
                throw new InvalidOperationException("the map did not open; the session is in " + Start.Boot.SessionState());
            }
            Settle();
        }

        /// <summary>
        /// Steps until the requests sent are answered: none is on its way and the server has had no
        /// new one for half a second.
        /// </summary>
        public void Settle()
        {
            int requests;
            do
            {
                lock (Server.SyncRoot)
                {
                    requests = Server.RequestLog.Count;
                }
                RunUntil(() => false, 0.5f);
            }
            while (requests != Server.RequestLog.Count || Awaiting());
        }

        static readonly System.Reflection.FieldInfo QueuedPackets = typeof(CommandManager).GetField("packets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Whether an answer is on its way: a request or a content download (PlayerLoop.Awaiting),
        /// or a command packet that the game holds for its once-a-second send.
        /// </summary>
        static bool Awaiting()
        {
            return PlayerLoop.Awaiting || (CommandManager.Instance != null && ((System.Collections.ICollection)QueuedPackets.GetValue(CommandManager.Instance)).Count > 0);
        }

        public string SessionState
        {
            get { return Start.Boot.SessionState(); }
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                lock (Errors)
                {
                    Errors.Add(condition + "\n" + stackTrace);
                }
            }
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            Server.Stop();
            EngineLoop.Reset();
            if (!KeepPrefs && Directory.Exists(PrefsFolder))
            {
                Directory.Delete(PrefsFolder, true);
            }
        }
    }
}

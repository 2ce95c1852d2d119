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

        readonly string prefs;

        public GameHost()
        {
            EngineLoop.Reset();
            prefs = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", prefs);
            string data = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "data");
            Server = new GameServer.Server(data);
            Server.Start(0, Start.Program.ContentPort);
            Start.Scenes.Register(data, "http://127.0.0.1:" + Server.Port + "/");
            Start.Scenes.BuildFirstScene();
        }

        public bool RunUntil(Func<bool> condition, float seconds = 30f)
        {
            return PlayerLoop.RunUntil(condition, (int)(seconds * 60f), 1f / 60f, true);
        }

        public void BootToLoggedIn()
        {
            if (!RunUntil(Start.Boot.IsLoggedIn))
            {
                throw new InvalidOperationException("not logged in; the session is in " + Start.Boot.SessionState());
            }
        }

        public string SessionState
        {
            get { return Start.Boot.SessionState(); }
        }

        public void Dispose()
        {
            Server.Stop();
            EngineLoop.Reset();
            if (Directory.Exists(prefs))
            {
                Directory.Delete(prefs, true);
            }
        }
    }
}

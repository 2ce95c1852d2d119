// Stand-in for the game's server: the console entry point. It starts GameServer.Server on 127.0.0.1
// and runs until Ctrl+C or until standard input closes. It is a plain stand-in, not the real server,
// and computes no game rule of its own (the client computes them).
// Usage: GameServer [--port N (0 = a free port)] [--content-port N (-1 = none, 0 = a free port)] [--data DIR] [--player FILE (under DIR)]
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0, contentPort = -1;
            string data = "data", player = "new_player.json";
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); i++; break;
                    case "--content-port": contentPort = int.Parse(value); i++; break;
                    case "--data": data = value; i++; break;
                    case "--player": player = value; i++; break;
                    default:
                        Console.Error.WriteLine("usage: GameServer [--port N] [--content-port N] [--data DIR] [--player FILE]");
                        return 2;
                }
            }

            var server = new Server(data) { PlayerFile = player };
            server.Start(port, contentPort);
            string line = "GameServer listening on http://127.0.0.1:" + server.Port + "/";
            if (server.ContentPort >= 0)
                line += " (content on http://127.0.0.1:" + server.ContentPort + "/)";
            Console.WriteLine(line);
            Console.Out.Flush();

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null) { }
                done.Set();
            }) { IsBackground = true }.Start();

            done.Wait();
            server.Stop();
            return 0;
        }
    }
}

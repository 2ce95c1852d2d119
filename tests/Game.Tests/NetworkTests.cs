/*
 * Boots a GameHost to the logged-in state and checks how the session's state reacts to what its
 * fake GameServer returns: HTTP error codes, an unreachable server, retried bad requests, replies
 * under another key, and command packets with their validation. Each test owns a fresh GameHost in
 * a using block. Get sends a GET through HTTPRequestManager to a path resolved by
 * Session.Instance.GetUri. RunUntil waits until its condition holds or its seconds run out, and
 * returns whether the condition held.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Game.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// A null callback is replaced by an empty one, so the request always has a handler; tests
        /// that pass none watch the session state instead.
        /// </summary>
        static void Get(string path, OnRequestFinishedDelegate callback = null)
        {
            HTTPRequestManager.Instance.AddRequest(new HTTPRequest(new Uri(Session.Instance.GetUri(path)), HTTPMethods.Get, callback ?? ((req, resp) => { })));
        }

        [Fact]
        public void HttpErrorsBecomeTheSessionsEvents()
        {
            // Each status code maps to the session state name expected after the server answers
            // with it; 401, 404, 500 and 439 all share "Error".
            Dictionary<int, string> states = new Dictionary<int, string>
            {
                { 503, "Maintenance" }, { 406, "BadVersion" }, { 423, "Banned" }, { 401, "Error" }, { 404, "Error" }, { 500, "Error" }, { 439, "Error" },
            };
            foreach (KeyValuePair<int, string> status in states)
            {
                // A new host per code keeps one code's end state out of the next code's run.
                using (GameHost game = new GameHost())
                {
                    game.BootToLoggedIn();
                    int code = status.Key;
                    // The route answers /test/<code> with an error of that status, so for example
                    // 503 should leave the session in "Maintenance".
                    game.Server.Route("GET", "/test/" + code, r => GameServer.ApiReply.Error(code, "test"));
                    Get("test/" + code);
                    Assert.True(game.RunUntil(() => game.SessionState == status.Value, 5f), code + " left the session in " + game.SessionState);
                    // Running 0.2 seconds longer and asserting again checks that the state stays
                    // put rather than only passing through.
                    game.RunUntil(() => false, 0.2f);
                    Assert.Equal(status.Value, game.SessionState);
                }
            }
        }

        [Fact]
        public void AServerThatCannotBeReachedIsANetworkFailure()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                // The session is pointed at a server address the request is expected to fail to
                // reach; the expected result is "NetworkError", not "Error".
                Session.Instance.serverUri = "http://127.0.0.1:1/";
                Get("ping");
                Assert.True(game.RunUntil(() => game.SessionState == "NetworkError", 10f), game.SessionState);
            }
        }

        [Fact]
        public void ABadRequestIsRetriedUntilTheRetriesRunOut()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                int hits = 0;
                bool answered = false;
                game.Server.Route("GET", "/test/400", r => { hits++; return GameServer.ApiReply.Error(400, "test"); });
                // With 3 retries and 0.1 seconds between them, the route is expected to be hit
                // exactly 3 times, and the callback never runs.
                HTTPRequestManager.Instance.maxRequestRetries = 3;
                HTTPRequestManager.Instance.minSecondsBetweenRetries = 0.1f;
                Get("test/400", (req, resp) => answered = true);

                Assert.True(game.RunUntil(() => game.SessionState == "Error", 10f), game.SessionState);
                Assert.Equal(3, hits);
                Assert.False(answered);
            }
        }

        [Fact]
        public void AReplyWithoutTheServersSignatureIsAFailure()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                // The server now uses a different key, so the client should reject its reply and
                // move to "Error".
                game.Server.ServerKey = "another key";
                Get("ping");
                Assert.True(game.RunUntil(() => game.SessionState == "Error", 5f), game.SessionState);
            }
        }

        static CommandManager.Packet Packet(string cmd, Func<object, bool> validate)
        {
            // One command carrying value 7; validate receives the server's reply, and its result
            // decides whether the packet succeeded.
            CommandManager.Command command = new CommandManager.Command { cmd = cmd };
            command.args["value"] = 7;
            CommandManager.Packet packet = new CommandManager.Packet { validate = validate };
            packet.commands.Add(command);
            return packet;
        }

        [Fact]
        public void QueuedPacketsReachTheServerAndTheirRepliesAreValidated()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                JToken reply = null;
                // The validator stores the reply and returns true, so the session should stay
                // "LoggedIn".
                CommandManager.Instance.AddPacket(Packet("test_command", response => { reply = (JToken)response; return true; }));

                Assert.True(game.RunUntil(() => reply != null, 5f));
                JObject sent = game.Server.ReceivedPackets.Find(p => (string)p["commands"][0]["cmd"] == "test_command");
                Assert.Equal(7, (int)sent["commands"][0]["args"]["value"]);
                Assert.Equal("test_command", (string)reply[0]["cmd"]);
                Assert.Equal("LoggedIn", game.SessionState);
            }
        }

        [Fact]
        public void APacketWhoseReplyFailsValidationIsASessionFailure()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                // A validator returning false should turn the session's state to "Error".
                CommandManager.Instance.SendImmediate(Packet("test_command", response => false));

                Assert.True(game.RunUntil(() => game.SessionState == "Error", 5f), game.SessionState);
            }
        }

        [Fact]
        public void PacketsQueuedWhileLoggingInAgainGoOutWithTheNewSessionKey()
        {
            using (GameHost game = new GameHost())
            {
                game.BootToLoggedIn();
                // Reboot sends the session back through login; the packet is sent while the
                // session is in STATE_LOGIN.
                Session.Instance.Reboot();
                Assert.True(game.RunUntil(() => game.SessionState == Session.STATE_LOGIN, 20f), game.SessionState);
                bool answered = false;
                CommandManager.Instance.SendImmediate(Packet("early_command", response => answered = true));

                Assert.True(game.RunUntil(() => answered, 10f));
                Assert.Equal("LoggedIn", game.SessionState);
                List<string> log = game.Server.RequestLog;
                // The last login request must come before the last packet request, meaning the
                // packet waited for the new login.
                Assert.True(log.LastIndexOf("POST /v1/player/login") < log.LastIndexOf("POST /v1/packet/execute"));
                // The ended session's late replies (its patch pull) load no map while there is no player.
                Assert.Empty(game.Errors);
            }
        }
    }
}

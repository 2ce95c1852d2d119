// Stand-in for the game's server: a small HTTP server on 127.0.0.1 that answers the paths the client
// calls (ping, config patches, logs, v1/packet/execute), signs every reply the way HTTPRequestManager
// checks it, and keeps one player's state in memory. It is a plain stand-in, not the real server: it
// computes no game rule of its own (the client computes them); command answers are empty unless a
// handler is added to Commands (Pulls.cs adds the map's feature pulls and the login's commands,
// Shop.cs the shop's, Battle.cs the dungeons', Heroes.cs the heroes', cards' and evolution commands,
// Settings.cs the mail's and settings', BossLair.cs the Boss Lair's, Campaign.cs the campaign's and the
// Gauntlet's, Guild.cs the guilds' and their chat, Quests.cs the daily login's, quests' and
// milestones', Arena.cs the bounties' and the arena's, Onboarding.cs the tutorial's). An optional second listener serves static
// content files (the asset-bundle host of the "Local" server mode).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>One request as a route handler sees it.</summary>
    public class ApiRequest
    {
        public string Method;
        /// <summary>The path, unescaped, with its leading slash (e.g. "/v1/packet/execute"); repeated slashes read as one, as a web server in front of the game's does.</summary>
        public string Path;
        /// <summary>Path and query exactly as sent (what a GET is signed over).</summary>
        public string RawUrl;
        public NameValueCollection Query;
        /// <summary>The body as UTF-8 text ("" for none).</summary>
        public string Body;
        /// <summary>The body parsed as JSON, or null when it is not JSON.</summary>
        public JToken Json;
        /// <summary>The body parsed as form fields (empty when it is not form-encoded).</summary>
        public NameValueCollection Form;
    }

    /// <summary>A route handler's answer; the server signs its body.</summary>
    public class ApiReply
    {
        public int Status = 200;
        public string Body = "{}";
        public string ContentType = "application/json";

        public static ApiReply Json(JToken body, int status = 200)
        {
            return new ApiReply { Status = status, Body = body.ToString(Formatting.None) };
        }

        public static ApiReply Text(string body, int status = 200)
        {
            return new ApiReply { Status = status, Body = body, ContentType = "text/plain; charset=utf-8" };
        }

        public static ApiReply Error(int status, string message)
        {
            return Json(new JObject { ["error"] = message }, status);
        }
    }

    public partial class Server
    {
        public const string HeaderName = "X-APP-Sign";

        /// <summary>The HMAC key; the client's placeholder key unless overridden.</summary>
        public string ServerKey = "SERVER_KEY_PLACEHOLDER";

        public string DataDir { get; private set; }
        public int Port { get; private set; }
        /// <summary>The content listener's port, or -1 when there is none.</summary>
        public int ContentPort { get; private set; } = -1;

        /// <summary>Held while a request is answered; lock it to read the state below consistently.</summary>
        public readonly object SyncRoot = new object();

        /// <summary>The one player's state (from data/new_player.json at Start, else empty).</summary>
        public JObject PlayerState = new JObject();
        /// <summary>The file under data/ that Start reads the player's state from (a new player's: "fresh_player.json").</summary>
        public string PlayerFile = "new_player.json";
        /// <summary>Every packet received on v1/packet/execute, in arrival order.</summary>
        public readonly List<JObject> ReceivedPackets = new List<JObject>();
        /// <summary>Payloads received on v1/player/configpatch.</summary>
        public readonly List<JToken> ReceivedConfigPatches = new List<JToken>();
        /// <summary>Payloads received on v1/check/log.</summary>
        public readonly List<JToken> ReceivedLogs = new List<JToken>();
        /// <summary>"METHOD rawUrl" of every API request, in arrival order.</summary>
        public readonly List<string> RequestLog = new List<string>();

        /// <summary>Routes keyed "METHOD /path" (method upper case).</summary>
        public readonly Dictionary<string, Func<ApiRequest, ApiReply>> Routes = new Dictionary<string, Func<ApiRequest, ApiReply>>();

        /// <summary>
        /// Command answers for v1/packet/execute: cmd → (args, playerState) → resp. A command with no
        /// handler answers an empty resp. Handlers run under SyncRoot.
        /// </summary>
        public readonly Dictionary<string, Func<JObject, JObject, JObject>> Commands = new Dictionary<string, Func<JObject, JObject, JObject>>();

        private HttpListener api;
        private HttpListener content;

        public Server(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Route("GET", "/ping", r => ApiReply.Text("pong"));
            Route("GET", "/v1/config/patch", r => ApiReply.Json(ReadJson("config_patches.json") ?? new JObject()));
            Route("POST", "/v1/player/configpatch", r => { ReceivedConfigPatches.Add(r.Json ?? new JValue(r.Body)); return ApiReply.Json(new JObject()); });
            Route("POST", "/v1/check/log", r => { ReceivedLogs.Add(r.Json ?? new JValue(r.Body)); return ApiReply.Json(new JObject()); });
            Route("POST", "/v1/packet/execute", ExecutePackets);
            Route("POST", "/v1/player/login", Login);
            RegisterPulls();
            RegisterSettings();
            RegisterShop();
            RegisterBattle();
            RegisterHeroes();
            RegisterBossLair();
            RegisterCampaign();
            RegisterGuild();
            RegisterQuests();
            RegisterArena();
            RegisterOnboarding();
        }

        public void Route(string method, string path, Func<ApiRequest, ApiReply> handler)
        {
            lock (SyncRoot) Routes[method.ToUpperInvariant() + " " + path] = handler;
        }

        public void Start(int port, int contentPort = -1)
        {
            lock (SyncRoot)
            {
                PlayerState = ReadJson(PlayerFile) as JObject ?? new JObject();
            }
            api = Listen(port, out int p);
            Port = p;
            RunLoop(api, HandleApi);
            if (contentPort >= 0)
            {
                content = Listen(contentPort, out int cp);
                ContentPort = cp;
                RunLoop(content, HandleContent);
            }
        }

        public void Stop()
        {
            foreach (HttpListener l in new[] { api, content })
            {
                if (l == null) continue;
                try { l.Stop(); l.Close(); } catch (Exception) { }
            }
            api = content = null;
        }

        /// <summary>Lowercase hex HMAC-SHA256 of the UTF-8 text, as HTTPRequestManager.GetValidationHash.</summary>
        public string Sign(string text)
        {
            return Sign(text, ServerKey);
        }

        public static string Sign(string text, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            }
        }

        /// <summary>The current session's key: a new one at each login.</summary>
        public string SessionKey { get; private set; }

        public int SessionNumber { get; private set; }

        public string PlayerId
        {
            get { return (string)PlayerState["id"] ?? "player-1"; }
        }

        // ---- v1/player/login ----

        /// <summary>
        /// Form fields device_id and version: starts a session for the one player and hands out its
        /// data: {"player", "sessionKey", "sessionNumber", "playerData"}.
        /// </summary>
        private ApiReply Login(ApiRequest r)
        {
            if (string.IsNullOrEmpty(r.Form?["device_id"]))
                return ApiReply.Error(400, "expected device_id");
            SessionKey = Guid.NewGuid().ToString("N");
            SessionNumber++;
            AdvanceDailyLogin(PlayerState);
            return ApiReply.Json(new JObject
            {
                ["player"] = PlayerId,
                ["sessionKey"] = SessionKey,
                ["sessionNumber"] = SessionNumber,
                ["playerData"] = PlayerState,
            });
        }

        // ---- v1/packet/execute ----

        private ApiReply ExecutePackets(ApiRequest r)
        {
            JObject payload = r.Json as JObject;
            if (payload == null || !(payload["packets"] is JArray packets))
                return ApiReply.Error(400, "expected {player, sessionKey, packets}");
            if (SessionKey == null || (string)payload["sessionKey"] != SessionKey || (string)payload["player"] != PlayerId)
                return ApiReply.Error(401, "not logged in");

            var reply = new JObject();
            foreach (JToken token in packets)
            {
                if (!(token is JObject packet)) continue;
                ReceivedPackets.Add(packet);
                var results = new JArray();
                foreach (JToken c in packet["commands"] as JArray ?? new JArray())
                {
                    string cmd = (string)c["cmd"];
                    JObject args = c["args"] as JObject ?? new JObject();
                    JObject resp = null;
                    if (cmd != null && Commands.TryGetValue(cmd, out var handler))
                        resp = handler(args, PlayerState);
                    results.Add(new JObject { ["cmd"] = cmd, ["resp"] = resp ?? new JObject() });
                }
                reply[(string)packet["id"] ?? ""] = results;
            }
            return ApiReply.Json(reply);
        }

        // ---- listeners ----

        private static HttpListener Listen(int port, out int boundPort)
        {
            for (int attempt = 0; ; attempt++)
            {
                int p = port;
                if (p == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    p = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                try
                {
                    l.Start();
                    boundPort = p;
                    return l;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 20)
                {
                    l.Close();
                }
            }
        }

        private static void RunLoop(HttpListener listener, Action<HttpListenerContext> handle)
        {
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) { break; }
                    _ = Task.Run(() =>
                    {
                        try { handle(ctx); }
                        catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
                    });
                }
            });
        }

        private void HandleApi(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string body;
            using (var reader = new StreamReader(req.InputStream, new UTF8Encoding(false)))
                body = reader.ReadToEnd();

            var r = new ApiRequest
            {
                Method = req.HttpMethod.ToUpperInvariant(),
                Path = System.Text.RegularExpressions.Regex.Replace(req.Url.AbsolutePath, "//+", "/"),
                RawUrl = req.RawUrl,
                Query = req.QueryString,
                Body = body,
                Form = new NameValueCollection(),
            };
            if ((req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                r.Form = HttpUtility.ParseQueryString(body);
            else if (body.Length > 0)
            {
                try { r.Json = JToken.Parse(body); } catch (JsonException) { }
            }

            ApiReply reply;
            lock (SyncRoot)
            {
                RequestLog.Add(r.Method + " " + r.RawUrl);
                string signed = r.Method == "GET" ? r.RawUrl : body;
                if (req.Headers[HeaderName] != Sign(signed))
                    reply = ApiReply.Error(401, "bad or missing signature");
                else if (Routes.TryGetValue(r.Method + " " + r.Path, out var handler))
                {
                    try { reply = handler(r) ?? ApiReply.Json(new JObject()); }
                    catch (Exception e) { reply = ApiReply.Error(500, e.Message); }
                }
                else
                    reply = ApiReply.Error(404, "no such path: " + r.Path);
            }
            Write(ctx.Response, reply);
        }

        private void HandleContent(HttpListenerContext ctx)
        {
            string root = Path.Combine(DataDir, "content");
            string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            string full = Path.GetFullPath(Path.Combine(root, rel));
            bool inside = !rel.Contains("..") && full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            if (ctx.Request.HttpMethod != "GET" || !inside || !File.Exists(full))
            {
                Write(ctx.Response, ApiReply.Error(404, "not found"));
                return;
            }
            byte[] data = File.ReadAllBytes(full);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = full.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
            ctx.Response.Headers[HeaderName] = Sign(new UTF8Encoding(false).GetString(data));
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private void Write(HttpListenerResponse resp, ApiReply reply)
        {
            byte[] data = new UTF8Encoding(false).GetBytes(reply.Body ?? "");
            resp.StatusCode = reply.Status;
            resp.ContentType = reply.ContentType;
            resp.Headers[HeaderName] = Sign(reply.Body ?? "");
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
            resp.Close();
        }

        private JToken ReadJson(string name)
        {
            string file = Path.Combine(DataDir, name);
            return File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : null;
        }
    }
}

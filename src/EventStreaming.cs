/*
 * Captures errors, exceptions and assertions from Unity's log on any thread, keeps each distinct
 * message and stack trace pair once per run, and appends it as one JSON line to applog.log under
 * the persistent data path. Awake must run first: it hooks the log callback and creates the Logger
 * that the static methods use. A later call to Send reads the whole file back, deletes it, and
 * posts the entries as one JSON array with a signed request to the session's check/log endpoint,
 * ignoring the response.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System;
using BestHTTP;

public partial class EventStreaming : MonoBehaviour
{
    /// <summary>
    /// Cached in Awake and copied into every payload, as is platform.
    /// </summary>
    private static bool debugBuild;

    private static string platform;

    /// <summary>
    /// Null until Awake runs; Log and Send use it without a check.
    /// </summary>
    private static Logger logger;

    private partial class Logger
    {
        /// <summary>
        /// Serialises the append in Log against the read-and-delete in Send, so no line can be
        /// written between reading the file and deleting it.
        /// </summary>
        private object fileLock;

        private Action<List<Dictionary<string, object>>> SendAction;

        public string LogDirectory { get; private set; }
        public string LogFile { get; private set; }
        /// <summary>
        /// LogFile is plain concatenation, so directory must end with a separator; Awake passes one
        /// ending in '/'.
        /// </summary>
        public Logger(string directory, string file, Action<List<Dictionary<string, object>>> action)
        {
            fileLock = new object();
            LogDirectory = directory;
            LogFile = directory + file;
            SendAction = action;
        }

        /// <summary>
        /// A failed directory creation is only reported and the write is still attempted; a failed
        /// write is reported too, so neither failure reaches the caller.
        /// </summary>
        public void Log(Dictionary<string, object> payload)
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                    Directory.CreateDirectory(LogDirectory);
            }
            catch (Exception e)
            {
                // Debug.Log produces a Log-type message, which OnLogMessageReceived ignores, so
                // these reports don't loop back into the logger.
                Debug.Log("Failed to create log directory: " + e);
            }
            try
            {
                lock (fileLock)
                {
                    using (StreamWriter writer = new StreamWriter(LogFile, true))
                    {
                        writer.WriteLine(JsonConvert.SerializeObject(payload));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("Failed to write to log file: " + e);
            }
        }

        /// <summary>
        /// Returns early, leaving the file for a later call, when there is no file or no Session
        /// yet. If reading or deletion fails partway, the lines parsed before the failure are still
        /// sent.
        /// </summary>
        public void Send()
        {
            if (!File.Exists(LogFile))
                return;

            if (Session.Instance == null)
                return;

            var logs = new List<Dictionary<string, object>>();

            try
            {
                lock(fileLock)
                {
                    using (StreamReader reader = new StreamReader(LogFile))
                    {
                        string text = null;
                        while ((text = reader.ReadLine()) != null)
                            logs.Add(JsonConvert.DeserializeObject<Dictionary<string, object>>(text));
                    }
                    File.Delete(LogFile);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Failed to read or delete log file: " + e);
            }

            if (logs.Count > 0)
                SendAction(logs);
        }
    }

    /// <summary>
    /// Posts the batch as a UTF-8 JSON array to the session URI for v1/check/log; the callback does
    /// nothing, so a failed post loses the batch because Send has already deleted the file.
    /// </summary>
    private static void Request_OnSend(List<Dictionary<string, object>> payload)
    {
        var request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/check/log")), HTTPMethods.Post, OnRequestFinished);

        request.RawData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
        request.AddHeader("Content-Type", "application/json");

        HTTPRequestManager.SignRequest(request);

        request.Send();
    }

    private static void OnRequestFinished(HTTPRequest request, HTTPResponse response)
    {
    }

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
        debugBuild = Debug.isDebugBuild;
        platform = Application.platform.ToString();
        // The threaded event can fire from any thread, which is why Log locks the logged table.
        Application.logMessageReceivedThreaded += OnLogMessageReceived;
        string logDir =  Application.persistentDataPath + "/logs/"; 
        string logFile = "applog.log";
        logger = new Logger(logDir, logFile, payload => Request_OnSend(payload));
    }

    /// <summary>
    /// Message hash to the set of stack trace hashes already written; held only in memory, so each
    /// pair is written once per run.
    /// </summary>
    static Dictionary<string, HashSet<string>> logged = new Dictionary<string, HashSet<string>>();

    private static void OnLogMessageReceived(string message, string stack_trace, LogType type)
    {
        if (type == LogType.Exception)
            Log("exception", message, stack_trace);
        else if (type == LogType.Error)
            Log("error", message, stack_trace);
        else if (type == LogType.Assert)
            Log("assert", message, stack_trace);
    }

    /// <summary>
    /// This runs on several threads, so the check-then-add on logged is done under its lock.
    /// </summary>
    private static void Log(string type, string message, string stack_trace)
    {
        // The same message with a different stack trace is written again, e.g. one error raised
        // from two call sites gives one key holding two trace hashes and two log lines.
        string messageHash = HTTPRequestManager.GetValidationHash(message);
        string stackTraceHash = HTTPRequestManager.GetValidationHash(stack_trace);

        bool isNew = false;
        lock (logged)
        {
            if(!logged.ContainsKey(messageHash))
            {
                logged[messageHash] = new HashSet<string>();
            }

            if(!logged[messageHash].Contains(stackTraceHash))
            {
                logged[messageHash].Add(stackTraceHash);
                isNew = true;
            }
        }

        // The payload is built outside the lock, since only the dedupe check needs it and Logger
        // serialises the file write itself.
        if(isNew)
        {
            var payload = new Dictionary<string, object>();
            payload["message"] = message;
            payload["type"] = type.ToString();
            payload["stack_trace"] = stack_trace;
            payload["message_hash"] = messageHash;
            payload["stack_trace_hash"] = stackTraceHash;
            if (Session.Instance != null && Session.Instance.DeviceId != null)
                payload["device_id"] = Session.Instance.DeviceId;
            if (Session.Instance != null && Session.Instance.PlayerId != null)
                payload["player_id"] = Session.Instance.PlayerId;
            payload["version"] = Session.version;
            payload["platform"] = platform;
            payload["debug"] = debugBuild;
            // Milliseconds since the Unix epoch in UTC, truncated to a whole number.
            payload["timestamp"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;

            logger.Log(payload);
        }
    }
	
	/// <summary>
	/// Relies on Awake having created the logger.
	/// </summary>
	public static void Send()
	{
        logger.Send();
	}
}

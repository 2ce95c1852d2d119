/*
 * Runs a polling guild chat over HTTP. JoinGuildChat fetches the latest messages. Its callback
 * rebuilds the chat UI, records the newest message id in lastMsgId and starts the pull timer.
 * After that, each Update call counts down secondsToNextPull and, at zero, asks the server for the
 * newest messages again, while PublishMessage sends one message. Every HTTP callback only logs the
 * raw text and queues its work through QueueEvent, and Update runs that work, so message handling
 * and UI changes happen on whatever thread calls Update; lastMsgId, shared by all three callbacks,
 * decides which polled messages count as new.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

using SendBirdChatMessage = Chat.MessageBase;
using BestHTTP;
using System;

public class ChatWebGL {

    /// <summary>
    /// Handles a poll response, a JSON array of messages in which the last element is taken as the
    /// newest. A null response changes nothing, lastMsgId included.
    /// </summary>
    static OnRequestFinishedDelegate OnHttpRequestResponseGetMessages = (request, response) =>
    {
        if (response != null)
        {
            APPDebug.Log(APPDebug.Category.General, response.DataAsText);

            QueueEvent(() => {

                List<Message> messages = JsonConvert.DeserializeObject<List<Message>>(response.DataAsText);

                // Until the first message whose data is "pull" has been handled, every message is
                // delivered, even an empty one or "[]", and keeps its "pull" tag. After it, later
                // "pull" messages are relabelled "info" and empty or "[]" ones are skipped.
                bool include_messages_from_first_pull_to_last = true;
                // A poll only hands messages on when the newest one is newer than lastMsgId. If no
                // message of the returned window is at or before lastMsgId, for example after more
                // than limit messages arrived, the whole window is delivered and lastMsgId advances.
                if (messages != null && messages.Count > 0 && messages[messages.Count - 1].message_id > lastMsgId)                    // New messages since my last message
                {
                    APPDebug.Log(APPDebug.Category.Chat, "[Chat] New messages");
                    int i_last_read = messages.FindLastIndex(x => x.message_id <= lastMsgId);
                    // -1 when no message of this window is at or before lastMsgId; the loop then
                    // starts at index 0.
                    if(i_last_read >= -1)
                    {
                        for (int i = i_last_read + 1; i < messages.Count; i++)
                        {
                            Message m = messages[i];

                            // Without a GuildController the messages are dropped, yet lastMsgId
                            // still advances past them below.
                            if (Singleton<GuildController>.Instance)
                            {
                                if (m.data == "pull" && !include_messages_from_first_pull_to_last)
                                {
                                    m.data = "info";
                                }

                                if ((m.message != string.Empty && m.message != "[]") || include_messages_from_first_pull_to_last)
                                {
                                    APPDebug.Log(APPDebug.Category.Chat, "[Chat] " + m.message);
                                    Singleton<GuildController>.Instance.OnMessageReceived(m);
                                }

                                // This is set after the relabel check above, so the first "pull"
                                // message itself keeps its tag and is delivered.
                                if (m.data == "pull")
                                {
                                    include_messages_from_first_pull_to_last = false;
                                }
                            }
                        }
                        // This advances after each delivered batch, so the next poll starts
                        // after the last message seen here. With 10 messages and lastMsgId at
                        // index 6, indices 7 to 9 are delivered and lastMsgId becomes the id at
                        // index 9.
                        lastMsgId = messages[messages.Count - 1].message_id;
                    }
                }
            });

        }
    };


    /// <summary>
    /// A send response is a single message. Delivering it here shows the sent message without
    /// waiting for a poll, and setting lastMsgId to its id keeps a later poll from delivering it,
    /// or anything at or before that id, again.
    /// </summary>
    static OnRequestFinishedDelegate OnHttpRequestResponseSendMessage = (request, response) =>
    {
        if (response != null)
        {
            APPDebug.Log(APPDebug.Category.General, response.DataAsText);

            QueueEvent(() => {

                Message m = JsonConvert.DeserializeObject<Message>(response.DataAsText);
                if (m != null)
                {
                    if (m.message != string.Empty && m.message != "[]")
                    {
                        APPDebug.Log(APPDebug.Category.Chat, "[Chat] " + m.message);
                        Singleton<GuildController>.Instance.OnMessageReceived(m);
                    }
                    lastMsgId = m.message_id;
                }
            });

        }
    };

    /// <summary>
    /// Replaces the chat view: the chat items are rebuilt and history items hidden before any
    /// message is delivered, then the history is shown and scrolled to the bottom. Here every
    /// "pull" tag becomes "info" and empty or "[]" messages are skipped.
    /// </summary>
    static OnRequestFinishedDelegate OnHttpRequestResponseJoinChat = (request, response) =>
    {

        if (response != null)
        {
            APPDebug.Log(APPDebug.Category.General, response.DataAsText);

            QueueEvent(() => {

                if (Singleton<GuildController>.Instance != null)
                {
                    Singleton<GuildController>.Instance.RebuildChatItems();
                }
                Singleton<GuildUI>.Instance.guildInfo.ActivateChatHistoryItems(false);
                List<Message> messages = JsonConvert.DeserializeObject<List<Message>>(response.DataAsText);
                for (int i = 0; i < messages.Count; i++)
                {
                    Message m = messages[i];

                    if (Singleton<GuildController>.Instance)
                    {
                        if (m.data == "pull")
                        {
                            m.data = "info";
                        }

                        if (m.message != string.Empty && m.message != "[]")
                        {
                            APPDebug.Log(APPDebug.Category.Chat, "[Chat] " + m.message);
                            Singleton<GuildController>.Instance.OnMessageReceived(m);
                        }
                    }

                }
                // An empty history resets lastMsgId to 0, so the first poll delivers whatever it
                // returns with a positive newest id.
                lastMsgId = messages.Count > 0 ? messages[messages.Count - 1].message_id : 0;

                if (Singleton<GuildUI>.Instance 
                    && Singleton<GuildUI>.Instance.guildInfo
                    && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
                {
                    Singleton<GuildUI>.Instance.guildInfo.RebuildChatHistory();
                }
                Singleton<GuildUI>.Instance.guildInfo.ActivateChatHistoryItems(true);
                Singleton<GuildUI>.Instance.guildInfo.JumpToBottomOfChat();

                // Polling starts only now, once the history is in place, and the first pull comes
                // a full interval after joining.
                joinedChat = true;
                secondsToNextPull = pullIntervalSeconds;
            });

        }
    };

    /// <summary>
    /// queuedEvents is filled by HTTP callbacks under queueLock; executingEvents is touched only
    /// inside Update.
    /// </summary>
    static object queueLock = new object();
    static List<Action> queuedEvents = new List<Action>();
    static List<Action> executingEvents = new List<Action>();

    static bool joinedChat = false;
    static string guildId = string.Empty;
    /// <summary>
    /// Id of the newest message handled; poll responses deliver only messages after it.
    /// </summary>
    static long lastMsgId = 0;
    /// <summary>
    /// Countdown in seconds, reduced by frame time while joined and reset to pullIntervalSeconds on
    /// join and after each pull request.
    /// </summary>
    static float secondsToNextPull = 0f;
    static float pullIntervalSeconds = 10f;

    static void QueueEvent(Action action)
    {
        lock (queueLock)
        {
            queuedEvents.Add(action);
        }
    }

    /// <summary>
    /// Meant to be called regularly, once per frame, since it counts time with Time.deltaTime.
    /// </summary>
    public static void Update()
    {
        // Queued actions are moved out under the lock and run after it is released, so callbacks
        // can keep queueing while they run. Anything queued during this run waits for the next
        // Update, and order is first in, first out.
        lock (queueLock)
        {
            while (queuedEvents.Count > 0)
            {
                Action x = queuedEvents[0];
                executingEvents.Add(x);
                queuedEvents.RemoveAt(0);
            }
        }

        while (executingEvents.Count > 0)
        {
            var a = executingEvents[0];
            executingEvents.RemoveAt(0);
            a();
        }
        // Before joining, or after LeaveGuildChat, the timer stays frozen and no polls go out.
        if (joinedChat)
        {
            DecrementSecondsToNextPull(UnityEngine.Time.deltaTime);
        }
    }

    /// <summary>
    /// Sends at most one pull per interval; at 60 frames a second, about 0.0167 s each, roughly 600
    /// calls pass between requests. The timer resets when the request is sent, not when its answer
    /// arrives.
    /// </summary>
    private static void DecrementSecondsToNextPull(float seconds)
    {
        secondsToNextPull -= seconds;
        if (secondsToNextPull <= 0)
        {
            // Uses the same window size as JoinGuildChat and falls back to 100 when no
            // GuildController exists.
            int max_messages_to_be_pulled = 100;

            if (Singleton<GuildController>.Instance)
            {
                max_messages_to_be_pulled = Singleton<GuildController>.Instance.maxMessagesToShow;
            }

            string endWithMethod = string.Format("v1/guild/getmessagesguild?player={0}&sessionKey={1}&guildId={2}&limit={3}",
                Singleton<Session>.Instance.PlayerId,
                Singleton<Session>.Instance.SessionKey,
                guildId,
                max_messages_to_be_pulled);

            HTTPRequest http_request = new HTTPRequest(new System.Uri(
                Singleton<Session>.Instance.GetUri(endWithMethod)), HTTPMethods.Get, OnHttpRequestResponseGetMessages);
            Singleton<HTTPRequestManager>.Instance.AddRequest(http_request, true);

            secondsToNextPull = pullIntervalSeconds;
        }
    }

    /// <summary>
    /// Newtonsoft fills the public fields from JSON keys of the same names. The message and data
    /// fields read above are inherited from the base class, and the overrides expose timestamp, id
    /// and nickname through the base API.
    /// </summary>
    public class Message : SendBirdChatMessage
    {
        public string nickname = string.Empty;
        public long timestamp = 0;
        public string id = string.Empty;
        public long message_id = 0;
        public override long getTimestamp()
        {
            return this.timestamp;
        }

        public override string getUserId()
        {
            return this.id;
        }

        public override string getUserName()
        {
            return this.nickname;
        }
    }

    /// <summary>
    /// Sends one message as a GET query. Message text and data are escaped, with null treated as
    /// empty, and the answer arrives through OnHttpRequestResponseSendMessage.
    /// </summary>
    public static void PublishMessage(string s, string data = "")
    {
        string endWithMethod = string.Format("v1/guild/sendmessageguild?player={0}&sessionKey={1}&guildId={2}&message={3}&data={4}",
                Singleton<Session>.Instance.PlayerId,
                Singleton<Session>.Instance.SessionKey,
                guildId,
                Uri.EscapeDataString(s ?? string.Empty),
                Uri.EscapeDataString(data ?? string.Empty));

        HTTPRequest http_request = new HTTPRequest(new System.Uri(
            Singleton<Session>.Instance.GetUri(endWithMethod)), HTTPMethods.Get, OnHttpRequestResponseSendMessage);
        Singleton<HTTPRequestManager>.Instance.AddRequest(http_request, true);
    }

    private static void PublishMessageWithData(string message, string data)
    {
        PublishMessage(message, data);
    }

    /// <summary>
    /// An empty list is sent as "[]", and a list holding a and b becomes ["a","b"] before escaping.
    /// On receipt, "[]" messages are skipped except in a poll window before its first "pull"
    /// message.
    /// </summary>
    public static void PublishMessageWithData(List<string> message_data, string data)
    {
        if (message_data.Count == 0)
        {
            PublishMessageWithData("[]", data);
        }
        else
        {
            string s = JsonConvert.SerializeObject(message_data);
            PublishMessageWithData(s, data);
        }
    }

    /// <summary>
    /// guildId is stored first because this request and every later poll and send read it.
    /// lastMsgId and the pull timer are set only when the answer arrives.
    /// </summary>
    public static void JoinGuildChat(string guild_id)
    {
        guildId = guild_id;
        int max_messages_to_be_pulled = 100;

        if (Singleton<GuildController>.Instance)
        {
            max_messages_to_be_pulled = Singleton<GuildController>.Instance.maxMessagesToShow;
        }

        string endWithMethod = string.Format("v1/guild/getmessagesguild?player={0}&sessionKey={1}&guildId={2}&limit={3}",
            Singleton<Session>.Instance.PlayerId,
            Singleton<Session>.Instance.SessionKey,
            guildId,
            max_messages_to_be_pulled);

        HTTPRequest http_request = new HTTPRequest(new System.Uri(
            Singleton<Session>.Instance.GetUri(endWithMethod)), HTTPMethods.Get, OnHttpRequestResponseJoinChat);
        Singleton<HTTPRequestManager>.Instance.AddRequest(http_request, true);
    }

    /// <summary>
    /// Stops polling and clears the guild. lastMsgId and queued actions are left as they are, and a
    /// later JoinGuildChat resets lastMsgId from its own answer.
    /// </summary>
    public static void LeaveGuildChat()
    {
        guildId = string.Empty;
        joinedChat = false;
    }
}

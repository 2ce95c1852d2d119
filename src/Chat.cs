using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's guild chat. Messages travel through ChatWebGL, which polls the game server
/// (v1/guild/getmessagesguild) and posts to it (v1/guild/sendmessageguild); a hidden pump object
/// drives its queue and poll timer every frame while a guild chat is joined.
/// </summary>
public static class Chat
{
    /// <summary>
    /// A chat message as the game reads it. data is "" for plain text typed by a player, or
    /// "pull"/"info" for a system message whose text is a JSON list: a localisation key and its
    /// arguments ("pull" also tells receivers to refetch the guild).
    /// </summary>
    public abstract class Message
    {
        public string message = string.Empty;
        public string data = string.Empty;

        // Milliseconds
        public long timestamp { get { return getTimestamp(); } }
        public string playerId { get { return getUserId(); } }
        public string playerName { get { return getUserName(); } }

        public abstract long getTimestamp();
        public abstract string getUserId();
        public abstract string getUserName();
    }

    /// <summary>
    /// Base of the messages a chat transport delivers.
    /// </summary>
    public abstract class MessageBase : Message
    {
    }

    private class ChatPump : MonoBehaviour
    {
        private void Update()
        {
            ChatWebGL.Update();
        }
    }

    private static ChatPump pump;

    private static void EnsurePump()
    {
        if (pump == null)
        {
            GameObject go = new GameObject("Chat");
            Object.DontDestroyOnLoad(go);
            pump = go.AddComponent<ChatPump>();
        }
    }

    public static void JoinGuildChat(string guild_id)
    {
        EnsurePump();
        ChatWebGL.JoinGuildChat(guild_id);
    }

    public static void LeaveGuildChat()
    {
        ChatWebGL.LeaveGuildChat();
    }

    /// <summary>
    /// Posts text typed by the player.
    /// </summary>
    public static void PublishMessage(string text)
    {
        EnsurePump();
        ChatWebGL.PublishMessage(text);
    }

    /// <summary>
    /// Posts a system message: message_data is a localisation key followed by its arguments (an
    /// empty list only signals), data is "pull" or "info".
    /// </summary>
    public static void PublishMessageWithData(List<string> message_data, string data)
    {
        EnsurePump();
        ChatWebGL.PublishMessageWithData(message_data, data);
    }

    public static void OnApplicationQuit()
    {
        ChatWebGL.LeaveGuildChat();
    }
}

using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A message typed by a guild member: the sender's name, the text and its age.
/// </summary>
public class GuildChatElement : GuildChatBase
{
    public Text playerName;

    public string PlayerName
    {
        set { playerName.text = value; }
    }

    public GuildController.ChatItemMessage Message
    {
        set
        {
            chatMessage = value;
            message.text = value.Message.message;

            // Server time is in seconds and the timestamp in milliseconds.
            lifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - chatMessage.TimeStamp);
            UpdateTimeStamp();
        }
    }

    protected override long GetTimeStamp()
    {
        return (chatMessage != null) ? chatMessage.TimeStamp : 0;
    }
}

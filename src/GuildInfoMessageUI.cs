/*
 * Shows a guild information chat line along with how long ago it was sent. Setting Message stores
 * the chat item, builds the text, and computes the age from the shop's server time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

public class GuildInfoMessageUI : GuildChatBase
{
    public GuildController.ChatItemMessage Message
    {
        set
        {
            chatMessage = value;
            String messageStr = String.Empty;
            // If data is empty, message is shown as it is. Otherwise message is read as a JSON
            // string list: the first item is a localisation key and up to three more items fill
            // its placeholders. For example, ["KEY","a","b"] becomes the localised KEY formatted
            // with a and b. A list of any other length leaves the text empty, and a parse failure
            // shows the raw message.
            if (value.Message.data == String.Empty)
            {
                    messageStr = value.Message.message;
            }
            else
            {
                try
                {
                    List<String> objs = JsonConvert.DeserializeObject<List<String>>(value.Message.message);
                    if (objs.Count == 1)
                    {
                        messageStr = (objs[0].Localise());
                    }
                    else if (objs.Count == 2)
                    {
                        messageStr = string.Format(objs[0].Localise(), objs[1]);
                    }
                    else if (objs.Count == 3)
                    {
                        messageStr = string.Format(objs[0].Localise(), objs[1], objs[2]);
                    }
                    else if (objs.Count == 4)
                    {
                        messageStr = string.Format(objs[0].Localise(), objs[1], objs[2], objs[3]);
                    }
                }
                catch(Exception)
                {
                    messageStr = value.Message.message;
                }
            }
            message.text = messageStr;

            // The server time is in seconds and TimeStamp in milliseconds. For example, a server
            // time of 1000 s and a timestamp of 999500 ms give an age of 500 ms.
            lifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - chatMessage.TimeStamp);
            UpdateTimeStamp();
        }
    }

    protected override long GetTimeStamp()
    {
        // Returns 0 until a message has been set.
        return (chatMessage != null) ? chatMessage.TimeStamp : 0;
    }
}

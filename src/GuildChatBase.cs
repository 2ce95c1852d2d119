using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the guild chat history: its text and how long ago it was posted ("5 min", "2 h",
/// "3 d"), kept current while the row is shown.
/// </summary>
public abstract class GuildChatBase : MonoBehaviour
{
    public Text message;
    public Text timeStamp;

    protected GuildController.ChatItemBase chatMessage;
    // Age of the item when the label was last written
    protected TimeSpan lifeTime;

    private float secondsToNextTimeStampUpdate;

    /// <summary>
    /// When the item was posted, in milliseconds on the server's clock; 0 when unknown.
    /// </summary>
    protected abstract long GetTimeStamp();

    /// <summary>
    /// Writes lifeTime to the label with whole minutes under an hour, whole hours under a day,
    /// then whole days.
    /// </summary>
    protected void UpdateTimeStamp()
    {
        if (timeStamp == null)
        {
            return;
        }

        if (lifeTime.TotalHours < 1)
        {
            timeStamp.text = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), Mathf.Max(0, (int)Math.Floor(lifeTime.TotalMinutes)));
        }
        else if (lifeTime.TotalDays < 1)
        {
            timeStamp.text = string.Format("GUILD_TIMESTAMP_HOURS".Localise(), (int)Math.Floor(lifeTime.TotalHours));
        }
        else
        {
            timeStamp.text = string.Format("GUILD_TIMESTAMP_DAYS".Localise(), (int)Math.Floor(lifeTime.TotalDays));
        }
    }

    protected virtual void Update()
    {
        // The label only changes by the minute, so it is recomputed once a second.
        secondsToNextTimeStampUpdate -= Time.deltaTime;
        if (secondsToNextTimeStampUpdate > 0f)
        {
            return;
        }
        secondsToNextTimeStampUpdate = 1f;

        long posted = GetTimeStamp();
        if (posted > 0 && Singleton<Shop>.Instance != null)
        {
            lifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - posted);
            UpdateTimeStamp();
        }
    }
}

/*
 * Describes a configurable resource that is available only inside an optional start and end
 * window. The dates are serialized as milliseconds since 1970 and rebuilt as DateTime values after
 * deserialization or LoadConfig. IsAvailable and GetSecondsToEndDate compare the window against a
 * server time given in seconds. Subclasses supply ApplyConfigPatches, which Awake calls.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

// a resource that becomes available in certain time window
public abstract partial class TimedResource : MonoBehaviour, IConfigResource, ISerializationCallbackReceiver
{
    [SerializeField]
    private ConfigId configId;

    public bool hasStartDate;

    public bool hasEndDate;

    // Milliseconds since 1970-01-01, kept in step with startDate and endDate.
    [SerializeField]
    private double start;

    [SerializeField]
    private double end;

    [NonSerialized]
    public DateTime startDate;

    [NonSerialized]
    public DateTime endDate;

    public abstract void ApplyConfigPatches();

    private bool HasStartDate()
    {
        return hasStartDate;
    }

    private bool HasEndDate()
    {
        return hasEndDate;
    }

    public void OnBeforeSerialize()
    {
        // A startDate one day after the epoch stores 86,400,000.
        var epoch = new DateTime(1970, 1, 1);
        var timeFromEpoch = startDate - epoch;
        start = timeFromEpoch.TotalMilliseconds;
        timeFromEpoch = endDate - epoch;
        end = timeFromEpoch.TotalMilliseconds;
    }

    public void OnAfterDeserialize()
    {
        var epoch = new DateTime(1970, 1, 1);
        var timeFromEpoch = TimeSpan.FromMilliseconds(start);
        startDate = epoch + timeFromEpoch;
        timeFromEpoch = TimeSpan.FromMilliseconds(end);
        endDate = epoch + timeFromEpoch;
    }

    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new TimedResourceConfig();
        }

        var timedResourceConfig = o as TimedResourceConfig;
        // The cast drops any fractional milliseconds.
        timedResourceConfig.start = (long) start;
        timedResourceConfig.end = (long) end;
    }

    public virtual void LoadConfig(object o)
    {
        var config = o as TimedResourceConfig;
        start = config.start;
        end = config.end;
        // Rebuilds startDate and endDate from the loaded milliseconds, so the two views stay in
        // step.
        OnAfterDeserialize();
    }

    public string Id
    {
        // Null when no ConfigId has been assigned.
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    protected virtual void Reset()
    {
        ResetId();
    }

    protected virtual void Awake()
    {
        ApplyConfigPatches();
    }

    public bool IsAvailable(long server_seconds)
    {
        var epoch = new DateTime(1970, 1, 1);
        // Server seconds are scaled to milliseconds, so 1000 seconds is 1,000,000 ms after the
        // epoch.
        var timeFromEpoch = TimeSpan.FromMilliseconds(server_seconds * 1000);
        var time = epoch + timeFromEpoch;
        // start date is optional
        if (hasStartDate && time < startDate)
        {
            return false;
        }

        // end date is optional
        if (hasEndDate && time > endDate)
        {
            return false;
        }

        return true;
    }

    public int GetSecondsToEndDate(long server_seconds)
    {
        if (hasEndDate)
        {
            // With end at 5,000,000 ms and server time 1000 s, this gives (5,000,000 - 1,000,000)
            // / 1000 = 4000. The result goes negative after the end date and returns 0 when there
            // is no end date.
            return (int) ((end - server_seconds * 1000) / 1000);
        }

        return 0;
    }

    protected class TimedResourceConfig : ConfigBase
    {
        public long start;
        public long end;
    }
}

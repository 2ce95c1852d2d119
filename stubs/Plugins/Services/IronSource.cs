// Stand-in for the IronSource SDK, the ads service, which is not rebuilt: no rewarded video is
// available and showing one does nothing, unless a test's own call makes one available
// (IronSource.MakeVideoAvailable); that video opens when shown and, when the test's own call ends it
// (IronSource.FinishVideo), is reported watched for its placement and closes. No network.
using System;

public class IronSource
{
    public static IronSourceIAgent Agent { get; } = new NoAds();

    static bool available;
    static string playing;

    /// <summary>A test's own video: one rewarded video becomes available.</summary>
    public static void MakeVideoAvailable()
    {
        available = true;
        IronSourceEvents.AvailabilityChanged(true);
    }

    /// <summary>The video being shown is watched to its end: it ends, is rewarded and closes.</summary>
    public static void FinishVideo()
    {
        string placement = playing;
        playing = null;
        IronSourceEvents.Watched(new IronSourcePlacement(placement));
    }

    sealed class NoAds : IronSourceIAgent
    {
        public bool isRewardedVideoAvailable()
        {
            return available;
        }

        public void showRewardedVideo(string placementName)
        {
            if (!available)
            {
                return;
            }
            available = false;
            playing = placementName;
            IronSourceEvents.AvailabilityChanged(false);
            IronSourceEvents.Opened();
        }
    }
}

public interface IronSourceIAgent
{
    bool isRewardedVideoAvailable();

    void showRewardedVideo(string placementName);
}

#pragma warning disable CS0067 // a video never fails to show
public static class IronSourceEvents
{
    public static event Action onRewardedVideoAdOpenedEvent;
    public static event Action onRewardedVideoAdClosedEvent;
    public static event Action<bool> onRewardedVideoAvailabilityChangedEvent;
    public static event Action onRewardedVideoAdStartedEvent;
    public static event Action onRewardedVideoAdEndedEvent;
    public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
    public static event Action<IronSourceError> onRewardedVideoAdShowFailedEvent;

    internal static void AvailabilityChanged(bool available)
    {
        Raise(onRewardedVideoAvailabilityChangedEvent, available);
    }

    internal static void Opened()
    {
        Raise(onRewardedVideoAdOpenedEvent);
        Raise(onRewardedVideoAdStartedEvent);
    }

    internal static void Watched(IronSourcePlacement placement)
    {
        Raise(onRewardedVideoAdEndedEvent);
        Raise(onRewardedVideoAdRewardedEvent, placement);
        Raise(onRewardedVideoAdClosedEvent);
    }

    // A handler of a game object destroyed with an earlier run of the game (a host runs several in
    // one process) is not called.
    static void Raise(Action e)
    {
        foreach (Action a in Live(e))
            a();
    }

    static void Raise<T>(Action<T> e, T value)
    {
        foreach (Action<T> a in Live(e))
            a(value);
    }

    static System.Collections.Generic.IEnumerable<D> Live<D>(D e) where D : Delegate
    {
        foreach (Delegate d in e?.GetInvocationList() ?? new Delegate[0])
        {
            if (!(d.Target is UnityEngine.Object o) || o != null)
                yield return (D)d;
        }
    }
}
#pragma warning restore CS0067

public class IronSourceError
{
}

/// <summary>The placement a rewarded video was watched from.</summary>
public class IronSourcePlacement
{
    readonly string placementName;

    internal IronSourcePlacement(string placementName)
    {
        this.placementName = placementName;
    }

    public string getPlacementName()
    {
        return placementName;
    }
}

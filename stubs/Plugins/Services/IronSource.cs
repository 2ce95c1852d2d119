// Stand-in for the IronSource SDK, the ads service, which is not rebuilt: no rewarded video is ever
// available, showing one does nothing, and its events are never raised. No network.
using System;

public class IronSource
{
    public static IronSourceIAgent Agent { get; } = new NoAds();

    sealed class NoAds : IronSourceIAgent
    {
        public bool isRewardedVideoAvailable()
        {
            return false;
        }

        public void showRewardedVideo(string placementName)
        {
        }
    }
}

public interface IronSourceIAgent
{
    bool isRewardedVideoAvailable();

    void showRewardedVideo(string placementName);
}

#pragma warning disable CS0067 // the events are never raised: no ad is ever shown
public static class IronSourceEvents
{
    public static event Action onRewardedVideoAdOpenedEvent;
    public static event Action onRewardedVideoAdClosedEvent;
    public static event Action<bool> onRewardedVideoAvailabilityChangedEvent;
    public static event Action onRewardedVideoAdStartedEvent;
    public static event Action onRewardedVideoAdEndedEvent;
    public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
    public static event Action<IronSourceError> onRewardedVideoAdShowFailedEvent;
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

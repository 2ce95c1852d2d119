using UnityEngine;

public class Advertising : MonoBehaviour
{
    float Volume { get; set; }

    public bool IsAvailable()
    {
        return IronSource.Agent.isRewardedVideoAvailable();
    }

    public void ShowRewardedVideo(string placement)
    {
        IronSource.Agent.showRewardedVideo(placement);
    }

    void OnRewardedVideoAdRewarded(string placement)
    {
        // The reward is routed only by placement name: "campaign" goes to the front end, and
        // "bounties" goes to the bounty manager. Any other name, or a missing singleton, grants
        // nothing.
        if (Singleton<FrontEnd>.Instance != null && placement == "campaign")
        {
            Singleton<FrontEnd>.Instance.dungeonsUI.OnIncentivisedVideoWatched();
        }
        else if (Singleton<BountyManager>.Instance != null && placement == "bounties")
        {
            Singleton<BountyManager>.Instance.OnIncentivisedVideoWatched();
        }
    }

    /// <summary>
    /// Ad event handlers
    /// </summary>

    private void Start()
    {
        // These subscriptions are removed in OnDestroy, so the SDK's static events do not keep a
        // reference to this component after it is destroyed.
        IronSourceEvents.onRewardedVideoAdOpenedEvent += RewardedVideoAdOpenedEvent;
        IronSourceEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;
        IronSourceEvents.onRewardedVideoAvailabilityChangedEvent += RewardedVideoAvailabilityChangedEvent;
        IronSourceEvents.onRewardedVideoAdStartedEvent += RewardedVideoAdStartedEvent;
        IronSourceEvents.onRewardedVideoAdEndedEvent += RewardedVideoAdEndedEvent;
        IronSourceEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
        IronSourceEvents.onRewardedVideoAdShowFailedEvent += RewardedVideoAdShowFailedEvent;
    }

    private void OnDestroy()
    {
        IronSourceEvents.onRewardedVideoAdOpenedEvent -= RewardedVideoAdOpenedEvent;
        IronSourceEvents.onRewardedVideoAdClosedEvent -= RewardedVideoAdClosedEvent;
        IronSourceEvents.onRewardedVideoAvailabilityChangedEvent -= RewardedVideoAvailabilityChangedEvent;
        IronSourceEvents.onRewardedVideoAdStartedEvent -= RewardedVideoAdStartedEvent;
        IronSourceEvents.onRewardedVideoAdEndedEvent -= RewardedVideoAdEndedEvent;
        IronSourceEvents.onRewardedVideoAdRewardedEvent -= RewardedVideoAdRewardedEvent;
        IronSourceEvents.onRewardedVideoAdShowFailedEvent -= RewardedVideoAdShowFailedEvent;
    }

    /************* RewardedVideo WATCHED Events ***********/

    void RewardedVideoAdOpenedEvent()
    {
        // Saves the player's volume so the close handler can restore it. A second open before a
        // close would overwrite it with 0, and the game would then stay muted.
        Volume = Singleton<Session>.Instance.Player.MasterVolume;
        Singleton<Session>.Instance.Player.MasterVolume = 0;
    }

    void RewardedVideoAdClosedEvent()
    {
        // Restores the volume saved on open. Volume starts at 0, so a close with no earlier open
        // mutes the game.
        Singleton<Session>.Instance.Player.MasterVolume = Volume;
    }

    void RewardedVideoAvailabilityChangedEvent(bool available)
    {
    }

    // Invoked when the video ad starts playing. 

    void RewardedVideoAdStartedEvent()
    {

    }

    // Invoked when the video ad finishes plating. 

    void RewardedVideoAdEndedEvent()
    {

    }

    // Invoked when the user completed the video and should be rewarded.
    // @param placement - the Placement the user completed a video from.

    void RewardedVideoAdRewardedEvent(IronSourcePlacement placement)
    {
        // The placement name is what decides who receives the reward.
        OnRewardedVideoAdRewarded(placement.getPlacementName());
    }

    // Invoked when the Rewarded Video failed to show
    // @param error - contains information about the failure.

    void RewardedVideoAdShowFailedEvent(IronSourceError error)
    {
    }
}

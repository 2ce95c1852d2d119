/*
 * Keeps the player's gem subscription state. Initialise loads it from a server dictionary,
 * OnBuySubscription sets it locally, and DoCollect clears the collect flag once a
 * collect_subscription command is validated. Start registers two countdowns with a
 * RealtimeManager. A local notification scheduled for the next collection is removed when either
 * countdown reaches zero. ShowSubscriptionIfNeeded opens the collection UI only when a front end
 * exists, a subscription is set and collection is pending.
 */
using System;
using System.Collections.Generic;
using Facebook.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Manages the current subscription, its collection and the remaining times.
/// </summary>
public partial class SubscriptionsManager : Singleton<SubscriptionsManager>
{
    /// <summary>The player's active subscription, or null.</summary>
    public GemSubscriptionOffer Subscription { get; private set; }

    /// <summary>Whether the subscription's gems can be collected now.</summary>
    public bool Collect { get; private set; }

    public long SecondsToSubscriptionEnd { get; private set; }

    public long SecondsToNextCollection { get; private set; }

    public void Initialise(Dictionary<string, object> values)
    {
        // All four keys must be present. An unboxing cast does not convert, so each value must be
        // boxed exactly as string, bool or long. A null subscription id leaves Subscription null.
        var subscriptionId = (string) values["subscription"];
        Subscription = subscriptionId != null
            ? Singleton<ConfigResourceManager>.Instance.GetResource<GemSubscriptionOffer>(subscriptionId)
            : null;
        Collect = (bool) values["collect"];
        SecondsToSubscriptionEnd = (long) values["secondsToSubscriptionEnd"];
        SecondsToNextCollection = (long) values["secondsToNextCollection"];

        if (Subscription != null)
        {
            // Scheduled from the local clock, so a SecondsToNextCollection of 3600 fires one hour
            // from now.
            Singleton<NotificationManager>.Instance.AddLocalNotification(
                "subscription",
                string.Format("GEM_SUBSCRIPTION_COLLECTION_NOTIFICATION".Localise(),
                    Subscription.quantity),
                DateTime.Now.AddSeconds(SecondsToNextCollection));
        }
    }

    public void OnBuySubscription(GemSubscriptionOffer offer)
    {
        Collect = true;
        Subscription = offer;
        // SecondsToNextCollection is left as it was; only the end countdown restarts from the
        // offer's duration.
        SecondsToSubscriptionEnd = offer.durationInSeconds;
    }

    public void DoCollect()
    {
        // The matching Pop is inside the validate callback, so the connecting overlay stays up
        // until a response is validated.
        Singleton<ConnectingUI>.Instance.Push();

        var command = new CommandManager.Command();
        command.cmd = "collect_subscription";
        var packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = response =>
        {
            Debug.Log("Server  response: " + response);
            var serverResponse = response as JArray;
            // The response must be an array whose first element holds a "resp" object with an
            // integer "gems".
            var playerResponse = serverResponse[0]["resp"] as JObject;
            var gems = (int) playerResponse["gems"];
            Singleton<Session>.Instance.Player.Gems += gems;
            // Collected gems count toward both the balance and the total bought.
            Singleton<Session>.Instance.Player.TotalGemsBought += gems;

            Collect = false;

            Analytics.OnCollectSubscription(Subscription);

            Singleton<ConnectingUI>.Instance.Pop();
            Singleton<SubscriptionUI>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
            return true;
        };
        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    private string InfoString()
    {
        // The cast to int truncates values beyond int range. For example, 90061 seconds formats as
        // 1.01:01:01.
        var timeSpan = new TimeSpan(0, 0, (int) SecondsToSubscriptionEnd);
        return string.Format("SHOP_SUBSCRIPTION_ENDS_IN".Localise(), timeSpan);
    }

    public bool CanRenew()
    {
        // Subscription must not be null here. The renewal offer shows only within the last
        // secondsLeftToDisplayDiscountedOffer seconds.
        return Subscription.discountedOffer != null &&
               SecondsToSubscriptionEnd < Subscription.secondsLeftToDisplayDiscountedOffer;
    }

    public void ShowSubscriptionIfNeeded()
    {
        if (Singleton<FrontEnd>.Instance != null && Subscription != null && Collect)
        {
            Singleton<SubscriptionUI>.Instance.ShowCollectionUI();
        }
    }

    private void Start()
    {
        // Both countdowns share the seconds count that the RealtimeManager passes to each
        // callback.
        var realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(DecrementSecondsToSubscriptionEnd);
        realtimeManager.Add(DecrementSecondsToNextCollection);
    }

    private void DecrementSecondsToSubscriptionEnd(int seconds)
    {
        SecondsToSubscriptionEnd -= seconds;
        // The countdown keeps going below zero. Either countdown ending removes the same
        // "subscription" notification.
        if (SecondsToSubscriptionEnd <= 0)
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("subscription");
        }
    }

    private void DecrementSecondsToNextCollection(int seconds)
    {
        SecondsToNextCollection -= seconds;
        if (SecondsToNextCollection <= 0)
        {
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("subscription");
        }
    }
}

// Stand-in for Prime31's Android plugins, which are not rebuilt: Google Play billing (GoogleIAB,
// GooglePurchase, GoogleIABManager) answers every purchase unpaid, so nothing is ever bought unless
// a test builds a GooglePurchase itself and reports it (GoogleIABManager.purchaseSucceeded); local
// notifications (EtceteraAndroid) are kept until cancelled and never shown. No network.
using System;

namespace Prime31
{
    /// <summary>A purchase as Google Play reports it; only a test makes one.</summary>
    public class GooglePurchase
    {
        public GooglePurchase(string productId, string originalJson, string signature)
        {
            this.productId = productId;
            this.originalJson = originalJson;
            this.signature = signature;
        }

        public string productId { get; private set; }

        public string originalJson { get; private set; }

        public string signature { get; private set; }
    }

    public class GoogleIAB
    {
        /// <summary>Billing is not available: the purchase fails at once, unpaid.</summary>
        public static void purchaseProduct(string sku)
        {
            GoogleIABManager.purchaseFailed("billing unavailable: " + sku + " was not paid for", GoogleIABManager.BillingResponseBillingUnavailable);
        }

        /// <summary>Nothing is owned, so there is nothing to consume.</summary>
        public static void consumeProduct(string sku)
        {
        }
    }

    /// <summary>The store's answers to a purchase, as events.</summary>
    public static class GoogleIABManager
    {
        public const int BillingResponseBillingUnavailable = 3;

        public static event Action<GooglePurchase> purchaseSucceededEvent;

        /// <summary>The error and the store's response code.</summary>
        public static event Action<string, int> purchaseFailedEvent;

        /// <summary>A completed purchase; only a test's own call reports one.</summary>
        public static void purchaseSucceeded(GooglePurchase purchase)
        {
            purchaseSucceededEvent?.Invoke(purchase);
        }

        internal static void purchaseFailed(string error, int response)
        {
            purchaseFailedEvent?.Invoke(error, response);
        }
    }

    public class AndroidNotificationConfiguration
    {
        public int requestCode;

        public readonly long secondsFromNow;
        public readonly string title;
        public readonly string subtitle;
        public readonly string tickerText;

        public AndroidNotificationConfiguration(long secondsFromNow, string title, string subtitle, string tickerText)
        {
            this.secondsFromNow = secondsFromNow;
            this.title = title;
            this.subtitle = subtitle;
            this.tickerText = tickerText;
        }
    }

    public class EtceteraAndroid
    {
        /// <summary>The notifications scheduled and not cancelled, by request code (none is ever shown).</summary>
        public static readonly System.Collections.Generic.Dictionary<int, AndroidNotificationConfiguration> Scheduled = new System.Collections.Generic.Dictionary<int, AndroidNotificationConfiguration>();

        /// <summary>Keeps the notification without showing it; returns its request code as the id.</summary>
        public static int scheduleNotification(AndroidNotificationConfiguration config)
        {
            Scheduled[config.requestCode] = config;
            return config.requestCode;
        }

        public static void cancelNotification(int notificationId)
        {
            Scheduled.Remove(notificationId);
        }
    }
}

// Stand-in for Prime31's Android plugins, which are not rebuilt: Google Play billing (GoogleIAB,
// GooglePurchase) answers unpaid, so nothing is ever bought unless a test builds a GooglePurchase
// itself and hands it to the game; local notifications (EtceteraAndroid) are accepted and never shown.
// No network.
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
        /// <summary>Nothing is owned, so there is nothing to consume.</summary>
        public static void consumeProduct(string sku)
        {
        }
    }

    public class AndroidNotificationConfiguration
    {
        public int requestCode;

        /// <summary>The notification is never shown, so its time and texts are not kept.</summary>
        public AndroidNotificationConfiguration(long secondsFromNow, string title, string subtitle, string tickerText)
        {
        }
    }

    public class EtceteraAndroid
    {
        /// <summary>Accepts the notification without showing it; returns its request code as the id.</summary>
        public static int scheduleNotification(AndroidNotificationConfiguration config)
        {
            return config.requestCode;
        }

        public static void cancelNotification(int notificationId)
        {
        }
    }
}

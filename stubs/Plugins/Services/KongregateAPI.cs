// Stand-in for the publisher's SDK (Kongregate), the analytics, stats and account-window service,
// which is not rebuilt: there are no analytics resources (so no A/B tests or analytics patches),
// purchases and stats are dropped, and the Kongregate window never opens. No network.
using System.Collections.Generic;

public class KongregateAPI
{
    static readonly KongregateAPI api = new KongregateAPI();

    public static KongregateAPI GetAPI()
    {
        return api;
    }

    public KongregateAnalytics Analytics { get; } = new KongregateAnalytics();

    public KongregateMobile Mobile { get; } = new KongregateMobile();

    public KongregateStats Stats { get; } = new KongregateStats();

    public class KongregateAnalytics
    {
        /// <summary>The analytics resources as a JSON array of names: none.</summary>
        public string GetResourceNames()
        {
            return "[]";
        }

        public string GetResourceAsString(string resourceId, string attributeId, string defaultValue)
        {
            return defaultValue;
        }

        public void FinishPurchase(string resultCode, string transactionId, Dictionary<string, object> gameFields, string dataSignature)
        {
        }
    }

    public class KongregateMobile
    {
        public void OpenKongregateWindow()
        {
        }
    }

    public class KongregateStats
    {
        public void Submit(string statName, long value)
        {
        }
    }
}

// Stand-in for the publisher's SDK (Kongregate), the analytics, stats and account-window service,
// which is not rebuilt: there are no analytics resources (so no A/B tests or analytics patches),
// purchases and stats are dropped, the Kongregate window is only counted, and the player is a guest
// (user id 0) unless a test's own call signs a user in (Services.SignIn). Analytics events are kept in memory, as the SDK would queue them
// for upload; nothing is uploaded. No network.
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

    public KongregateServices Services { get; } = new KongregateServices();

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

        /// <summary>The events handed over, oldest first (the last thousand).</summary>
        public List<KeyValuePair<string, Dictionary<string, object>>> Events { get; } = new List<KeyValuePair<string, Dictionary<string, object>>>();

        public void AddEvent(string name, Dictionary<string, object> fields)
        {
            lock (Events)
            {
                Events.Add(new KeyValuePair<string, Dictionary<string, object>>(name, fields));
                if (Events.Count > 1000)
                {
                    Events.RemoveAt(0);
                }
            }
        }
    }

    public class KongregateServices
    {
        long userId;

        /// <summary>The signed-in Kongregate user's id; 0 for a guest.</summary>
        public long GetUserId()
        {
            return userId;
        }

        /// <summary>A test's own sign-in (0 signs out).</summary>
        public void SignIn(long id)
        {
            userId = id;
        }
    }

    public class KongregateMobile
    {
        /// <summary>How often the window was asked for (it never opens).</summary>
        public int WindowOpenings { get; private set; }

        public void OpenKongregateWindow()
        {
            WindowOpenings++;
        }
    }

    public class KongregateStats
    {
        public void Submit(string statName, long value)
        {
        }
    }
}

using UnityEngine;

/// <summary>
/// Category-tagged logging for the app's service traffic.
/// </summary>
public static class APPDebug
{
    public enum Category
    {
        General,
        Chat
    }

    public static void Log(Category category, string message)
    {
        Debug.Log("[" + category + "] " + message);
    }
}

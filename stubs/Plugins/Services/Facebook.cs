// Stand-in for the Facebook SDK (Facebook.Unity), the sign-in service, which is not rebuilt: Init
// completes at once, nobody is ever logged in, and a login is answered as cancelled by the player.
// No network.
using System.Collections.Generic;

namespace Facebook.Unity
{
    public delegate void InitDelegate();

    public delegate void HideUnityDelegate(bool isUnityShown);

    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public interface IResult
    {
        bool Cancelled { get; }

        string Error { get; }

        string RawResult { get; }
    }

    public interface ILoginResult : IResult
    {
    }

    public class AccessToken
    {
        /// <summary>Always null: there is never a signed-in user.</summary>
        public static AccessToken CurrentAccessToken
        {
            get { return null; }
        }

        public string UserId { get; private set; }
    }

    public static class FB
    {
        sealed class CancelledLogin : ILoginResult
        {
            public bool Cancelled
            {
                get { return true; }
            }

            public string Error
            {
                get { return null; }
            }

            public string RawResult
            {
                get { return "{\"cancelled\":true}"; }
            }
        }

        public static bool IsInitialized { get; private set; }

        public static bool IsLoggedIn
        {
            get { return false; }
        }

        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
        {
            IsInitialized = true;
            if (onInitComplete != null)
            {
                onInitComplete();
            }
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            if (callback != null)
            {
                callback(new CancelledLogin());
            }
        }

        public static void LogInWithPublishPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            if (callback != null)
            {
                callback(new CancelledLogin());
            }
        }

        public static void LogOut()
        {
        }
    }
}

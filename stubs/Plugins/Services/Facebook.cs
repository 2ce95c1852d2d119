// Stand-in for the Facebook SDK (Facebook.Unity), the sign-in service, which is not rebuilt: Init
// completes at once, nobody is logged in, and a login is answered as cancelled by the player, unless
// a test's own call (FB.AcceptNextLogin) has a user sign in at the next login. No network.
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
        /// <summary>The signed-in user's token; null while nobody is signed in.</summary>
        public static AccessToken CurrentAccessToken { get; internal set; }

        public string UserId { get; internal set; }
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

        sealed class SignedIn : ILoginResult
        {
            public bool Cancelled
            {
                get { return false; }
            }

            public string Error
            {
                get { return null; }
            }

            public string RawResult { get; internal set; }
        }

        /// <summary>The user a test's own call lets sign in at the next login; null: the login is cancelled.</summary>
        static string acceptedUser;

        public static bool IsInitialized { get; private set; }

        public static bool IsLoggedIn
        {
            get { return AccessToken.CurrentAccessToken != null; }
        }

        /// <summary>A test's own sign-in: the next login signs this user in.</summary>
        public static void AcceptNextLogin(string userId)
        {
            acceptedUser = userId;
        }

        static void LogIn(FacebookDelegate<ILoginResult> callback)
        {
            ILoginResult result = new CancelledLogin();
            if (acceptedUser != null)
            {
                AccessToken.CurrentAccessToken = new AccessToken { UserId = acceptedUser };
                result = new SignedIn { RawResult = "{\"user_id\":\"" + acceptedUser + "\"}" };
                acceptedUser = null;
            }
            if (callback != null)
            {
                callback(result);
            }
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
            LogIn(callback);
        }

        public static void LogInWithPublishPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            LogIn(callback);
        }

        public static void LogOut()
        {
            AccessToken.CurrentAccessToken = null;
        }
    }
}

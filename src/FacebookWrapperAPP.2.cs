/*
 * Wraps the Facebook Unity SDK. On Awake it applies config patches and, if the wrapper is still
 * enabled, initialises the SDK. The init and hide callbacks and every login result refresh the
 * cached user id from the current access token. When that id changes, the session is asked to bind
 * the social account and check its progress, and OnFBUserIdChanged listeners are raised. Logout
 * clears the id directly and raises the same event.
 */
using System.Collections.Generic;
using Facebook.Unity;

public partial class FacebookWrapperAPP : Singleton<FacebookWrapperAPP>, IConfigResource
{
    private static readonly string LOG_PREFIX = "FacebookAPP: ";
    /// <summary>
    /// Because this is true, every log line in this class is written.
    /// </summary>
    private static readonly bool DO_DEBUG = true;

    public bool IsInitialised
    {
        get { return FB.IsInitialized; }
    }

    public bool IsLoggedIn
    {
        get { return FB.IsLoggedIn; }
    }

    public string FacebookUserId
    {
        // The id is empty until an access token has been read, and logout resets it to empty.
        get { return userId; }
    }

    //=====
    // IConfigResource
    public string Id
    {
        get { return (configId == null) ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    private void Reset()
    {
        ResetId();
    }

    //==========
    // ConfigPatchResource

    private class FacebookWrapperConfig : ConfigBase
    {
        public FacebookWrapperConfig()
        {
        }
    }
    
    public void GetConfig(ref ConfigBase o)
    {
        // An existing o is reused here. It must then be a FacebookWrapperConfig, or _o is null and
        // the next line throws.
        if (o == null)
        {
            o = new FacebookWrapperConfig();
        }
        FacebookWrapperConfig _o = o as FacebookWrapperConfig;
        _o.isEnabled = isEnabled;
    }

    public void LoadConfig(object o)
    {
        FacebookWrapperConfig _o = o as FacebookWrapperConfig;
        // o must be a FacebookWrapperConfig, or _o is null and this throws.
        isEnabled = _o.isEnabled;
    }
    
    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<FacebookWrapperConfig>(this);
        }

    }

    //==========
    public FacebookWrapperAPP() :
        base()
    {
        // Facebook is enabled by default, so it initialises unless a config patch turns it off.
        isEnabled = true;
        userId = string.Empty;
    }

    protected override void Awake()
    {
        base.Awake();
        
        // Patches run before the isEnabled check, so a patch can stop initialisation.
        ApplyConfigPatches();
        
        if (!isEnabled)
        { return; }
        
        if (DO_DEBUG)
        {
            UnityEngine.Debug.Log(LOG_PREFIX + "Awake()");
        }

        // OnInitComplete runs when initialisation finishes, and OnHideUnity runs when the SDK
        // shows or hides the game; both refresh the user id.
        FB.Init(OnInitComplete, OnHideUnity);

    }


    public void CallFBLogin()
    {
        // These are read permissions only; publishing needs the separate publish login below.
        List<string> perms = new List<string>();
        perms.Add("public_profile");
        perms.Add("email");
        perms.Add("user_friends");
        FB.LogInWithReadPermissions(perms, HandleResult);
    }

    public void CallFBLoginForPublish()
    {
        List<string> perms = new List<string>();
        perms.Add("publish_actions");
        FB.LogInWithPublishPermissions(perms, HandleResult);
    }


    public void CallFBLogout()
    {
        // Logging out while already logged out does nothing, so no change event fires.
        if (!IsLoggedIn)
        { return; }

        FB.LogOut();
        if (DO_DEBUG)
        {
            UnityEngine.Debug.Log(LOG_PREFIX + "UpdateUsername\nChanged from [" + userId + "] to []");
        }
        // The id is cleared and the event raised here, because UpdateUsername only acts when a
        // token exists.
        userId = string.Empty;
        if (OnFBUserIdChanged != null)
        {
            OnFBUserIdChanged();
        }
    }


    void OnInitComplete()
    {
        if (DO_DEBUG)
        {
            UnityEngine.Debug.Log(LOG_PREFIX
                + "OnInitComplete - IsLoggedIn [" + IsLoggedIn + "]. IsInitialized [" + IsInitialised + "]."
                );
        }
        UpdateUsername();
    }

    void OnHideUnity(bool isGameShown)
    {
        if (DO_DEBUG)
        {
            UnityEngine.Debug.Log(LOG_PREFIX
                + "OnHideUnity - Success Response" + "\nShown [" + isGameShown + "]");
        }
        UpdateUsername();
    }

    void HandleResult(IResult result)
    {
        // Each branch only logs, and UpdateUsername runs afterwards whatever the outcome, errors
        // and cancellations included.
        if (result == null)
        {
            if (DO_DEBUG)
            {
                UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Null Response\n");
            }
        }
        else if (!string.IsNullOrEmpty(result.Error))
        {
            if (DO_DEBUG)
            {
                UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Error Response:\n" + result.Error);
            }
        }
        else if (result.Cancelled)
        {
            if (DO_DEBUG)
            {
                UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Cancelled Response:\n" + result.RawResult);
            }
        }
        else if (!string.IsNullOrEmpty(result.RawResult))
        {
            if (DO_DEBUG)
            {
                UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Success Response:\n" + result.RawResult);
            }
        }
        else
        {
            if (DO_DEBUG)
            {
                UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Empty Response");
            }
        }
        UpdateUsername();
    }

    void UpdateUsername()
    {
        // With no token the cached id is left alone, so a failed or cancelled login keeps the
        // previous id.
        if (AccessToken.CurrentAccessToken != null)
        {
            string oldUserId = userId;
            userId = AccessToken.CurrentAccessToken.UserId;
            // Only a real change starts the session work and the event, so logging in again as the
            // same user changes nothing.
            if (userId != oldUserId)
            {
                if (DO_DEBUG)
                {
                    UnityEngine.Debug.Log(LOG_PREFIX 
                        + "UpdateUsername\nChanged from [" + oldUserId + "] to [" + userId + "]");
                }
                
                // The account is bound first, then the progress check is flagged and run, all
                // before listeners hear of the change.
                Session.Instance.BindSocialAccountIfNeeded();
                Session.ShouldCheckSocialAccountProgress = true;
                Session.Instance.CheckForSocialAccountProgress();

                // raise user changed event
                if (OnFBUserIdChanged != null)
                {
                    OnFBUserIdChanged();
                }
            }
        }
    }
}

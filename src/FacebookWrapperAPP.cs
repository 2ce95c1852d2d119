/*
 * Wraps the Facebook SDK: it initialises the SDK when config enables it, runs login and logout,
 * and tracks the logged-in user's id. Awake applies config patches before checking isEnabled, so a
 * patch can switch the SDK off before FB.Init runs. Init completion, app hide/show and every login
 * result all lead into UpdateUsername, which reads the current access token. When the user id
 * changes, it binds the social account, requests a progress check on Session and raises
 * OnFBUserIdChanged.
 */
using System.Collections.Generic;
using Facebook.Unity;

public class FacebookWrapperAPP : Singleton<FacebookWrapperAPP>, IConfigResource
{
	private class FacebookWrapperConfig : ConfigBase
	{
		public bool isEnabled;
	}

	/// <summary>
	/// Raised after the stored user id changes, either from a new access token or on logout.
	/// </summary>
	public static System.Action OnFBUserIdChanged;

	private static string LOG_PREFIX = "FacebookAPP: ";
	private static readonly bool DO_DEBUG = true;

	[UnityEngine.SerializeField]
	private ConfigId configId;

	[UnityEngine.SerializeField]
	private bool isEnabled = true;

	private string userId = string.Empty;

	public bool IsInitialised { get { return FB.IsInitialized; } }
	public bool IsLoggedIn { get { return FB.IsLoggedIn; } }

	public string FacebookUserId { get { return userId; } }
	public string Id { get { return configId == null ? null : configId.Value; } }
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	public void GetConfig(ref ConfigBase o)
	{
		// An existing object passed in is filled rather than replaced.
		if (o == null)
		{
			o = new FacebookWrapperConfig();
		}

		FacebookWrapperConfig config = o as FacebookWrapperConfig;

		config.isEnabled = this.isEnabled;
	}

	public void LoadConfig(object o)
	{
		FacebookWrapperConfig config = o as FacebookWrapperConfig;

		this.isEnabled = config.isEnabled;
	}

	public void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FacebookWrapperConfig>(this, false);
		}
	}
	
	#region Lifetime
	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();

		// When disabled, the SDK is not initialised here.
		if( !isEnabled )
			return;

		if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "Awake()");
		FB.Init(OnInitComplete, OnHideUnity);
	}
	#endregion Lifetime

	#region Login Functions
	public void CallFBLogin()
	{
		// Read permissions are requested at login; publish permissions use the separate call
		// below.
		List<string> permissions = new List<string>() { "public_profile", "email", "user_friends" };
		FB.LogInWithReadPermissions(permissions, HandleResult);
	}

	public void CallFBLoginForPublish()
	{
		List<string> permissions = new List<string>() { "publish_actions" };
		FB.LogInWithPublishPermissions(permissions, HandleResult);
	}

	public void CallFBLogout()
	{
		if (!IsLoggedIn)
			return;

		FB.LogOut();
		if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "UpdateUsername\nChanged from [" + userId + "] to []");
		// Cleared here rather than through UpdateUsername, which leaves userId unchanged when no
		// access token exists.
		userId = string.Empty;
		if (OnFBUserIdChanged != null)
			OnFBUserIdChanged();
	}

	void OnInitComplete()
	{
		if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + string.Format("OnInitComplete - IsLoggedIn [{0}]. IsInitialized [{1}].", FB.IsLoggedIn, FB.IsInitialized));
		UpdateUsername();
	}

	void OnHideUnity(bool isGameShown)
	{
		if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "OnHideUnity - Success Response\nShown [" + isGameShown + "]");
		UpdateUsername();
	}

	void HandleResult(IResult result)
	{
		if (result == null)
		{
			if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Null Response\n");
		}
		// Some platforms return the empty string instead of null.
		else if (!string.IsNullOrEmpty(result.Error))
		{
			if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Error Response:\n" + result.Error);
		}
		else if (result.Cancelled)
		{
			if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Cancelled Response:\n" + result.RawResult);
		}
		else if (!string.IsNullOrEmpty(result.RawResult))
		{
			if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Success Response:\n" + result.RawResult);
		}
		else
		{
			if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "HandleResult - Empty Response");
		}

		// Runs for every outcome, including errors and cancels, so the id follows whatever token
		// the SDK currently holds.
		UpdateUsername();
	}
	#endregion Login Functions

	#region Utils
	void UpdateUsername()
	{
		// With no token there is nothing to compare, so the previous userId is kept.
		if( AccessToken.CurrentAccessToken == null )
			return;
		
		string checkUsername = userId;
		userId = AccessToken.CurrentAccessToken.UserId;

        // Only a real change triggers account binding and the progress check, so repeated
        // callbacks with the same token do nothing beyond logging.
        if (userId != checkUsername)
        {
			if(DO_DEBUG) UnityEngine.Debug.Log(LOG_PREFIX + "UpdateUsername\nChanged from [" + checkUsername + "] to [" + userId + "]");

            Session.Instance.BindSocialAccountIfNeeded();
			
			Session.ShouldCheckSocialAccountProgress = true;
			Session.Instance.CheckForSocialAccountProgress( );
            
			if (OnFBUserIdChanged != null)
				OnFBUserIdChanged();
        }
	}
	#endregion Utils
}

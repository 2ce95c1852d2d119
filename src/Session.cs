using System;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The player's connection to the game server, driven by the StateMachine on the same object:
/// CheckConnection (ping) -> DownloadContent (ContentDownloader) -> Login -> LoggedIn. Failures
/// (NetworkFailure, Failure, Maintenance, BadVersion, Banned, DownloadFailed) lead to states that
/// tell the player and offer a retry; a retry or Reboot goes through Resetting, which reloads the
/// "eventsystem" scene and starts over with a fresh login.
/// </summary>
public class Session : Singleton<Session>
{
	public enum ServerType
	{
		Local,
		Staging,
		Release,
		Production,
		Submission,
		PRODUCTION = Production
	}

	public const string STATE_CHECK_CONNECTION = "CheckConnection";
	public const string STATE_DOWNLOAD_CONTENT = "DownloadContent";
	public const string STATE_LOGIN = "Login";
	public const string STATE_LOGGED_IN = "LoggedIn";
	public const string STATE_RESETTING = "Resetting";

	/// <summary>The client's version, sent with the login and the config-patch pull.</summary>
	public static string version = "1.0";

	/// <summary>Set when the signed-in social account changed, so its progress is looked up.</summary>
	public static bool ShouldCheckSocialAccountProgress;

	/// <summary>Set once the publisher account is signed in, which completes its quest objective.</summary>
	public static bool ShouldCompleteKongregateLoginObjective;

	public ServerType serverType = ServerType.Local;

	/// <summary>The game server's base address, e.g. "http://127.0.0.1:8080/"; paths are added to it.</summary>
	public string serverUri;

	/// <summary>The machine that serves content in Local mode.</summary>
	public string LocalServerIP = "127.0.0.1";

	/// <summary>The prefab of the local player's state object.</summary>
	public Player playerPrefab;

	// Safe-area insets of a notched screen.
	public bool iPhoneX;

	public float iPhoneXSpacer;

	public float iPhoneXStatusBar;

	public string PlayerId { get; private set; }

	public string SessionKey { get; private set; }

	public int SessionNumber { get; private set; }

	public Player Player { get; private set; }

	public bool HasSentSessionStartEvent { get; set; }

	public bool ShouldAuthenticateSocialUser { get; set; }

	private StateMachine stateMachine;

	// The content download that DownloadContent started; stopped when the session resets.
	private Coroutine contentDownload;

	/// <summary>A device id made once and kept in PlayerPrefs; the server knows the player by it.</summary>
	public string DeviceId
	{
		get
		{
			string id = PlayerPrefs.GetString("device_id", null);
			if (string.IsNullOrEmpty(id))
			{
				id = Guid.NewGuid().ToString();
				PlayerPrefs.SetString("device_id", id);
				PlayerPrefs.Save();
			}
			return id;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		ShouldAuthenticateSocialUser = true;
		stateMachine = GetComponent<StateMachine>();
	}

	private void Start()
	{
		OnStateMachineStateChange(new StateMachine.StateChange { From = null, To = stateMachine.CurrentState, EventTrigger = null });
	}

	public ServerType GetServerType()
	{
		return serverType;
	}

	public string GetUri(string path)
	{
		return serverUri + path;
	}

	public void Reboot()
	{
		stateMachine.SendEvent("Reboot");
	}

	/// <summary>
	/// Drops what belongs to the session that ended: the player's state and the session key (the
	/// next login hands out a new one, which the requests still waiting are given).
	/// </summary>
	public void DestroySessionObjects()
	{
		if (Player != null)
		{
			Destroy(Player.gameObject);
			Player = null;
		}
		SessionKey = null;
		HasSentSessionStartEvent = false;
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		Debug.Log("Session: " + change.From + " -> " + change.To);
		switch (change.To)
		{
			case STATE_CHECK_CONNECTION:
				HTTPRequestManager.Instance.SetCheckConnectionMode();
				HTTPRequestManager.Instance.AddRequest(new HTTPRequest(new Uri(GetUri("ping")), HTTPMethods.Get, (req, resp) =>
				{
					stateMachine.SendEvent("Success");
				}));
				break;
			case STATE_DOWNLOAD_CONTENT:
				contentDownload = StartCoroutine(ContentDownloader.Instance.Initialise(serverType));
				break;
			case STATE_LOGIN:
				Login();
				break;
			case STATE_LOGGED_IN:
				HTTPRequestManager.Instance.SetLoggedInMode();
				// There are no analytics patches to wait for once the SDK has answered. The map
				// loads once the server's patches are in, so that what it builds is patched.
				ConfigPatchManager.Instance.SwrvePatchesReady = true;
				ConfigPatchManager.Instance.PullServerPatches(() =>
				{
					ConfigPatchManager.Instance.ServerPatchesReady = true;
					AsyncLevelLoader.Instance.LoadLevel(DungeonFlow.Instance.MapSceneName);
				});
				EventStreaming.Send();
				break;
			case STATE_RESETTING:
				// The ended session's requests still waiting go (a late reply of its patch pull
				// would load the map with no player); its packets wait for the new session key.
				HTTPRequestManager.Instance.ClearPendingRequests();
				// An ended attempt's download, still waiting for the sizes after its failure, would
				// send a second "Success" once the retry's download fills them.
				if (contentDownload != null)
				{
					StopCoroutine(contentDownload);
				}
				AsyncLevelLoader.Instance.LoadLevel("eventsystem");
				break;
			case "NetworkError":
				ShowProblem("SESSION_NETWORK_FAILURE", true);
				break;
			case "Error":
				ShowProblem("SESSION_FAILURE", true);
				break;
			case "DownloadError":
				ShowProblem("SESSION_DOWNLOAD_FAILED", true);
				break;
			case "Maintenance":
				ShowProblem("SESSION_MAINTENANCE", true);
				break;
			case "BadVersion":
				ShowProblem("SESSION_BAD_VERSION", false);
				break;
			case "Banned":
				ShowProblem("SESSION_BANNED", false);
				break;
		}
	}

	/// <summary>
	/// Tells the player what went wrong; with a retry, the button starts the session over.
	/// </summary>
	private void ShowProblem(string text_tag, bool can_retry)
	{
		Debug.LogWarning("Session problem: " + text_tag);
		if (MessageBoxManager.Instance == null)
		{
			return;
		}
		List<MessageBox.ButtonData> buttons = new List<MessageBox.ButtonData>();
		if (can_retry)
		{
			buttons.Add(new MessageBox.ButtonDataAction("FE_RETRY".Localise(), (MessageBox.ButtonData b) => stateMachine.SendEvent("Retry")));
		}
		MessageBoxManager.Instance.Enqueue(text_tag.Localise(), false, buttons);
	}

	/// <summary>
	/// Logs in with the device id (and a player chosen through a social account, if any); the
	/// reply carries the player's id, the session key and number, and the player's data.
	/// </summary>
	private void Login()
	{
		HTTPRequestManager.Instance.SetLoginMode();
		HTTPRequest request = new HTTPRequest(new Uri(GetUri("v1/player/login")), HTTPMethods.Post, (req, resp) =>
		{
			JObject reply = JObject.Parse(resp.DataAsText);
			PlayerId = (string)reply["player"];
			SessionKey = (string)reply["sessionKey"];
			SessionNumber = (int)reply["sessionNumber"];
			HTTPRequestManager.Instance.UpdateSessionKey(SessionKey);
			StartCoroutine(LoadPlayer(reply["playerData"].ToString()));
		});
		request.AddField("device_id", DeviceId);
		request.AddField("version", version);
		string chosen_player = PlayerPrefs.GetString("social_player_id", null);
		if (!string.IsNullOrEmpty(chosen_player))
		{
			request.AddField("player", chosen_player);
		}
		HTTPRequestManager.Instance.AddRequest(request);
	}

	private IEnumerator LoadPlayer(string player_data)
	{
		if (Player != null)
		{
			Destroy(Player.gameObject);
		}
		Player = Instantiate(playerPrefab);
		Player.transform.SetParent(transform, false);
		yield return StartCoroutine(Player.Deserialize(player_data));
		Onboarding.OnboardingManager.Instance.Initialise();
		stateMachine.SendEvent("Success");
	}

	/// <summary>
	/// Ties the signed-in social account to this player on the server, once per account.
	/// </summary>
	public void BindSocialAccountIfNeeded()
	{
		if (FacebookWrapperAPP.Instance == null || string.IsNullOrEmpty(FacebookWrapperAPP.Instance.FacebookUserId) || PlayerId == null)
		{
			return;
		}
		string facebook_id = FacebookWrapperAPP.Instance.FacebookUserId;
		if (PlayerPrefs.GetString("bound_facebook_id", null) == facebook_id)
		{
			return;
		}
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "bind_social_account";
		command.args.Add("facebook_id", facebook_id);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			PlayerPrefs.SetString("bound_facebook_id", facebook_id);
			PlayerPrefs.Save();
			return true;
		};
		CommandManager.Instance.AddPacket(packet);
	}

	/// <summary>
	/// When the social account changed, asks the server whether it holds another player's progress;
	/// if so the player may switch to it, which logs in again as that player.
	/// </summary>
	public void CheckForSocialAccountProgress()
	{
		if (!ShouldCheckSocialAccountProgress || FacebookWrapperAPP.Instance == null || string.IsNullOrEmpty(FacebookWrapperAPP.Instance.FacebookUserId))
		{
			return;
		}
		ShouldCheckSocialAccountProgress = false;
		string uri = string.Format("v1/player/socialprogress?player={0}&sessionKey={1}&facebook_id={2}", PlayerId, SessionKey, FacebookWrapperAPP.Instance.FacebookUserId);
		HTTPRequestManager.Instance.AddRequest(new HTTPRequest(new Uri(GetUri(uri)), HTTPMethods.Get, (req, resp) =>
		{
			JObject reply = JObject.Parse(resp.DataAsText);
			string other_player = (string)reply["player"];
			if (string.IsNullOrEmpty(other_player) || other_player == PlayerId)
			{
				return;
			}
			MessageBoxManager.Instance.Enqueue("SESSION_SOCIAL_PROGRESS_FOUND".Localise(), false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction("FE_YES".Localise(), (MessageBox.ButtonData b) =>
				{
					PlayerPrefs.SetString("social_player_id", other_player);
					PlayerPrefs.Save();
					Reboot();
				}),
				new MessageBox.ButtonDataAction("FE_NO".Localise(), (MessageBox.ButtonData b) => { }, MessageBox.ButtonData.ButtonType.Cancel)
			});
		}));
	}

	/// <summary>
	/// Tells the server the publisher account's id, so both know the player; a guest has none.
	/// </summary>
	public void SetKongregatePlayerId()
	{
		long kongregate_id = KongregateAPI.GetAPI().Services.GetUserId();
		if (kongregate_id == 0)
		{
			return;
		}
		ShouldCompleteKongregateLoginObjective = true;
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "set_kongregate_id";
		command.args.Add("kongregate_id", kongregate_id);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		CommandManager.Instance.AddPacket(packet);
	}
}

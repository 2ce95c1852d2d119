/*
 * Queues outgoing HTTP requests, signs each one with an HMAC-SHA256 header, and resends failed
 * ones on a timer until they succeed or run out of retries. AddRequest signs a request, wraps its
 * callback so that HandleResponse classifies every outcome first, and stores it in the shared
 * requests list. Update calls SendRequests each frame, which drops finished or exhausted entries
 * and sends those the current mode allows. Fatal responses push events into the Session's
 * StateMachine. The three Set...Mode methods change which requests may go out and the retry
 * limits, and UpdateSessionKey rewrites and re-signs everything still queued.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using BestHTTP;
using Newtonsoft.Json;

public partial class HTTPRequestManager : Singleton<HTTPRequestManager>, IConfigResource
{
	/// <summary>
	/// HMAC key used both to sign requests and to check responses in GetValidationHash; the static
	/// constructor sets it once.
	/// </summary>
	private static byte[] serverKey;

	/// <summary>
	/// Header that carries the hex signature on requests and on responses.
	/// </summary>
	private static string headerName;

	/// <summary>
	/// A queued request whose retries reach this count is dropped by SendRequests with a "Failure"
	/// event; fatal responses set retries straight to it.
	/// </summary>
	public int maxRequestRetries;

	/// <summary>
	/// Seconds a request waits after its last failure before SendRequests resends it.
	/// </summary>
	public float minSecondsBetweenRetries;

	/// <summary>
	/// Number of network-level failures of one request that raises a "NetworkFailure" event; with
	/// 1, the first timeout or connection error already does.
	/// </summary>
	public int maxNetworkFailures;

	[SerializeField]
	private ConfigId configId;

	// "connect", "login" or "loggedin": which requests may go out (see SendRequests).
	private string mode;

	/// <summary>
	/// Every request that has neither succeeded nor been given up on; SendRequests prunes this list
	/// each frame.
	/// </summary>
	private List<RetryRequest> requests;

	/// <summary>
	/// These limits equal the login-mode values, but the mode starts as "connect", so at first only
	/// the always-allowed requests are sent.
	/// </summary>
	public HTTPRequestManager()
	{
		this.maxRequestRetries = 3;
		this.minSecondsBetweenRetries = 20;
		this.maxNetworkFailures = 1;
		this.mode = "connect";
		this.requests = new List<RetryRequest>();
	}
	
	static HTTPRequestManager()
	{
		HTTPRequestManager.serverKey = Encoding.UTF8.GetBytes("SERVER_KEY_PLACEHOLDER");
		HTTPRequestManager.headerName = "X-APP-Sign";
	}
	
	#region Config
	private partial class HTTPRequestManagerConfig : ConfigBase
	{
		public int maxRequestRetries;
		public float minSecondsBetweenRetries;
		public int maxNetworkFailures;

		/// <summary>
		/// Fields left unset keep these defaults: 1 for maxNetworkFailures and 0 for the other two.
		/// </summary>
		public HTTPRequestManagerConfig()
		{
			this.maxNetworkFailures = 1;
		}
	}
	
    /// <summary>
    /// Copies the three retry tunables into a fresh config object; LoadConfig does the reverse and
    /// expects that same config type.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
		o = new HTTPRequestManagerConfig();
		HTTPRequestManagerConfig obj = o as HTTPRequestManagerConfig;
		obj.maxRequestRetries = this.maxRequestRetries;
		obj.minSecondsBetweenRetries = this.minSecondsBetweenRetries;
		obj.maxNetworkFailures = this.maxNetworkFailures;
    }

    public void LoadConfig(object o)
    {
		HTTPRequestManagerConfig obj = o as HTTPRequestManagerConfig;
		this.maxRequestRetries = obj.maxRequestRetries;
		this.minSecondsBetweenRetries = obj.minSecondsBetweenRetries;
		this.maxNetworkFailures = obj.maxNetworkFailures;
    }
	
	public string Id { get { return (this.configId != null)? this.configId.Value : null; } }
	
	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}
	
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, which gives it a new
	/// config id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}
	#endregion
	
	#region ConfigPatch
	
	/// <summary>
	/// Patched values replace the constructor defaults and serialized values once the object wakes.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		this.ApplyConfigPatches();
	}
	
	public void ApplyConfigPatches()
	{
		if(ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<HTTPRequestManagerConfig>(this, false);
		}
	}
    #endregion
	
    /*
	 * Adds a request for retries handling.
	 * This method wraps the network request into another to handle the response and manage retry operations.
	 * Callbacks are also not sent until the request has actually succeeded.
	 * 
	 * check_server_signature Sets whether or not to check the validity of the reply with the signature received.
	 */
    public void AddRequest(HTTPRequest req, bool check_server_signature = true)
    {
		// The caller's callback is kept here because req.Callback is replaced below by a wrapper
		// that forwards to it only when HandleResponse returns true, so failed attempts never
		// reach the caller.
		OnRequestFinishedDelegate callback = req.Callback;
		
		// Sign the outcoming request
		req.AddHeader(HTTPRequestManager.headerName, GetValidationHash(GetHashableStringFromRequest(req)));
		
		RetryRequest retry_request = new RetryRequest();
		retry_request.checkServerSignature = check_server_signature;
        req.Callback = (request, response) =>
        {
		    // Check whether the received response is valid or not
		    // If not, abort the request and add it for retries again
            if(this.HandleResponse(retry_request, response))
            {
               callback(request, response);
		    }
        };
		retry_request.request = req;
		
        // Nothing is sent here; the request goes out on a later Update, right away because a new
        // RetryRequest starts with lastRetryTime far enough in the past.
        this.requests.Add(retry_request);
    }
	
	public void ClearPendingRequests()
	{
		// Aborts and drops every queued request except packet executions at "/v1/packet/execute",
		// which stay queued.
		List<RetryRequest> packets_to_abort = this.requests.FindAll(x => x.request.CurrentUri.PathAndQuery != "/v1/packet/execute");
		
		foreach(var rr in packets_to_abort)
		{
			rr.request.Abort();
		}
		
		this.requests.RemoveAll(x => x.request.CurrentUri.PathAndQuery != "/v1/packet/execute");
	}

    /// <summary>
    /// Puts the new session key into each queued request and re-signs it; the entry keeps its retry
    /// counters and its wrapped callback.
    /// </summary>
    public void UpdateSessionKey(string sessionKey)
    {
        this.requests.ForEach((req) =>
        {
            var new_request = req.request;
            // GET requests carry the key in the query string, so a new request is built from the
            // rewritten path, e.g. "/v1/a?sessionKey=old&b=1" becomes "/v1/a?sessionKey=NEW&b=1".
            if (new_request.MethodType.ToString().ToUpper() == "GET")
            {
                // Replacing sessionKey in url if it is a get 
                string pattern = "sessionKey=(\\w+)?";
                string replacement = "sessionKey=" + sessionKey;
                Regex rgx = new Regex(pattern);
                new_request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(rgx.Replace(new_request.CurrentUri.PathAndQuery, replacement))), new_request.MethodType, new_request.Callback);                   
            }
            else if (req.request.RawData != null)
            {
                // A raw JSON body is read as a PacketPayload, its sessionKey field is replaced,
                // and the body is serialized again.
                CommandManager.PacketPayload packet = JsonConvert.DeserializeObject<CommandManager.PacketPayload>(System.Text.Encoding.UTF8.GetString(new_request.RawData));
                packet.sessionKey = sessionKey;
                new_request.RawData = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packet));
            }
            else
            {
                // Any other body gets the key as a form field.
                new_request.AddField("sessionKey", sessionKey);
            }
            
            // Resigning the request
            new_request.SetHeader(HTTPRequestManager.headerName, GetValidationHash(GetHashableStringFromRequest(new_request)));
    
            req.request = new_request;
        });
    }
    
	
	/* 
	 * Handles the response for a given request.
	 * If the outcome is suitable for a retry then it handles that as well.
	 */
    bool HandleResponse(RetryRequest retry_request, HTTPResponse response)
    {
		// Stays true unless a branch below marks a failure; the wrapper forwards to the caller's
		// callback only when it is true.
		bool retry_for_logging = true;
		
        switch(retry_request.request.State)
        {
            // Transport failures count both as a retry and as a network failure, and lastRetryTime
            // starts the wait before SendRequests resends. In login mode, one timeout makes
            // networkFailures 1, which reaches maxNetworkFailures 1 and raises "NetworkFailure".
            case HTTPRequestStates.Error:
            case HTTPRequestStates.Aborted:
            case HTTPRequestStates.ConnectionTimedOut:
            case HTTPRequestStates.TimedOut:     
				retry_request.retries++; 
				retry_request.networkFailures++;
							
				retry_request.inFlight = false;
				retry_request.lastRetryTime = Time.realtimeSinceStartup;
				retry_for_logging = false;
				
		
				if(retry_request.networkFailures >= this.maxNetworkFailures)
				{
					Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
				}
                break;

            case HTTPRequestStates.Finished:
				
                // A bad signature is treated as fatal: retries jumps to maxRequestRetries, so the
                // next SendRequests also raises "Failure" and drops the request.
                if(retry_request.checkServerSignature && !CheckServerSignature(response))
                {
                    UnityEngine.Debug.Log("Wrong signature: " + retry_request.request.Uri);
                    UnityEngine.Debug.Log(response.DataAsText);
					Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
					retry_request.retries = this.maxRequestRetries;
					retry_request.inFlight = false;
					retry_for_logging = false;
                    break;
                }
				else if(!response.IsSuccess)
				{
					UnityEngine.Debug.Log("Server error: " + retry_request.request.Uri);
					UnityEngine.Debug.Log(response.DataAsText);
					// Retryable codes (400, 403 and any unlisted code) add one retry and restart
					// the wait. Fatal codes send a specific event and set retries to the maximum,
					// so SendRequests removes the request on its next pass.
					switch(response.StatusCode)
					{
						case 400:
						{
							retry_request.retries++;
						
							retry_request.inFlight = false;
		 		 			
							retry_request.lastRetryTime = Time.realtimeSinceStartup;
							retry_for_logging = false;
						}
						break;
						
						case 401:
						case 404:
						case 405:
						case 500:
						{
							Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
							retry_request.retries = this.maxRequestRetries;
							retry_request.inFlight = false;
					
							retry_for_logging = false;
						}
                        break;

                        case 503: // Service Unavailable, AWS under maintenance
                        {
                            // As with every fatal code, the next SendRequests sends a "Failure"
                            // event after this one.
                            Session.Instance.GetComponent<StateMachine>().SendEvent("Maintenance");
                            retry_request.retries = this.maxRequestRetries;
                            retry_request.inFlight = false;

                            retry_for_logging = false;
                        }
                        break;
					
						case 406: // No Acceptable deprecated version fail
						{
							Session.Instance.GetComponent<StateMachine>().SendEvent("BadVersion");
							retry_request.retries = this.maxRequestRetries;
							retry_request.inFlight = false;

							retry_for_logging = false;
						}
						break;
						
						case 403: // 403 Forbidden
						{
							// In the LoggedIn state a 403 reboots the session, and the request is
							// still counted as one retry.
							if(Session.Instance.GetComponent<StateMachine>().CurrentState == "LoggedIn")
							{
					            // Code-push... relog back!
							    Session.Instance.Reboot();
							}
							retry_request.retries++;
							retry_request.inFlight = false;
							retry_request.lastRetryTime = Time.realtimeSinceStartup;
							retry_for_logging = false;
						}
						break;
						
						case 423: // 423 Locked user banned fail
						{
							Session.Instance.GetComponent<StateMachine>().SendEvent("Banned");
							retry_request.retries = this.maxRequestRetries;
							retry_request.inFlight = false;

							retry_for_logging = false;
						}
                        break;

                        case 439: // Version verification failed
                        {
                            Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
                            retry_request.retries = this.maxRequestRetries;
                            retry_request.inFlight = false;

                            retry_for_logging = false;
                        }
                            break;
						
						default: // other error codes should be retried, maybe refuse requests also
						{
							retry_request.retries++;
				 
							retry_request.inFlight = false;
							retry_request.lastRetryTime = Time.realtimeSinceStartup;
							retry_for_logging = false;
						}
						break;
					}
				}					
			break;
		}
		
		// inFlight is cleared on every path, including success, so SendRequests may pick the entry
		// again; it removes successful entries before that check.
		retry_request.inFlight = false;

		return(retry_for_logging);
	}
	
	/* Adds a signature header to a request */
	static public void SignRequest(HTTPRequest r)
	{
		// Signs a request without queuing it, using the same choice of signed text as AddRequest.
		r.AddHeader(HTTPRequestManager.headerName, GetValidationHash(GetHashableStringFromRequest(r)));
	}
	
	/// <summary>
	/// Chooses the text that the signature covers: the path and query for GET, otherwise the UTF-8
	/// body, taken from RawData when it is set or else from the encoded entity body.
	/// UpdateSessionKey re-signs through this method after its edits.
	/// </summary>
	static string GetHashableStringFromRequest(HTTPRequest req)
	{
		string hashable_request = string.Empty;
		if(req.MethodType.ToString().ToUpper() == "GET")
		{
			hashable_request = req.CurrentUri.PathAndQuery;
		}
		else if(req.RawData != null)
		{
			// Originially signed with the encoded AS UTF-8 string, but we recompute the signature here with the encoded JSON UTF-8 string
			hashable_request = System.Text.Encoding.UTF8.GetString(req.RawData);
		}
		else
		{
			// So far this is only used for login out purposes
			hashable_request = System.Text.Encoding.UTF8.GetString(req.GetEntityBody());
		}
		
		return(hashable_request);
	}
	
	/* Checks whetherr the signature of a response matches its data, so it can be trusted */
	bool CheckServerSignature(HTTPResponse response)
	{
		if(Session.Instance.GetServerType() == Session.ServerType.PRODUCTION)
		{
			return true;
		}
		
		string server_signature = response.GetFirstHeaderValue(HTTPRequestManager.headerName);
		
		// The comparison is exact, so only the same lowercase hex form matches.
		return(GetValidationHash(response.DataAsText) == server_signature);
	}


    /// <summary>
    /// Computes HMAC-SHA256 over the UTF-8 bytes of text with serverKey and writes the 32-byte
    /// digest as 64 lowercase hex characters, two per byte; for example, byte 10 becomes "0a".
    /// </summary>
    public static string GetValidationHash(string text)
	{
		UTF8Encoding encoding = new UTF8Encoding();
		HMACSHA256 hmac = new HMACSHA256(HTTPRequestManager.serverKey);
		Byte[] message_hash = hmac.ComputeHash(encoding.GetBytes(text));
		
		StringBuilder message_hash_string = new StringBuilder();
		
		for (int i = 0; i < message_hash.Length; i++ )
		{
			message_hash_string.Append(message_hash[i].ToString("x2"));
		}
		
		return message_hash_string.ToString();
		
	}

    /* 
     * Requests/Retries management.
     * Each time a request is performed is handled by adding it to the queue with all the callbacks 
     * wrapped up into another so the retry functionality can be added easily.
     */
  	

    private void Update()
    {
        this.SendRequests();	
    }
    
    void SendRequests()
    {
		// If any entry has used up its retries, a single "Failure" event is sent however many
		// have, and all such entries are then removed.
		RetryRequest max_retries = this.requests.Find(x => x.retries >= this.maxRequestRetries);
		if(max_retries != null)
		{
			Debug.Log("Too many retries, aborting");
			Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
		}
		
		this.requests.RemoveAll(x => x.retries >= this.maxRequestRetries);
		// Successful finished requests are removed here; failed ones stay in the list with
		// inFlight false so they can be resent.
		this.requests.RemoveAll(x => x.request.State == HTTPRequestStates.Finished && x.request.Response != null && x.request.Response.IsSuccess);
		
		this.requests.ForEach(x =>
        {	
			// Mode gate: the listed host, "/ping" and config-patch paths always go; in "loggedin"
			// everything goes; in "login" everything except "/v1/packet/execute"; in "connect"
			// only the always-allowed ones. Blocked requests wait in the list.
			if(x.request.CurrentUri.Host == "gateway.backend.example" || x.request.CurrentUri.PathAndQuery == "/ping" || x.request.CurrentUri.PathAndQuery.Contains("/v1/config/patch") || this.mode == "loggedin" || (this.mode == "login" && x.request.CurrentUri.PathAndQuery != "/v1/packet/execute")) // Comunication with AWS servers
			{
				// Backoff example: with 20 seconds between retries, a request that failed at 100s
				// realtime is resent from 120s on; inFlight keeps it from being sent twice while a
				// reply is pending.
				if(Time.realtimeSinceStartup - x.lastRetryTime >= this.minSecondsBetweenRetries && !x.inFlight)
				{
					x.inFlight = true;
					x.request.Send();
				}
			}
        });	
	}
	
	/// <summary>
	/// Connection-check mode allows many quick retries: up to 10 retries and 10 network failures,
	/// one second apart.
	/// </summary>
	public void SetCheckConnectionMode()
	{
        this.mode = "connect";
		this.maxRequestRetries = 10;
		this.minSecondsBetweenRetries = 1;
		this.maxNetworkFailures = 10;
	}
	
	public void SetLoginMode()
	{
        this.mode = "login";
		this.maxRequestRetries = 3;
		this.minSecondsBetweenRetries = 20;
		this.maxNetworkFailures = 1;
	}
	
	/// <summary>
	/// Uses the same limits as login mode; only the mode gate differs, which now lets every request
	/// through.
	/// </summary>
	public void SetLoggedInMode()
	{
        this.mode = "loggedin";
		this.maxRequestRetries = 3;
		this.minSecondsBetweenRetries = 20;
		this.maxNetworkFailures = 1;
	}	
	
	private partial class RetryRequest
	{
		public HTTPRequest request;
		public bool checkServerSignature;
		/// <summary>
		/// Raised by failures in HandleResponse, or set straight to maxRequestRetries for fatal
		/// ones.
		/// </summary>
		public int retries;
		public int networkFailures;
		/// <summary>
		/// True from Send until HandleResponse runs; SendRequests skips entries that are in flight.
		/// </summary>
		public bool inFlight;
		public float lastRetryTime;

		public RetryRequest()
		{
			this.checkServerSignature = true;
			// Starting at minus the retry interval makes the first check in SendRequests pass at
			// once: at realtime 0 with 20 seconds, 0 - (-20) = 20 passes. Reading Instance
			// requires the manager to have woken before any RetryRequest is built.
			this.lastRetryTime = -Singleton<HTTPRequestManager>.Instance.minSecondsBetweenRetries; // A first request should be launched inmediately
		}		
	}
	
		
	/// <summary>
	/// On quit, game modes in the "Room" state settle their work, chat is shut down, and a final
	/// SendRequests tries to send what is queued, including anything those steps added through
	/// AddRequest.
	/// </summary>
	void OnApplicationQuit()
	{
		// To save keys 
		if(DungeonFlow.Instance)
		{
			StateMachine main_sm = DungeonFlow.Instance.GetComponent<StateMachine>();
			if(main_sm && main_sm.CurrentState == "Room")
			{
				if((DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.NORMAL) || (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Challenge))
				{
					DungeonFlow.Instance.PayKeysForDungeon(true);
				}
				else if(DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
                {
					Pit.Instance.OnQuit();
                }
                else if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
                {
	                GuildWarController.Instance.OnQuit();
                }

			}
		}
	    Chat.OnApplicationQuit();
		// Try to send pending login requests if any
		this.SendRequests();	
	}
}

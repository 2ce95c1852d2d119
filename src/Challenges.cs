/*
 * Tracks the server's active challenge as a singleton. Pull sends a GET with the player id and
 * session key and hands the parsed JSON to the OnPulled coroutine. When the id changes, OnPulled
 * loads the challenge's on-demand prefab, parents a copy here, spawns its building and dungeon
 * sequence, and then sets the countdown. A RealtimeManager callback runs the countdown down and
 * pulls again when it expires. ActivateUI checks the fame level and pulls, then shows the
 * challenge UI either at once or after its onboarding event completes, which Update polls for.
 */
using BestHTTP;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Onboarding;

public partial class Challenges : Singleton<Challenges>, IConfigResource
{
	public partial class ChallengesConfig : ConfigBase
	{
		public int fameLevelRequired;
	}

	[SerializeField]
	private ConfigId configId;

	// Fame level (zero-based) the player must have reached before the Gauntlet opens
	public int fameLevelRequired;

	public Challenge ActiveChallenge { get; private set; }
	// Seconds until the active challenge ends; -1 while no countdown runs
	public int SecondsToChallengeEnd { get; private set; }
	/// <summary>
	/// Set when ActivateUI has sent the onboarding event; Update polls it until the event completes
	/// and then calls ShowUI.
	/// </summary>
	public bool WaitingForOnboardingToFinish { get; private set; }

	// IConfigResource implementation
	public string Id { get { return configId != null ? configId.Value : null; } }
	public void ResetId() { configId = new ConfigId(); configId.ResetValue(); }

	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new ChallengesConfig();
		}

		ChallengesConfig challengesOutput = configBase as ChallengesConfig;

		challengesOutput.fameLevelRequired = fameLevelRequired;
	}

	public void LoadConfig(object configBase)
	{
		ChallengesConfig challengesOutput = configBase as ChallengesConfig;

		// Apply config changes
		fameLevelRequired = challengesOutput.fameLevelRequired;
	}

	// reset config id
	private void Reset()
	{
		ResetId();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ChallengesConfig>(this);
		}
	}

	#region Unity Functions
	// Init
	protected override void Awake()
	{
		base.Awake();

		WaitingForOnboardingToFinish = false;
		ActiveChallenge = null;
		SecondsToChallengeEnd = -1;
		ApplyConfigPatches();
	}
	
	private void Start()
	{
		// The int passed to this callback is subtracted from SecondsToChallengeEnd on each call.
		RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
		realtimeManager.Add(DecrementSecondsToChallengeEnd);
	}

	private void DecrementSecondsToChallengeEnd(int i)
	{
		// -1 means no countdown, so callbacks do nothing until OnPulled sets seconds_left.
		// Example: at 3 with i = 5 the value reaches -2 and is set to -1. Any open dungeon screen
		// is then backed out of, and Pull runs with no action, so no spinner shows.
		if (SecondsToChallengeEnd == -1)
		{
			return;
		}

		if (SecondsToChallengeEnd >= 0)
		{
			SecondsToChallengeEnd -= i;
			if (SecondsToChallengeEnd <= 0)
			{
				SecondsToChallengeEnd = -1;
					
				// if timer runs out reset things.
				if (Singleton<FrontEnd>.Instance != null && Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive")
				{
					Singleton<FrontEnd>.Instance.dungeonsUI.Back();
				}
				Pull();
			}
		}
	}

	IEnumerator OnPulled(Dictionary<string, object> data, Action action)
	{
		if (data.ContainsKey("active_challenge"))
		{
			// The response contains an active challenge..
			string challengeId = data["active_challenge"].ToString();
			// A repeated id keeps the existing instance; only a first or a new id tears down the
			// old one and loads a replacement.
			if (ActiveChallenge == null || ActiveChallenge.Id != challengeId)
			{
				if (ActiveChallenge != null)
				{
					ActiveChallenge.DestroyBuilding();
					Destroy(ActiveChallenge.gameObject);
					ActiveChallenge = null;
				}

				// find the matching on-demand asset
                OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
                OnDemandConfigResource<Challenge> onDemandResource = ConfigResourceManager.Instance.GetOnDemandResource<Challenge>(challengeId);
				// When no on-demand resource matches the id, ActiveChallenge stays null after the
				// teardown above.
				if (onDemandResource != null)
				{
                    loader.AddReference(onDemandResource);

                    loader.Load();
                    bool failedToLoad = false;
                    while (!loader.HasLoaded)
                    {
                        // Update returning false marks a failed load; the frame wait is skipped
                        // once loading finishes, so no extra frame passes.
                        if (!loader.Update())
                        {
                            failedToLoad = true;
                            break;
                        }

                        if (!loader.HasLoaded)
                        {
                            yield return new WaitForEndOfFrame();
                        }
                    }

                    if (failedToLoad)
                    {
                        // A failed download ends the coroutine here, before seconds_left is read
                        // or the action runs.
                        Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                        yield break;
                    }

					if (onDemandResource.GetReference() != null)
					{
						Challenge challengePrefab = onDemandResource.GetReference().GetComponent<Challenge>();
						var go = Instantiate(challengePrefab.gameObject);
						go.transform.SetParent(transform);
						ActiveChallenge = go.GetComponent<Challenge>();
						// The building goes onto the world map, and the dungeon sequence goes
						// under the new instance, where ShowUI later reads it.
						ActiveChallenge.InstantiateBuilding();
						ActiveChallenge.InstantiateDungeonSequence();
					}
				}
			}
		}
		else
		{
			// The response did not contain an active challenge.
			if(ActiveChallenge != null)
			{
				ActiveChallenge.DestroyBuilding();
				Destroy(ActiveChallenge.gameObject);
				ActiveChallenge = null;
			}
		}

		if (data.ContainsKey("seconds_left"))
		{
			// Convert.ToInt32 accepts the numeric types the JSON parser produces; an absent key
			// stops the countdown.
			SecondsToChallengeEnd = Convert.ToInt32(data["seconds_left"]);
		}
		else
		{
			SecondsToChallengeEnd = -1;
		}

		if (action != null)
		{
			// The spinner is popped only when an action was given, matching the Push in Pull.
			ConnectingUI.Instance.Pop();
			action();
		}
	}

	// Request the active challenge.
	public void Pull(System.Action action = null)
	{
		// Only calls with a callback show the connecting spinner; the timer's pull shows none.
		if (action != null)
		{
			ConnectingUI.Instance.Push();
		}

		// Create the request
		HTTPRequest request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(
			string.Format("v1/player/challenges?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey)
			)), HTTPMethods.Get, (req, response) =>
		{
			Debug.Log("Challenges.Pull results:");
			Debug.Log(response.DataAsText);

			var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

			// The coroutine runs on this component, so OnPulled can wait frames while the
			// on-demand asset loads.
			StartCoroutine(OnPulled(data, action));
		});

		// Do the work
		HTTPRequestManager.Instance.AddRequest(request);
	}
	#endregion

	private void Update()
	{
		if (WaitingForOnboardingToFinish)
		{
			if (ActiveChallenge != null && ActiveChallenge.onboardingEvent != string.Empty)
			{
				if (OnboardingManager.Instance.HasCompleted(ActiveChallenge.onboardingEvent))
				{
					ShowUI();
					WaitingForOnboardingToFinish = false;
				}
			}
			else
			{
				// With no challenge or no onboarding event there is nothing to wait for, so the
				// flag clears without showing the UI.
				WaitingForOnboardingToFinish = false;
			}
		}
	}

	public bool IsUnlocked()
	{
		return Session.Instance.Player.FameLevel >= fameLevelRequired;
	}

	private void ShowUI()
	{
		// FrontEnd is given the instantiated child sequence, which ChallengesUI's activation
		// condition checks, before the dungeons state machine receives Activate.
		ChallengesUI.Instance.ActiveChallenge = ActiveChallenge;
		FrontEnd.Instance.DungeonSequence = ActiveChallenge.DungeonSequence;
        FrontEnd.Instance.dungeons.SendEvent("Activate");
    }

	public void ActivateUI()
	{
		// The message shows fameLevelRequired + 1, so a required level of 4 reads as 5 to the
		// player.
		if (!IsUnlocked())
		{
			// fire the fame level lock message box.
			MessageBoxManager.Instance.Enqueue(string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), fameLevelRequired + 1)
			, true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		Pull(() =>
		{
			// This callback runs after OnPulled has updated ActiveChallenge, so null here means
			// the server reports no challenge or it could not be loaded.
			if (ActiveChallenge == null)
			{
				// fire the coming soon message box.
				MessageBoxManager.Instance.Enqueue("LOCATION_NAME_COMING_SOON".Localise(), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				});
				return;
			}

            // Optimise loading times by clearing out cached dungeon sequence arrays when they should be invalid (otherwise the same dungeon sequences will be use for each dungeon).
            DungeonManager.Instance.CachedOpenDungeonSequences = null;
            
            // zoom into the gauntlet location on the world map.
			MapLocation gauntletLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
			if (gauntletLocation != null)
			{
				gauntletLocation.ZoomIn();
			}
            
            // An unfinished onboarding event is fired and the UI is left for Update to open; an
            // empty or completed event opens the UI at once.
            if (ActiveChallenge.onboardingEvent != string.Empty && !OnboardingManager.Instance.HasCompleted(ActiveChallenge.onboardingEvent))
			{
				OnboardingManager.Instance.SendEvent(ActiveChallenge.onboardingEvent);
				WaitingForOnboardingToFinish = true;
			}
			else
			{
				ShowUI();
			}
		});
	}
}

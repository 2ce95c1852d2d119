using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The 3D map the front end is drawn over. It has three views: the main map with the buildings,
/// the campaign view with the campaign locations, and the tavern view with the tavern's
/// sub-locations (hero hire, bounty board). It owns the map camera and the locations' labels and
/// alert badges.
/// </summary>
public class WorldMap : Singleton<WorldMap>
{
	// Camera presets of TouchCamera used by the views.
	private const string MainMapView = "MapZoomOut";
	private const string SubMapView = "DungeonZoomOut";

	public TouchCamera TouchCamera;
	// The sun light of the map scene.
	public GameObject Sun;

	// The buildings of the main map.
	public List<MapLocation> mapLocations = new List<MapLocation>();
	// The hero hire and bounty board, shown in the tavern view.
	public List<PathedMapLocation> tavernSubLocations = new List<PathedMapLocation>();
	// One per campaign location, shown in the campaign view.
	public List<DungeonSequenceLocation> dungeonSequenceLocations = new List<DungeonSequenceLocation>();

	// The world-space canvas the location labels and alert badges are put on.
	public Canvas locationCanvas;
	public GameObject locationLabelPrefab;
	public GameObject campaignLocationLabelPrefab;
	public GameObject locationAlertPrefab;

	/// <summary>
	/// True while the campaign view is shown.
	/// </summary>
	public bool Campaign { get; private set; }

	/// <summary>
	/// True while the tavern view is shown.
	/// </summary>
	public bool Tavern { get; private set; }

	protected override bool Persistent
	{
		get { return false; }
	}

	private void Start()
	{
		CreateLocationUI();
	}

	private void CreateLocationUI()
	{
		if (locationCanvas == null)
		{
			return;
		}

		foreach (MapLocation location in mapLocations)
		{
			if (location == null)
			{
				continue;
			}
			if (locationLabelPrefab != null)
			{
				location.UI = CreateLabel(locationLabelPrefab);
			}
			if (locationAlertPrefab != null)
			{
				location.CreateLocationAlert(locationCanvas, locationAlertPrefab);
			}
		}

		foreach (PathedMapLocation location in tavernSubLocations)
		{
			if (location == null)
			{
				continue;
			}
			if (locationLabelPrefab != null)
			{
				location.UI = CreateLabel(locationLabelPrefab);
			}
			if (locationAlertPrefab != null)
			{
				location.CreateLocationAlert(locationCanvas, locationAlertPrefab);
			}
		}

		foreach (DungeonSequenceLocation location in dungeonSequenceLocations)
		{
			if (location != null && campaignLocationLabelPrefab != null)
			{
				location.UI = CreateLabel(campaignLocationLabelPrefab);
			}
		}
	}

	private GameObject CreateLabel(GameObject prefab)
	{
		GameObject label = Instantiate(prefab);
		label.transform.SetParent(locationCanvas.transform, false);
		return label;
	}

	private MapLocation FindMapLocation(FrontEnd.MapLocation location)
	{
		return mapLocations.Find(x => x != null && x.location == location);
	}

	/// <summary>
	/// Called as the map scene starts. Coming back from a campaign dungeon reopens its location, so
	/// the player carries on where they left; anything else starts on the main map.
	/// </summary>
	public void OnEnterMap(DungeonFlow.EGameMode mode, DungeonSequence sequence)
	{
		Campaign = false;
		Tavern = false;
		ShowMainMapLocations(true);
		ShowSubLocations(dungeonSequenceLocations, false);
		ShowSubLocations(tavernSubLocations, false);

		if (mode == DungeonFlow.EGameMode.Campaign && sequence != null && !sequence.IsChallengeDungeonSequence)
		{
			EnterCampaign(false);
			OpenDungeon(sequence, null);
		}
		else
		{
			MapLocation campaign = FindMapLocation(FrontEnd.MapLocation.Campaign);
			if (TouchCamera != null && campaign != null)
			{
				TouchCamera.ApplyOverride(MainMapView, campaign.gameObject);
			}
		}

		SetBossLairVisible(Singleton<BossLairManager>.Instance != null && Singleton<BossLairManager>.Instance.IsBossLairVisbile);
		UpdateCameraActivation();
	}

	private void ShowMainMapLocations(bool show)
	{
		foreach (MapLocation location in mapLocations)
		{
			if (location != null)
			{
				location.SetAnimState(show ? "Showing" : "Hidden");
			}
		}
	}

	private static void ShowSubLocations<T>(List<T> locations, bool show) where T : LocationBase
	{
		foreach (T location in locations)
		{
			if (location != null)
			{
				location.SetAnimState(show ? "Showing" : "Hidden");
			}
		}
	}

	private void SetTriggerOnAll<T>(List<T> locations, string trigger) where T : LocationBase
	{
		foreach (T location in locations)
		{
			if (location != null)
			{
				location.SetTrigger(trigger);
			}
		}
	}

	/// <summary>
	/// Switches between the main map and the campaign view.
	/// </summary>
	public void OnCampaignTapped()
	{
		if (Campaign)
		{
			LeaveCampaign();
		}
		else
		{
			if (Tavern)
			{
				LeaveTavern();
			}
			EnterCampaign(true);
		}
	}

	private void EnterCampaign(bool animate)
	{
		Campaign = true;
		if (animate)
		{
			SetTriggerOnAll(mapLocations, "Disappear");
			SetTriggerOnAll(dungeonSequenceLocations, "Appear");
		}
		else
		{
			ShowMainMapLocations(false);
			ShowSubLocations(dungeonSequenceLocations, true);
		}

		foreach (DungeonSequenceLocation location in dungeonSequenceLocations)
		{
			if (location != null)
			{
				location.UpdateLockAppearance();
			}
		}

		MapLocation campaign = FindMapLocation(FrontEnd.MapLocation.Campaign);
		if (TouchCamera != null && campaign != null)
		{
			TouchCamera.ApplyOverride(SubMapView, campaign.gameObject);
		}

		Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CampaignMap");
	}

	private void LeaveCampaign()
	{
		Campaign = false;

		// A location left open is closed with the view.
		if (Singleton<FrontEnd>.Instance != null && Singleton<FrontEnd>.Instance.dungeons != null && Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive")
		{
			Singleton<FrontEnd>.Instance.dungeons.SendEvent("Deactivate");
		}

		SetTriggerOnAll(dungeonSequenceLocations, "Disappear");
		SetTriggerOnAll(mapLocations, "Appear");

		MapLocation campaign = FindMapLocation(FrontEnd.MapLocation.Campaign);
		if (TouchCamera != null && campaign != null)
		{
			TouchCamera.ApplyOverride(MainMapView, campaign.gameObject);
		}

		Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("WorldMap");
	}

	/// <summary>
	/// Opens the tavern view, or brings the camera back to it when a tavern screen closes.
	/// </summary>
	public void OnTavernTapped()
	{
		if (Campaign)
		{
			LeaveCampaign();
		}

		if (!Tavern)
		{
			Tavern = true;
			SetTriggerOnAll(tavernSubLocations, "Appear");
			foreach (PathedMapLocation location in tavernSubLocations)
			{
				if (location != null)
				{
					location.UpdateLockAppearance();
					location.ShowPath(0.5f);
				}
			}
		}

		MapLocation tavern = FindMapLocation(FrontEnd.MapLocation.Tavern);
		if (TouchCamera != null && tavern != null)
		{
			TouchCamera.ApplyOverride(SubMapView, tavern.gameObject);
		}
	}

	private void LeaveTavern()
	{
		Tavern = false;
		SetTriggerOnAll(tavernSubLocations, "Disappear");

		MapLocation tavern = FindMapLocation(FrontEnd.MapLocation.Tavern);
		if (TouchCamera != null && tavern != null)
		{
			TouchCamera.ApplyOverride(MainMapView, tavern.gameObject);
		}
	}

	/// <summary>
	/// Leaves the campaign or tavern view for the main map.
	/// </summary>
	public void GoToMainMap()
	{
		if (Campaign)
		{
			LeaveCampaign();
		}
		if (Tavern)
		{
			LeaveTavern();
		}
	}

	/// <summary>
	/// Goes to the tavern view and waits until the camera has arrived.
	/// </summary>
	public IEnumerator GoToTavern()
	{
		if (!Tavern)
		{
			OnTavernTapped();
		}

		while (TouchCamera != null && TouchCamera.Zooming)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Opens a location's dungeon screen, with the given dungeon selected if there is one. Until
	/// the onboarding lets the player choose, the screen goes straight to the team for the
	/// location's next dungeon.
	/// </summary>
	public void OpenDungeon(DungeonSequence sequence, DungeonBase dungeon)
	{
		if (sequence == null)
		{
			return;
		}

		Singleton<FrontEnd>.Instance.DungeonSequence = sequence;

		if (!sequence.IsChallengeDungeonSequence)
		{
			if (!Campaign)
			{
				if (Tavern)
				{
					LeaveTavern();
				}
				EnterCampaign(false);
			}

			DungeonSequenceLocation location = dungeonSequenceLocations.Find(x => x != null && x.dungeonSequence != null && x.dungeonSequence.Id == sequence.Id);
			if (location != null)
			{
				location.ZoomIn();
			}
		}

		DungeonsUI dungeonsUI = Singleton<FrontEnd>.Instance.dungeonsUI;
		if (dungeon == null && !Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanChooseDungeon"))
		{
			dungeon = sequence.dungeons.Find(x => x != null
				&& Singleton<DungeonManager>.Instance.IsDungeonOpen(x, Singleton<DungeonFlow>.Instance.Difficulty)
				&& !Singleton<Session>.Instance.Player.HasOneStarredDungeon(x, Singleton<DungeonFlow>.Instance.Difficulty));
		}
		dungeonsUI.Dungeon = dungeon;

		if (Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive")
		{
			Singleton<FrontEnd>.Instance.dungeons.SendEvent("Activate");
		}

		Singleton<Onboarding.OnboardingManager>.Instance.BroadcastMessage("OnOpenDungeonSequence", sequence, SendMessageOptions.DontRequireReceiver);

		if (dungeon != null && !Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanChooseDungeon"))
		{
			dungeonsUI.Battle();
		}
	}

	/// <summary>
	/// Shows or hides the Boss Lair building.
	/// </summary>
	public void SetBossLairVisible(bool visible)
	{
		MapLocation bossLair = FindMapLocation(FrontEnd.MapLocation.BossLair);
		if (bossLair != null)
		{
			bossLair.SetHidden(!visible);
		}
	}

	/// <summary>
	/// The map camera draws only while no full-screen window covers the map.
	/// </summary>
	public void UpdateCameraActivation()
	{
		if (TouchCamera == null)
		{
			return;
		}

		bool covered = (Singleton<GuildUI>.Instance != null && Singleton<GuildUI>.Instance.IsActive())
			|| (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen())
			|| (Singleton<EvolutionUI>.Instance != null && Singleton<EvolutionUI>.Instance.IsActive());

		Camera camera = TouchCamera.GetComponent<Camera>();
		if (camera != null)
		{
			camera.enabled = !covered;
		}
	}
}

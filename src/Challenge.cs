/*
 * Represents one challenge. Its onboarding event and night-time flag round-trip through
 * ChallengeConfig via GetConfig and LoadConfig, and are patched in Awake.
 * InstantiateDungeonSequence parents a copy of its dungeon sequence under it. InstantiateBuilding
 * hides the Gauntlet map location's mesh and first child and adds the building. DestroyBuilding
 * reverses that, finding the building by the prefab's name.
 */
using UnityEngine;

public partial class Challenge : MonoBehaviour, IConfigResource
{
	// Config output class
	public partial class ChallengeConfig : ConfigBase
	{
		public string dateAvailability;
		public string onboardingEvent;
		public bool alwaysNightTime;

		public ChallengeConfig()
		{
			dateAvailability = string.Empty;
			onboardingEvent = string.Empty;
		}
	}

	[SerializeField]
	private ConfigId configId;

	// Onboarding event sent before the challenge opens for the first time
	public string onboardingEvent = string.Empty;
	public bool alwaysNightTime;

	// Building that replaces the Gauntlet location's mesh while the challenge runs
	public GameObject buildingPrefab;
	public DungeonSequence dungeonSequence;
	// UI shown by ChallengesUI while the challenge's dungeon sequence is open
	public GameObject uiPrefab;

	/// <summary>
	/// Unlike the dungeonSequence prefab field, this searches this object and its children, so it
	/// finds the copy only after InstantiateDungeonSequence has run.
	/// </summary>
	public DungeonSequence DungeonSequence
	{
		get { return GetComponentInChildren<DungeonSequence>(); }
	}

	// IConfigResource implementation
	public string Id { get { return configId != null ? configId.Value : null; } }
	public void ResetId() { configId = new ConfigId(); configId.ResetValue(); }

    /// <summary>
    /// Reuses the passed config or creates one when the reference is null; only onboardingEvent and
    /// alwaysNightTime are written into it.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
	{
        if (configBase == null)
        {
            configBase = new ChallengeConfig();
        }

		ChallengeConfig challengeOutput = configBase as ChallengeConfig;

		challengeOutput.onboardingEvent = onboardingEvent;
        challengeOutput.alwaysNightTime = alwaysNightTime;
    }

    public void LoadConfig(object configBase)
	{
		ChallengeConfig challengeOutput = configBase as ChallengeConfig;

		// Apply config changes
		onboardingEvent = challengeOutput.onboardingEvent;

        alwaysNightTime = challengeOutput.alwaysNightTime;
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
			ConfigPatchManager.Instance.ApplyConfigPatches<ChallengeConfig>(this);
		}
	}


	/// <summary>
	/// Patching in Awake puts patched values in place as soon as the object exists; with no
	/// ConfigPatchManager the serialized values stay.
	/// </summary>
	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void InstantiateDungeonSequence()
	{
		// Parenting the copy under the challenge lets the DungeonSequence property find it, and
		// removes it when the challenge object is destroyed.
		var go = Instantiate(dungeonSequence.gameObject);
		go.transform.SetParent(transform);
	}

	public void InstantiateBuilding()
	{
		if (buildingPrefab != null && Singleton<WorldMap>.Instance)
		{
			MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
			if (mapLocation != null)
			{
				MeshRenderer mr = mapLocation.GetComponent<MeshRenderer>();
				if (mr != null)
				{
					mr.enabled = false;
				}
				if (mapLocation.transform.childCount > 0)
				{
					Transform tChild = mapLocation.transform.GetChild(0);

					if (tChild != null)
					{
						tChild.gameObject.SetActive(false);
					}
				}

				// The copy keeps the prefab's name because DestroyBuilding finds it by that name;
				// passing false keeps its local position relative to the location.
				GameObject G = Instantiate(buildingPrefab);
				G.name = buildingPrefab.name;
				G.transform.SetParent(mapLocation.transform, false);
			}
		}
	}


	public void DestroyBuilding()
	{
		if (buildingPrefab != null && Singleton<WorldMap>.Instance)
		{
			MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
			if (mapLocation != null)
			{
				MeshRenderer mr = mapLocation.GetComponent<MeshRenderer>();
				if (mr != null)
				{
					mr.enabled = true;
				}
				if (mapLocation.transform.childCount > 0)
				{
					Transform tChild = mapLocation.transform.GetChild(0);
					if (tChild != null)
					{
						tChild.gameObject.SetActive(true);
					}
				}
		
				GameObject chObject = null;
				// Only the first child with the prefab's name is destroyed, and Destroy takes
				// effect at the end of the frame.
				foreach (Transform t in mapLocation.transform)
				{
					if (t.name == buildingPrefab.name)
					{
						chObject = t.gameObject;
						break;
					}
				}

				if (chObject != null)
				{
					Destroy(chObject);
				}
			}
		}
	}
}

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Queues the player's achievements (a hero hired or levelled up, a new fame level, a location
/// reached, new heroes to choose from) and announces them one popup at a time over the map.
/// </summary>
public class ProgressEvents : Singleton<ProgressEvents>
{
	// The order in which queued events are announced when all are shown.
	public enum EventType
	{
		FameLevel,
		HireHero,
		ArchetypeLevel,
		NewArchetypesUnlocked,
		Location
	}

	public class ProgressEventHireHero : ProgressEvent
	{
		public Archetype archetype;

		public ProgressEventHireHero(Archetype archetype) : base(Types.HIRE_HERO)
		{
			this.archetype = archetype;
		}
	}

	public class ProgressEventArchetypeLevel : ProgressEvent
	{
		public Archetype archetype;
		public int level;

		public ProgressEventArchetypeLevel(Archetype archetype, int level) : base(Types.ARCHETYPE_LEVEL)
		{
			this.archetype = archetype;
			this.level = level;
		}
	}

	public class ProgressEventLocation : ProgressEvent
	{
		public DungeonSequence location;

		public ProgressEventLocation(DungeonSequence location) : base(Types.LOCATION)
		{
			this.location = location;
		}
	}

	public class ProgressEventNewArchetypesUnlocked : ProgressEvent
	{
		public List<Archetype> archetypes;

		public ProgressEventNewArchetypesUnlocked(List<Archetype> archetypes) : base(Types.NEW_ARCHETYPES_UNLOCKED)
		{
			this.archetypes = new List<Archetype>(archetypes);
		}
	}

	public class ProgressEventFameLevel : ProgressEvent
	{
		public int fameLevel;

		public ProgressEventFameLevel(int fameLevel) : base(Types.FAME_LEVEL)
		{
			this.fameLevel = fameLevel;
		}
	}

	// The popup for each kind of event; the hero hire popup carries a ProgressEventHireHero
	// component, the others a ProgressEventUI.
	public GameObject fameLevelPrefab;
	public GameObject hireHeroPrefab;
	public GameObject archetypeLevelPrefab;
	public GameObject newArchetypesUnlockedPrefab;
	public GameObject locationPrefab;

	private const string LastFameLevelKey = "progress_events_fame_level";

	private readonly List<ProgressEvent> queued = new List<ProgressEvent>();
	private readonly List<ProgressEvent> toShow = new List<ProgressEvent>();

	/// <summary>
	/// The popup on screen, if any.
	/// </summary>
	public GameObject CurrentEventUI { get; private set; }

	public bool IsShowing()
	{
		return CurrentEventUI != null || toShow.Count > 0;
	}

	public void Add(ProgressEvent progressEvent)
	{
		if (progressEvent != null)
		{
			queued.Add(progressEvent);
		}
	}

	/// <summary>
	/// Announces everything queued, fame levels first.
	/// </summary>
	public void Show()
	{
		CheckFameLevel();
		foreach (EventType type in Enum.GetValues(typeof(EventType)))
		{
			MoveToShow(type);
		}
	}

	/// <summary>
	/// Announces the queued events of one kind; the others wait for a later Show.
	/// </summary>
	public void Show(EventType type)
	{
		if (type == EventType.FameLevel)
		{
			CheckFameLevel();
		}
		MoveToShow(type);
	}

	private void MoveToShow(EventType type)
	{
		for (int i = 0; i < queued.Count; )
		{
			if (GetEventType(queued[i]) == type)
			{
				toShow.Add(queued[i]);
				queued.RemoveAt(i);
			}
			else
			{
				++i;
			}
		}
	}

	/// <summary>
	/// Queues one fame event for each fame level reached since the last one announced.
	/// </summary>
	private void CheckFameLevel()
	{
		if (Singleton<Session>.Instance == null || Singleton<Session>.Instance.Player == null)
		{
			return;
		}

		int fameLevel = Singleton<Session>.Instance.Player.FameLevel;
		int lastFameLevel = PlayerPrefs.GetInt(LastFameLevelKey, -1);
		if (lastFameLevel >= 0)
		{
			for (int level = lastFameLevel + 1; level <= fameLevel; ++level)
			{
				queued.Add(new ProgressEventFameLevel(level));
			}
		}
		if (lastFameLevel != fameLevel)
		{
			PlayerPrefs.SetInt(LastFameLevelKey, fameLevel);
		}
	}

	private static EventType GetEventType(ProgressEvent progressEvent)
	{
		switch (progressEvent.type)
		{
			case ProgressEvent.Types.HIRE_HERO:
				return EventType.HireHero;
			case ProgressEvent.Types.ARCHETYPE_LEVEL:
				return EventType.ArchetypeLevel;
			case ProgressEvent.Types.LOCATION:
				return EventType.Location;
			case ProgressEvent.Types.NEW_ARCHETYPES_UNLOCKED:
				return EventType.NewArchetypesUnlocked;
			default:
				return EventType.FameLevel;
		}
	}

	private GameObject GetPrefab(EventType type)
	{
		switch (type)
		{
			case EventType.HireHero:
				return hireHeroPrefab;
			case EventType.ArchetypeLevel:
				return archetypeLevelPrefab;
			case EventType.NewArchetypesUnlocked:
				return newArchetypesUnlockedPrefab;
			case EventType.Location:
				return locationPrefab;
			default:
				return fameLevelPrefab;
		}
	}

	/// <summary>
	/// Puts up the next popup once the one on screen has closed (its state machine destroys it).
	/// </summary>
	private void Update()
	{
		if (CurrentEventUI != null || toShow.Count == 0 || Singleton<FrontEnd>.Instance == null)
		{
			return;
		}

		ProgressEvent next = toShow[0];
		toShow.RemoveAt(0);

		GameObject prefab = GetPrefab(GetEventType(next));
		if (prefab == null)
		{
			return;
		}

		GameObject go = Instantiate(prefab);
		go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);

		global::ProgressEventHireHero hireHero = go.GetComponent<global::ProgressEventHireHero>();
		if (hireHero != null)
		{
			hireHero.SetProgressEvent(next);
		}
		ProgressEventUI eventUI = go.GetComponent<ProgressEventUI>();
		if (eventUI != null)
		{
			eventUI.ProgressEvent = next;
		}

		if (next.type == ProgressEvent.Types.LOCATION)
		{
			ProgressEventLocation location = next as ProgressEventLocation;
			if (location != null && location.location != null)
			{
				Singleton<Session>.Instance.Player.OnLocationIntroduced(location.location.Id);
			}
		}

		CurrentEventUI = go;
	}
}

/*
 * Abstract base for objectives about dungeon stars, aimed either at a location or at dungeons of
 * one difficulty, optionally a single dungeon. The dungeon and location references are stored in
 * the config as strings through ConfigBase.Save and resolved again with ConfigBase.Load.
 * ConvertDungeonType maps the objective type to a dungeon difficulty for subclasses and for Go.
 * Both star hooks return zero here, so subclasses supply the counting.
 */
using UnityEngine;
using System;

public abstract partial class ObjectiveStars : ObjectiveBase
{
	protected partial class ObjectiveStarsConfig : ObjectiveConfig
	{
		public EType type;
		public string dungeon;
		public string location;
	}

	/// <summary>Whether stars are counted over a location or in dungeons of one difficulty.</summary>
	public EType type;

	/// <summary>For a dungeon type: the one dungeon that counts, or null for any dungeon.</summary>
	public Dungeon dungeon;

	/// <summary>For the Location type: the location whose dungeons count.</summary>
	public DungeonSequence location;
	
	protected ObjectiveStars ()
	{
	}

	bool IsDungeon()
	{
		return !IsLocation();
	}

	bool IsLocation()
	{
		return type == EType.Location;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveStarsConfig();
		}
		
		base.GetConfig(ref o);
		ObjectiveStarsConfig os = o as ObjectiveStarsConfig;
		
		os.type = type;
		os.dungeon = ConfigBase.Save(dungeon);
		os.location = ConfigBase.Save(location);
	}
	
	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
		ObjectiveStarsConfig os = o as ObjectiveStarsConfig;
		
		type = os.type;
		dungeon = ConfigBase.Load<Dungeon>(os.dungeon);
		location = ConfigBase.Load<DungeonSequence>(os.location);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveStarsConfig>(this);
		}
	}

	protected DungeonBase.EDungeonDifficulty ConvertDungeonType(EType type)
	{
		switch (type)
		{
			case EType.NormalDungeon:
				return DungeonBase.EDungeonDifficulty.NORMAL;
				
			case EType.EliteDungeon:
				return DungeonBase.EDungeonDifficulty.ELITE;
				
			case EType.EpicDungeon:
				return DungeonBase.EDungeonDifficulty.EPIC;
		}
		
		// Location, or any type not listed above, falls back to normal difficulty.
		return DungeonBase.EDungeonDifficulty.NORMAL;
	}

	public virtual int OnRefreshStarCount()
	{
		return 0;
	}

	public virtual int OnCollectStars(DungeonBase collect_dungeon, int stars)
	{
		return 0;
	}
	
	public override void Go()
	{
		// If onboarding consumes the event, the quest UI is only closed and no dungeon is opened.
		if (Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenDungeon"))
		{
			QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
			return;
		}

		if (type == EType.Location)
		{

			if (location)
			{
				// A location opens only when its first dungeon is open at normal difficulty,
				// otherwise Go does nothing; this line expects the location to hold at least one
				// dungeon.
				if (DungeonManager.Instance.IsDungeonOpen(location.dungeons[0], DungeonBase.EDungeonDifficulty.NORMAL))
				{
					FrontEnd.Instance.DungeonSequence = location;
					WorldMap.Instance.OpenDungeon(FrontEnd.Instance.DungeonSequence, null);
				}
			}
			else
			{
				GoToRelevantDungeonUI.Open(delegate {
					SetUpTeam ();
				});
			}
		}
		else
		{
			DungeonBase.EDungeonDifficulty difficulty = ConvertDungeonType(type);

			if (dungeon)
			{
				// The filter accepts only the chosen difficulty and, when a dungeon is set, only a
				// dungeon with the same Id.
				GoToRelevantDungeonUI.Open(delegate { SetUpTeam (); }, delegate(DungeonBase d, DungeonBase.EDungeonDifficulty diff) { return diff == difficulty && d.Id == dungeon.Id; });
			}
			else
			{
				GoToRelevantDungeonUI.Open(delegate { SetUpTeam (); }, delegate(DungeonBase d, DungeonBase.EDungeonDifficulty diff) { return diff == difficulty; });
			}
		}
	}
}

/*
 * Models a dungeon as an ordered list of rooms, each holding combatant entries that pair a
 * combatant prefab with a level offset. Read-only queries walk every room to collect distinct
 * enemy elements and weaknesses, to test for or count monsters by MonsterInfo data or combatant
 * Id, and to gather prefabs for preloading. GetConfig and LoadConfig add the rooms to the
 * DungeonBase config, storing each combatant as its Id string and resolving it back through
 * ConfigResourceManager. Awake applies any config patches before the base class's Start runs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Dungeon : DungeonBase
{
	/// <summary>
	/// Room order is kept as listed; GetRoom indexes this list directly, so its argument must lie
	/// in 0..Count-1.
	/// </summary>
	public List<Room> rooms = new List<Room>();

	public Dungeon()
    {
		
	}

	public override int GetRoomCount()
	{
		return rooms.Count;
	}

	public override DungeonBase.Room GetRoom(int i)
	{
		return rooms[i];
	}

	public override List<Card.ECardElement> EnemyWeaknesses
	{
		get
		{
			// Every combatant in every room adds its weaknesses, and Distinct then drops repeats
			// shared between combatants.
			List<Card.ECardElement> enemyWeaknessElements = new List<global::Card.ECardElement>();
			for (var i = 0; i < rooms.Count; ++i) {
				for (var j = 0; j < rooms[i].combatants.Count; ++j) {
					enemyWeaknessElements.AddRange(rooms[i].combatants[j].combatant.WeakAgainstElements);
				}
			}
		    return enemyWeaknessElements.Distinct().ToList();
		}
	}

	public override List<Card.ECardElement> EnemyElements
	{
		get
		{
			List<Card.ECardElement> enemyElements = new List<global::Card.ECardElement>();
			for (var i = 0; i < rooms.Count; ++i) {
				for (var j = 0; j < rooms[i].combatants.Count; ++j) {
					enemyElements.AddRange(rooms[i].combatants[j].combatant.Elements);
				}
			}
            return enemyElements.Distinct().ToList();
		}
	}

	protected partial class RoomConfig
    {
        public List<CombatantDataConfig> combatants;

        public RoomConfig()
        {
            combatants = new List<CombatantDataConfig>();
        }
    }

    protected partial class DungeonConfig : DungeonBaseConfig
    {
        public List<RoomConfig> rooms;

        public DungeonConfig()
		{
			rooms = new List<RoomConfig>();
		}
    }

/// <summary>
/// Null combatant slots are skipped, and a combatant without a MonsterInfo component never matches;
/// the search stops at the first match.
/// </summary>
public override bool ContainsMonster(MonsterInfo.MonsterInfoData data)
{
	foreach (var room in rooms)
	{
		foreach (var combatantData in room.combatants)
		{
			if (combatantData.combatant == null)
			{
				continue;
			}

			var monster = combatantData.combatant.GetComponent<MonsterInfo>();
			if (monster != null && data.Match(monster.Data))
			{
				return true;
			}
		}
	}

	return false;
}

/// <summary>
/// True when any combatant's Id equals any entry of configIds; an empty array always gives false.
/// </summary>
public override bool ContainsMonsters(string[] configIds)
{
	foreach (var room in rooms)
	{
		foreach (var combatantData in room.combatants)
		{
			if (combatantData.combatant == null)
			{
				continue;
			}

			for (int i = 0; i < configIds.Length; ++i)
			{
				if (combatantData.combatant.Id == configIds[i])
				{
					return true;
				}
			}
		}
	}

	return false;
}

/// <summary>
/// Counts entries rather than distinct prefabs, so one prefab placed in two rooms adds 2.
/// </summary>
public override int NumberOfMonster(MonsterInfo.MonsterInfoData data)
{
	int numMonsters = 0;

	foreach (var room in rooms)
	{
		foreach (var combatantData in room.combatants)
		{
			if (combatantData.combatant == null)
			{
				continue;
			}

			var monster = combatantData.combatant.GetComponent<MonsterInfo>();
			if (monster != null && data.Match(monster.Data))
			{
				numMonsters++;
			}
		}
	}

	return numMonsters;
}

/// <summary>
/// A combatant is counted once per matching entry in configIds; with configIds {"a", "a"} and one
/// combatant whose Id is "a", the result is 2.
/// </summary>
public override int NumberOfMonsters(String[] configIds)
{
	int numMonsters = 0;

	foreach (var room in rooms)
	{
		foreach (var combatantData in room.combatants)
		{
			if (combatantData.combatant == null)
			{
				continue;
			}

			for (int i = 0; i < configIds.Length; ++i)
			{
				if (combatantData.combatant.Id == configIds[i])
				{
					numMonsters++;
				}
			}
		}
	}

	return numMonsters;
}

    public override void GetConfig(ref ConfigBase o)
    {
		// Creating the derived config before the base call means the base's null check finds an
		// object and fills this DungeonConfig. Any object passed in is discarded.
		o = new DungeonConfig();
        base.GetConfig(ref o);

        DungeonConfig c = o as DungeonConfig;
        foreach (var r in rooms)
        {
            RoomConfig rc = new RoomConfig();
            foreach (var cb in r.combatants)
            {
                if (cb.combatant == null)
                {
                    // The error is only logged; the entry is still written with a null Id so the
                    // room keeps its slot count.
                    Debug.LogError("Invalid Dungeon setup - null combatant: " + name);
                }
                CombatantDataConfig cc = new CombatantDataConfig();
                cc.combatant = cb.combatant != null ? cb.combatant.Id : null;
                cc.levelOffset = cb.levelOffset;
                rc.combatants.Add(cc);
            }
            c.rooms.Add(rc);
        }
    }

    /// <summary>
    /// Base fields load first, then rooms are rebuilt from scratch. maxInRoom is not in the config,
    /// so loaded entries keep 0, meaning no limit.
    /// </summary>
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DungeonConfig c = o as DungeonConfig;
        rooms = new List<Room>();
        foreach (var r in c.rooms)
        {
            Room n = new Room();
            n.combatants = new List<CombatantData>();
            foreach (var cb in r.combatants)
            {
                CombatantData cc = new CombatantData();
                cc.combatant = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(cb.combatant);
                cc.levelOffset = cb.levelOffset;
                n.combatants.Add(cc);
            }
            rooms.Add(n);
        }
    }
	
	public void ApplyConfigPatches()
	{
		// Without a ConfigPatchManager instance, no patches are applied and nothing is logged.
		if (Singleton<ConfigPatchManager>.Instance != null) {
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DungeonConfig>(this, false);
		}
	}

	private void Awake()
	{
		// Unity runs Awake before Start, so patched reward lists are in place before
		// DungeonBase.Start instantiates them.
		ApplyConfigPatches();
	}

	public override List<Combatant> GetCombatantPrefabs()
	{
		var result = new List<Combatant>();
		foreach (var room in rooms)
		{
			foreach (var combatant in room.combatants)
			{
				if (combatant.combatant == null)
				{
					continue;
				}
				
				result.Add(combatant.combatant);
				// Combatants that this prefab's cards summon or swap in are appended right after
				// it; a prefab used several times appears several times.
				AddPrefabsFromCards(ref result, combatant.combatant);
			}
		}
		return result;
	}
}

/*
 * Describes a PVP dungeon of one arena room with no fixed enemies. GetRoom builds that room lazily
 * through DungeonFlow and returns the cached one afterwards. Config saving and loading defer to
 * DungeonBase with a PVP-specific config type, and Awake applies config patches for that type.
 */
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

[AdvancedInspector.AdvancedInspector(true)]
public class PVPDungeon : DungeonBase
{
    public PVPDungeon()
    {
    }

    public override int GetRoomCount()
    {
        return 1;
    }

    /// <summary>
    /// The index is ignored: any i, even out of range, gives the same room, matching a room count
    /// of 1.
    /// </summary>
    public override DungeonBase.Room GetRoom(int i)
    {
        if (this.room == null)
        {
            this.room = Singleton<DungeonFlow>.Instance.CreatePitRoom();
        }
        return this.room;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        // Created before the base call so the base receives a PVPDungeon.DungeonConfig in o.
        o = new PVPDungeon.DungeonConfig();
        base.GetConfig(ref o);
        PVPDungeon.DungeonConfig dungeonConfig = o as PVPDungeon.DungeonConfig;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        PVPDungeon.DungeonConfig dungeonConfig = o as PVPDungeon.DungeonConfig;
    }

    public void ApplyConfigPatches()
    {
        // Patching is skipped when no ConfigPatchManager instance exists.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PVPDungeon.DungeonConfig>(this, false);
        }
    }

    private void Awake()
    {
        this.ApplyConfigPatches();
    }

    public override List<Card.ECardElement> EnemyWeaknesses
    {
        get
        {
            // A new empty list is built on every read, so callers never share one list.
            List<Card.ECardElement> list = new List<Card.ECardElement>();
            return list;
        }
    }

    public override List<Card.ECardElement> EnemyElements
    {
        get
        {
            List<Card.ECardElement> list = new List<Card.ECardElement>();
            return list;
        }
    }

    public override List<Combatant> GetCombatantPrefabs()
    {
        return new List<Combatant>();
    }

    protected class DungeonConfig : DungeonBase.DungeonBaseConfig
    {
        public DungeonConfig()
        {
        }
    }

    // The single arena room, made by DungeonFlow on first use
    private DungeonBase.Room room;
}

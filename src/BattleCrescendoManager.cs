/*
 * Supplies crescendo buff data for battles from a table that maps game turns to ability levels.
 * The queries read the current turn from DungeonFlow and the buff from the first combatant. They
 * return 0, or -1 for the turn count, when any of these is missing. The table and the buff travel
 * through BattleCrescendoManagerConfig on save and load, with the buff stored as an id. Config
 * patches are applied in Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class BattleCrescendoManager : Singleton<BattleCrescendoManager>, IConfigResource
{
    [Serializable]
    public partial class AbilityLevelAtTurn
    {
        /// <summary>From this game turn on, the crescendo ability has AbilityLevel.</summary>
        public int GameTurn;
        /// <summary>
        /// The level used from GameTurn on. GetNextPercentageValue passes it to the buff's
        /// ComputeLevelValue.
        /// </summary>
        public int AbilityLevel;
    }
    
    partial class BattleCrescendoManagerConfig : ConfigBase
    {
        public List<AbilityLevelAtTurn> abilityLevelsAtTurn = new List<AbilityLevelAtTurn>();
        public string crescendoBuffId;
    }

    /// <summary>
    /// The crescendo applies only in Pit and GuildWarBattle modes.
    /// </summary>
    public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
    {
        return gameMode == DungeonFlow.EGameMode.Pit || gameMode == DungeonFlow.EGameMode.GuildWarBattle;
    }
    
    /// <summary>
    /// The UI shows once the hero's buff reports a positive percentage.
    /// </summary>
    public bool ShouldEnableUI()
    {
        return GetCurrentPercentageValue() > 0;
    }

    /// <summary>
    /// Takes the level of the next threshold after the current turn and asks the hero's buff to
    /// compute that level's value. It returns 0 when there is no game, no combatant or no buff, or
    /// when no threshold lies ahead.
    /// </summary>
    public float GetNextPercentageValue()
    {
        if (Game.Instance)
        {
            List<Combatant> combatants = Game.Instance.Combatants;
            if (combatants.Count > 0)
            {
                // The first combatant is taken as the hero.
                Combatant hero = combatants[0];
                if (hero && hero.CrescendoBuff != null)
                {
                    return hero.CrescendoBuff.levelUpData.ComputeLevelValue(GetAbilityLevelNextAvailable(), 0);
                }
            }
        }

        return 0;
    }
    
    public float GetCurrentPercentageValue()
    {
        if (Game.Instance)
        {
            List<Combatant> combatants = Game.Instance.Combatants;
            if (combatants.Count > 0)
            {
                Combatant hero = combatants[0];
                if (hero && hero.CrescendoBuff != null)
                {
                    return hero.CrescendoBuff.PercentageValue;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Example: thresholds at turns 3, 6 and 9 at turn 4 give 6 - 4 = 2. Past the last threshold,
    /// or without DungeonFlow, it returns -1.
    /// </summary>
    public int GetRemainingTurnsUntilPercentageChange()
    {
        AbilityLevelsAtTurns.OrderBy(x => x.GameTurn);
        if (Singleton<DungeonFlow>.Instance)
        {
            int currentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;
            // The comparison is strict, so a threshold equal to the current turn counts as already
            // reached.
            List<AbilityLevelAtTurn> availableLevels = AbilityLevelsAtTurns.FindAll(x => x.GameTurn > currentTurn);
            if (availableLevels != null && availableLevels.Count > 0)
            {
                return availableLevels.Min(x => x.GameTurn) - currentTurn;
            }
        }

        return -1;
    }

    int GetAbilityLevelNextAvailable()
    {
        AbilityLevelsAtTurns.OrderBy(x => x.GameTurn);
        if (Singleton<DungeonFlow>.Instance)
        {
            int currentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;
            List<AbilityLevelAtTurn> availableLevels = AbilityLevelsAtTurns.FindAll(x => x.GameTurn > currentTurn);
            if (availableLevels != null && availableLevels.Count > 0)
            {
                // Example: with entries 3→1 and 6→2 at turn 4, the earliest later entry gives 2.
                return availableLevels.OrderBy(x => x.GameTurn).First().AbilityLevel;
            }
        }

        return 0;
    }

    public int GetAbilityLevelForCurrentTurn()
    {
        AbilityLevelsAtTurns.OrderBy(x => x.GameTurn);
        if (Singleton<DungeonFlow>.Instance)
        {
            int currentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;
            // Picks the highest level among all reached entries, not the latest entry's level.
            // Example: with entries 3→1 and 6→2 at turn 7, it gives 2.
            List<AbilityLevelAtTurn> availableLevels = AbilityLevelsAtTurns.FindAll(x => x.GameTurn <= currentTurn);
            if (availableLevels != null && availableLevels.Count > 0)
            {
                return availableLevels.Max(x => x.AbilityLevel);
            }
        }

        return 0;
    }
    
    public void GetConfig(ref ConfigBase configBase)
    {
        // The ref argument is replaced with a new config. The list is assigned by reference, not
        // copied.
        configBase = new BattleCrescendoManagerConfig();
        var config = configBase as BattleCrescendoManagerConfig;
        config.abilityLevelsAtTurn = AbilityLevelsAtTurns;
        config.crescendoBuffId = ConfigBase.Save(CrescendoBuff);
    }

    public void LoadConfig(object configBase)
    {
        // Expects a BattleCrescendoManagerConfig, then resolves the buff from its saved id.
        var config = configBase as BattleCrescendoManagerConfig;
        AbilityLevelsAtTurns = config.abilityLevelsAtTurn;
        CrescendoBuff = ConfigBase.Load<ArchetypeAbility>(config.crescendoBuffId);
    }

    #region ConfigResource

    public string Id
    {
        // Null until an id has been assigned.
        get { return configId != null ? configId.Value : null; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new component
    /// gets a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    #endregion
    
    protected override void Awake()
    {
        base.Awake();
        // Runs after base.Awake, so patches act on the configured instance.
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        // Without a patch manager, the serialized values stay unpatched.
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BattleCrescendoManagerConfig>(this, false);
        }
    }

    /// <summary>The levels the crescendo buff reaches as the battle's turns go by.</summary>
    public List<AbilityLevelAtTurn> AbilityLevelsAtTurns = new List<AbilityLevelAtTurn>();

    /// <summary>The ability every combatant gets in the modes that use the crescendo.</summary>
    public ArchetypeAbility CrescendoBuff;

    /// <summary>
    /// Serialized so the id persists with the component.
    /// </summary>
    [SerializeField]
    private ConfigId configId;
}

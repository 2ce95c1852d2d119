/*
 * A Charge that adds the frame's elapsed seconds in each LateUpdate, when the game state allows
 * it. Normally the parent SynchronizedGame's charging phase decides. A set ChargeTurn instead ties
 * charging to whether the parent combatant's faction is ready to play a card. Even then, a zero
 * factor can stop gain, for player controlled combatants off their turn or for combatants the game
 * says cannot charge. The base LateUpdate runs last, so a charge that fills this frame is reported
 * this frame.
 */
using UnityEngine;
using AdvancedInspector;

[AddComponentMenu("Card/TimeCharge")]
public partial class TimeCharge : Charge
{
    public TimeCharge() {}

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new TimeChargeConfig();
        }
        base.GetConfig(ref o);
        TimeChargeConfig obj_config = o as TimeChargeConfig;
        obj_config.chargeTurn = ChargeTurn;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        TimeChargeConfig obj_config = o as TimeChargeConfig;
        ChargeTurn = obj_config.chargeTurn;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<TimeChargeConfig>(this, false);
        }
    }

    void Start()
    {
        Targeting = GetComponent<Targeting>();
	}
	
	protected override void LateUpdate()
	{
        bool readyToCharge = true;
        // Parents are looked up only while both are still missing. If neither is found, the lookup
        // repeats every frame.
        if (SynchronizedGameParent == null && CombatantParent == null)
        {
            SynchronizedGameParent = GetComponentInParent<SynchronizedGame>();
            CombatantParent = GetComponentInParent<Combatant>();
        }

        if (SynchronizedGameParent)
        {
            readyToCharge = SynchronizedGameParent.IsInCardChargingPhase();
        }

        // A set ChargeTurn overrides the phase check: Mine counts while the faction is ready to
        // play a card, Theirs while it is not.
        if (Game.Instance.GameManager && ChargeTurn != EChargeTurn.NONE && CombatantParent)
        {
            if ((Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) && ChargeTurn == EChargeTurn.Mine) || (!Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) && ChargeTurn == EChargeTurn.Theirs))
            {
                readyToCharge = true;
            }
            else
            {
                readyToCharge = false;
            }
        }

        if (readyToCharge)
        {
            float factor = 1.0f;
            // With a Targeting component, time stops only for a player controlled combatant whose
            // faction is not ready. Without one, it stops when the game says the combatant cannot
            // charge.
            if (CombatantParent != null && Targeting != null)
            {
                if (Game.Instance.GameManager && !Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) && Singleton<DungeonFlow>.Instance.PlayerTeam.IsPlayerControlled(CombatantParent))
                {
                    factor = 0.0f;
                }
            }
            else if (CombatantParent != null && !Game.Instance.CanCombatantCharge(CombatantParent))
            {
                factor = 0.0f;
            }

            AddCharge(Time.deltaTime * factor);
        }

		base.LateUpdate();
	}

    public override string GetDurationTag()
    {
        return "SECONDS_DURATION";
    }

    private partial class TimeChargeConfig : ChargeConfig {
        public TimeCharge.EChargeTurn chargeTurn;
    }

    /// <summary>
    /// Whose turn the time counts in: NONE during the charging phase, Mine while the combatant's
    /// side picks cards, Theirs while it does not.
    /// </summary>
    public enum EChargeTurn
    {
        NONE,
        Mine,
        Theirs
    }

    public EChargeTurn ChargeTurn = EChargeTurn.NONE;

    private Targeting Targeting;

    private SynchronizedGame SynchronizedGameParent;

    private Combatant CombatantParent;
}

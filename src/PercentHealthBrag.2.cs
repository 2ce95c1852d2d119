/*
 * Fails the brag when a health check finds the player team's health percent below PercentHealth.
 * Failed is set again on every check, so the brag can recover.
 */
using UnityEngine;

public partial class PercentHealthBrag : BragBase
{
    public PercentHealthBrag()
        : base()
    {
    }

    public override string Description
    {
        get
        {
            return string.Format("BRAG_OBJECTIVE_HEALTH".Localise(), PercentHealth);
        }
    }

    public override string BattleLogText
    {
        get
        {
            // Passing "{0}" and "{1}" as arguments keeps those placeholders in the text for a
            // later format, and PercentHealth fills {2}.
            return string.Format("BRAG_HEALTH".Localise(), "{0}", "{1}", PercentHealth);
        }
    }

    public override void OnCheckArchetypeHealth()
    {
        Failed = (DungeonFlow.Instance.PlayerTeam.GetTeamHealthPercent() < PercentHealth);
    }
}

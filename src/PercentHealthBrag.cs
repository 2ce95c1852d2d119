public class PercentHealthBrag : BragBase
{
    public int PercentHealth;

    // Creates an instance of the PercentHealthBrag class.
    public PercentHealthBrag()
    {
    }

    // Gets the description for this instance of the brag.
    public override string Description
    {
        get
        {
            return string.Format("BRAG_OBJECTIVE_HEALTH".Localise(), PercentHealth);
        }
    }

    // Gets the battle log text for this instance of the brag.
    public override string BattleLogText
    {
        get
        {
            // The first two placeholders are filled with literal "{0}" and "{1}" so a later format
            // call can fill them; the percentage goes in as the third argument.
            return string.Format("BRAG_HEALTH".Localise(), "{0}", "{1}", PercentHealth);
        }
    }

    // Check the archetype health, and see if it turns this brag "Failed"
    public override void OnCheckArchetypeHealth()
    {
        // Recomputed on every check, so health rising back to the threshold clears an earlier
        // failure; exactly equal passes.
        Failed = DungeonFlow.Instance.PlayerTeam.GetTeamHealthPercent() < PercentHealth;
    }
}

public class WithinTurnsBrag : BragBase
{
    public int NumberOfTurns;

    // Creates an instance of the WithinTurnsBrag class.
    public WithinTurnsBrag()
    {
    }

    // Gets the descripton for this instance of the brag.
    public override string Description
    {
        get
        {
            return string.Format("BRAG_OBJECTIVE_TURNS".Localise(), NumberOfTurns);
        }
    }

    // Gets the battle log text for this instance of the brag.
    public override string BattleLogText
    {
        get
        {
            // The literal "{0}" and "{1}" keep those placeholders for a later format call; the
            // turn limit fills the third.
            return string.Format("BRAG_TURNS".Localise(), "{0}", "{1}", NumberOfTurns);
        }
    }

    // Process the number of turns that have elapsed.
    public override void OnTurnsElapsed(int turns)
    {
        // The limit is exclusive: with NumberOfTurns 5, reaching turn 5 already fails, so the
        // battle must end within 4.
        if (!Failed && turns >= NumberOfTurns)
        {
            Failed = true;
        }
    }
}

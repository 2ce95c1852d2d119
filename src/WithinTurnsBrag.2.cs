/*
 * Fails the brag once the reported turn count reaches NumberOfTurns. With NumberOfTurns set to 3,
 * a report of 2 turns passes and a report of 3 fails.
 */
using UnityEngine;

public partial class WithinTurnsBrag : BragBase
{
    public WithinTurnsBrag()
        : base()
    {
    }

    public override string Description
    {
        get
        {
            return string.Format("BRAG_OBJECTIVE_TURNS".Localise(), NumberOfTurns);
        }
    }

    public override string BattleLogText
    {
        get
        {
            return string.Format("BRAG_TURNS".Localise(), "{0}", "{1}", NumberOfTurns);
        }
    }

    public override void OnTurnsElapsed(int turns)
    {
        if (Failed == false && turns >= NumberOfTurns)
        {
            Failed = true;
        }
    }
}

/*
 * Runs an intro action. Init moves the action straight to its performing state and sends a Begin
 * event. On entering that state the performer is forced into its Intro state, and on entering the
 * clean-up state CleanUp runs.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class IntroAction : ActionBase
{
    public IntroAction()
    : base()
    {

    }
    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);
        CurrentState = State.PerformingAction;
        ActionEvent("Begin");
    }
    protected override void OnStateChanged(ActionBase.State old_state, ActionBase.State new_state)
    {
        base.OnStateChanged(old_state, new_state);
        switch (new_state)
        {
            case ActionBase.State.Charging:
                break;
            case ActionBase.State.PerformingAction:
                // With no performer the forced state is skipped instead of failing.
                if (Performer != null)
                {
                    Performer.ForceState("Intro");
                }
                break;
            case ActionBase.State.ShutingDown:
                break;
            case ActionBase.State.CleaningUp:
                CleanUp();
                break;
        }
    }
    public override void CleanUp()
    {
        base.CleanUp();
    }
}

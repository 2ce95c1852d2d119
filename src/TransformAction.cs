/*
 * Combat action that plays a transform tween. Init caches the performer's mesh and this object's
 * Animator, sets the state to PerformingAction, whose handler hides the mesh, and fires the Begin
 * event. Update waits for the tween to nearly finish, then shows the mesh again, forces the
 * performer's Appear state and hides the tween's own mesh. The action can finish only after that,
 * and clean-up destroys the action object.
 */
using AdvancedInspector;
using UnityEngine;
using System.Collections.Generic;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public partial class TransformAction : ActionBase
{
    public TransformAction()
    {
    }

    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);

        // Takes the first SkinnedMeshRenderer under the performer; with none, nothing is hidden
        // and finishing depends on CanFinish alone.
        SMR = Performer.GetComponentInChildren<SkinnedMeshRenderer>();

        TweenAnimator = GetComponent<Animator>();

        CurrentState = State.PerformingAction;

        ActionEvent("Begin");
    }

    public override void Update()
    {
        base.Update();

        if (CurrentState == State.PerformingAction && SMR && SMR.enabled == false && TweenAnimator)
        {
            // A normalized time of 0.97 on layer 0 counts as done, so the reveal happens just
            // before the tween ends.
            if (TweenAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.97f && SMR)
            {
                SMR.enabled = true;

                Performer TweenParent = SMR.GetComponentInParent<Performer>();
                if (TweenParent)
                {
                    TweenParent.ForceState("Appear", 0.0f);
                }

                SkinnedMeshRenderer TweenSMR = TweenAnimator.GetComponentInChildren<SkinnedMeshRenderer>();
                TweenSMR.enabled = false;
            }
        }
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);
        switch (new_state)
        {
            case State.Charging:
                break;
            case State.PerformingAction:
                if (SMR)
                {
                    SMR.enabled = false;
                }
                break;
            case State.ShutingDown:
                break;
            case State.CleaningUp:
                CleanUp();
                break;
        }
    }

    public void EnableProp(string name)
    {
        SetPropEnabled(name, true);
    }

    public override bool IsReadyToFinishPerformingAction()
    {
        // Finishing is blocked while the performer's mesh is still hidden.
        if (CanFinish() && (!SMR || SMR.enabled))
        {
            return true;
        }
        return false;
    }

    public override bool ActionEvent(string name)
    {
        bool result = base.ActionEvent(name);

        return result;
    }

    public override void CleanUp()
    {
        base.CleanUp();
        // Destroying this object also removes the tween Animator, which lives on it.
        Destroy(gameObject);
    }

    /// <summary>The performer's mesh, hidden while the transform tween plays.</summary>
    private SkinnedMeshRenderer SMR;

    /// <summary>The Animator on this action's object that plays the transform tween.</summary>
    private Animator TweenAnimator;
}

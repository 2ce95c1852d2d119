/*
 * Shield-raising combat action. A shield that is already held is sheathed first, and the new one
 * is drawn once that animation returns to idle; with no shield held, it is drawn at once.
 */
using AdvancedInspector;
using UnityEngine;
using System.Collections.Generic;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public partial class ShieldAction : ActionBase
{
    public ShieldAction()
    {
    }

    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);
        switch (new_state)
        {
            case State.Charging:
                // Charges only when no physical shield is held and a physical shield is being
                // played.
                if (!Performer.HasPhysicalShield() && Performer.IsPlayingPhysicalShield())
                {
                    Performer.SetTrigger("ChargeShield");
                }
                break;
            case State.PerformingAction:
                if (Performer.HasPhysicalShield())
                {
                    Performer.SetTrigger("SheatheShield");
                    // Drawing waits until OnAnimationStateChanged sees the sheathe state end in
                    // idle.
                    SheathingShield = true;
                }
                else
                {
                    DrawShield();
                }
                break;
            case State.CleaningUp:
                CleanUp();
                break;
        }
    }

    void DrawShield()
    {
        Performer.SetTrigger("DrawShield");
        // When a PerformAction custom event is defined, the effect is not applied here.
        if (!CustomEvents.ContainsKey("PerformAction"))
        {
            ApplyEffect();
        }
    }

    public override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        base.OnAnimationStateChanged(prev_state, new_state);

        // Only the sheathe-to-idle transition triggers the draw, and clearing the flag first makes
        // it happen once.
        if (SheathingShield && prev_state == PerformerAnims.HASH_STATE_COMBAT_SHEATHE_SHIELD && new_state == PerformerAnims.HASH_STATE_COMBAT_IDLE)
        {
            SheathingShield = false;
            DrawShield();
        }
    }

    public override void CleanUp()
    {
        base.CleanUp();
    }

    /// <summary>Set while the held shield is being sheathed, before the new one is drawn.</summary>
    private bool SheathingShield;
}

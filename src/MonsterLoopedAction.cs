/*
 * Drives a monster action through four phases. It waits for the animator to reach the combat loop,
 * stays there for LoopTime seconds, then sends LoopFinished and the LoopedActionOutOf trigger.
 * Before it leaves, it can stop particles on the listed props. Update advances the timer and the
 * phase, and OnAnimationStateChanged starts the looping phase.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class MonsterLoopedAction : MonsterAction
{
    public MonsterLoopedAction() : base()
    {
        // The default loop lasts one second, and an empty list means no props have particles to
        // stop.
        LoopTime = 1.0f;
        PropParticlesToShutdown = new List<string>();
    }

    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);
        // Each Init restarts from the Into phase with a zeroed timer.
        LoopState = LoopedActionState.Into;
        CurrLoopTime = 0;
    }
    public override void Update()
    {
        base.Update();
        switch (LoopState)
        {
            case LoopedActionState.Into:
                break;
            case LoopedActionState.Looping:
                // The timer only grows while looping. With LoopTime 1.0 at 60 frames per second,
                // it passes the limit after about 60 frames.
                CurrLoopTime += Time.deltaTime;
                if (CurrLoopTime > LoopTime)
                {
                    if (PropParticlesToShutdown.Count > 0)
                    {
                        LoopState = LoopedActionState.WaitForParticleShutdown;
                        // Each listed prop has its particles stopped, and its live instances are
                        // detached from their parents so they stay put instead of following them.
                        foreach (string propname in PropParticlesToShutdown)
                        {
                            ShutdownParticles(propname);
                            if (Props.ContainsKey(propname))
                            {
                                foreach (GameObject obj in Props[propname].PropInstances)
                                {
                                    if (obj != null)
                                    {
                                        obj.transform.parent = null;
                                    }
                                }
                            }
                        }
                        Performer.DoEvent("LoopFinished");
                        LoopState = LoopedActionState.OutOf;

                        Performer.SetTrigger("LoopedActionOutOf");
                    }
                    else
                    {
                        // With no props listed, the loop ends at once with the same event and
                        // trigger.
                        Performer.DoEvent("LoopFinished");
                        LoopState = LoopedActionState.OutOf;

                        Performer.SetTrigger("LoopedActionOutOf");
                    }

                }
                break;
            case LoopedActionState.WaitForParticleShutdown:
                // Waiting ends only when every instance of every listed prop compares equal to
                // null, which in Unity includes destroyed objects. Props missing from Props do not
                // hold up the wait.
                bool AllParticlesDone = true;
                foreach (string propname in PropParticlesToShutdown)
                {
                    if (Props.ContainsKey(propname))
                    {
                        foreach (GameObject obj in Props[propname].PropInstances)
                        {
                            if (obj != null)
                            {
                                AllParticlesDone = false;
                            }
                        }
                    }
                }
                if (AllParticlesDone)
                {
                    LoopState = LoopedActionState.OutOf;

                    Performer.SetTrigger("LoopedActionOutOf");
                }
                break;
            case LoopedActionState.OutOf:
                break;
        }
    }
    public override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        base.OnAnimationStateChanged(prev_state, new_state);
        // Only the combat loop animation state, matched by hash, starts the looping phase and
        // sends PerformAction.
        if (new_state == PerformerAnims.HASH_STATE_COMBAT_LOOP)
        {
            LoopState = LoopedActionState.Looping;
            Performer.DoEvent("PerformAction");
        }
    }

    public enum LoopedActionState
    {
        Into,
        Looping,
        WaitForParticleShutdown,
        OutOf
    }

    /// <summary>Seconds the combat loop runs before the action leaves it.</summary>
    public float LoopTime;

    /// <summary>Props whose particles are stopped and left to die out when the loop ends.</summary>
    public List<string> PropParticlesToShutdown;

    /// <summary>
    /// The current phase, set by Init, Update and animation changes.
    /// </summary>
    private LoopedActionState LoopState;

    /// <summary>Seconds spent in the combat loop so far.</summary>
    private float CurrLoopTime;
}

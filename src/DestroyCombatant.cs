/*
 * Removes a combatant from play. When the target carries a Combatant, the game is told to destroy
 * it. If it has a performer, the death celebration is triggered, its status effects are shut down,
 * and the performer's parent object is destroyed. OnFinished is overridden empty.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Destroy Combatant")]
public class DestroyCombatant : CardEffectBase
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DestroyCombatantConfig();

        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<DestroyCombatantConfig>(this);
        }
    }

    public override void OnApply(GameObject target)
    {
        var combatant = target.GetComponent<Combatant>();
        if (combatant)
        {
            // The game removes the combatant before its visuals are torn down below.
            Game.Instance.DestroyCombatant(combatant);
            var performer = combatant.Performer;
            if (performer)
            {
                performer.TriggerDeathCelebrationIfAppropriate();
                performer.ShutdownStatusEffects();
                // Destroys the parent, so the whole object holding the performer goes with it.
                Destroy(performer.transform.parent.gameObject);
            }
        }
    }

    public override void OnFinished()
    {
    }

    private class DestroyCombatantConfig : CardEffectBaseConfig
    {

    }
}

/*
 * Effect target for a faction: adding or removing an effect runs the base handling and then logs
 * the effect; also holds the numeric faction constants.
 */
using UnityEngine;

public class Faction : EffectTarget
{
    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);
        Debug.Log("Faction OnEffectAdded " + effect);
    }

    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);
        Debug.Log("Faction OnEffectRemoved " + effect);
    }

    // Faction numbers as combatants carry them.
    public const int Player = 0;
    public const int Enemy = 1;
}

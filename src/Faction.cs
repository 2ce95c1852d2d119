using UnityEngine;

/// <summary>
/// Logs each effect added or removed, after the base EffectTarget handling has run.
/// </summary>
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
}

/*
 * Changes a loot amount, either adding Value or multiplying by Factor and rounding up.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Modify Loot Value")]
public class ModifyLootValue : CardEffectLevelUpWithFactor
{
    int GetModifiedLootValue(int loot_value)
    {
        if (UseAbsoluteValue)
        {
            return loot_value + Value;
        }
        else
        {
            // For example, loot 10 with factor 1.25 gives 12.5, rounded up to 13.
            return (int)Mathf.Ceil(loot_value * Factor);
        }
    }
}

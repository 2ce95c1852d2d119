using System.Collections.Generic;
using UnityEngine;

public partial class KillArchetypesWithEffectBrag : BragBase
{
    /// <summary>The effect enemies must die from.</summary>
    public Card.ECardEffect Effect;

    /// <summary>When set, one kill by Effect is enough; otherwise every kill must be by Effect.</summary>
    public bool killOnlyOne;

    // The battle's deaths, and the heroes among them that Effect killed.
    private List<Archetype> DeadArchetypes;
    private List<Archetype> ArchetypesKilledByEffect;

    public KillArchetypesWithEffectBrag()
        : base()
    {
        ArchetypesKilledByEffect = new List<Archetype>();
        DeadArchetypes = new List<Archetype>();
    }

    string EffectToUpperString { get => Effect.ToString().ToUpperInvariant(); }
    public override string Description
    {
        get
        {
            if (killOnlyOne)
            {
                return string.Format("BRAG_OBJECTIVE_SINGLE_{0}", EffectToUpperString).Localise();
            }
            else
            {
                return string.Format("BRAG_OBJECTIVE_{0}", EffectToUpperString).Localise();
            }
        }
    }

    public override string BattleLogText
    {
        get
        {
            return string.Format("BRAG_{0}", EffectToUpperString).Localise();
        }
    }

    /// <summary>
    /// Resets the death lists so kills from an earlier battle do not count.
    /// </summary>
    public override void OnBattleBegin()
    {
        DeadArchetypes.Clear();
        ArchetypesKilledByEffect.Clear();

        Failed = false;
    }

    public override void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects)
    {
        // Exit clause for when effects are killed
        if (combatant.Archetype == null)
            return;

        // Every death is recorded, even repeat deaths of the same hero, so the count can exceed
        // the team size.
        DeadArchetypes.Add(combatant.Archetype);

        if (effects.Contains(Effect))
        {
            if (!ArchetypesKilledByEffect.Contains(combatant.Archetype))
            {
                ArchetypesKilledByEffect.Add(combatant.Archetype);
            }
        }
        else
        {
            // In single-kill mode this fails only when the death count reaches the enemy team size
            // with no effect kill; e.g. 3 of 3 enemies dead and 0 effect kills.
            if (killOnlyOne)
            {
                if (DeadArchetypes.Count >= DungeonFlow.Instance.OpponentTeam.Members.Count && ArchetypesKilledByEffect.Count == 0)
                {
                    // If the player killed every enemy and did not kill them with the effect
                    Failed = true;
                }
            }
            else
            {
                // In the normal mode any single death by another cause fails the brag.
                Failed = true;
            }
        }
    }

    // Take archetypes OUT of killed effect if resurrected
    public override void OnArchetypeResurrected(Combatant combatant)
    {
        // Removes one death entry; removed is false when this hero has no recorded death.
        bool removed = DeadArchetypes.Remove(combatant.Archetype);

        if (ArchetypesKilledByEffect.Contains(combatant.Archetype))
            ArchetypesKilledByEffect.Remove(combatant.Archetype);

        if (killOnlyOne)
        {
            if (removed == true)
            {
                Failed = false;
            }
        }
        else
        {
            // Clears the failure only when every recorded death is an effect kill again; e.g. 2
            // dead and 2 effect kills.
            if (ArchetypesKilledByEffect.Count == DeadArchetypes.Count)
            {
                Failed = false;
            }
        }
    }
}

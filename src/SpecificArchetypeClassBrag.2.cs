/*
 * Fails the brag once any chosen archetype's class differs from ArchetypeClass, and maps that
 * class to its text and objective keys.
 */
using UnityEngine;

public partial class SpecificArchetypeClassBrag : BragBase
{
    public SpecificArchetypeClassBrag()
        : base()
    {
    }

    public override string TextTag
    {
        get
        {
            // Ranged, Melee and Magic map to the skill, might and magic keys; any other class gets
            // an empty tag.
            switch (ArchetypeClass)
            {
                case Archetype.Class.Ranged:
                    return "BRAG_SKILL";
                case Archetype.Class.Melee:
                    return "BRAG_MIGHT";
                case Archetype.Class.Magic:
                    return "BRAG_MAGIC";
            }
            return string.Empty;
        }
    }

    public override string Description
    {
        get
        {
            switch (ArchetypeClass)
            {
                case Archetype.Class.Ranged:
                    return "BRAG_OBJECTIVE_SKILL".Localise();
                case Archetype.Class.Melee:
                    return "BRAG_OBJECTIVE_MIGHT".Localise();
                case Archetype.Class.Magic:
                    return "BRAG_OBJECTIVE_MAGIC".Localise();
            }
            return string.Empty;
        }
    }

    public override void OnArchetypeChosen(Archetype archetype)
    {
        // Once failed, the brag stays failed for the rest of the battle; only OnBattleEnd clears
        // it.
        if (Failed == false && archetype.archetypeClass != ArchetypeClass)
        {
            Failed = true;
        }
    }
}

using UnityEngine;

public class SpecificArchetypeClassBrag : BragBase
{
    public Archetype.Class ArchetypeClass;

    // Creates an instance of the SpecificArchetypeClassBrag class.
    public SpecificArchetypeClassBrag()
    {
    }

    // Gets the text tag for this instance of the brag.
    public override string TextTag
    {
        get
        {
            // Any class outside Ranged, Melee and Magic gets an empty tag.
            switch(ArchetypeClass)
            {
                case Archetype.Class.Ranged:
                    // Ranged maps to the SKILL keys and Melee to the MIGHT keys, not to keys named
                    // after the class.
                    return "BRAG_SKILL";
                case Archetype.Class.Melee:
                    return "BRAG_MIGHT";
                case Archetype.Class.Magic:
                    return "BRAG_MAGIC";
            }
            return string.Empty;
        }
    }

    // Gets the description for this instance of the brag.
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

    // Process the archetype chosen for this combat.
    public override void OnArchetypeChosen(Archetype archetype)
    {
        // Fails as soon as any chosen archetype has a different class; a later matching choice
        // does not restore it.
        if (!Failed && archetype.archetypeClass != ArchetypeClass)
        {
            Failed = true;
        }
    }
}

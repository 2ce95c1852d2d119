/*
 * Fails a battle objective when a non-ability card whose attack type is not Actionless resolves to
 * a targeting mode outside TargetingModes. GetAugmentedTargetingModes works out each card's mode:
 * a splash effect overrides the primary effect's mode, and random targeting counts as single. The
 * tag and description pick their keys from the configured list. They fall back to a placeholder
 * text when the list holds neither both Splash and Multi nor Single.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UseOnlyTargetModeCardsBrag : BragBase
{
    /// <summary>The targeting modes the cards used in battle may have.</summary>
    public List<Targeting.ETargetMode> TargetingModes;

    public override string TextTag
    {
        get
        {
            string str = "MISSING VALID TARGETING MODES";
            // Splash with Multi is checked first, so a list holding Single as well as both of them
            // is shown as the multi-or-splash objective.
            if (TargetingModes.Contains(Targeting.ETargetMode.Splash) && TargetingModes.Contains(Targeting.ETargetMode.Multi))
            {
                str = "BRAG_MULTI_OR_SPLASH";
            }
            else if (TargetingModes.Contains(Targeting.ETargetMode.Single))
            {
                str = "BRAG_SINGLE_TARGET";
            }

            return str;
        }
    }

    public override string Description
    {
        get
        {
            string str = "MISSING VALID TARGETING MODES";
            if (TargetingModes.Contains(Targeting.ETargetMode.Splash) && TargetingModes.Contains(Targeting.ETargetMode.Multi))
            {
                str = "BRAG_OBJECTIVE_MULTI_OR_SPLASH";
            }
            else if (TargetingModes.Contains(Targeting.ETargetMode.Single))
            {
                str = "BRAG_OBJECTIVE_SINGLE_TARGET";
            }

            // The placeholder fallback is passed through Localise as well.
            return str.Localise();
        }
    }


    public UseOnlyTargetModeCardsBrag()
        : base()
    {
        TargetingModes = new List<Targeting.ETargetMode>();
    }

    private Targeting.ETargetMode GetAugmentedTargetingModes(Card card)
    {
        // Any cast effect whose type is Splash makes the whole card count as Splash, whatever its
        // primary target mode.
        bool splashEffect = card.GetEffectsToCast<CardEffectBase>().Any(x => x.StatusEffectType == Card.ECardEffect.Splash);

        if (splashEffect)
            return Targeting.ETargetMode.Splash;

		var primaryEffect = card.GetPrimaryEffect();
	    if (primaryEffect != null)
	    {
			// Random is reported as Single, and a card with no primary effect also counts as
			// Single.
			if (primaryEffect.TargetMode == Targeting.ETargetMode.Random)
				return Targeting.ETargetMode.Single;

			return primaryEffect.TargetMode;
		}

		return Targeting.ETargetMode.Single;
    }

    public override void OnCardUsed(Card card)
    {
        // Once Failed is set, no further cards are inspected.
        if (!Failed && !card.AbilityCard && card.AttackType != Card.ECardAttackType.Actionless)
        {
            Targeting.ETargetMode cardMode = GetAugmentedTargetingModes(card);
            if (!TargetingModes.Contains(cardMode))
            {
                Failed = true;
            }
        }
    }
}

/*
 * Tracks a battle objective tied to one element. In strict mode every non-ability attack must
 * carry Element; otherwise any attack is allowed as long as one of Element is made. OnBattleBegin
 * sets Failed to false and, in strict mode, fails at once when no party member's archetype lists
 * Element. OnCardUsed records elemental attacks and applies the strict rule. OnBattleResolved then
 * fails the objective if no elemental attack, or none of Element, was seen.
 */
using UnityEngine;
using System.Linq;

public class SpecificElementalDamageBrag : BragBase
{
    /// <summary>The element the party's attacks must deal.</summary>
    public Card.ECardElement Element;

    /// <summary>
    /// When set, attacks of other elements are allowed as long as one attack of Element is made;
    /// otherwise every attack must be of Element.
    /// </summary>
    public bool AllowNonElementalDamage;

    // Whether the battle saw an elemental attack, and one of Element.
    private bool ElementalDamageDealt;
    private bool MatchingElementalDamageDealt;

    public override string TextTag
    {
        get
        {
            if (!AllowNonElementalDamage)
                return "BRAG_ELEMENTAL_DAMAGE_SPECIFIED";
            return "BRAG_KILL_WITH_ELEMENT";
		}
	}

    public override string Description
    {
        get
        {
            string element = GetLocalisedElement();
            if (!AllowNonElementalDamage)
                return string.Format("BRAG_OBJECTIVE_ELEMENTAL_DAMAGE_SPECIFIED".Localise(), element);

            return string.Format("BRAG_OBJECTIVE_KILL_WITH_ELEMENT".Localise(), element);
		}
	}

    public override string BattleLogText
    {
        get
        {
            // Passing "{0}" and "{1}" as arguments keeps those placeholders in the result, so only
            // the third slot is filled with the element name here.
            return string.Format(TextTag.Localise(), "{0}", "{1}", GetLocalisedElement());
        }
    }

    public string GetLocalisedElement()
    {
        // For example, a member named Fire would produce the key ELEMENT_FIRE.
        string elementString = Element.ToString().ToUpperInvariant();
        return string.Format("ELEMENT_{0}", elementString).Localise();
    }

    public override void OnBattleBegin()
    {
        Failed = false;

        // With no party member able to deal Element, the strict objective cannot be met, so it
        // fails before any card is played.
        if (!AllowNonElementalDamage &&
            Singleton<DungeonFlow>.Instance != null &&
            Singleton<DungeonFlow>.Instance.PlayerTeam != null &&
            Singleton<DungeonFlow>.Instance.PlayerTeam.Members != null &&
            !Singleton<DungeonFlow>.Instance.PlayerTeam.Members.Any(x => x.Archetype.elements.Contains(Element)))
        {
            Failed = true;
        }
    }

    public override void OnCardUsed(Card card)
    {
        // Ability cards are counted here, unlike in the strict check below.
        if (card.IsAttack() && card.CardElement != Targeting.EElement.None)
        {
            ElementalDamageDealt = true;

            if (card.CardElement == Element)
                MatchingElementalDamageDealt = true;
        }

        // The strict rule only applies without AllowNonElementalDamage; any non-ability attack of
        // another element, including one with no element, fails it.
        if (!Failed && !card.AbilityCard && !AllowNonElementalDamage && card.IsAttack() && card.CardElement != Element)
            Failed = true;
    }

    public override void OnBattleResolved()
    {
        // An objective that has not already failed still fails if there was no elemental attack,
        // or if there were elemental attacks but none of Element.
        if (!Failed)
        {
            if (!ElementalDamageDealt)
                Failed = true;

            if (ElementalDamageDealt && !MatchingElementalDamageDealt)
                Failed = true;
        }
    }
}

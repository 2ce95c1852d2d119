using System;

/// <summary>
/// One condition of a buff or modifier: a card type, an element or a status effect (each gives an
/// upper-case tag matched against damage and card tags), or a state of the combatant it applies to
/// (a status effect applied to it, or its health below a threshold).
/// </summary>
[Serializable]
public class BuffType
{
	public enum EBuffType
	{
		CardType,
		Element,
		StatusEffect,
		HasStatusEffectApplied,
		HealthBelowThreshold
	}

	public EBuffType TargetType;

	public Card.ECardType CardType;

	public Card.ECardElement Element;

	public Card.ECardEffect StatusEffect;

	/// <summary>Health percentage (0-100) at or below which a HealthBelowThreshold buff applies.</summary>
	public float HealthPercentThreshold;

	public bool IsElement()
	{
		return TargetType == EBuffType.Element;
	}

	/// <summary>
	/// The tag this buff matches: the upper-case name of its card type, element or status effect.
	/// Combatant conditions, and a status effect of None, give an empty tag.
	/// </summary>
	public string GetTag()
	{
		switch (TargetType)
		{
			case EBuffType.CardType:
				return CardType.ToString().ToUpper();
			case EBuffType.Element:
				return Element.ToString().ToUpper();
			case EBuffType.StatusEffect:
				if (StatusEffect != Card.ECardEffect.None)
				{
					return StatusEffect.ToString().ToUpper();
				}
				break;
		}

		return string.Empty;
	}
}

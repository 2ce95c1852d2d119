/// <summary>
/// Shared base for card-counting objectives: it adds optional card-type and rarity filters to the
/// base objective, copies them to and from a serializable config, and gives derived objectives a
/// requirement text and a Match test. Match first applies the owning Quest's party requirement
/// (class, element, or both for a specific archetype) and then the type and rarity filters, so a
/// card counts only if it passes every active one. GetRequirementString describes the same filters
/// in the same order. GetConfig builds a config only when handed null, so a derived class can pass
/// in its own config subtype and still get these four fields filled.
/// </summary>
public abstract class ObjectiveCards : ObjectiveBase
{
	#region Description helpers
	bool IsSpecificCardType()
    {
        return specificCardType;
    }

	bool IsSpecificRarity()
	{
		return specificRarity;
    }
	#endregion

	[System.Serializable]
	protected class ObjectiveCardsConfig : ObjectiveBase.ObjectiveConfig
	{
		public bool specificCardType;
		public Card.ECardType cardType;
		public bool specificRarity;
		public Card.ECardRarity rarity;
	}

	/// <summary>When set, only cards of cardType count.</summary>
	public bool specificCardType;

	public Card.ECardType cardType;

	/// <summary>When set, only cards of rarity count.</summary>
	public bool specificRarity;

	public Card.ECardRarity rarity;

	/// <summary>
	/// The as-cast below relies on o being an ObjectiveCardsConfig or a subtype, which holds when
	/// this method or a derived override created it.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveCardsConfig();
		}

		base.GetConfig(ref o);
		ObjectiveCardsConfig myConfig = o as ObjectiveCardsConfig;

		myConfig.specificCardType = this.specificCardType;
		myConfig.cardType = this.cardType;
		myConfig.specificRarity = this.specificRarity;
		myConfig.rarity = this.rarity;
	}

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        // o must be an ObjectiveCardsConfig or a subtype, such as one filled by GetConfig.
        ObjectiveCardsConfig myConfig = o as ObjectiveCardsConfig;

        this.specificCardType = myConfig.specificCardType;
        this.cardType = myConfig.cardType;
        this.specificRarity = myConfig.specificRarity;
        this.rarity = myConfig.rarity;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveCardsConfig>(this);
		}
	}

	#region Common description helpers
	/// <summary>
	/// Each line begins with LINE_BREAK so the result can be appended straight after a headline.
	/// With no party requirement and neither filter set, the result is empty. A specific archetype
	/// shows only its first element, while Match accepts any of its elements.
	/// </summary>
	protected string GetRequirementString()
	{
		string description = string.Empty;

		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
			description = LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetype.archetypeClass));
			description += LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetype.elements[0]));
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			description = LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
			description = LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
		}

		if (specificRarity)
		{
			description += LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_RARITY"), Card.GetRarityString(rarity));
		}

		if (specificCardType)
		{
			description += LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_TYPE"), Card.GetCardTypeNameForMission(cardType));
		}

		return description;
	}

    // Does base work on shared parameters (eg. Class, Element, Rarity, CardType)
    // Derived match function to be overwritten for additional parameters	(eg. Level)
    public virtual bool Match(Card card)
	{
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			if (card.archetypeClass != GetComponent<Quest>().archetypeClass)
			{
				return false;
			}
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
			if (card.CardElement != GetComponent<Quest>().archetypeElement)
			{
				return false;
			}
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
			// A specific archetype needs both conditions: the card's element must be one of the
			// archetype's elements, and the card's class must equal the archetype's class.
			if (GetComponent<Quest>().archetype.elements.Contains(card.CardElement) == false)
			{
				return false;
			}
			if (card.archetypeClass != GetComponent<Quest>().archetype.archetypeClass)
			{
				return false;
			}
		}

		if (specificCardType && card.CardType != cardType)
		{
			return false;
		}

		if (specificRarity && card.CardRarity != rarity)
		{
			return false;
		}

		return true;
	}
	#endregion
}

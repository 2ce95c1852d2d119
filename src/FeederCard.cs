/*
 * Describes a card that is consumed to give experience to another card. It holds name, rarity,
 * element, base experience, gold cost and per-class and per-element multipliers, and computes the
 * experience for a given target card. Its values round-trip through FeederCardConfig, and on Awake
 * the patch manager may overwrite them through that config type. The Id comes from a serialized
 * ConfigId that is regenerated when the component is reset in the editor.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public partial class FeederCard : MonoBehaviour, IConfigResource, ICardFeeder
{
	[Serializable]
	public class ClassMultipliersDictionary : UDictionary<Archetype.Class, float>
	{
	}

	[Serializable]
	public class ElementalMultipliersDictionary : UDictionary<Card.ECardElement, float>
	{
	}

	private partial class FeederCardConfig : ConfigBase
	{
		public FeederCardConfig()
		{
			classMultipliers = new Dictionary<Archetype.Class, float>();
			elementalMultipliers = new Dictionary<Card.ECardElement, float>();
		}

		public string cardName;
		public Card.ECardRarity rarity;
		public int baseValue;
		public int feedingCost;
		public Dictionary<Archetype.Class, float> classMultipliers;
		public Dictionary<Card.ECardElement, float> elementalMultipliers;
	}

	[SerializeField]
	private ConfigId configId;

	public string cardName;
	public Card.ECardRarity rarity;
	public Card.ECardElement Element;
	public OnDemandSprite onDemandSprite;
	/// <summary>
	/// Experience given to the card it is fed to, before the element and class multipliers.
	/// </summary>
	public int baseValue;
	/// <summary>
	/// Gold paid to feed it.
	/// </summary>
	public int feedingCost;
	public ClassMultipliersDictionary classMultipliers = new ClassMultipliersDictionary();
	public ElementalMultipliersDictionary elementalMultipliers = new ElementalMultipliersDictionary();

	public string FeederName => cardName;

	public Card.ECardElement FeederElement => Element;

	public Card.ECardRarity FeederRarity => rarity;

	/// <summary>
	/// Always builds a fresh config and ignores any object passed in. The multiplier entries are
	/// copied one by one into plain dictionaries.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new FeederCardConfig();
		FeederCardConfig feederCardConfig = o as FeederCardConfig;
		feederCardConfig.baseValue = baseValue;
		feederCardConfig.cardName = cardName;
		feederCardConfig.rarity = rarity;
		feederCardConfig.feedingCost = feedingCost;
		foreach (Archetype.Class archetypeClass in classMultipliers.Keys)
		{
			feederCardConfig.classMultipliers[archetypeClass] = classMultipliers[archetypeClass];
		}
		foreach (Card.ECardElement element in elementalMultipliers.Keys)
		{
			feederCardConfig.elementalMultipliers[element] = elementalMultipliers[element];
		}
	}

	/// <summary>
	/// Both dictionaries are replaced rather than merged, so keys missing from the config are
	/// removed. A config of another type leaves the cast null, and the first read throws.
	/// </summary>
	public void LoadConfig(object o)
	{
		FeederCardConfig feederCardConfig = o as FeederCardConfig;
		rarity = feederCardConfig.rarity;
		baseValue = feederCardConfig.baseValue;
		cardName = feederCardConfig.cardName;
		feedingCost = feederCardConfig.feedingCost;
		classMultipliers = new ClassMultipliersDictionary();
		foreach (Archetype.Class archetypeClass in feederCardConfig.classMultipliers.Keys)
		{
			classMultipliers[archetypeClass] = feederCardConfig.classMultipliers[archetypeClass];
		}
		elementalMultipliers = new ElementalMultipliersDictionary();
		foreach (Card.ECardElement element in feederCardConfig.elementalMultipliers.Keys)
		{
			elementalMultipliers[element] = feederCardConfig.elementalMultipliers[element];
		}
	}

	public string Id => (configId == null) ? null : configId.Value;

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	private void Awake()
	{
		// With no ConfigPatchManager instance, the inspector values stay as they are.
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FeederCardConfig>(this);
		}
	}

	/// <summary>
	/// Multiplies baseValue by the multiplier for the target's element, then by the one for its
	/// class; a missing key counts as 1. The product is floored: baseValue 100 with element 1.5 and
	/// class 1.2 gives 180, and baseValue 7 with element 0.5 gives 3.
	/// </summary>
	public int GetExperienceFeedValue(Card card)
	{
		float experience = baseValue;
		if (elementalMultipliers.ContainsKey(card.CardElement))
		{
			experience *= elementalMultipliers[card.CardElement];
		}
		if (classMultipliers.ContainsKey(card.archetypeClass))
		{
			experience *= classMultipliers[card.archetypeClass];
		}
		return (int)Mathf.Floor(experience);
	}

	public int GetFeedingCost()
	{
		return feedingCost;
	}

	public override string ToString()
	{
		return $"{rarity} : {Element} : {cardName.Localise()}";
	}
}

/*
 * Scales health changes in one of three modes: a percent multiplier, a flat amount, or a flat
 * amount taken from the strongest active shield on the parent combatant. ComputeLevelValues picks
 * the mode, levels PercentageValue or AbsoluteValue through levelUpData, then calls ComputeFactor
 * or ComputeDamage. The static GetCombinedFactor and GetCombinedAbsoluteValue then fold many
 * scalers into one multiplier and one flat amount. The Match overloads decide which health
 * modifiers, tag lists or combatants a scaler applies to, using ModifierTypes, which
 * UpdateModifiers builds from BuffType tags.
 */
using System;
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;
using System.Linq;

[AdvancedInspector(InspectDefaultItems = true)]
public abstract partial class HealthModificationScaler : CardEffectBase, ICardLevelUp, IDataChanged
{
	protected partial class HealthModificationScalerConfig : CardEffectBaseConfig
	{
		public float percentageValue;
		public int absoluteValue;
		public bool useAbsoluteValue;
		public bool useCurrentShieldValue;
		public List<string> modifierTypes = new List<string>();
		public LevelUpData levelUpData;
	}

	public bool UseAbsoluteOrShieldValue()
	{
		return UseAbsoluteValue || UseCurrentShieldValue;
	}

	private bool DoesNotUseCurrentShieldValue()
	{
		return !UseCurrentShieldValue;
	}

	private bool UsesCurrentShieldValue()
	{
		return UseCurrentShieldValue;
	}

	/// <summary>
	/// Shield mode takes precedence over absolute mode, so this is false when both flags are set.
	/// </summary>
	private bool IsAbsolute()
	{
		return UseAbsoluteValue && !UseCurrentShieldValue;
	}

	private bool IsPercentage()
	{
		return !UseAbsoluteValue;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new HealthModificationScalerConfig();
		}
		base.GetConfig(ref o);
		HealthModificationScalerConfig healthModificationScalerConfig = o as HealthModificationScalerConfig;
		healthModificationScalerConfig.percentageValue = PercentageValue;
		healthModificationScalerConfig.absoluteValue = AbsoluteValue;
		healthModificationScalerConfig.useAbsoluteValue = UseAbsoluteValue;
		healthModificationScalerConfig.useCurrentShieldValue = UseCurrentShieldValue;
		// Copies the list so later edits to ModifierTypes do not change the saved config. A null
		// list is stored as empty.
		healthModificationScalerConfig.modifierTypes = ((ModifierTypes != null) ? new List<string>(ModifierTypes) : new List<string>());
		healthModificationScalerConfig.levelUpData = levelUpData;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		HealthModificationScalerConfig healthModificationScalerConfig = o as HealthModificationScalerConfig;
		PercentageValue = healthModificationScalerConfig.percentageValue;
		AbsoluteValue = healthModificationScalerConfig.absoluteValue;
		UseAbsoluteValue = healthModificationScalerConfig.useAbsoluteValue;
		UseCurrentShieldValue = healthModificationScalerConfig.useCurrentShieldValue;
		levelUpData = healthModificationScalerConfig.levelUpData;
		// Copies the list rather than sharing it, so the config's modifierTypes must be non-null
		// here.
		ModifierTypes = new List<string>(healthModificationScalerConfig.modifierTypes);
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HealthModificationScalerConfig>(this);
		}
	}

	public float GetPercentageValue(int level)
	{
		// Computes the levelled percent from PercentageValue without storing it.
		return levelUpData.ComputeLevelValue(level, PercentageValue);
	}

	private int GetMaxShieldValue()
	{
		int maxShieldHealth = 0;
		Combatant parentCombatant = GetComponentInParent<Combatant>();
		if (parentCombatant)
		{
			List<Shield> shields = parentCombatant.GetActiveEffectsOfType<Shield>();
			for (int i = 0; i < shields.Count; i++)
			{
				int currentHealth = shields[i].CurrentHealth;
				if (currentHealth > maxShieldHealth)
				{
					maxShieldHealth = currentHealth;
				}
			}
		}
		// Scales the strongest shield's current health by PercentageValue and truncates toward
		// zero. A shield of 50 at 40 gives 50 * 40 * 0.01 = 20. With no parent combatant or no
		// shields, the result is 0.
		return (int)((float)maxShieldHealth * PercentageValue * 0.01);
	}

	public int GetAbsoluteOrShieldValue(int level)
	{
		if (UseCurrentShieldValue)
		{
			// In shield mode the level is ignored, and the amount comes from the shields as they
			// are now.
			return GetMaxShieldValue();
		}
		return levelUpData.ComputeLevelValue(level, AbsoluteValue);
	}

	public event GenericEventHandler OnDataChanged;

	public void DataChanged()
	{
	}

	/// <summary>
	/// Rebuilds the tags from the given buff types first, then from this effect's own BuffTypes,
	/// skipping empty tags and keeping duplicates. It returns true when the new list differs from
	/// the old one.
	/// </summary>
	public bool UpdateModifiers(List<BuffType> buff_types)
	{
		List<string> oldModifierTypes = new List<string>();
		oldModifierTypes.AddRange(ModifierTypes);
		ModifierTypes.Clear();
		if (buff_types != null)
		{
			foreach (BuffType buff_type in buff_types)
			{
				string tag = buff_type.GetTag();
				if (tag != string.Empty)
				{
					ModifierTypes.Add(tag);
				}
			}
		}
		foreach (BuffType buffType in BuffTypes)
		{
			string ownTag = buffType.GetTag();
			if (ownTag != string.Empty)
			{
				ModifierTypes.Add(ownTag);
			}
		}
		// SequenceEqual is order-sensitive, so the same tags in a different order count as a
		// change.
		return !ModifierTypes.SequenceEqual(oldModifierTypes);
	}

	protected override void Reset()
	{
		base.Reset();
		// A factor of 1 leaves damage unchanged.
		Factor = 1f;
		ModifierTypes = new List<string>();
	}

	public float Factor
	{
		get
		{
			return _Factor;
		}
		set
		{
			_Factor = value;
		}
	}

	public int Damage
	{
		get
		{
			return _Damage;
		}
		set
		{
			_Damage = value;
		}
	}

	public ModifierDirection Direction
	{
		get
		{
			return _Direction;
		}
		set
		{
			_Direction = value;
		}
	}

	public bool Match(HealthModifier hm)
	{
		// An empty tag list matches every modifier. Otherwise at least one tag must be shared.
		return ModifierTypes.Count == 0 || hm.ModifierTypes.Intersect(ModifierTypes).Count() > 0;
	}

	public bool Match(Combatant c)
	{
		// Returns true as soon as any BuffType condition holds, and false when BuffTypes is empty.
		// A status condition holds if any active effect has that status type. A health condition
		// holds when health is at or below the threshold: 0.25 health gives 25, which matches a
		// threshold of 30.
		for (int i = 0; i < BuffTypes.Count; i++)
		{
			if (BuffTypes[i].TargetType == BuffType.EBuffType.HasStatusEffectApplied)
			{
				List<CardEffectBase> activeEffectsOfType = c.GetActiveEffectsOfType<CardEffectBase>();
				for (int j = 0; j < activeEffectsOfType.Count; j++)
				{
					if (activeEffectsOfType[j].StatusEffectType == BuffTypes[i].StatusEffect)
					{
						return true;
					}
				}
			}
			else if (BuffTypes[i].TargetType == BuffType.EBuffType.HealthBelowThreshold && c.GetHealthDecimal() * 100f <= BuffTypes[i].HealthPercentThreshold)
			{
				return true;
			}
		}
		return false;
	}

	public bool Match(List<string> modifiers)
	{
		return ModifierTypes.Count == 0 || modifiers.Intersect(ModifierTypes).Count() > 0;
	}

	public override void Update()
	{
		base.Update();
	}

	/// <summary>
	/// Shield scalers subtract their live shield amount, absolute scalers add their Damage, and
	/// percent scalers are skipped. For example, Damage 5 plus a shield amount of 20 gives -15.
	/// </summary>
	public static int GetCombinedAbsoluteValue(List<HealthModificationScaler> scalers)
	{
		int combinedValue = 0;
		foreach (HealthModificationScaler scaler in scalers)
		{
			if (scaler.UseCurrentShieldValue)
			{
				combinedValue -= scaler.GetMaxShieldValue();
			}
			else if (scaler.UseAbsoluteValue)
			{
				combinedValue += scaler.Damage;
			}
		}
		return combinedValue;
	}

	/// <summary>
	/// Factors combine additively, not by multiplying. Factors of 1.2 and 1.3 give 1 + 0.2 + 0.3 =
	/// 1.5, and factors of 0.4 and 0.5 give -0.1, which is clamped to 0.
	/// </summary>
	public static float GetCombinedFactor(List<HealthModificationScaler> scalers)
	{
		float combinedFactor = 1f;
		foreach (HealthModificationScaler scaler in scalers)
		{
			if (!scaler.UseAbsoluteValue && !scaler.UseCurrentShieldValue)
			{
				combinedFactor += scaler.Factor - 1f;
			}
		}
		return Mathf.Max(0f, combinedFactor);
	}

	/// <summary>
	/// Checks modes in priority order: shield, then absolute, then percent. Each levelled result is
	/// written back into the field that also served as its input.
	/// </summary>
	public void ComputeLevelValues(int level)
	{
		if (UseCurrentShieldValue)
		{
			AbsoluteValue = GetMaxShieldValue();
			ComputeDamage();
		}
		else if (UseAbsoluteValue)
		{
			AbsoluteValue = levelUpData.ComputeLevelValue(level, AbsoluteValue);
			ComputeDamage();
		}
		else
		{
			PercentageValue = levelUpData.ComputeLevelValue(level, PercentageValue);
			ComputeFactor();
		}
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		if (UseCurrentShieldValue)
		{
			int levelledShieldValue = levelUpData.ComputeLevelValue(level, GetMaxShieldValue());
			return levelledShieldValue.ToString();
		}
		if (UseAbsoluteValue)
		{
			return levelUpData.ComputeLevelValue(level, AbsoluteValue).ToString();
		}
		// The "0.#" format shows at most one decimal, so 20 prints as "20%" and 12.5 as "12.5%".
		return levelUpData.ComputeLevelValue(level, PercentageValue).ToString("0.#") + "%";
	}

	public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		// A null or empty InfoOverride means there is no override format.
		string overrideFormat = (InfoOverride == null || !(InfoOverride != string.Empty)) ? string.Empty : InfoOverride;
		if (overrideFormat != string.Empty)
		{
			if (UseCurrentShieldValue)
			{
				// The override format gets the mode's value as its argument. In percent mode the
				// value is passed as text with "%" appended.
				return string.Format(overrideFormat.Localise(), GetMaxShieldValue());
			}
			if (IsAbsolute())
			{
				return string.Format(overrideFormat.Localise(), AbsoluteValue);
			}
			string percentageText = PercentageValue.ToString("0.#");
			return string.Format(overrideFormat.Localise(), percentageText + "%");
		}
		string effectInfo = string.Empty;
		// Permanent attack scalers describe themselves from their first BuffType. A
		// health-threshold type formats title with the threshold percent. Any other type uses the
		// key "EFFECT_ATTACK_UP_" plus the element name in capitals.
		if (permanent && BuffTypes.Count > 0 && Direction == ModifierDirection.Attack)
		{
			effectInfo = ((BuffTypes[0].TargetType != BuffType.EBuffType.HealthBelowThreshold) ? ("EFFECT_ATTACK_UP_" + BuffTypes[0].Element.ToString().ToUpper()).Localise() : string.Format(title.Localise(), BuffTypes[0].HealthPercentThreshold));
		}
		else
		{
			effectInfo = base.GetEffectInfo(targeting, level, active);
		}
		// Appends the signed value. Positive values get an explicit "+", while negatives already
		// carry their minus, so -10 gives "text -10". Shield mode always shows "+".
		if (effectInfo != string.Empty)
		{
			if (UseCurrentShieldValue)
			{
				return string.Format("{0} +{1}", effectInfo, GetMaxShieldValue());
			}
			if (IsAbsolute())
			{
				if (AbsoluteValue > 0)
				{
					return string.Format("{0} +{1}", effectInfo, AbsoluteValue);
				}
				return string.Format("{0} {1}", effectInfo, AbsoluteValue);
			}
			string percentageText = PercentageValue.ToString("0.#");
			if (PercentageValue > 0f)
			{
				return string.Format("{0} +{1}%", effectInfo, percentageText);
			}
			return string.Format("{0} {1}%", effectInfo, percentageText);
		}
		return effectInfo;
	}

	/// <summary>
	/// Which damage the scaler acts on: damage its combatant receives, or damage it deals. Attack
	/// is the name the attack-up descriptions use for dealing.
	/// </summary>
	public enum ModifierDirection
	{
		Receiving,
		Dealing,
		Attack = Dealing
	}

	/// <summary>
	/// Older direction names: outgoing is damage dealt, incoming is damage received.
	/// </summary>
	public static class EScalerDirection
	{
		public const ModifierDirection Outgoing = ModifierDirection.Dealing;
		public const ModifierDirection Incoming = ModifierDirection.Receiving;
	}

	/// <summary>Percent of change, e.g. 20 for a 20% increase.</summary>
	public float PercentageValue;

	/// <summary>Flat amount, used instead of the percentage when UseAbsoluteValue is set.</summary>
	public int AbsoluteValue;

	/// <summary>
	/// Ignored while UseCurrentShieldValue is set.
	/// </summary>
	public bool UseAbsoluteValue;

	/// <summary>Takes the flat amount from the combatant's strongest shield (scaled by PercentageValue).</summary>
	public bool UseCurrentShieldValue;

	/// <summary>
	/// Conditions checked by Match(Combatant), and the source of this effect's own tags in
	/// UpdateModifiers.
	/// </summary>
	public List<BuffType> BuffTypes = new List<BuffType>();

	/// <summary>Damage tags this scaler applies to; empty applies to all.</summary>
	public List<string> ModifierTypes = new List<string>();

	/// <summary>
	/// Levels PercentageValue or AbsoluteValue in ComputeLevelValues and in the descriptions.
	/// </summary>
	public LevelUpData levelUpData = new LevelUpData();

	/// <summary>
	/// Multiplier read by GetCombinedFactor. It starts at the neutral value of 1.
	/// </summary>
	[SerializeField]
	private float _Factor = 1f;

	/// <summary>
	/// Flat amount read by GetCombinedAbsoluteValue for absolute-mode scalers.
	/// </summary>
	[SerializeField]
	private int _Damage;

	[SerializeField]
	private ModifierDirection _Direction = ModifierDirection.Receiving;

	/// <summary>The flat damage change: by default the absolute value as it is.</summary>
	public virtual void ComputeDamage()
	{
		Damage = AbsoluteValue;
	}

	/// <summary>The scaling factor: by default a percentage increase, e.g. 20 gives 1.2.</summary>
	public virtual void ComputeFactor()
	{
		Factor = 1.0f + PercentageValue / 100.0f;
	}

	/// <summary>Rebuilds the tags from this effect's own BuffTypes only.</summary>
	public bool UpdateModifiers()
	{
		return UpdateModifiers(null);
	}
}

/*
 * Describes a change to a combatant's maximum health, either as a flat Amount or as a Percentage,
 * with Mode choosing the sign. UsePercentageValue picks which of the two is used.
 * GetDirectedAmount and GetDirectedPercent return signed values, and at most one of them is
 * nonzero, so callers can apply both. ComputeLevelValues levels both numbers through levelUpData,
 * and GetEffectInfo appends the chosen one to the base text.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/Modify Max Health", 0)]
public partial class ModifyMaxHealth : CardEffectBase, ICardLevelUp
{
	private partial class ModifyMaxHealthConfig : CardEffectBaseConfig
	{
		public int amount;
		public int percentage;
		public bool usePercentageValue;
		public ModifyMaxHealth.ModifyMode mode;
	}

	public ModifyMaxHealth()
	{
	}

	private bool IsAbsolute()
	{
		return !UsePercentageValue;
	}

	private bool IsPercentage()
	{
		return UsePercentageValue;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ModifyMaxHealthConfig();
		}
		base.GetConfig(ref o);
		ModifyMaxHealthConfig modifyMaxHealthConfig = o as ModifyMaxHealthConfig;
		modifyMaxHealthConfig.amount = Amount;
		modifyMaxHealthConfig.percentage = Percentage;
		modifyMaxHealthConfig.usePercentageValue = UsePercentageValue;
		modifyMaxHealthConfig.mode = Mode;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ModifyMaxHealthConfig modifyMaxHealthConfig = o as ModifyMaxHealthConfig;
		Amount = modifyMaxHealthConfig.amount;
		Percentage = modifyMaxHealthConfig.percentage;
		UsePercentageValue = modifyMaxHealthConfig.usePercentageValue;
		Mode = modifyMaxHealthConfig.mode;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ModifyMaxHealthConfig>(this);
		}
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		// The description is always levelled from Amount, whatever UsePercentageValue says.
		return levelUpData.ComputeLevelValue(level, Amount).ToString();
	}

	protected override void Awake()
	{
	}

	public void ComputeLevelValues(int level)
	{
		// Both values are levelled whatever the mode, and each result replaces the value it was
		// computed from.
		Amount = levelUpData.ComputeLevelValue(level, Amount);
		Percentage = levelUpData.ComputeLevelValue(level, Percentage);
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
	}

	public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		string text = base.GetEffectInfo(targeting, level, active);
		// The sign comes from Mode, not from the stored number. For example, Percentage 15 with
		// Decrease gives "text -15%".
		if (UsePercentageValue)
		{
			if (Mode == ModifyMode.Increase)
			{
				text = string.Format("{0} +{1}%", text, Percentage);
			}
			else
			{
				text = string.Format("{0} -{1}%", text, Percentage);
			}
		}
		else if (Mode == ModifyMode.Increase)
		{
			text = string.Format("{0} +{1}", text, Amount);
		}
		else
		{
			text = string.Format("{0} -{1}", text, Amount);
		}
		return text;
	}

	/// <summary>
	/// Returns the percent with Mode's sign, e.g. Decrease with 15 gives -15. It returns 0 in flat
	/// mode.
	/// </summary>
	public int GetDirectedPercent()
	{
		if (UsePercentageValue)
		{
			if (Mode == ModifyMode.Increase)
			{
				return Percentage;
			}
			return -Percentage;
		}
		return 0;
	}

	/// <summary>
	/// Returns the flat amount with Mode's sign. It returns 0 in percent mode.
	/// </summary>
	public int GetDirectedAmount()
	{
		if (!UsePercentageValue)
		{
			if (Mode == ModifyMode.Increase)
			{
				return Amount;
			}
			return -Amount;
		}
		return 0;
	}

	public enum ModifyMode
	{
		Increase,
		Decrease
	}

	/// <summary>
	/// Older mode names: an Instant change is an increase, which the combatant also receives as
	/// health at once.
	/// </summary>
	public static class EMode
	{
		public const ModifyMode Instant = ModifyMode.Increase;
	}

	/// <summary>
	/// Sets the sign used by GetEffectInfo and by the Directed getters.
	/// </summary>
	public ModifyMode Mode = ModifyMode.Increase;

	/// <summary>Flat change to the maximum health.</summary>
	public int Amount;

	/// <summary>Percent change to the maximum health, used when UsePercentageValue is set.</summary>
	public int Percentage;

	/// <summary>
	/// When set, Percentage is used. Otherwise Amount is used.
	/// </summary>
	public bool UsePercentageValue;

	/// <summary>
	/// Levels both Amount and Percentage in ComputeLevelValues.
	/// </summary>
	public LevelUpData levelUpData = new LevelUpData();
}

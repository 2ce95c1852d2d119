/*
 * A card effect component whose only setting is a mode, Adder or Remover, saved to and restored
 * from a nested config object. GetConfig creates that config when the caller passes null, lets the
 * base class fill the shared fields, then adds the mode. Its level-up methods do no scaling:
 * ComputeLevelValues is empty, and the level description is a fixed signed amount of 100 or -100
 * chosen by the mode.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/Effects/Modify Perk Chance", 0), AdvancedInspector(InspectDefaultItems = true)]
public class ModifyPerkChance : CardEffectBase, ICardLevelUp
{
	private class ModifyPerkChanceConfig : CardEffectBaseConfig
	{
		public ModifyPerkChance.CardEffectMode mode;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ModifyPerkChanceConfig();
		}
		base.GetConfig(ref o);
		// If the caller passes a config of some other type, this cast throws InvalidCastException.
		ModifyPerkChanceConfig modifyPerkChanceConfig = (ModifyPerkChanceConfig)o;
		modifyPerkChanceConfig.mode = Mode;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		// An 'as' cast gives null for any other type, so the next line would then throw
		// NullReferenceException.
		ModifyPerkChanceConfig modifyPerkChanceConfig = o as ModifyPerkChanceConfig;
		Mode = modifyPerkChanceConfig.mode;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ModifyPerkChanceConfig>(this, false);
		}
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		// The level is ignored, so every level reads the same, for example "-100" in Remover mode.
		return GetDirectedAmount().ToString();
	}

	protected override void Awake()
	{
	}

	public void ComputeLevelValues(int level)
	{
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
	}

	public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		// The override text is used only when a Charge component is present; the charge's end
		// value is cast to int, so 7.9 shows as 7.
		if (InfoOverride != string.Empty)
		{
			Charge charge = GetComponent<Charge>();
			if (charge != null)
			{
				int chargeEndValue = (int)charge.EndValue;
				return string.Format(InfoOverride.Localise(), chargeEndValue);
			}
		}
		return base.GetEffectInfo(targeting, level, active);
	}

	public int GetDirectedAmount()
	{
		if (Mode == CardEffectMode.Adder)
		{
			return 100;
		}
		return -100;
	}

	/// <summary>Whether the effect makes perks certain (Adder) or impossible.</summary>
	public enum CardEffectMode
	{
		Adder,
		Remover
	}

	public CardEffectMode Mode = CardEffectMode.Adder;

	public LevelUpData levelUpData = new LevelUpData();
}

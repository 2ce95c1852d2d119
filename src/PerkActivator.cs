/*
 * Decides whether a card becomes perked. PerkUp rolls once against a percent chance built from the
 * configured probability, evolution gains, level scaling and active ModifyPerkChance effects; a
 * success flags the card for display and refreshes its button. Awake applies config patches and
 * only then stores BaseProbability, so patched values become the base that evolutions and levels
 * build on. Config covers probability, level-up data and perk type.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/PerkActivator")]
[AdvancedInspector(InspectDefaultItems = true)]
public partial class PerkActivator : EvolutionTarget, ICardLevelUp, IConfigResource
{
	private partial class PerkActivatorConfig : ConfigBase
	{
		public int probability;
		public LevelUpData levelUpData;
		public Card.ECardEffect perkType;
	}

	public string ActivationText
	{
		get
		{
			// Empty for perk types the card manager hides. Otherwise the key is built from the
			// upper-cased perk name.
			if (!Singleton<CardManager>.Instance.HideActivationText.Contains(perkType))
			{
				return string.Format("EFFECT_{0}_ACTIVATE", perkType.ToString().ToUpper()).Localise();
			}
			return string.Empty;
		}
	}

	public void GetConfig(ref ConfigBase o)
	{
		o = new PerkActivatorConfig();
		PerkActivatorConfig config = o as PerkActivatorConfig;
		config.probability = Probability;
		config.levelUpData = levelUpData;
		config.perkType = perkType;
	}

	public void LoadConfig(object o)
	{
		PerkActivatorConfig perkActivatorConfig = o as PerkActivatorConfig;
		Probability = perkActivatorConfig.probability;
		levelUpData = perkActivatorConfig.levelUpData;
		perkType = perkActivatorConfig.perkType;
	}

	public string Id => (configId == null) ? null : configId.Value;

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Awake()
	{
		ApplyConfigPatches();
		BaseProbability = Probability;
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PerkActivatorConfig>(this);
		}
	}

	private void Reset()
	{
		ResetId();
	}

	public void OnValidate()
	{
		if (levelUpData == null)
		{
			levelUpData = new LevelUpData();
		}
	}

	public bool PerkedUp => _PerkedUp;

	public void PerkUp()
	{
		// Once perked, the card stays perked, and no roll happens until the onboarding step
		// AllowPerks is completed.
		if (!_PerkedUp && Singleton<global::Onboarding.OnboardingManager>.Instance.HasCompleted("AllowPerks"))
		{
			// Random.value lies in 0 to 1, so the roll runs from 0 to 100 and compares with a
			// percent chance.
			float roll = Random.value * 100f;
			float perkChance = GetProbability(GetComponent<Card>().Level);
			Card card = GetComponent<Card>();
			if (global::ActionDebugger.IsActive() && card)
			{
				// With the action debugger active, the chance is forced to 0 or 100 per owner, but
				// perk-chance effects are still added afterwards.
				perkChance = ((!global::ActionDebugger.Instance.ShouldAlwaysPerk(card.Owner)) ? 0f : 100f);
			}
			if (card)
			{
				float chanceBonus = 0f;
				global::System.Collections.Generic.List<ModifyPerkChance> perkChanceEffects = card.GetActiveEffectsOfType<ModifyPerkChance>();
				for (int i = 0; i < perkChanceEffects.Count; i++)
				{
					chanceBonus += perkChanceEffects[i].GetDirectedAmount();
				}
				perkChance += chanceBonus;
			}
			// Example: a chance of 20 plus effect bonuses of 5 gives 25; a roll of 24.9 perks and
			// a roll of 25 does not.
			_PerkedUp = roll < perkChance;
			if (_PerkedUp)
			{
				NeedsToInformOfPerk = true;
				if (card && card.CardButton)
				{
					card.CardButton.UpdateAppearance();
				}
			}
		}
	}

	/// <summary>
	/// Perks without a roll or onboarding check, with the same follow-up as a successful roll.
	/// </summary>
	public void ForcePerk()
	{
		_PerkedUp = true;
		NeedsToInformOfPerk = true;
		Card card = GetComponent<Card>();
		if (card && card.CardButton)
		{
			card.CardButton.UpdateAppearance();
		}
	}

	/// <summary>
	/// Starts from BaseProbability and adds, for each evolution level with a recorded result, min
	/// plus (max - min) times that result. For example, base 10 with min 2, max 6 and result 0.5
	/// gives 14. The sum is truncated when cast.
	/// </summary>
	private int EvolutionProbability
	{
		get
		{
			float evolvedProbability = BaseProbability;
			Card card = GetComponentInParent<Card>();
			if (card != null)
			{
				for (int i = 0; i < card.EvolutionLevel; i++)
				{
					if (card.GetEvolutionResult(Id, i, out var result))
					{
						card.GetEvolutionMinMax(i, Id, out var min, out var max);
						evolvedProbability += (float)min + (float)(max - min) * result;
					}
				}
			}
			return (int)evolvedProbability;
		}
	}

	public int GetProbability(int level)
	{
		return levelUpData.ComputeLevelValue(level, EvolutionProbability);
	}

	/// <summary>
	/// Stores the levelled value in Probability while the evolution sum keeps starting from
	/// BaseProbability, so repeated calls do not compound.
	/// </summary>
	public void ComputeLevelValues(int level)
	{
		Probability = levelUpData.ComputeLevelValue(level, EvolutionProbability);
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		return levelUpData.ComputeLevelValue(level, EvolutionProbability).ToString();
	}

	public override string GetEvolveUpDescription(int min, int max)
	{
		return string.Format("APOTHECARY_PERK_CHANCE_INCREASE".Localise(), min, max);
	}

	/// <summary>Percent chance (0-100) the card is perked when drawn, at its current level.</summary>
	public int Probability;

	/// <summary>The perk the card gets.</summary>
	public Card.ECardEffect perkType = Card.ECardEffect.None;

	public LevelUpData levelUpData = new LevelUpData();

	/// <summary>Set when the card becomes perked, until the player has been shown it.</summary>
	public bool NeedsToInformOfPerk { get; set; }

	/// <summary>The configured probability, before levels and evolutions.</summary>
	private int BaseProbability;

	private bool _PerkedUp;

	[SerializeField]
	private ConfigId configId;
}

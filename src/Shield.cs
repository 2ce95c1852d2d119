/*
 * A shield effect that soaks up damage for the combatant it sits under. Its strength starts from
 * the configured Health, which ComputeLevelValues rewrites from BaseHealth through the evolution
 * chain and the level-up curve. OnApply fixes current and total health from the buffed value.
 * Absorb takes each hit, scaling it by element weakness and shield smash, and destroys the shield
 * once it is used up, with OnFinished clearing the performer's visual shield. The description
 * methods build localised text from the same values.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

using Random = UnityEngine.Random;

public partial class Shield : CardEffectBase, ICardLevelUp
{
	private partial class ShieldConfig : CardEffectBaseConfig
	{
		public int health;
		public List<string> modifierTypes = new List<string>();
		public LevelUpData levelUpData;
		public bool canCritical;
		public Card.ECardElement element;
	}
	
	/// <summary>
	/// Multiplier on health in CalculateBuffedValue; BuffAbsolute is added after it. Both start
	/// neutral at 1 and 0.
	/// </summary>
	public float BuffFactor
	{
		get{ return _BuffFactor; }
		set{ _BuffFactor = value; }
	}
	
	public float BuffAbsolute
	{
		get{ return _BuffAbsolute; }
		set{ _BuffAbsolute = value; }
	}
	
	/// <summary>
	/// A ShieldConfig is created when none is given, so the base class fills in the shared fields
	/// first. ModifierTypes goes into a new list so config and component don't share one.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ShieldConfig();
		}
		
		base.GetConfig(ref o);
		
		ShieldConfig c = o as ShieldConfig;
		
		c.health = Health;
		
		c.modifierTypes = new List<string>(ModifierTypes);
		
		c.levelUpData = levelUpData;
		
		c.canCritical = CanCritical;
		
		c.element = Element;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		
		ShieldConfig c = o as ShieldConfig;
		
		Health = c.health;
		
		ModifierTypes = new List<string>(c.modifierTypes);
		
		levelUpData = c.levelUpData;
		
		CanCritical = c.canCritical;
		
		Element = c.element;
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ShieldConfig>(this, false);
	}

	/// <summary>
	/// Keeps the configured Health as the start of the evolution chain. ComputeLevelValues later
	/// overwrites Health and would otherwise build on its own result.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		BaseHealth = Health;
	}

	public int GetHealth(int level)
	{
		return levelUpData.ComputeLevelValue(level, EvolutionHealth);
	}
	
	public int BuffedValue
	{
		get{ return CalculateBuffedValue(Health); }
	}
	
	public int GetBuffedHealth(int level)
	{
		return CalculateBuffedValue(GetHealth(level));
	}
	
	/// <summary>
	/// The buff scales and then adds. A perked card that CanCritical also gets a share of the
	/// unbuffed value. With value 100, factor 1.2 and absolute 5 the result is 125, and a critical
	/// percentage of 20 would add 20 more for 145. Casts truncate toward zero.
	/// </summary>
	private int CalculateBuffedValue(int value)
	{
		int buffed = (int)(value * BuffFactor + BuffAbsolute);

		if (CanCritical && Singleton<CardManager>.Instance && Card && Card.PerkActivator && Card.PerkActivator.PerkedUp)
			buffed += (int)(value * Singleton<CardManager>.Instance.StandardCriticalPercentage * 0.01f);

		return buffed;
	}
	
	public int CurrentHealth
	{
		get { return _CurrentHealth; }
	}
	
	public int TotalHealth
	{
		get { return _TotalHealth; }	
	}
	
	public override void OnValidate()
	{
		base.OnValidate();
		
		if (levelUpData == null)
			levelUpData = new LevelUpData();
	}
	
	/// <summary>
	/// A clone inherits the source shield's buffs; a fresh shield starts unbuffed.
	/// </summary>
	public override void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
	{
		base.OnCreated (owner, sequencer, cloned_from);
		
		Shield shield = cloned_from as Shield;
		
		if (shield)
		{
			BuffFactor = shield.BuffFactor;
			
			BuffAbsolute = shield.BuffAbsolute;
		}
		else
		{
			BuffFactor = 1f;
			
			BuffAbsolute = 0f;
		}
	}
	
	void Start()
	{

	}

	/// <summary>
	/// Damage arrives negative and is applied by addition. The combined modifier enlarges the hit
	/// against the shield and shrinks the shield's health, as measured in raw damage, for whatever
	/// passes through. The method returns the health the shield lost and sets damage to the
	/// leftover. With 100 health and a modifier of 1.5, a hit of -30 becomes -45, leaving 55 and
	/// returning 45. A hit of -80 becomes -120, which breaks the shield; damage becomes -80 +
	/// round(100 / 1.5) = -13 and the method returns 100.
	/// </summary>
	public int Absorb(ref int damage, List<string> modifiers)
	{
		if (damage < 0) 
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ShieldHit");

		int currentHealth = _CurrentHealth;
		int damageToMe = damage;

		float damageModifier = 1f;

		// Only a non-neutral shield has a weakness. Its tag is the upper-cased name of the element
		// that beats this one.
		if (Element != Card.ECardElement.NEUTRAL)
		{
			Card.ECardElement beatsElement = Combatant.GetElementWhichBeats(Element);

			if (modifiers.Contains(beatsElement.ToString().ToUpper()))
				damageModifier *= 1 + Singleton<CardManager>.Instance.StandardWeaknessPercentage * 0.01f;
		}
		
		if (modifiers.Contains("SHIELDSMASH")) 
			damageModifier *= 1 + Singleton<CardManager>.Instance.StandardShieldBreakPercentage * 0.01f;

		if (damageModifier != 1) 
		{
			currentHealth = (int)Mathf.Round(_CurrentHealth / damageModifier);

			damageToMe = (int)Mathf.Round(damage * damageModifier);
		}

		int oldHealth = _CurrentHealth;

		// The shield survives only while its health stays above zero; landing on exactly zero
		// counts as broken.
		if (_CurrentHealth + damageToMe > 0)
		{
			_CurrentHealth += damageToMe;
			
			damage = 0;
		
			return -(_CurrentHealth - oldHealth);
		}
		else
		{
			damage += currentHealth;
			
			Combatant parent = transform.parent.GetComponent<Combatant>();
			
			if (parent && parent.Performer)
			{
				parent.Performer.UpdateShieldStatus();
			}
			
			DestroyShield();

			return oldHealth;
		}
	}

	/// <summary>
	/// OnFinished runs first so the visual shield is cleared. Unity's Destroy removes the object
	/// only at the end of the frame.
	/// </summary>
	public void DestroyShield()
	{
		OnFinished();

		Destroy(gameObject);
	}

	public override void OnFinished()
	{
		base.OnFinished();
		
		if (Owner && Owner.Performer)
		{
			if (Owner.Performer.ActiveShield)
			{
				Owner.Performer.ActiveShield.Explode();
				
				Owner.Performer.DestroyPhysicalShield(0.3f);
			}
		}
	}

	/// <summary>
	/// Current and total health are fixed from the buffed value before base.OnApply, so later buff
	/// changes don't alter a shield that is already applied.
	/// </summary>
	public override void OnApply(GameObject target)
	{
		_CurrentHealth = BuffedValue;
		
		_TotalHealth = _CurrentHealth;
		
		Combatant parent = transform.parent.GetComponent<Combatant>();
		
		if (parent && parent.Performer)
		{
			parent.Performer.Set_HasShieldEffect(true);
		}
		
		base.OnApply(target);
		
		// Mission and quest progress counts only shields cast by player-team members onto a
		// combatant, and reports the buffed value.
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(Owner))
		{
			Combatant targetCombatant = target.GetComponent<Combatant>();

			if (targetCombatant)
			{
				Singleton<MissionManager>.Instance.OnShield(Owner, BuffedValue, targetCombatant);
				Singleton<QuestManager>.Instance.OnShield(Owner, BuffedValue, targetCombatant);
			}
		}
	}
	
	/// <summary>
	/// Walks each evolution level that has a result. The health reached at the rarity's top level
	/// is scaled by a percentage taken between that level's min and max according to the result.
	/// For example, a top-level value of 200, min 10, max 30 and result 0.5 give 200 × 20 / 100 =
	/// 40, which feeds the next level. Without a card the value is BaseHealth.
	/// </summary>
	int EvolutionHealth
	{
		get	
		{
			float health = BaseHealth;
			
			Card card = GetComponentInParent<Card>();
		
			if (card)
			{
				for (int i = 0; i < card.EvolutionLevel; ++i)
				{
					float evo_result;
					
					if (card.GetEvolutionResult(Id, i, out evo_result))
					{
						float max_health = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, health);
						
						int min, max;
						
						card.GetEvolutionMinMax(i, Id, out min, out max);
						
						health = max_health * (min + (max - min) * evo_result) / 100f;
					}
				}
			}
			
			return (int)health;
		}
	}
	
	/// <summary>
	/// intermediate_result is a percentage of the levelled, evolved health: 50 on a base of 80
	/// gives 40.
	/// </summary>
	public override int GetEvolutionFinalResult(float intermediate_result, int level)
	{
		int base_val = levelUpData.ComputeLevelValue(level, EvolutionHealth);
		
		return (int)(intermediate_result / 100f * base_val);
	}
	
	public void ComputeLevelValues(int level)
	{
		Health = levelUpData.ComputeLevelValue(level, EvolutionHealth);
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}
	
	public string GetLevelValueDescription(int level)
	{
		int score = levelUpData.ComputeLevelValue(level, EvolutionHealth);

		return score.ToString();
	}
	
	public override string GetEffectName()
	{
		if (StatusEffectType != Card.ECardEffect.None)
		{
			return base.GetEffectName();
		}
		
		return "SHIELD";
	}

	/// <summary>
	/// maxed_out shows the unbuffed value. With a TurnCharge or NotchCharge the key gains a
	/// timeline suffix and a counter, which is EndValue minus the charge counter clamped at zero;
	/// for example 3 − 1 gives 2. Keys come from the upper-cased element name and are then
	/// localised and formatted.
	/// </summary>
	public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		CombatantTargeting ct = targeting as CombatantTargeting;
		
		if (ct)
		{
			int value = maxed_out ? GetHealth(level) : GetBuffedHealth(level);
			
			TurnCharge tc = GetComponent<TurnCharge>();
			
			NotchCharge ncharge = GetComponent<NotchCharge>();
			
			if (tc || ncharge)
			{
				int val = 0;
				
				int current_val = 0;
				
				string timeline = ncharge != null ? "TURNS" : "ACTIONS";
				
				if (tc)
				{
					val = (int)tc.EndValue;
					
					float diff = tc.ChargeCounter.CurrentValue;
					
					if (diff < 0)
						diff = 0;
					
					current_val = (int)(tc.EndValue - diff);
				}
				
				// If both charge kinds are present, the NotchCharge values win.
				if (ncharge)
				{
					val = (int)ncharge.EndValue;
					
					float diff = ncharge.ChargeCounter.CurrentValue;
					
					if (diff < 0)
						diff = 0;
					
					current_val = (int)(ncharge.EndValue - diff);
				}
				
				if (active)
				{
					return string.Format(string.Format("EFFECT_SHIELD_ACTIVE_{0}_{1}", Element.ToString().ToUpper(), timeline).Localise(), _CurrentHealth, _TotalHealth, current_val);
				}
				switch (ct.TargetMode)
				{
				case Targeting.ETargetMode.Self :
	                    return string.Format(string.Format("EFFECT_SHIELD_SELF_{0}_{1}", Element.ToString().ToUpper(), timeline).Localise(), value, current_val);
				case Targeting.ETargetMode.Single :
	                    return string.Format(string.Format("EFFECT_SHIELD_SINGLE_{0}_{1}", Element.ToString().ToUpper(), timeline).Localise(), value, current_val);
				case Targeting.ETargetMode.Multi :
	                    return string.Format(string.Format("EFFECT_SHIELD_MULTI_{0}_{1}", Element.ToString().ToUpper(), timeline).Localise(), value, current_val);
				}
			}
			else
			{
				if (active)
				{
					return string.Format(("EFFECT_SHIELD_ACTIVE_" + Element.ToString().ToUpper()).Localise(), _CurrentHealth, _TotalHealth);

				}
				switch (ct.TargetMode)
				{
				case Targeting.ETargetMode.Self :
	                    return string.Format(("EFFECT_SHIELD_SELF_" + Element.ToString().ToUpper()).Localise(), value);
				case Targeting.ETargetMode.Single :
	                    return string.Format(("EFFECT_SHIELD_SINGLE_" + Element.ToString().ToUpper()).Localise(), value);
				case Targeting.ETargetMode.Multi :
	                    return string.Format(("EFFECT_SHIELD_MULTI_" + Element.ToString().ToUpper()).Localise(), value);
				}
			}
		}
		
		// Non-combatant targeting, or a target mode with no case above, falls back to the base
		// text.
		return base.GetEffectInfo(targeting, level, active);
	}
	
	/// <summary>
	/// Repeats the evolution chain from Health and lifts the result to the top level as base_pre.
	/// min_pct then becomes 100 × (current / base_pre − 1), where current is the top-level value of
	/// base_pre × min_pct / 100, and max_pct is found the same way. Without a parent card both refs
	/// keep their incoming values.
	/// </summary>
	public override void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
	{
		float base_val = EvolutionHealth;

		float current = base_val;
		float max = base_val;
		float current_pre = 1;
		float base_pre = Health;

		Card card = GetComponentInParent<Card>();
			
		if (card)
		{
			for (int i = 0; i < card.EvolutionLevel; ++i)
			{
				float res;
						
				if (card.GetEvolutionResult(Id, i, out res))
				{
					current_pre = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, base_pre);
					
					int evo_min, evo_max;
					
					card.GetEvolutionMinMax(i, Id, out evo_min, out evo_max);
					
					base_pre = current_pre * (evo_min + (evo_max - evo_min) * res) / 100f;
				}
			}

			base_pre = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, base_pre);
				
			current = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, base_pre * min_pct * 0.01f);

			max = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, base_pre * max_pct * 0.01f);

			current_pre = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, base_pre);

			min_pct = (int)(100f * (current / base_pre - 1));

			max_pct = (int)(100f * (max / base_pre - 1));
		}
	}

	/// <summary>Health of the shield at the card's current level.</summary>
	public int Health;

	/// <summary>Tags of the damage the shield stops; empty stops all.</summary>
	public List<string> ModifierTypes = new List<string>();

	/// <summary>
	/// The level-up curve used by every health computation here; OnValidate recreates it when null.
	/// </summary>
	public LevelUpData levelUpData = new LevelUpData();

	/// <summary>A perked card's shield is stronger by the standard critical percentage.</summary>
	public bool CanCritical;

	/// <summary>The shield's element: damage of the element that beats it breaks it faster.</summary>
	public Card.ECardElement Element = Card.ECardElement.Neutral;

	/// <summary>The configured health before levels and evolutions.</summary>
	private int BaseHealth;

	private float _BuffFactor = 1f;

	private float _BuffAbsolute;

	/// <summary>
	/// Health left, set on apply and lowered by Absorb. Together with _TotalHealth it feeds the
	/// active description.
	/// </summary>
	private int _CurrentHealth;

	private int _TotalHealth;
}

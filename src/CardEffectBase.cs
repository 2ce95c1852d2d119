using UnityEngine;
using System;
using System.Collections.Generic;

public abstract partial class CardEffectBase : EvolutionTarget, IConfigResource
{
	// Ctor
	protected CardEffectBase()
	{
		// Defaults to attached; LoadConfig overwrites this from the stored config.
		StatusEffectAttached = true;
	}

	// Properties
	public string Title
	{
		// Fallback order: localised explicit title, then the "EFFECT_<TYPE>_INFO" key, then a
		// placeholder built from the object name.
		get
		{
			if(title != string.Empty)
			{
				return title.Localise();
			}

			if(StatusEffectType != Card.ECardEffect.None)
			{
				return ("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_INFO").Localise();
			}

			return string.Format("*** TEMP {0} ***",this.name);
		}
	}
	
	public string StatusEffectActivate
	{ 
		get
		{
			if(StatusEffectType != Card.ECardEffect.None)
			{
				return ("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_ACTIVATE").Localise();
			}

			return string.Empty;
		}
	}

	public virtual void OnValidate()
	{
	}
	
	public string InfoOverride
	{
		get
		{
			// An empty override defers to the ability's name, but only when that ability sets
			// overrideEffectInfo.
			if(infoOverride == string.Empty)
			{
				if(Ability != null && Ability.overrideEffectInfo)
				{
					return Ability.abilityName;
				}
			}
			return infoOverride;
		}
	}
	
	public Combatant Owner
	{
		get
		{
			return _Owner;
		}
	}
	
	public void SetOwner( Combatant newOwner ) { _Owner = newOwner; }
	
	public Card Card
	{
		get
		{ 
			if(Sequencer && Sequencer.Card)
			{
				return Sequencer.Card;
			}
			return null;
		}
	}

	private bool ShouldUseCustomIdle()
	{
		return UseCustomIdle;
	}

	/// <summary>
	/// Subclasses create their own config type before calling this, so one object collects both
	/// base and subclass fields. The cast needs o to derive from CardEffectBaseConfig.
	/// </summary>
	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new CardEffectBaseConfig();

		CardEffectBaseConfig config = o as CardEffectBaseConfig;
		config.statusEffectType = StatusEffectType;
		config.isStatusEffectIncurable = isStatusEffectIncurable;
		config.statusEffectAttached = StatusEffectAttached;
		config.permanent = permanent;
	}

	public virtual void LoadConfig(object o)
	{
		CardEffectBaseConfig config = o as CardEffectBaseConfig;
		StatusEffectType = config.statusEffectType;
		isStatusEffectIncurable = config.isStatusEffectIncurable;
		StatusEffectAttached = config.statusEffectAttached;
		permanent = config.permanent;
	}

	protected class CardEffectBaseConfig : ConfigBase
	{
		public Card.ECardEffect statusEffectType;
		public bool isStatusEffectIncurable;
		public bool statusEffectAttached;
		public bool permanent;		
	}

	// IConfigResource implementation
	public string Id 
	{
		get
		{
			// Null when no config id has been assigned.
			return configId != null ? configId.Value : null;
		}
	}

	public void ResetId()
	{
		configId = new global::ConfigId();
		configId.ResetValue();
	}
	
	// MonoBehaviour callbacks
	protected virtual void Reset()
	{
		// Editor Reset gives each newly added component a fresh config id.
		ResetId();
	}
		
	protected virtual void Awake()
	{	
		// Config patches are applied before the prefab lookup.
		ApplyConfigPatches();

		// The lookup only runs when a loader exists and the reference is set. Otherwise
		// statusEffectPrefab keeps its serialized value.
		if(AsyncLevelLoader.Instance && onDemandStatusEffectPrefab != null && !onDemandStatusEffectPrefab.IsNull)
		{
			// Grab the status effect prefab since it's on-demand loaded
			if(AsyncLevelLoader.Instance.OnDemandReferences.ContainsKey(onDemandStatusEffectPrefab.GUID))
			{
				OnDemandGameObject go = AsyncLevelLoader.Instance.OnDemandReferences[onDemandStatusEffectPrefab.GUID] as OnDemandGameObject;

				if(go != null)
				{
					statusEffectPrefab = go.GetReference();
				}
			}
		}
	}
	
	// Effect hooks
	public virtual void OnCreated( Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from )
	{
		_Owner = owner;
		Sequencer = sequencer;
	}
	
	public virtual void OnCardUsed()
	{
	}
	
	private bool HasStatusEffectPrefab()
	{
		return onDemandStatusEffectPrefab != null && !onDemandStatusEffectPrefab.IsNull;
	}
	
	public virtual bool IsValidTarget( GameObject target, ref string text_tag, Card card )
	{
		Combatant combatant = target.GetComponent<Combatant>();
		if(combatant)
		{
			if(card)
			{
				if(card.CardType == Card.ECardType.Buff || card.CardType == Card.ECardType.DeBuff)
				{
					if(Owner && combatant.Faction != Owner.Faction)
					{
						// Damage effects are told apart from other buffs and debuffs only by their
						// type.
						bool is_damage = this as DealDamageBase != null;

						if(combatant.CurrentShield != null)
						{
							Tags t = card.GetComponent<Tags>();
							bool pierceless = false;
							if (t)
							{
								// A card tagged PIERCE skips the shield block below completely.
								if (t.Names.Contains(Card.ECardDamageType.Pierce.ToString().ToUpper()))
								{
									pierceless = true;
								}
							}

							if (!pierceless)
							{
								// Buffs and debuffs from the opponent can't pass through shields
								if(!is_damage)
								{
									return false;
								}
								// Unless it's the shield protection debuff
								else if (StatusEffectType != Card.ECardEffect.None && !CardManager.Instance.NotBlockedByShields.Contains(StatusEffectType))
								{
									return false;
								}
							}
						}
					}
				}
			}
			
			if(combatant.CurrentShield)
			{
				Shield shield = this as Shield;
				if (shield != null && Ability != null)
				{
					// A shield effect with an Ability is refused when its BuffedValue is below the
					// target's current shield health. Equal values pass.
					if (shield.BuffedValue < combatant.CurrentShield.CurrentHealth)
					{
						return false;
					}
				}
			}
	
			HealthComponent health = target.GetComponent<HealthComponent>();
			// While the target is resurrecting, only Resurrect effects are accepted.
			if (health && health.Resurrecting)
			{
				if (this as Resurrect == null)
				{
					return false;
				}
			}

			foreach (Card.ECardElement element in combatant.Elements)
			{
				// Elements covered by an applied elemental weakness grant no immunity.
				if (!combatant.AppliedElementalWeaknesses.Contains(element))
				{
					if(CardManager.Instance.HasElementalImmunity(element, StatusEffectType))
					{
						text_tag = "EFFECT_IMMUNE_TO_" + StatusEffectType.ToString().ToUpper() + "_ACTIVATE";
						return false;
					}
				}
			}

			List<CardEffectBase> active_effects = combatant.GetActiveEffectsOfType<CardEffectBase>();
			
			foreach(CardEffectBase active_effect in active_effects)
			{
				Immune active_effect_immune = active_effect as Immune;

				// Check for when the immune effect immunes to several effect types (Not type, the status effect type)
				bool active_effect_immune_val = false;

				if(active_effect_immune && active_effect_immune.ImmuneToEffects != null && active_effect_immune.ImmuneToEffects.Length > 0)
				{
					// Check for this status type
					for(int i = 0; i < active_effect_immune.ImmuneToEffects.Length; ++i)
					{
						active_effect_immune_val = active_effect_immune_val || active_effect_immune.ImmuneToEffects[i] == StatusEffectType;
					}
				}

				// Immunity comes either from the manager's type table or from an Immune effect's
				// explicit list.
				if(CardManager.Instance.HasStatusEffectImmunity(active_effect.StatusEffectType, StatusEffectType) || active_effect_immune_val)
				{
					text_tag = "EFFECT_IMMUNE_TO_" + StatusEffectType.ToString().ToUpper() + "_ACTIVATE";
					return false;
				}

				DefenseUp active_effect_defenseup = active_effect as DefenseUp;
				if(active_effect_defenseup != null && active_effect_defenseup.BuffTypes != null && active_effect_defenseup.BuffTypes.Count > 0)
				{
					for(int i = 0, iend = active_effect_defenseup.BuffTypes.Count; i < iend; ++i)
					{
						// Don't check if not the correct typr
						if(active_effect_defenseup.BuffTypes[i].TargetType != BuffType.EBuffType.StatusEffect ||
						   active_effect_defenseup.BuffTypes[i].StatusEffect != StatusEffectType)
						{
							continue;
						}

						// Check for resistance for this status
						if(UnityEngine.Random.value > active_effect_defenseup.Factor)
						{
						    text_tag = "HUD_RESISTANT".Localise();
						    return false;
						}
					}
				}
			}
		}
		return true;
	}
		
	public virtual void Update()
	{
		// Status effects (perks) that are not attached to a Combatant (or attachment point) should only be visible when:
		// 1. The current turn belongs to the owner of the status effect
		// 2. The status effect is a shield and is applied to an ally card
		if (StatusEffect)
		{
			Combatant limit_break_combatant = Game.Instance.GetCombatantPerformingLimitBreak();
			
			if (limit_break_combatant)
			{
				if (limit_break_combatant == Owner && Card && Card.LimitBreak)
				{
					// Allow the perk on the limit break card to be seen
					StatusEffect.gameObject.SetActive(true);
				}
				else
				{
					Shield shield = this as Shield;
					
					bool friendly_shield = false;
					if (Owner && Owner.Faction == limit_break_combatant.Faction)
					{
						friendly_shield = true;
					}
					
					if (shield == null || friendly_shield)
					{
						// Audio sources are destroyed only while the effect is still shown.
						if (StatusEffect.gameObject.activeSelf)
						{
							// Remove the audio sources before hiding the status effect
							AudioSource[] audio_sources = StatusEffect.GetComponentsInChildren<AudioSource>();
							foreach (AudioSource aso in audio_sources)
							{
								UnityEngine.Object.Destroy(aso);
							}
						}
						
						// If the status effect belongs to the other player (the one that's ended their turn) then hide it
						StatusEffect.gameObject.SetActive(false);
					}
				}
			}
			else
			{
				// No combatant is performing the limit break (at the start of the fight)
				StatusEffect.gameObject.SetActive(true);
			}
		}
	}
	
	// Called when the effect is applied to a target
	public virtual void OnApply( GameObject target )
	{
		applied = true;
		
		// Needs a parent transform. The parent's Combatant is the default, replaced by the card's
		// owner when the target is a card with a button.
		Combatant combatant = base.transform.parent.GetComponent<Combatant>();
		Card card = target.GetComponent<Card>();
		
		if (card && card.CardButton)
		{
			// Effect is applied to a card (a Buff that increases a card's rank for example!)
			combatant = card.Owner;
			
			CardTargeting targeting = GetComponent<CardTargeting>();
			// "None" and empty both count as no particles. Speed warps then fall back to the Haste
			// or Slow effect.
			if (targeting && targeting.DeckEffectorParticles != string.Empty && targeting.DeckEffectorParticles != "None")
			{
				card.CardButton.CreateParticleEffect(targeting.DeckEffectorParticles);
			}
			else if (this is CardSpeedWarp)
			{
				CardSpeedWarp speed_warp = this as CardSpeedWarp;
				
				if (speed_warp.SpeedUp)
				{
					card.CardButton.CreateParticleEffect("Haste");
				}
				else
				{
					card.CardButton.CreateParticleEffect("Slow");
				}
			}
		}
		
		if (combatant && combatant.Performer)
		{
			if (combatant.UI && StatusEffectType != Card.ECardEffect.None)
			{
				combatant.UI.StatusEffectsChanged = true;
			}

			if(statusEffectPrefab != null)
			{
				GameObject new_status_effect = GameObject.Instantiate(statusEffectPrefab) as GameObject;
				if(new_status_effect)
				{
					// If the prefab doesn't have the component then we add one
					StatusEffect = new_status_effect.GetComponent<ParticleSystemAutoDestroy>();
					if(StatusEffect == null)
					{
						StatusEffect = new_status_effect.AddComponent< ParticleSystemAutoDestroy >();
					}
	
					if (StatusEffect)
					{
						// Falls back to the performer's slot when the requested attachment point
						// is missing.
						Transform attachment_point = combatant.Performer.GetAttachment(StatusEffectAttachment);
						if (attachment_point == null)
						{
							attachment_point = combatant.Performer.Slot.transform;
						}
						
						if (StatusEffectAttached)
						{
							// Attach the status effect to the required point
							StatusEffect.transform.SetParent(attachment_point, false);
							StatusEffect.transform.localPosition = Vector3.zero;
							StatusEffect.transform.localRotation = Quaternion.identity;
							
							if (StatusEffectAttachment == AttachmentPoint.ArenaCentre)
							{
								// To prevent arena particle effects from being destroyed when their card combatant is destroyed, parent them to the hero slot rather than the hero object
								StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, true);
							}
	
							// Apply scale influencers
							if (StatusEffect.gameObject.GetComponent<IgnoreScale>() == null)
							{
								var particles_scale = StatusEffect.gameObject.AddComponent<ParticleSystemScale>();
								if (particles_scale != null)
								{
									particles_scale.AddInfluencer(combatant.Performer.transform);
								}
							}
						}
						else
						{
							// Just attach it to the correct point
							StatusEffect.transform.position = attachment_point.position;
							StatusEffect.transform.rotation = attachment_point.rotation;
							StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, true);
						}
					}
				}
			}
		}
		
		TurnCharge turn_charge = GetComponent<TurnCharge>();
		if (turn_charge && Sequencer)
		{
			switch (turn_charge.WhichCombatant)
			{
				case TurnCharge.EWhichCombatant.Caster:
				{
					// The charge is tied to the turns of the owner of the casting card
					turn_charge.ChargeCombatant = Sequencer.Card.Owner;
					// GetEffectInfo clamps a negative counter to 0, so -1 displays as the full
					// EndValue remaining. This case needs Sequencer.Card.
					turn_charge.ChargeCounter.CurrentValue = -1;
					break;
				}
				case TurnCharge.EWhichCombatant.Target:
				{
					turn_charge.ChargeCombatant = combatant;
					
					DestroyCard destroy = this as DestroyCard;
					// For DestroyCard, or when the target's card is WaitingToFinish, the counter
					// is left unchanged.
					if (destroy == null && combatant != null && combatant.CardInPlay != null && combatant.CardInPlay.CurrentState != Card.ECardState.WaitingToFinish)
					{
						turn_charge.ChargeCounter.CurrentValue = -1;
					}
					break;
				}
			}
		}
			
		NotchCharge notch_charge = GetComponent<NotchCharge>();
		// The counter is reset only when the card is not a limit break.
		if (notch_charge && Card && !Card.LimitBreak)
		{
			// Limit break combatant isn't its card
			notch_charge.ChargeCounter.CurrentValue = -1;
		}
		
		FlurryCharge flurry_charge = GetComponent<FlurryCharge>();
		if (flurry_charge)
		{
			flurry_charge.CalculateHits(this, target);
		}
		
		List<CardManager.StatusEffectTerminateData.Item> effectsToTerminate = GetEffectsToTerminate();
		
		AffectedCombatant = target.GetComponent<Combatant>();
		if (AffectedCombatant)
		{
			List<CardEffectBase> effects_to_shut_down = new List<CardEffectBase>();
			
			List<CardEffectBase> active_effects = AffectedCombatant.GetActiveEffectsOfType<CardEffectBase>(false);
			foreach (CardEffectBase active_effect in active_effects)
			{
				// Skip effects from other abilities and incurable effects owned by a boss lair boss
				bool isOwnerBossLairBoss = active_effect != null && active_effect.Owner != null && active_effect.Owner.IsBossLairBoss;
				// Effects with an Ability are considered only when they share this effect's config
				// Id. Incurable effects owned by a boss lair boss are never removed here.
				if ((active_effect.Ability != null && Id != active_effect.Id) || (isOwnerBossLairBoss && active_effect.isStatusEffectIncurable))
				{
					continue;
				}
				
				// An effect's own ShouldBeTerminatedBy wins over the manager's terminate table.
				if (active_effect.ShouldBeTerminatedBy(this))
				{
					effects_to_shut_down.Add(active_effect);
					continue;
				}
				
				CardManager.StatusEffectTerminateData.Item entry = effectsToTerminate.Find(x => x.EffectType == active_effect.StatusEffectType);
				if (entry != null)
				{
					Charge charge = active_effect.GetComponent<Charge>();
					if (entry.DestroyMode == EStatusEffectDestroyMode.FillCharge && charge)
					{
						// Adds the gap to the end value. End 3 and current 1 adds 2. Current -1
						// adds 4.
						charge.AddCharge(charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue);
					}
					else if (entry.DestroyMode == EStatusEffectDestroyMode.Terminate)
					{
						effects_to_shut_down.Add(active_effect);
					}
					
					if (entry.TextTag != string.Empty)
					{
						CombatantLog.CreateFloater(Game.FloatyTextType.Generic, AffectedCombatant, entry.TextTag.Localise());
					}
					
					if (entry.SoundEffect)
					{
						Performer.PlaySound(entry.SoundEffect, Game.Instance.CentreMarker.transform.position, 0.0f);
					}
				}
			}

			// Removal waits until the scan is complete, so the effects being iterated are never
			// finished or destroyed mid-loop.
			foreach (CardEffectBase active_effect in effects_to_shut_down)
			{
				active_effect.OnFinished();
				GameObject.Destroy(active_effect.gameObject);
			}
		}
	}
	
	public virtual List<CardManager.StatusEffectTerminateData.Item> GetEffectsToTerminate()
	{
		return CardManager.Instance.GetStatusEffectsToTerminate(StatusEffectType);
	}
	
	public virtual bool ShouldBeTerminatedBy(CardEffectBase incoming_effect)
	{
		return false;
	}
	
	public virtual void OnDamaged()
	{
	}
	
	public virtual bool IsFinished()
	{
		return true;
	}
	
	public virtual void OnFinished()
	{
		// Like OnApply, this requires a parent transform.
		Combatant combatant = base.transform.parent.GetComponent<Combatant>();
		
		if (combatant && combatant.UI && StatusEffectType != Card.ECardEffect.None)
		{
			combatant.UI.StatusEffectsChanged = true;
		}
		
		// Only one is notified: the sequencer if set, otherwise the nearest EffectTarget in the
		// parents.
		if (Sequencer)
		{
			Sequencer.OnEffectFinished(this);
		}
		else
		{
			EffectTarget target = GetComponentInParent<EffectTarget>();
			if (target)
			{
				target.OnEffectRemoved(this);
			}
		}
		
		if (StatusEffect)
		{
			StatusEffect.ShutDown();
		}
				
		// Remove any particles from the DeckEffector
		CardTargeting targeting = GetComponent<CardTargeting>();
		Card card = base.GetComponentInParent<Card>();
		if (targeting && targeting.DeckEffectorParticles != null && card && card.CardButton)
		{
			// Must mirror the particle choice in OnApply so the same named effect is shut down.
			if (targeting && targeting.DeckEffectorParticles != string.Empty && targeting.DeckEffectorParticles != "None")
			{
				card.CardButton.ShutdownParticleEffect(targeting.DeckEffectorParticles);
			}
			else if (this is CardSpeedWarp)
			{
				CardSpeedWarp speed_warp = this as CardSpeedWarp;

				if (speed_warp.SpeedUp)
				{
					card.CardButton.ShutdownParticleEffect("Haste");
				}
				else
				{
					card.CardButton.ShutdownParticleEffect("Slow");
				}
			}
		}
	}
	
	public void ShutdownParticles()
	{
		if(StatusEffect)
		{
			StatusEffect.ShutDown();
		}
	}
	
	public virtual string GetNameAndValue( int level )
	{
		if (StatusEffectType != Card.ECardEffect.None)
		{
			// Indexed by the enum's integer value, so PerkCardDetailsString needs an entry for
			// every effect type used.
			return LocalisationManager.Instance.GetLocalisedText(CardManager.Instance.PerkCardDetailsString[(int)StatusEffectType]);
		}
		return string.Empty;
	}
	
	public virtual string GetEffectInfoValue(int level)
	{
		return string.Empty;
	}

	public virtual string GetEffectName()
	{
		if (StatusEffectType != Card.ECardEffect.None)
		{
			return StatusEffectType.ToString().ToUpper();
		}
		return string.Empty;
	}

	public virtual string GetEffectInfo( Targeting targeting, int level, bool active, bool maxed_out = false )
	{
		CombatantTargeting combatant_targeting = targeting as CombatantTargeting;
		CardTargeting card_targeting = targeting as CardTargeting;
		if (combatant_targeting || card_targeting)
		{
			TurnCharge turn_charge = GetComponent<TurnCharge>();
            NotchCharge notch_charge = GetComponent<NotchCharge>();
			if(turn_charge || notch_charge)
			{
				int max = 0;
				int remaining = 0;

                // A notch charge counts turns and a turn charge counts actions. If both exist, the
                // notch values below overwrite the turn values.
                string remaining_based_on = notch_charge != null ? "TURNS" : "ACTIONS";

				if(turn_charge)
				{
					max = (int) turn_charge.EndValue;
					float current = turn_charge.ChargeCounter.CurrentValue;
					if(current < 0.0f)
					{
						current = 0.0f;
					}
					// remaining = EndValue - max(current, 0). End 3 and current 1 gives 2. Current
					// -1 gives 3.
					remaining = (int) (turn_charge.EndValue - current);
				}
				if(notch_charge)
				{
                    max = (int) notch_charge.EndValue;
                    float current = notch_charge.ChargeCounter.CurrentValue;
                    if (current < 0.0f)
                    {
                        current = 0.0f;
                    }
                    remaining = (int) (notch_charge.EndValue - current);
				}
				
				string value = GetEffectInfoValue(level);

				Card.ECardEffect status_effect_type = StatusEffectType;
				if (status_effect_type != Card.ECardEffect.None)	// "None" is used for status effects that update a card's description with specific text
				{
					string info_tag = status_effect_type.ToString().ToUpper();
					
					// The health modification scaler is used for attack up and protection effects, depending on their buff types they should have their descriptions modified to show it like the Attack with element effect (see below)
					HealthModificationScaler damage_scaler = this as HealthModificationScaler;
					if (damage_scaler != null)
					{
						if (status_effect_type == Card.ECardEffect.DefenceUp)
						{
							// DefenceUp buff
							List<Card.ECardElement> buff_elements = new List<Card.ECardElement>();
							foreach (BuffType buff_type in damage_scaler.BuffTypes)
							{
								if (buff_type.IsElement())
								{
									buff_elements.Add(buff_type.Element);
								}
							}
							
							// If we're resisting only a specific element then change the info tag to the element one
							if (buff_elements.Count == 1)
							{
								info_tag += "_" + buff_elements[0].ToString().ToUpper();
							}
						}
					}
					
					if (combatant_targeting)
					{
						// Should the effect info show it's targeting type?
						if (active)
						{
							// Localised formats take {0} as the count and {1} as
							// GetEffectInfoValue's text.
							return string.Format(("EFFECT_" + info_tag + "_ACTIVE_" + remaining_based_on).Localise(), remaining, value);
						}
						else
						{
							if (DisplayTargetTypeInInfo)
							{
								return string.Format(("EFFECT_" + info_tag + "_" + remaining_based_on + "_" + targeting.TargetMode.ToString().ToUpper()).Localise(), remaining, value);
							}
							else
							{
								return string.Format(("EFFECT_" + info_tag + "_" + remaining_based_on).Localise(), remaining, value);
							}
						}
					}
					else if (card_targeting)
					{
						if (active)
						{
							return string.Format(("EFFECT_" + info_tag + "_ACTIVE_" + remaining_based_on).Localise(), remaining, value);
						}
						else
						{
							// An inactive card effect shows the maximum, not what remains.
							return string.Format(("EFFECT_" + info_tag + "_CARD_" + remaining_based_on).Localise(), max, value);
						}
					}
				}
				else if (card_targeting && card_targeting.DeckEffectorText != string.Empty)
				{
					return string.Format("{0}: {1}", card_targeting.DeckEffectorText.Localise(), string.Format((remaining_based_on + "_REMAINING").Localise(), remaining, value));
				}
			}
			else
			{
				Card.ECardEffect status_effect_type = StatusEffectType;
				if (status_effect_type != Card.ECardEffect.None) // "None" is used for status effects that update a card's description with specific text
				{
					return Title;
				}
				else if (card_targeting && card_targeting.DeckEffectorText != string.Empty)
				{
					return card_targeting.DeckEffectorText.Localise();
				}
			}
		}
		
		// Any other case falls back to the raw title, localised.
		if (title != null && title != string.Empty)
		{
			return title.Localise();
		}
		
		return string.Empty;
	}
	
	public virtual float GetAIScore()
	{
		return 1.0f;
	}

	public void Terminate(EStatusEffectDestroyMode destroy_mode, string text_tag, AudioClip sound_effect)
	{
		// FillCharge without a Charge component changes nothing, but the text and sound still
		// play.
		Charge charge = GetComponent<Charge>();
		if (destroy_mode == EStatusEffectDestroyMode.FillCharge && charge)
		{
			charge.AddCharge(charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue);
		}
		else if (destroy_mode == EStatusEffectDestroyMode.Terminate)
		{
			OnFinished();
			GameObject.Destroy(this.gameObject);
		}
		
		// Destroy is deferred to the end of the frame, so the parent Combatant is still found here
		// after termination.
		if (text_tag != string.Empty)
		{
			Combatant combatant = GetComponentInParent<Combatant>();
			if (combatant)
			{
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, text_tag.Localise());
			}
		}
		
		if (sound_effect)
		{
			Performer.PlaySound(sound_effect, Game.Instance.CentreMarker.transform.position, 0.0f);
		}
	}
	
	public virtual void OnEvent(EEffectEvent event_type)
	{
		// The table is keyed by event. Each entry applies only to its matching status type.
		List<CardManager.StatusEffectTerminateData.Item> itemsToTerminate = CardManager.Instance.GetStatusEffectsToTerminate(event_type);
		foreach (CardManager.StatusEffectTerminateData.Item entry in itemsToTerminate)
		{
			// Only terminate effects that "match" this effects status type
			if (entry.EffectType == StatusEffectType)
			{
				Terminate(entry.DestroyMode, entry.TextTag, entry.SoundEffect);
			}
		}
	}

	// Events the effect can react to through OnEvent (see CardManager's terminate table).
	public enum EEffectEvent
	{
		HealthDamageTaken
	}

	// The kind of attack a damage effect makes; its upper-case name is one of the damage tags.
	public enum EAttackType
	{
		None,
		Melee,
		Ranged,
		Magic
	}

	// Config
	[SerializeField]
	private ConfigId configId;

	// Inspector values
	public string title = string.Empty;

	[SerializeField]
	private string infoOverride = string.Empty;

	public Card.ECardEffect StatusEffectType = Card.ECardEffect.None;

	public bool isStatusEffectIncurable;

	public bool StatusEffectAttached;

	public AttachmentPoint StatusEffectAttachment = AttachmentPoint.Root;

	public bool permanent;

	public bool Hidden;

	public bool DisplayTargetTypeInInfo;

	public bool UseCustomIdle;

	public Material CustomMaterial;

	public OnDemandGameObject onDemandStatusEffectPrefab;

	[SerializeField]
	private GameObject statusEffectPrefab;

	// Runtime state
	[NonSerialized]
	public ArchetypeAbility Ability;

	[NonSerialized]
	public CardSequencer Sequencer;

	private Combatant _Owner;

	private Combatant AffectedCombatant;

	protected bool applied;

	protected ParticleSystemAutoDestroy StatusEffect { get; private set; }

	public void Terminate(EStatusEffectDestroyMode destroy_mode)
	{
		Terminate(destroy_mode, string.Empty, null);
	}

	/// <summary>
	/// Patches the base effect values. Subclasses with a config type of their own override this
	/// with that type, so their extra fields survive the JSON round trip.
	/// </summary>
	public virtual void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<CardEffectBaseConfig>(this, false);
		}
	}

	/// <summary>The effect's description for a card that is not in play.</summary>
	public string GetEffectInfo(Targeting targeting, int level)
	{
		return GetEffectInfo(targeting, level, false);
	}
}

/*
 * Changes a combatant's health by the signed Value that subclasses supply, after scaling it by
 * buffs, criticals and extensions. In OneOff mode the change lands once when the effect is
 * applied. In OverCharge mode the component registers with its Charge and applies the change bit
 * by bit as the charge value rises, with _LastChargeValue tracking how much has already been paid
 * out. OnApply must run first, because it sets the target, finds the charge and settles the mode.
 * DoHealthModification then applies only deltas whose sign fits the effect (damage or healing),
 * runs attack responses and events, and passes the effective change to a linked modifier.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public abstract partial class HealthModifier : CardEffectBase, IChargeNotify
{
    protected partial class HealthModifierConfig : CardEffectBase.CardEffectBaseConfig
    {
        public HealthModifierConfig()
            : base()
        {
        }

        public HealthModifier.ModificationMode mode;
        public List<string> modifierTypes = new List<string>();
        public LevelUpData levelUpData;
        public bool canCritical;
    }

    protected HealthModifier()
        : base()
    {
    }

    /// <summary>
    /// A permanent overcharge effect whose charge ends at 1 pays out every cycle, so the charge
    /// value is treated as wrapping back by one each time.
    /// </summary>
    protected bool IsRepeating
    {
        get
        {
            return (permanent && ChargeComponent != null && ChargeComponent.EndValue == 1f && Mode == ModificationMode.OverCharge);
        }
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) {
            o = new HealthModifierConfig();
        }
        base.GetConfig(ref o);
        HealthModifierConfig cfg = (HealthModifierConfig)o;
        cfg.mode = Mode;
        // A new list is made so that the saved config and the component do not share one
        // ModifierTypes list.
        cfg.modifierTypes = new List<string>(ModifierTypes);
        cfg.levelUpData = levelUpData;
        cfg.canCritical = CanCritical;

    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        HealthModifierConfig cfg = o as HealthModifierConfig;
        Mode = cfg.mode;
        ModifierTypes = new List<string>(cfg.modifierTypes);
        levelUpData = cfg.levelUpData;
        CanCritical = cfg.canCritical;
    }


    /// <summary>
    /// Stops buffs from flipping the sign. For example, Value -10 with BuffAbsolute +15 gives 5,
    /// which is clamped to 0, so damage never turns into healing.
    /// </summary>
    public int BuffedValue
    {
        get
        {
        int value = CalculateBuffedValue(Value);

        // Check for sign ( + or - and don't let the sign flip when being buffed )
        if( ( Value < 0 ) && ( value > 0 ) )
        {
            // this was negative - don't let it be positive
            value = 0;
        }
        if( ( Value > 0 ) && ( value < 0 ) )
        {
            // this was positive - don't let it be negative
            value = 0;
        }

        return value;
    }
  }

    /// <summary>
    /// Unity calls this when the component is reset in the editor; it starts the tag list empty.
    /// </summary>
    private void Reset()
    {
        // Initialise the modifier types
        ModifierTypes = new List<string>();
    }

    public virtual int GetValue( int level )
    {
        return levelUpData.ComputeLevelValue( level, Value );
    }

    /// <summary>
    /// Scales the level value the same way as BuffedValue but without the sign clamp.
    /// </summary>
    public int GetBuffedValue( int level )
    {
        return CalculateBuffedValue( GetValue( level ) );
    }

    /// <summary>
    /// The buff is applied and then truncated toward zero. The critical bonus is taken from the
    /// unbuffed value, and the extension scales the combined result. For example, -20 with factor
    /// 1.5 gives -30, a 50% critical adds -10 to make -40, and ExtendFactor 1 doubles that to -80.
    /// </summary>
    private int CalculateBuffedValue( int value )
    {
        int buffed_value = (int)( value * BuffFactor + BuffAbsolute );

        if( CanCritical && CardManager.Instance && Card && Card.PerkActivator && Card.PerkActivator.PerkedUp )
        {
            buffed_value += (int)( value * CardManager.Instance.StandardCriticalPercentage * 0.01f );
        }

        if( ExtendFactor > 0 )
        {
            buffed_value += Mathf.RoundToInt(buffed_value * ExtendFactor);
        }

        return buffed_value;
    }

    public override void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
    {
        base.OnCreated(owner, sequencer, cloned_from);

        // A clone inherits the source's buffs. A fresh effect starts neutral, with factor 1 and
        // nothing added.
        var health_mod = cloned_from as HealthModifier;
        if(health_mod)
        {
            BuffFactor = health_mod.BuffFactor;
            BuffAbsolute = health_mod.BuffAbsolute;
        }
        else
        {
            BuffFactor = 1f;
            BuffAbsolute = 0;
        }
    }

    #region IChargeNotify
    public void OnChargeAdded( Charge charge_component, bool effective )
    {
        if( Mode == ModificationMode.OverCharge && ChargeComponent != null )
        {
            ApplyDamageOverCharge( effective );
        }
    }

    /// <summary>
    /// Pays out the part of BuffedValue that matches the charge progress since the last payout,
    /// then moves _LastChargeValue forward only by the whole health points actually dealt.
    /// </summary>
    private void ApplyDamageOverCharge( bool effective )
    {
        if( IsRepeating )
        {
            // For a repeating effect, the value is moved back one cycle so that progress is
            // measured inside the new cycle.
            if( _LastChargeValue >= 1 )
            {
                _LastChargeValue--;
            }
        }

        float value_delta = BuffedValue * ( ChargeComponent.Value - _LastChargeValue );

        // Check for ramp factor
        float ramp_factor = 1.0f;
        // Ramping applies only to status-effect damage over time. Drown instead waits for the last
        // tick of the charge counter.
        if( StatusEffectType != Card.ECardEffect.None && !IsRepeating )
        {
            // Is this drown?
            if( StatusEffectType == Card.ECardEffect.Drown )
            {
                // Drown is not applied gradually, only once the charge counter is complete
                if( ChargeComponent.ChargeCounter.CurrentValue != ChargeComponent.ChargeCounter.EndValue )
                {
                    return;
                }
            }
            else if( CardManager.Instance )
            {
                int ramp_percent = CardManager.Instance.GetDamageOverTimeRampStartPercent( StatusEffectType );
                // The guard on an end value of 1 keeps the division below from using zero. With
                // ramp 20% and end 5, ticks 1, 3 and 5 give factors 1.2, 1.0 and 0.8. Lerp clamps
                // values outside that range.
                if( ramp_percent != 0 && ChargeComponent.ChargeCounter.EndValue != 1f )
                {
                    float delta = ( ChargeComponent.ChargeCounter.CurrentValue - 1f ) / ( ChargeComponent.ChargeCounter.EndValue - 1f );
                    ramp_factor = Mathf.Lerp( 1f + ramp_percent / 100f, 1f - ramp_percent / 100f, delta );
                }
            }
        }

        // Progress worth less than one health point is held back until it adds up.
        if( Mathf.Abs( value_delta ) >= 1f )
        {
            // The unramped amount is rounded separately, so the ramp changes what is dealt but not
            // how much charge is used up.
            int value_delta_original = Mathf.RoundToInt(value_delta); // Added because ramp factor would fail to modify required 'take action' to update HP
            int value_ramped = Mathf.RoundToInt(value_delta * ramp_factor);
            if( effective )
            {
                DoHealthModification( value_ramped );

                // overcharge modifiers might be used in conjuction with a Flurry, which now has an override in flinching
                if( value_ramped < 0 && CombatantTarget && CombatantTarget.Performer && !(ChargeComponent as FlurryCharge) )
                {
                    CombatantTarget.Performer.SetTrigger( "Flinch" );
                }

            }
            else if( CombatantTarget && CombatantTarget.Performer )
            {
                CombatantLog.CreateFloater( Game.FloatyTextType.FlurryMiss, CombatantTarget, "HUD_MISS".Localise() );
            }
            // For example, with BuffedValue -10 and charge rising from 0 to 0.25, the delta is
            // -2.5. That rounds to -2 (Unity rounds halves to even), so _LastChargeValue goes up
            // by 0.2 and the remaining 0.05 carries over.
            float value_delta_whole = (float)value_delta_original / (float)BuffedValue;
            _LastChargeValue += value_delta_whole;
        }
    }
    #endregion // IChargeNotify


    /// <summary>
    /// The target is the owner of the target card, or otherwise the combatant this component sits
    /// under.
    /// </summary>
    public override void OnApply(GameObject target)
    {
        Card target_card = target.GetComponent<Card>();
        if(target_card)
        {
            CombatantTarget = target_card.Owner;
        }
        else
        {
            CombatantTarget = GetComponentInParent<Combatant>();
        }

        base.OnApply(target);

        // The charge is looked up and registered only once, so reapplying does not register this
        // component twice.
        if( ChargeComponent == null )
        {
            ChargeComponent = GetComponent<Charge>();
            if( ChargeComponent )
            {
                ChargeComponent.AddItemToNotify( this );
            }
        }

        // Set modification mode
        if( Mode == ModificationMode.Undefined )
        {
            Mode = ( ChargeComponent != null ) ? ModificationMode.OverCharge : ModificationMode.OneOff;
        }

        if( Mode == ModificationMode.OverCharge && ChargeComponent != null )
        {
            // Overcharge starts from the charge's present value, clamped to at least 0, so that
            // only later progress gets paid out.
            _LastChargeValue = ChargeComponent.Value;
            if( _LastChargeValue < 0f )
            {
                _LastChargeValue = 0f;
            }
        }
        else if( CombatantTarget != null )
        {
            if ( StatusEffectType == Card.ECardEffect.Counter ) {
				UnityEngine.Debug.Log ("Counter");
				string txt = StatusEffectActivate;
				CombatantLog.CreateFloater( Game.FloatyTextType.Generic, CombatantTarget, txt);
			}
			// Every mode apart from a charged OverCharge applies the whole buffed value
			// immediately.
			DoHealthModification( BuffedValue );

        } // End else
    }

    /// <summary>
    /// The hit reaction is triggered before the sign filter. It needs transform.parent, and it is
    /// skipped when the target is that parent object.
    /// </summary>
    private void DoHealthModification( int health_delta )
    {
        if( CombatantTarget.gameObject != transform.parent.gameObject )
        {
            CombatantTarget.Performer.SetTrigger( "HitReact" );
        }

        DealDamageBase dmgComponent = this as DealDamageBase;
        // Damage effects pass on only negative deltas and all others pass on only positive ones. A
        // zero delta is dropped in both cases.
        if( dmgComponent && health_delta >= 0 )
        {
            // Only allow damage
            return;
        }
        if( dmgComponent == null && health_delta <= 0 )
        {
            // Only allow healing
            return;
        }

        Combatant attacker = null;
        if( Sequencer && Sequencer.Card && Sequencer.Card.Owner )
        {
            attacker = Sequencer.Card.Owner;
        }

        int effective_delta = 0;

        // Build the local ModifierTypes and append the additional modifiers for the
        // attack effect calculations
        List<string> ModifierTypesForAttack = new List<string>();
        // Extra modifiers are added to a local copy, so ModifierTypes itself stays as
        // UpdateModifiers built it.
        ModifierTypesForAttack.AddRange(ModifierTypes);
        if ((AdditionalModifiers != null) && (AdditionalModifiers.Count > 0) )
        {
           ModifierTypesForAttack.AddRange(AdditionalModifiers);
        }

        // Inflict damage on Target
            if (Mode == ModificationMode.OneOff && dmgComponent )
        {
            // On a one-off hit, the target's attack responses, for example counters, get the full
            // tag list before any health changes.
            List<CombatantAttackResponse> combatantAttackResponses = CombatantTarget.GetActiveEffectsOfType<CombatantAttackResponse>( true );
            foreach( CombatantAttackResponse cr in combatantAttackResponses )
            {
                cr.OnAttacked( attacker, CombatantTarget, ModifierTypesForAttack );
            }

            CombatantTarget.SendMessageToActiveEffects( "HitTaken" );
        }

{
        // Apply the Damage Modification
        bool overCharge = false;
        // Flurry charges are not flagged as overcharge, so the health component treats each flurry
        // hit as a direct hit.
        if( Mode == ModificationMode.OverCharge && ChargeComponent && !(ChargeComponent as FlurryCharge) )
        {
            overCharge = true;
        }

        effective_delta = CombatantTarget.GetComponent<HealthComponent>().ModifyHealth( health_delta, ModifierTypesForAttack, attacker, overCharge, this );

            bool isFlurry = false;
            FlurryCharge flurryCharge = GetComponent<FlurryCharge>();
            if (flurryCharge != null) isFlurry = true;

            // Send a HealthDamageTaken event so that effects that only care about damage can know
            if( Mode == ModificationMode.OneOff || isFlurry )
            {
                // Listeners hear about damage only when health actually fell, based on what
                // ModifyHealth returned rather than on the requested delta.
                if (dmgComponent && effective_delta < 0)
                {
                    // Send the damage taken event
                    List<CardEffectBase> active = CombatantTarget.GetActiveEffectsOfType<CardEffectBase>( false );
                    foreach( CardEffectBase e in active )
                    {
                        e.OnEvent( CardEffectBase.EEffectEvent.HealthDamageTaken );
                    }
                }
            }
}

        if( LinkedHealthModifier )
        {
            // The linked modifier gets the effective change, which may be smaller than what was
            // requested.
            LinkedHealthModifier.OnHealthModified(effective_delta);
        }

        if( BragManager.Instance )
        {
           BragManager.Instance.OnCheckArchetypeHealth();
        }
    }

    /// <summary>
    /// Hook for a modifier that others link to. It receives the effective health change from
    /// DoHealthModification and does nothing by default.
    /// </summary>
    protected virtual void OnHealthModified(int delta)
    {
    }

    /// <summary>
    /// The base tag set is the parent tags plus the element. It returns true only when the list
    /// changed.
    /// </summary>
    public virtual bool UpdateModifiers( List<string> parent_modifiers )
    {
        var temp_modifiers = new List<string>();
        temp_modifiers.AddRange( parent_modifiers );

        if( transform.parent != null )
        {
            ArchetypeAbilityPerformer performer = transform.parent.GetComponent<ArchetypeAbilityPerformer>();
            if( performer != null && performer.bossLairAbilityElement != Card.EAbilityElement.None )
                Element = performer.bossLairAbilityElement;
        }

        temp_modifiers.Add( Element.ToString().ToUpper() );

        if (!ModifierTypes.SequenceEqual(temp_modifiers))
        {
            ModifierTypes = temp_modifiers;
            return true;
        }
        else
        {
            return false;
        }
    }


    private void OnDestroy()
    {
        // An overcharge effect that is destroyed while still enabled pays out any progress it has
        // not yet applied, as an effective hit.
        if (enabled && Mode == ModificationMode.OverCharge && ChargeComponent && CombatantTarget) {
            ApplyDamageOverCharge(true);
        }
    }

    public enum ModificationMode
    {
        // Settled in OnApply: OverCharge with a charge component, otherwise OneOff.
        Undefined,
        OneOff,
        OverCharge,
        /// <summary>
        /// The shown code never sets these modes. A component set to one of them skips the charge
        /// path and applies its whole value in OnApply.
        /// </summary>
        SingleEffect,
        Modify,
        SetValue
    }

    public ModificationMode Mode = ModificationMode.Undefined;

    /// <summary>
    /// Rebuilt by UpdateModifiers; the order of the tags is part of the comparison.
    /// </summary>
    public List<string> ModifierTypes = new List<string>();

    public LevelUpData levelUpData = new LevelUpData();

    public bool CanCritical;

    public Card.ECardElement Element = Card.ECardElement.None;

    /// <summary>Extra tags added to ModifierTypes for the attack calculations only.</summary>
    [NonSerialized]
    public List<string> AdditionalModifiers = new List<string>();

    /// <summary>
    /// Both buffs are reset in OnCreated, or copied from the effect this one was cloned from.
    /// </summary>
    [NonSerialized]
    public float BuffFactor = 1f;

    [NonSerialized]
    public int BuffAbsolute;

    /// <summary>Each extension of the effect adds 1, scaling the buffed value up by that much again.</summary>
    [NonSerialized]
    public float ExtendFactor;

    /// <summary>Told how much health this modifier actually changed (e.g. a leech that heals its caster).</summary>
    [NonSerialized]
    public HealthModifier LinkedHealthModifier;

    protected Charge ChargeComponent;

    protected Combatant CombatantTarget;

    /// <summary>
    /// The charge value already paid out, on the same scale as Charge.Value.
    /// </summary>
    protected float _LastChargeValue;

    /// <summary>The signed amount of the modification: negative for damage, positive for healing.</summary>
    public abstract int Value { get; }
}

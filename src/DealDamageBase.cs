/*
 * Builds on the health modifier so that damage carries its own tag set, terminates status effects
 * and has its own player-facing text. It adds a damage type that is saved and loaded through the
 * config chain. UpdateModifiers rebuilds the tags that the health component uses to resolve an
 * attack. GetEffectInfo turns the effect's attack type, element, target mode, status effect and
 * charge component into a localisation key, formatted with a positive damage figure. Any case it
 * does not handle falls back to the base description.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// DealDamageBase: common code shared by all damage based effects
/// </summary>
public abstract partial class DealDamageBase : HealthModifier
{
    protected partial class DealDamageBaseConfig : HealthModifier.HealthModifierConfig
    {
        /// <summary>
        /// Damage-based effects use this config level so that damageType goes through the same
        /// GetConfig/LoadConfig chain as the inherited fields.
        /// </summary>
        public DealDamageBaseConfig()
            : base()
        {
        }
        public Card.ECardDamageType damageType;
    }

    protected DealDamageBase()
        : base()
    {
    }

    /// <summary>
    /// A derived class that passes in a null reference gets a config of this level. A derived class
    /// that passes in its own config has it filled here by each base level in turn.
    /// </summary>
    public override void GetConfig(ref ConfigBase o)
    {
        if(o==null) {
            o = new DealDamageBaseConfig();
        }
        base.GetConfig( ref o );
           // The cast needs o to be a DealDamageBaseConfig or a subclass of it, which the null
           // check above ensures for a null input.
           DealDamageBaseConfig cfg = (DealDamageBaseConfig)o;
        cfg.damageType = damageType;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        // The 'as' cast gives null when o is of any other type, so the next line needs a config
        // written by a damage effect's GetConfig.
        DealDamageBaseConfig cfg = o as DealDamageBaseConfig;
        damageType = cfg.damageType;
    }

    /// <summary>
    /// Rebuilds the damage tags in a fixed order: parent tags, element, attack type, status effect,
    /// then damage type. It returns true only when the result differs from ModifierTypes in content
    /// or order, because SequenceEqual compares position by position.
    /// </summary>
    public override bool UpdateModifiers( List<string> parent_modifiers )
    {
        var temp_modifiers = new List<string>();
        temp_modifiers.AddRange( parent_modifiers );

        if( transform.parent != null )
        {
            // A boss lair performer on the parent can force its own element onto this effect
            // before the element tag is added.
            ArchetypeAbilityPerformer performer = transform.parent.GetComponent<ArchetypeAbilityPerformer>();
            if( performer != null && performer.bossLairAbilityElement != Card.EAbilityElement.None )
                Element = performer.bossLairAbilityElement;
        }

        temp_modifiers.Add( Element.ToString().ToUpper() );
        temp_modifiers.Add( AttackType.ToString().ToUpper() );

        if( StatusEffectType != Card.ECardEffect.None )
        {
            temp_modifiers.Add( StatusEffectType.ToString().ToUpper() );
        }

        // Remove some resistance types (e.g. shield cannot counter)
        if( StatusEffectType == Card.ECardEffect.Counter )
        {
            // List.Remove drops only the first match. With parent tags ["SHIELD","DEFENSE"] and a
            // Counter effect, both tags go, leaving the element, attack type and "COUNTER" tags.
            temp_modifiers.Remove("SHIELD");
        }
        // DEFENSE is always stripped from damage, whatever the status effect.
        temp_modifiers.Remove("DEFENSE");

        // Damage type override
        if( damageType != Card.ECardDamageType.Normal )
        {
            temp_modifiers.Add(damageType.ToString().ToUpper());
        }

        // When nothing changed, the existing list is kept and the method reports false, so callers
        // can skip further work.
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

    /// <summary>
    /// Only damage that is not driven by a charge component adds the element-based terminations
    /// from CardManager. Charged damage keeps only the base list.
    /// </summary>
    public override List<CardManager.StatusEffectTerminateData.Item> GetEffectsToTerminate()
    {
        List<CardManager.StatusEffectTerminateData.Item> terminate_list = base.GetEffectsToTerminate();

        Charge charge_component = GetComponent<Charge>();
        if (charge_component == null) {
            terminate_list.AddRange( CardManager.Instance.GetStatusEffectsToTerminate( Element ) );
        }

        return terminate_list;
    }

    public override string GetEffectName()
    {
        if( StatusEffectType == Card.ECardEffect.Counter )
        {
            return "COUNTER_DAMAGE";
        }
        return "DAMAGE";
    }

    /// <summary>
    /// Only combatant targeting gets damage text here. Any other targeting, and any case not
    /// returned from inside, goes to the base description.
    /// </summary>
    public override string GetEffectInfo( Targeting targeting, int level, bool active, bool maxed_out = false )
    {
        Charge charge_component = GetComponent<Charge>();
        CombatantTargeting comb_targeting = targeting as CombatantTargeting;
        if( comb_targeting )
        {
            int damage = 0;
            // A percentage effect that is linked to a base damage shows that base's buffed value
            // scaled by its percentage and rounded. For example, a base of -40 at 50% shows 20.
            // Other effects negate their own buffed value, because Value is negative for damage.
            DealBaseDamagePercentage percentage = this as DealBaseDamagePercentage;
            if( percentage && percentage.BaseDamage )
            {
                damage = -(int)Mathf.Round(percentage.BaseDamage.GetBuffedValue(level) * percentage.Percentage * 0.01f);
            }
            else
            {
                damage = -GetBuffedValue( level );
            }

            FlurryCharge flurry_component = charge_component as FlurryCharge;
            // Flurry charges take the same path as uncharged damage, so they share the
            // EFFECT_DEAL_ keys with a _FLURRY suffix.
            if( charge_component == null || flurry_component != null )
            {
                if(    StatusEffectType == Card.ECardEffect.None
                    || StatusEffectType == Card.ECardEffect.Splash
                    || StatusEffectType == Card.ECardEffect.Recoil
                    || StatusEffectType == Card.ECardEffect.Counter
                    || StatusEffectType == Card.ECardEffect.ShieldPierce
                    || StatusEffectType == Card.ECardEffect.ShieldBreak
                    || StatusEffectType == Card.ECardEffect.PerfectShot )
                {
                    string description = string.Empty;
                    int max_flurries = 0;
                    // A non-empty InfoOverride replaces the whole generated key, including the
                    // counter suffix.
                    if( InfoOverride == string.Empty )
                    {
                        description += "EFFECT_DEAL_";
                        // Splash targeting leaves out the attack type. With no attack type and no
                        // element, the key is just EFFECT_DEAL_DAMAGE_ followed by the target
                        // mode.
                        if( comb_targeting.TargetMode != Targeting.ETargetMode.Splash
                            && AttackType != CardEffectBase.EAttackType.None )
                        {
                            description += AttackType.ToString().ToUpper() + "_";
                        }
                        if( Element != Card.EAbilityElement.None )
                        {
                            description += Element.ToString().ToUpper() + "_";
                        }
                        description += "DAMAGE_";
                        description += comb_targeting.TargetMode.ToString().ToUpper();
                        if( flurry_component )
                        {
                            description += "_FLURRY";
                            // The flurry's end value is truncated and passed as the second format
                            // argument; it stays 0 otherwise.
                            max_flurries = (int)flurry_component.EndValue;
                        }

                        // Add the attack type of the response that triggers this counter
                        if( StatusEffectType == Card.ECardEffect.Counter )
                        {
                            // A counter's text names the attack type that triggers it. It finds
                            // that by looking for the attack response whose TriggeredEffect is
                            // this component.
                            string counter_desc = string.Empty;
                            if( Sequencer )
                            {
                                // Searches the target effects of every sequence element first.
                                // Both loops stop at the first match.
                                foreach( CardSequenceElement sequence_element in Sequencer.Sequencer )
                                {
                                    foreach( Targeting target in sequence_element.TargetEffects )
                                    {
                                        if( target != null )
                                        {
                                            CombatantAttackResponse attack_response = target.GetComponent<CombatantAttackResponse>();
                                            if( attack_response && attack_response.TriggeredEffect == this )
                                            {
                                                counter_desc = attack_response.GetAttackTypeTag();
                                                break;
                                            }
                                        }
                                    }
                                    if( counter_desc != string.Empty )
                                    {
                                        break;
                                    }
                                }
                            }
                            if( counter_desc != string.Empty )
                            {
                                description += counter_desc;
                            }
                            else // failsafe just in case
                            {
                                // Fallback search: uses the parent's Card when none is set, then
                                // checks all of that card's attack responses, including inactive
                                // ones.
                                Card card = Card;
                                if( card == null && transform.parent )
                                {
                                    card = transform.parent.GetComponent<Card>();
                                }
                                if( card )
                                {
                                    CombatantAttackResponse[] attack_responses = card.GetComponentsInChildren<CombatantAttackResponse>( true );
                                    foreach( CombatantAttackResponse respond in attack_responses )
                                    {
                                        if( respond.TriggeredEffect == this )
                                        {
                                            description += respond.GetAttackTypeTag();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        description = InfoOverride;
                    }

                    // Argument 0 is the positive damage figure and argument 1 is the flurry count.
                    // Keys that do not use the count ignore it.
                    return string.Format( description.Localise(), damage, max_flurries );
                }
                else if( StatusEffectType == Card.ECardEffect.Leech )
                {
                    string description = string.Empty;
                    if( InfoOverride == string.Empty )
                    {
                        description += "EFFECT_LEECH_INFO";
                    }
                    else
                    {
                        description = InfoOverride;
                    }

                    return string.Format( description.Localise(), damage );
                }
            } // End check for no charge component
            else
            {
                // With a non-flurry charge, only two cases have their own text: an inactive Sap on
                // a notch charge, and a card usage charge. Every other charged effect drops to the
                // base description.
                NotchCharge notch_component = charge_component as NotchCharge;
                CardUsageCharge card_usage_component = charge_component as CardUsageCharge;
                if( notch_component )
                {
                    if( StatusEffectType == Card.ECardEffect.Sap && !active )
                    {
                        string description = "EFFECT_SAP_" + comb_targeting.TargetMode.ToString().ToUpper();
                        return string.Format( description.Localise(), damage, notch_component.EndValue );
                    }
                }
                else if( card_usage_component != null )
                {
                    // The key is built from the element name, and the charge's end value fills
                    // argument 1 as the number of turns.
                    string description = string.Format("EFFECT_{0}_DAMAGE_TURNS", Element.ToString().ToUpper());
                    return string.Format( description.Localise(), damage, card_usage_component.EndValue );
                }
            }
        } // End check for combatant targeting

        return base.GetEffectInfo( targeting, level, active );
    }

    /// <summary>The kind of attack; its name is one of the damage's tags.</summary>
    public CardEffectBase.EAttackType AttackType = CardEffectBase.EAttackType.None;

    /// <summary>Pierce, shield smash and perfect shot damage behave specially.</summary>
    public Card.ECardDamageType damageType = Card.ECardDamageType.Normal;
}

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;


/// <summary>
/// DealDamage: Apply damage (or healing) to this Card's target(s)
/// </summary>
public partial class DealDamage : DealDamageBase, ICardLevelUp
{
	/// <summary>
	/// DealDamageConfig: configuration structure
	/// </summary>
	private partial class DealDamageConfig : DealDamageBase.DealDamageBaseConfig
	{
		public DealDamageConfig()
			: base()
		{
		}
		public int damage;
	};

	/// <summary>
	/// Constructor: Nothing interesting to see here, move along ...
	/// </summary>
	public DealDamage()
		: base()
	{
	}


	/// <summary>
	/// GetConfig: store / commit state of this config object
	/// </summary>
	/// <param name="o">subclass reference to store state within</param>
	public override void GetConfig( ref ConfigBase o )
	{
		if( o == null )
		{
			o = new DealDamageConfig();
		}
		base.GetConfig( ref o );
		DealDamageConfig cfg = (DealDamageConfig)o;
		cfg.damage = Damage;
	}


	/// <summary>
	/// LoadConfig: load state of this config object into this Component
	/// </summary>
	/// <param name="o">source object to load state from</param>
	public override void LoadConfig( object o )
	{
		base.LoadConfig( o );
		DealDamageConfig cfg = o as DealDamageConfig;
		Damage = cfg.damage;
	}


	public override void ApplyConfigPatches()
	{
		if( ConfigPatchManager.Instance != null )
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<DealDamageConfig>( this );
		}
	}


	/// <summary>
	/// Awake: called to delay initialise this Component by its Card Sequencer before Start frame
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		// The configured damage is kept before any level computation overwrites Damage.
		// EvolutionDamage always starts from this value.
		BaseDamage = Damage;
	}

	/// <summary>
	/// Value: Final resultant value to display to player (used primarily in training screen)
	/// </summary>
	public override int Value
	{
		get 
		{
			// Damage is stored positive, and the shared value convention makes damage negative.
			return -Damage;
		}
	}

    /// <summary>
    /// The evolution damage : start of with the base damage, and apply all the evolution levels
    /// </summary>
    private int EvolutionDamage
    {
        // Each evolution step takes the value at the highest level and scales it to a percentage
        // between the step's min and max, placed by result. Example: 300 at max level with min 10,
        // max 20 and result 0.5 gives 45. The final value is truncated.
        get
        {
            float damage_intermediate = (float)BaseDamage;

            Card card = GetComponentInParent<Card>();
            if( card == null )
            {
                // During preview (in the scrapbook), we don't have a parent card, so use the attached one
                card = Card;
            }
            if( card )
            {
                for( int i = 0; i < card.EvolutionLevel; i++ )
                {
                    float result;
                    // A step that has no result for this effect leaves the value unchanged.
                    if( card.GetEvolutionResult( Id, i, out result ) )
                    {
                        // Apply the floor division ( rounding ) to the maximum level value ( that is what it is based upon )
                        float level_max_value = levelUpData.ComputeLevelValue( CardManager.Instance.GetTotalLevels( card.CardRarity ) - 1, damage_intermediate );

                        int min, max;
                        card.GetEvolutionMinMax( i, Id, out min, out max );
                        damage_intermediate = level_max_value * ( min + ( max - min ) * result ) / 100f;
                    }
                }
            }

            return (int)damage_intermediate;
        }
    }

	private void Start()
	{
	}


	public override int GetEvolutionFinalResult( float intermediate_result, int level )
	{
		// intermediate_result is a percentage of the level damage. Example: 50 of a damage of 80
		// gives 40.
		int damage = levelUpData.ComputeLevelValue( level, EvolutionDamage );
		return (int)( ( intermediate_result / 100f ) * damage );
	}


    /// <summary>
    /// GetValue: Get level based formula output
    /// </summary>
    /// <param name="level">Given card level</param>
    /// <returns>DealDamage output for this level</returns>
    public override int GetValue(int level)
    {
        // Negated to match Value, where damage is negative.
        return -levelUpData.ComputeLevelValue(level, EvolutionDamage);
    }


	/// <summary>
	/// ComputeLevelValues: Level up this card to a specified card level
	/// </summary>
	/// <param name="level">Card level</param>
	public void ComputeLevelValues( int level )
	{
        // Damage is always derived from EvolutionDamage, never from the current Damage, so
        // repeated calls do not compound.
        Damage = levelUpData.ComputeLevelValue(level, EvolutionDamage);
    }


	/// <summary>
	/// GetLevelValueDescription: Get the damage value for this level
	/// </summary>
	/// <param name="level">Card level</param>
	public string GetLevelValueDescription( int level )
	{
        string description = levelUpData.ComputeLevelValue(level, EvolutionDamage).ToString();
		return description;
	}


	/// <summary>
	/// GetData: LevelUp Data source
	/// </summary>
	/// <returns></returns>
	public LevelUpData GetData()
	{
	    return levelUpData;
	}


    public override string GetNameAndValue(int level)
    {
        // Damage is shown as a positive number.
        return base.GetNameAndValue(level) + " (" + (-GetBuffedValue(level)) + ")";
    }

    /// <summary>
    /// The precisous maximum damage that will be done at this level will be some value between the minimum and the maximum level
    /// Here we compute that value
    /// </summary>
    /// <param name="min_pct">Minimum percentage increase</param>
    /// <param name="max_pct">Maximum percentage increase</param>
    public override void GetMinAndMaxEvoIncrease( ref int min_pct, ref int max_pct )
    {
        // The minimum level damage must be found by applying the level up percentages on the result of all those
        // applied on the maximum level damage
        float current_level_damage = EvolutionDamage;
        float min_damage = current_level_damage;
        float max_damage = current_level_damage;
        float current_level_damage_max_level = 1;
        float current_level_damage_merged_evolutions = Damage;

        Card card = GetComponentInParent<Card>();
        if( card )
        {
            for( int i = 0; i < card.EvolutionLevel; i++ )
            {
                float result;
                if( card.GetEvolutionResult( Id, i, out result ) )
                {
                    // Apply the floor division ( rounding ) to the maximum level value ( that is what it is based upon )
                    current_level_damage_max_level = levelUpData.ComputeLevelValue( CardManager.Instance.GetTotalLevels( card.CardRarity ) - 1, current_level_damage_merged_evolutions );

                    int min, max;
                    card.GetEvolutionMinMax( i, Id, out min, out max );
                    current_level_damage_merged_evolutions = current_level_damage_max_level * ( min + ( max - min ) * result ) / 100f;
                }
            }

            // Get the maximum after all evolution levels are merged
            current_level_damage_merged_evolutions = levelUpData.ComputeLevelValue( CardManager.Instance.GetTotalLevels( card.CardRarity ) - 1, current_level_damage_merged_evolutions );

            // Apply evolution value ( applied on top of the rest )
            min_damage = levelUpData.ComputeLevelValue( CardManager.Instance.GetTotalLevels( card.CardRarity ) - 1, current_level_damage_merged_evolutions * min_pct * 0.01f );
            max_damage = levelUpData.ComputeLevelValue( CardManager.Instance.GetTotalLevels( card.CardRarity ) - 1, current_level_damage_merged_evolutions * max_pct * 0.01f );

            // NOTE: While this may not be usefull, it is nice to have in case we want to display the actual max damage
            current_level_damage_max_level = levelUpData.ComputeLevelValue( CardManager.Instance.GetTotalLevels( card.CardRarity ) - 1, current_level_damage_merged_evolutions );

            // Finally, when all the damage values are computed, we get the percentages ( this is what is usefull for UI )
            min_pct = (int)( 100 * ( min_damage / current_level_damage_merged_evolutions - 1 ) );
            max_pct = (int)( 100 * ( max_damage / current_level_damage_merged_evolutions - 1 ) );
        }
    }

    /// <summary>
    /// Get the description of the damage increase from evolution duplicates
    /// Since the evolution damage, as well as the upgrade damage are customizable, we cannot provide one description for all
    /// </summary>
    /// <returns>The (EVO_DUPES_BONUS_DAMAGE_INCREASE) string.</returns>
    /// <param name="min_pct">Minimum percentage increase</param>
    /// <param name="max_pct">Maximum percentage increase</param>
    public override string GetEvolveUpDescription( int min_pct, int max_pct )
    {
        GetMinAndMaxEvoIncrease( ref min_pct, ref max_pct );

        int min_description = 0;
        // The range is shown relative to the minimum, so the lower bound is always 0.
        int max_description = max_pct - min_pct;

        return string.Format( "EVO_DUPES_BONUS_DAMAGE_INCREASE".Localise(), min_description, max_description );
    }

    #region damage_change_notifies

    /// <summary>
    /// AddItemToNotifyOfDamageChange: Add a percentage based damage effect to notify of a change in this damage
    /// </summary>
    /// <param name="pct">DealBaseDamagePercentage to notify</param>
    public void AddItemToNotifyOfDamageChange( DealBaseDamagePercentage pct )
    {
        // The list is created on first use. Duplicates are not filtered, so a registered item can
        // be notified more than once.
        if( damageChangeNotifies == null )
        {
            damageChangeNotifies = new List<DealBaseDamagePercentage>();
        }
        damageChangeNotifies.Add( pct );
    }


    /// <summary>
    /// Does nothing until some effect has registered.
    /// </summary>
    public void NotifyOfDamageChange( float factor )
    {
        if( damageChangeNotifies != null )
        {
            foreach( var pct in damageChangeNotifies )
            {
                pct.NotifyOfDamageChange( factor );
            }
        }
    }

    #endregion

	/// <summary>Damage dealt at the card's current level, as a positive number.</summary>
	public int Damage;

	/// <summary>The configured damage before levels and evolutions.</summary>
	private int BaseDamage;

	/// <summary>Percentage-based damage effects that follow this one's damage.</summary>
	private List<DealBaseDamagePercentage> damageChangeNotifies;
}

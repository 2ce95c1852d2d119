using System.Linq;
using UnityEngine;
using AdvancedInspector;


[AddComponentMenu("Card/Effects/CardAttackDown")]
[AdvancedInspector( InspectDefaultItems = true )]
public class CardAttackDown : HealthModificationScaler
{
	/// <summary>
	/// CardAttackDownConfig: configuration structure
	/// </summary>
	private class CardAttackDownConfig : HealthModificationScaler.HealthModificationScalerConfig
	{
		public CardAttackDownConfig()
			: base()
		{
		}
	};

	/// <summary>
	/// Constructor: Nothing interesting to see here, move along ...
	/// </summary>
	public CardAttackDown()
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
			o = new CardAttackDownConfig();
		}
		base.GetConfig( ref o );
	}


	/// <summary>
	/// LoadConfig: load state of this config object into this Component
	/// </summary>
	/// <param name="o">source object to load state from</param>
	public override void LoadConfig( object o )
	{
		base.LoadConfig( o );
	}

	public override void ApplyConfigPatches()
	{
		if( ConfigPatchManager.Instance != null )
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<CardAttackDownConfig>( this );
		}
	}

	/// <summary>
	/// Awake: called to delay initialise this Component by its Card Sequencer before Start frame
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		// Damage and factor are derived from the configured values once base initialisation has
		// run. Dealing makes this scale outgoing attacks.
		ComputeDamage();
		ComputeFactor();
        Direction = ModifierDirection.Dealing;
	}

	public override void ComputeDamage()
	{
		// Its sign is the opposite of CardAttackUp, which stores the negated absolute value.
		Damage = AbsoluteValue;
	}

	public override void ComputeFactor()
	{
		// Example: PercentageValue 25 gives a factor of 0.75. Values above 100 make the factor
		// negative.
		Factor = 1f - ( PercentageValue / 100f );
	}

}

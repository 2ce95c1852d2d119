using System.Linq;
using UnityEngine;
using AdvancedInspector;


[AddComponentMenu("Card/Effects/CardAttackUp")]
[AdvancedInspector( InspectDefaultItems = true )]
public class CardAttackUp : HealthModificationScaler
{
	/// <summary>
	/// CardAttackUpConfig: configuration structure
	/// </summary>
	private class CardAttackUpConfig : HealthModificationScaler.HealthModificationScalerConfig
	{
		public CardAttackUpConfig()
			: base()
		{
		}
	};

	/// <summary>
	/// Constructor: Nothing interesting to see here, move along ...
	/// </summary>
	public CardAttackUp()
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
			o = new CardAttackUpConfig();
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
			ConfigPatchManager.Instance.ApplyConfigPatches<CardAttackUpConfig>( this );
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
		// Negated because damage values are negative; CardAttackDown keeps the positive value.
		Damage = -AbsoluteValue;
	}

	public override void ComputeFactor()
	{
		// Example: PercentageValue 25 gives a factor of 1.25, and 0 leaves attacks unchanged.
		Factor = 1f + ( PercentageValue / 100f );
	}

}

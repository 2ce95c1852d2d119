using UnityEngine ;

// Use this class to display discounts.
public class Discount : StoreItemDuration
{
	#region Config

	private class DiscountConfig : StoreItemDurationConfig
	{
		public int discountPercentage;
		public int discountedCost;
		public float order;

		public DiscountConfig()
		{
		}
	}

	public override void GetConfig( ref ConfigBase o )
	{
		if( o == null )
		{
			o = new DiscountConfig() ;
		}

		base.GetConfig( ref o ) ;

		var config = o as DiscountConfig ;

		config.discountPercentage = discountPercentage ;
		config.discountedCost = discountedCost ;
		config.order = order ;
	}

	public override void LoadConfig( System.Object o )
	{
		base.LoadConfig( o ) ;

		var config = o as DiscountConfig ;

		discountPercentage = config.discountPercentage ;
		discountedCost = config.discountedCost ;
		order = config.order ;
	}
	#endregion

	/// <summary>Shown on the item's badge, e.g. 30 for "30% off".</summary>
	public int discountPercentage;

	/// <summary>The gem cost while the discount is active.</summary>
	public int discountedCost;

	/// <summary>Replaces the item's own sort key in the shop list while the discount is active.</summary>
	public float order;

	public override void ApplyConfigPatches()
	{
		if( Singleton<ConfigPatchManager>.Instance != null )
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DiscountConfig>( this, false ) ;
		}
	}

	protected override void Awake()
	{
		base.Awake() ;
	}

	public bool IsActive()
	{
		return GetSecondsLeft() > 0 ;
	}

	/// <summary>
	/// Remaining time counts from the stamp the shop keeps for this item's StoreItem; with no
	/// StoreItem, shop or stamp, the discount is treated as over.
	/// </summary>
	public int GetSecondsLeft()
	{
		if( GetComponent<StoreItem>() != null
		    && Singleton<Shop>.Instance != null
		    && Singleton<Shop>.Instance.StoreItemTimeStamps.ContainsKey( GetComponent<StoreItem>().Id ) )
		{
			// Stamps are in milliseconds, server time in seconds. Example: totalSeconds 3600,
			// stamp 1000000000 ms, server time 1002000 s gives 3600 - 2000 = 1600.
			var duration = (int)( totalSeconds - ( Singleton<Shop>.Instance.ServerTimeSeconds - ( Singleton<Shop>.Instance.StoreItemTimeStamps[GetComponent<StoreItem>().Id] / 1000 ) ) ) ;

			// Clamped at zero so an expired discount never reports negative time.
			return Mathf.Max( 0, duration ) ;
		}

		return 0 ;
	}
}

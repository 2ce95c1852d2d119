/*
 * Abstract base for offers paid with real money. It holds the store product id, list position,
 * discount and promotion settings and an optional premium-time prize, and copies them to and from
 * IAPOfferConfig. It also finds the offer's localised price in the loaded product list and builds
 * the server command that carries the purchase receipt for a subclass's OnPurchase.
 */
using Prime31 ;

public abstract class IAPOffer : TimedResource, IConfigResource
{
	#region Config

	/// <summary>
	/// Saved form of the offer, in which the premium-time prize is kept as the string
	/// ConfigBase.Save gives for it.
	/// </summary>
	protected class IAPOfferConfig : TimedResourceConfig
	{
		public string iap;
		public int order;
		public bool isDiscountedOffer;
		public int discountPercentage;
		public bool isPromotion;
		public int promotionPercentage;
		public string premiumTimePrize;

		public IAPOfferConfig()
		{
		}
	}

	/// <summary>Localisation key of the offer's name.</summary>
	public string offerName;

	/// <summary>The store's product id.</summary>
	public string iap;

	/// <summary>Position in the shop's list of offers.</summary>
	public int order;

	/// <summary>
	/// Each percentage counts only while its flag is set; the subclasses report 0 otherwise.
	/// </summary>
	public bool isDiscountedOffer;
	public int discountPercentage;

	public bool isPromotion;
	public int promotionPercentage;

	/// <summary>Premium time the server gifts with this purchase, if any.</summary>
	public PremiumTimeItem premiumTimePrize;

	private bool IsDiscountedOffer() { return isDiscountedOffer ; }

	private bool IsNotDiscountedOffer() { return ! isDiscountedOffer ; }

	private bool IsPromotion() { return isPromotion ; }

	private bool IsNotPromotion() { return ! isPromotion ; }

	public override void GetConfig( ref ConfigBase o )
	{
		if( o == null )
		{
			o = new IAPOfferConfig() ;
		}

		base.GetConfig( ref o ) ;

		var config = o as IAPOfferConfig ;

		config.iap = iap ;
		config.order = order ;
		config.isDiscountedOffer = isDiscountedOffer ;
		config.discountPercentage = discountPercentage ;
		config.isPromotion = isPromotion ;
		config.promotionPercentage = promotionPercentage ;
		// A null prize is passed to Save as is, and Load turns the saved string back into a
		// PremiumTimeItem.
		config.premiumTimePrize = ConfigBase.Save( premiumTimePrize ) ;
	}

	public override void LoadConfig( System.Object o )
	{
		base.LoadConfig( o ) ;

		var config = o as IAPOfferConfig ;

		iap = config.iap ;
		order = config.order ;
		isDiscountedOffer = config.isDiscountedOffer ;
		discountPercentage = config.discountPercentage ;
		isPromotion = config.isPromotion ;
		promotionPercentage = config.promotionPercentage ;
		premiumTimePrize = ConfigBase.Load<PremiumTimeItem>( config.premiumTimePrize ) ;
	}
	#endregion

	public string Name {
		// Looks up offerName as a localisation key each time it is read.
		get { return offerName.Localise() ; }
	}

	/// <summary>
	/// The store's formatted price for the product whose id matches iap. It is empty when the
	/// product list isn't loaded or has no such product.
	/// </summary>
	public string Price {
		get
		{

			if( Shop.Products != null )
			{
				var p = Shop.Products.Find( x => x.productId == iap ) ;

				if( p != null )
				{
					return p.price ;
				}
			}

			return string.Empty ;
		}
	}

	/// <summary>
	/// Called by the shop once the store reports this offer's product as bought; the subclass
	/// has the game server validate the receipt and credit the player.
	/// </summary>
	public abstract void OnPurchase( GooglePurchase transaction ) ;

	/// <summary>
	/// The subclass picks the command name, and every command carries the offer Id, the receipt
	/// JSON, its signature and fixed store and publisher values.
	/// </summary>
	protected CommandManager.Command BuildCommand( string command_name, GooglePurchase transaction )
	{
		var command = new CommandManager.Command() ;
		command.cmd = command_name ;
		command.args.Add( "offer", Id ) ;
		command.args.Add( "receipt", transaction.originalJson ) ;
		command.args.Add( "signature", transaction.signature ) ;
		command.args.Add( "store", "google" ) ;
		command.args.Add( "publisher", "kong" ) ;
		return command ;
	}
}

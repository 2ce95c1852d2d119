/*
 * Sells a gem pack through an in-app purchase. Once the store reports the purchase, OnPurchase
 * sends a "buy_gem_offer" command with the receipt to the game server. When the server replies,
 * the callback credits the gems, records the offer as bought, refreshes the shop, stores the
 * premium-time values and reports analytics, then consumes the product. GetConfig and LoadConfig
 * copy the fields to and from a GemOfferConfig, and ApplyConfigPatches lets the patch manager,
 * when present, overwrite them.
 */
using System.Collections.Generic ;
using System ;
using Prime31 ;
using Newtonsoft.Json.Linq ;

public class GemOffer : IAPOffer
{
	/// <summary>
	/// Which of the shop's gem images (ShopUI.GemOfferSprites) the offer shows, smallest to
	/// largest (names and order are a guess).
	/// </summary>
	public enum GemOfferSpriteType
	{
		Handful,
		Pouch,
		Sack,
		Chest,
		Cart
	}

	/// <summary>
	/// Saved form of the offer, in which hidden offers are kept as the strings ConfigBase.Save
	/// gives for each reference.
	/// </summary>
	protected class GemOfferConfig : IAPOfferConfig
	{
		public int quantity;
		public int displayedQuantity;
		public bool oneOff;
		public List<string> hidesOffers;

		public GemOfferConfig()
		{
			// Starts the list empty, so a freshly made config holds an empty list rather than
			// null.
			hidesOffers = new List<string>() ;
		}
	}

	/// <summary>Gems the offer gives (the server's reply decides what is credited).</summary>
	public int quantity ;

	/// <summary>Gems shown on the button, which may include a bonus.</summary>
	public int displayedQuantity ;

	/// <summary>Can be bought only once.</summary>
	public bool oneOff ;

	/// <summary>Offers that this one replaces in the shop while it is on sale.</summary>
	public List<GemOffer> hidesOffers = new List<GemOffer>() ;

	/// <summary>
	/// Not copied by GetConfig or LoadConfig, so it keeps whatever value the object itself holds,
	/// whatever the config or patches contain.
	/// </summary>
	public GemOfferSpriteType spriteType ;

	public override void GetConfig( ref ConfigBase o )
	{
		if( o == null )
		{
			o = new GemOfferConfig() ;
		}

		// The subclass config must be created before the base call, because IAPOffer.GetConfig
		// creates a plain IAPOfferConfig only when o is null, and the cast below would then give
		// null.
		base.GetConfig( ref o ) ;

		var config = o as GemOfferConfig ;

		config.quantity = quantity ;
		config.displayedQuantity = displayedQuantity ;
		config.oneOff = oneOff ;
		// Each referenced offer is turned into its saved string, and LoadConfig turns these
		// strings back into offers.
		config.hidesOffers = ConfigBase.Save<GemOffer>( hidesOffers ) ;
	}

	public override void LoadConfig( System.Object o )
	{
		base.LoadConfig( o ) ;

		var config = o as GemOfferConfig ;

		quantity = config.quantity ;
		displayedQuantity = config.displayedQuantity ;
		oneOff = config.oneOff ;
		hidesOffers = ConfigBase.Load<GemOffer>( config.hidesOffers ) ;
	}

	public override void ApplyConfigPatches()
	{
		if( Singleton<ConfigPatchManager>.Instance != null )
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GemOfferConfig>( this, false ) ;
		}
	}

	public override void OnPurchase( GooglePurchase transaction )
	{
		// Removes the "(Clone)" suffix Unity adds to instantiated copies, so analytics gets the
		// prefab's name.
		Analytics.OnNavAction( "store", "gems", Singleton<Shop>.Instance.NavActionOrigin, "start_purchase "+name.Replace( "(Clone)", string.Empty ) ) ;

		// Game server validation.
		var command = BuildCommand( "buy_gem_offer", transaction ) ;

		var packet = new CommandManager.Packet() ;
		packet.commands.Add( command ) ;
		// Runs when the server answers, and returning true marks the packet as handled.
		packet.validate = response =>
		{
			UnityEngine.Debug.Log ( "Server  response: " + response ) ;

			JArray details = response as JArray;
			// Only the first entry is read, since the packet carries this single command.
			JObject commandResponse = details[0]["resp"] as JObject;

			var result = (bool)commandResponse["retry"];

			// The credited amount comes from the server, not from quantity: if quantity is 100 and
			// the reply says 110, Gems and TotalGemsBought each rise by 110.
			int buyAmount = (int)commandResponse["gems"];

			Singleton<Session>.Instance.Player.Gems     			    += buyAmount ;
			Singleton<Session>.Instance.Player.TotalGemsBought 			+= buyAmount ;

			// Add offer ID to server list of purchased offers.
			Singleton<Session>.Instance.Player.AddPurchasedOffer( Id ) ;

			Singleton<Shop>.Instance.Pull( () => Singleton<ShopUI>.Instance.Refresh(), true ) ;

			Shop.Ready = true;

			long premiumTimeEnd = (long)commandResponse["premiumTimeEnd"];
			long premiumTimeRemaining = (long)commandResponse["premiumTimeRemaining"];

			Singleton<Session>.Instance.Player.PremiumTimeEnd = premiumTimeEnd ;
			Singleton<Session>.Instance.Player.PremiumTimeRemaining = premiumTimeRemaining ;

			// A missing key gives an empty string, which never equals a prize Id, so an offer with
			// a prize takes the error branch.
			string premiumTimeGifted = commandResponse["premiumTimeGifted"] == null ? string.Empty : commandResponse["premiumTimeGifted"].ToString();

			// The gift is counted and shown only when the offer has a prize and the server names
			// that same prize.
			if( premiumTimePrize != null )
			{
				if( premiumTimeGifted.Equals(premiumTimePrize.Id) )
				{
					Singleton<Session>.Instance.Player.TotalPremiumTimeGifted += premiumTimePrize.GetDurationInSeconds() ;

					Singleton<PremiumTime>.Instance.ShowRewardsPopUp(premiumTimePrize);
				}
				else
				{
					UnityEngine.Debug.LogError("Gifted premium time is different on client");
				}
			}
			
			//Analytics: purchase_success
			Dictionary<string, object> dict = new Dictionary<string, object>() ;
			dict.Add("type", this.name.Replace("(Clone)", string.Empty));
			// A discount or promotion percentage is reported only when its flag is set, otherwise
			// 0, whatever the percentage field holds.
			if(isDiscountedOffer)
			{
				dict.Add("discount_percent", discountPercentage);
			}
			else
			{
				dict.Add("discount_percent", 0);
			}
			if(isPromotion)
			{
				dict.Add("promotion_percent", promotionPercentage);
			}
			else			
			{
				dict.Add("promotion_percent", 0);
			}
			dict.Add("context_of_offer", "storefront");
			dict.Add("hard_currency_change", buyAmount) ;
			dict.Add("soft_currency_change", 0) ;

			KongregateAPI.GetAPI().Analytics.FinishPurchase( "SUCCESS", transaction.originalJson, dict, transaction.signature ) ;

			Analytics.PurchaseSuccess( transaction.originalJson, iap ) ;

			// Consuming the product lets the store sell the same product again.
			GoogleIAB.consumeProduct( transaction.productId );

			Analytics.OnPurchaseGemOffer( this ) ;

			Analytics.OnNavAction( "store", "gems", Singleton<Shop>.Instance.NavActionOrigin, "complete_purchase "+name.Replace( "(Clone)", string.Empty ) ) ;
			return true ;
		} ;

		// The callback above runs only after this send gets a reply.
		Singleton<CommandManager>.Instance.SendImmediate( packet ) ;
	}
}

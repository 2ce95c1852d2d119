/*
 * Sells a gem subscription bought through an in-app purchase. OnPurchase sends a
 * "buy_subscription_offer" command with the receipt to the game server. On reply it closes the
 * connecting popup, records the purchase, reports analytics with no currency change and consumes
 * the product. It then hands the offer to SubscriptionsManager, refreshes the shop only if it is
 * open, and asks the manager to collect. The config methods extend GemOffer's, adding the duration
 * and interval fields and the renewal offer, which is saved as a reference.
 */
using System.Collections.Generic ;
using System ;
using Prime31 ;
using Newtonsoft.Json.Linq ;

public class GemSubscriptionOffer : GemOffer
{
	/// <summary>
	/// Adds the subscription fields to GemOfferConfig, with discountedOffer saved as a reference
	/// string.
	/// </summary>
	private class GemSubscriptionOfferConfig : GemOfferConfig
	{
		public int durationInSeconds;
		public int collectionIntervalInSeconds;
		public int secondsLeftToDisplayDiscountedOffer;
		public string discountedOffer;
		public int maxStaminaIncreasePercentage;

		public GemSubscriptionOfferConfig()
		{
		}
	}

	/// <summary>How long one subscription lasts.</summary>
	public int durationInSeconds ;

	/// <summary>How often its gems can be collected.</summary>
	public int collectionIntervalInSeconds ;

	/// <summary>How long before the end the renewal (discounted) offer is shown.</summary>
	public int secondsLeftToDisplayDiscountedOffer ;

	/// <summary>The cheaper offer shown to renew this subscription.</summary>
	public GemSubscriptionOffer discountedOffer ;

	/// <summary>Extra maximum stamina, in percent, while subscribed.</summary>
	public int maxStaminaIncreasePercentage ;

	public int DurationInDays {
		// Whole days by integer division, since a day has 86400 seconds: 2592000 gives 30, and
		// 129600 (one and a half days) gives 1.
		get { return durationInSeconds / 86400 ; }
	}

	public override void GetConfig( ref ConfigBase o )
	{
		if( o == null )
		{
			o = new GemSubscriptionOfferConfig() ;
		}

		// As in GemOffer, the subclass config is created first so each base class fills its own
		// fields into the same object.
		base.GetConfig( ref o ) ;

		var config = o as GemSubscriptionOfferConfig ;

		config.durationInSeconds = durationInSeconds ;
		config.collectionIntervalInSeconds = collectionIntervalInSeconds ;
		config.secondsLeftToDisplayDiscountedOffer = secondsLeftToDisplayDiscountedOffer ;
		// Saved as a reference string, which LoadConfig turns back into the offer.
		config.discountedOffer = ConfigBase.Save( discountedOffer ) ;
		config.maxStaminaIncreasePercentage = maxStaminaIncreasePercentage ;
	}

	public override void LoadConfig( System.Object o )
	{
		base.LoadConfig( o ) ;

		var config = o as GemSubscriptionOfferConfig ;

		durationInSeconds = config.durationInSeconds ;
		collectionIntervalInSeconds = config.collectionIntervalInSeconds ;
		secondsLeftToDisplayDiscountedOffer = config.secondsLeftToDisplayDiscountedOffer ;
		discountedOffer = ConfigBase.Load<GemSubscriptionOffer>( config.discountedOffer ) ;
		maxStaminaIncreasePercentage = config.maxStaminaIncreasePercentage ;
}

	public override void ApplyConfigPatches()
	{
		if( Singleton<ConfigPatchManager>.Instance != null )
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GemSubscriptionOfferConfig>( this, false ) ;
		}
	}

	public override void OnPurchase( GooglePurchase transaction )
	{
		Analytics.OnNavAction( "store", "gems", Singleton<Shop>.Instance.NavActionOrigin, "start_purchase "+name.Replace( "(Clone)", string.Empty ) ) ;

		// Game server validation.
		var command = BuildCommand( "buy_subscription_offer", transaction ) ;

		var packet = new CommandManager.Packet() ;
		packet.commands.Add( command ) ;
		packet.validate = response =>
		{
			// The popup is closed before the reply is processed.
			Singleton<ConnectingUI>.Instance.Pop() ;

			UnityEngine.Debug.Log ( "Server  response: " + response ) ;

			JArray details = response as JArray;
			JObject commandResponse = details[0]["resp"] as JObject;

			// Unlike GemOffer, no gems are added to the player here, so hard_currency_change is
			// reported as 0.
			var result = (bool)commandResponse["retry"];

			// Add offer ID to server list of purchased offers.
			Singleton<Session>.Instance.Player.AddPurchasedOffer( Id ) ;
			
			//Analytics: purchase_success
			Dictionary<string, object> dict = new Dictionary<string, object>() ;
			dict.Add("type", this.name.Replace("(Clone)", string.Empty));
			if(isDiscountedOffer)
			{
				dict.Add("discount_percent", discountPercentage);
			}
			else
			{
				dict.Add("discount_percent", 0);
			}
			dict.Add("context_of_offer", "storefront");
			dict.Add("hard_currency_change", 0) ;
			dict.Add("soft_currency_change", 0) ;

			KongregateAPI.GetAPI().Analytics.FinishPurchase( "SUCCESS", transaction.originalJson, dict, transaction.signature ) ;

			Analytics.PurchaseSuccess( transaction.originalJson, iap ) ;

			GoogleIAB.consumeProduct( transaction.productId );

			Analytics.OnNavAction( "store", "gems", Singleton<Shop>.Instance.NavActionOrigin, "complete_purchase "+name.Replace( "(Clone)", string.Empty ) ) ;
			
			// The manager gets the new subscription before the shop refresh and before the
			// DoCollect call at the end.
			Singleton<SubscriptionsManager>.Instance.OnBuySubscription(this);

			// The refresh runs only while ShopUI exists and the shop's state machine is in
			// "ShopOpen". Shop.Ready is set either way.
			if( Singleton<ShopUI>.Instance != null && Singleton<Shop>.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen" )
			{
				Singleton<Shop>.Instance.Pull( () => Singleton<ShopUI>.Instance.Refresh(), true ) ;
			}

			Shop.Ready = true;

			Singleton<SubscriptionsManager>.Instance.DoCollect();

			return true ;
		} ;

		Singleton<CommandManager>.Instance.SendImmediate( packet ) ;
	}
}

/*
 * Fills a shop button from a gem offer when Offer is assigned, and keeps its countdown current.
 * The setter writes the title, price and sprite, then shows or hides each optional part only when
 * its fields are assigned: the banners for a one-off offer, the subscription length, the timer for
 * an offer with an end date, and a badge for a discount or promotion. Update recomputes the time
 * left every frame from the shop's server time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

public partial class GemOfferButton : MonoBehaviour
{
	public TextMeshProUGUI title;
	public TextMeshProUGUI price;
	/// <summary>Optional: the number of gems the offer shows.</summary>
	public TextMeshProUGUI gems;
	public Image image;

	// Optional: the banners of a one-off offer.
	public GameObject topBanner;
	public GameObject bottomBanner;
	/// <summary>Optional: the subscription's length, shown on subscription offers.</summary>
	public TextMeshProUGUI middleBannerText;

	// Optional: the time left on an offer with an end date.
	public GameObject timer;
	public TextMeshProUGUI timerText;

	// Optional: the discount or promotion badge.
	public GameObject badge;
	public TextMeshProUGUI badgeText;

	private GemOffer offer;

	#region Properties
	public GemOffer Offer
	{
		set
		{
			title.text = value.Name;
			price.text = value.Price;

			if (gems != null){
				gems.text = value.displayedQuantity.ToString();
			}

			if (ShopUI.Instance != null)
			{
				// The offer's sprite type indexes the shop's sprite list, so it must fall within
				// that list's range.
				image.sprite = ShopUI.Instance.GemOfferSprites[(int)value.spriteType];
			}

			offer = value;

			if (topBanner != null && bottomBanner != null)
			{
				if (offer.oneOff)
				{
					topBanner.SetActive(true);
					bottomBanner.SetActive(true);
				}
				else
				{
					topBanner.SetActive(false);
					bottomBanner.SetActive(false);
				}
			}

			if (middleBannerText != null && offer as GemSubscriptionOffer != null)
			{
				GemSubscriptionOffer subOffer = offer as GemSubscriptionOffer;

				middleBannerText.text = string.Format("SHOP_SUBSCRIPTION_BANNER".Localise(), subOffer.DurationInDays);
			}

			if (timer != null && timerText != null)
			{
				if (Shop.Instance != null && offer.hasEndDate)
				{
					timer.SetActive(true);

					// The seconds to the end date become a TimeSpan, and "c" formats it as days,
					// hours, minutes and seconds, e.g. 90061 seconds gives 1.01:01:01.
					System.TimeSpan time = new System.TimeSpan(0, 0, offer.GetSecondsToEndDate(Shop.Instance.ServerTimeSeconds));
					timerText.text = string.Format("{0:c}", time);
				}
				else
				{
					timer.SetActive(false);
				}
			}

			if (badge != null && badgeText != null)
			{
				if (offer.isDiscountedOffer || offer.isPromotion)
				{
					badge.SetActive(true);

					// A discount takes precedence over a promotion when both are set.
					if (offer.isDiscountedOffer)
					{
						badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), offer.discountPercentage);
					}
					else if (offer.isPromotion)
					{
						badgeText.text = string.Format("SHOP_PERCENTAGE_MORE".Localise(), offer.promotionPercentage);
					}
				}
				else
				{
					 badge.SetActive(false);
				}
			}
		}
	}
	#endregion

	#region Update
	private void Update()
	{
		if (timer != null && timerText != null && offer != null && Shop.Instance != null)
		{
			System.TimeSpan time = new System.TimeSpan(0, 0, offer.GetSecondsToEndDate(Shop.Instance.ServerTimeSeconds));
			timerText.text = string.Format("{0:c}", time);
		}
	}
	#endregion
}

/*
 * Fills a shop button from a SpecialOffer and keeps its countdown running. Assigning Offer picks
 * one of three layouts: the offer's own button sprite, a class strap and badge, or one or two hero
 * icons. It then shows or hides the timer and the discount badge from Shop state. Update rewrites
 * the timer text each frame from the seconds left in Shop.Instance.ActiveSpecialOffers, and
 * ShowDetails hands the same offer to SpecialOfferController.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public partial class SpecialOfferButton : MonoBehaviour
{
	SpecialOffer offer = null;

	public Text title;
	public Text price;

	/// <summary>The offer's own button art, when it has one.</summary>
	public Image buttonImage;

	// Class offers: a strap and the class badge.
	public GameObject classStrap;
	public Image classBadge;

	// Hero offers: one hero, or two side by side.
	public Image singleHero;
	public Image doubleHeroes1;
	public Image doubleHeroes2;

	public GameObject timer;
	public Text timerText;

	public GameObject badge;
	public Text badgeText;

	public SpecialOffer Offer
	{
		get { return offer; }
		set 
		{ 
			offer = value;
			// A null offer is stored but returns before any widget is touched, so the button keeps
			// whatever it showed before.
			if (offer == null)
				return;

			title.text = offer.Name;
			price.text = offer.Price;
			if(offer.buttonSprite != null)
			{
				// Special one off button. 
				buttonImage.gameObject.SetActive(true);
				buttonImage.sprite = offer.buttonSprite;

				classStrap.SetActive(false);
				classBadge.gameObject.SetActive(false);
				singleHero.gameObject.SetActive(false);
				doubleHeroes1.gameObject.SetActive(false);
				doubleHeroes2.gameObject.SetActive(false);
			}
			else if(offer.classOffer)
			{
				buttonImage.gameObject.SetActive(false);

				classStrap.SetActive(true);
				classBadge.gameObject.SetActive(true);
				// The offer's archetypeClass enum value is used directly as the index into the
				// shop's badge sprite array.
				classBadge.sprite = Shop.Instance.specialOfferClassBadges [(int)offer.archetypeClass];

				singleHero.gameObject.SetActive(false);
				doubleHeroes1.gameObject.SetActive(false);
				doubleHeroes2.gameObject.SetActive(false);
			}
			else
			{
				buttonImage.gameObject.SetActive(false);

				classStrap.SetActive(false);
				classBadge.gameObject.SetActive(false);

				// Only counts of one or two set hero art; any other count leaves the hero images
				// as they were.
				if(offer.archetypes.Count == 1)
				{
					singleHero.gameObject.SetActive(true);
					doubleHeroes1.gameObject.SetActive(false);
					doubleHeroes2.gameObject.SetActive(false);

					singleHero.sprite = offer.archetypes[0].archetypeIcon;
				}
				else if(offer.archetypes.Count == 2)
				{
					singleHero.gameObject.SetActive(false);
					doubleHeroes1.gameObject.SetActive(true);
					doubleHeroes2.gameObject.SetActive(true);

					doubleHeroes1.sprite = offer.archetypes[0].archetypeIcon;
					doubleHeroes2.sprite = offer.archetypes[1].archetypeIcon;
				}

			}

			if(Shop.Instance != null && Shop.Instance.ActiveSpecialOffers.ContainsKey(offer.Id) && Shop.Instance.ActiveSpecialOffers[offer.Id] > 0)
			{
				timer.SetActive(true);

				// The stored remaining time is read as whole seconds; for example 3725 becomes a
				// TimeSpan that the "c" format shows as 01:02:05.
				TimeSpan timeSpan = new TimeSpan(0, 0, (int)Shop.Instance.ActiveSpecialOffers[offer.Id]);
				timerText.text = string.Format("{0:c}", timeSpan);
			}
			else
			{
				timer.SetActive(false);
			}

			if(offer.isDiscountedOffer)
			{
				badge.SetActive(true);
				badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), offer.discountPercentage);
			}
			else
			{
				badge.SetActive(false);
			}
		}
	}

	public void ShowDetails()
	{
		Singleton<SpecialOfferController>.Instance.Activate(offer);
	}

	void Update()
	{
		// Only the text is refreshed here; the timer object is shown or hidden only when Offer is
		// assigned.
		if(offer != null && Shop.Instance != null && Shop.Instance.ActiveSpecialOffers.ContainsKey(offer.Id) && Shop.Instance.ActiveSpecialOffers[offer.Id] > 0)
		{
			TimeSpan timeSpan = new TimeSpan(0, 0, (int)Shop.Instance.ActiveSpecialOffers[offer.Id]);
			timerText.text = string.Format("{0:c}", timeSpan);
		}
	}
}

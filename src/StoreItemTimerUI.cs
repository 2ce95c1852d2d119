/*
 * Shows a countdown on a store item's view, updated when the item is set and every frame, and
 * destroys the view once a timed item runs out.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public partial class StoreItemTimerUI : StoreItemUIBase
{
	public GameObject timer;
	public Text timerText;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			SetText();
		}
	}

	private void Update()
	{
		SetText();
	}

	private void SetText()
	{
		if (storeItem ==null) return;
		int seconds = 0;

		// An active discount's time wins over a date window, which wins over a duration; a date
		// window that isn't available now gives 0. At 0 the timer is hidden, and the view is
		// destroyed if a date window or duration exists. 3725 s shows as 01:02:05.
		if (storeItem.GetComponent<Discount>()!=null && storeItem.GetComponent<Discount>().IsActive())
		{
			seconds = storeItem.GetComponent<Discount>().GetSecondsLeft();
		}
		else if (storeItem.GetComponent<DateAvailability>() != null)
		{
			if (storeItem.GetComponent<DateAvailability>().IsAvailable(Shop.Instance.ServerTimeSeconds))
			{
				seconds = storeItem.GetComponent<DateAvailability>().GetSecondsToEndDate(Shop.Instance.ServerTimeSeconds);
			}
		}
		else if (storeItem.GetComponent<StoreItemDuration>() != null)
		{
			seconds = storeItem.GetComponent<StoreItemDuration>().GetSecondsLeft();
		}
		else
		{
			timer.SetActive(false);
		}

		if (seconds > 0)
		{
			TimeSpan t = new TimeSpan(0, 0, seconds);
			timerText.text = String.Format ("{0:c}", t);
		}
		else 
		{
			timer.SetActive(false);

			if (storeItem.GetComponent<DateAvailability>() != null || storeItem.GetComponent<StoreItemDuration>() != null)
			    {
				    Destroy(gameObject);
			    }
		}
	}
}

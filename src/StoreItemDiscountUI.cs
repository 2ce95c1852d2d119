/*
 * Shows an item's discount badge with its localised percentage while the item's Discount is
 * active, and hides the badge when there is none or it is inactive, both when the item is set and
 * on every frame.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class StoreItemDiscountUI : StoreItemUIBase
{
	/// <summary>The discount badge, hidden when the item has no active discount.</summary>
	public GameObject discountElement;
	public Text discountText;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;

			if (storeItem.GetComponent<Discount>() ==null || !storeItem.GetComponent<Discount>().IsActive())
			{
				discountElement.SetActive(false);
				return;
			}
			discountText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), storeItem.GetComponent<Discount>().discountPercentage);
		}
	}

	private void Update()
	{
		if (storeItem != null)
		{
			if (storeItem.GetComponent<Discount>() == null || !storeItem.GetComponent<Discount>().IsActive())
			{
				discountElement.SetActive(false);
				return;
			}
		}
	}
}

/*
 * Shows an item's localised name and its gem cost, rewriting the cost every frame so that changes
 * show.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class StoreItemUI : StoreItemUIBase
{
	public Text title;
	public Text cost;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			title.text = value.itemName.Localise();
			cost.text = value.Cost;
		}
	}

	protected virtual void Update()
	{
		if (storeItem != null)
		{
			cost.text = storeItem.Cost;
		}
	}
}

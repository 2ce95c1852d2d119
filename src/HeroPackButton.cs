/*
 * Store item button that opens the item's content view when any child button is clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class HeroPackButton : StoreItemUI
{
	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;

			// The true argument includes inactive buttons.
			foreach(var button in GetComponentsInChildren<Button>(true))
			{
				button.onClick.AddListener(()=>
					{ 
						StartCoroutine(storeItem.InstantiateContentUI());
					}
				);
			}

		}
	}
}

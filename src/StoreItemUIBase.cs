using UnityEngine;

public abstract partial class StoreItemUIBase : MonoBehaviour
{
	/// <summary>The item this view shows; set by the item when it builds the view.</summary>
	protected StoreItem storeItem;

	public virtual StoreItem StoreItem
	{
		set
		{
			storeItem = value;		
		}
	}

	/// <summary>
	/// Reports back so the owning item can drop its reference and unload the prefab.
	/// </summary>
	private void OnDestroy()
	{
		if (storeItem != null)
		{
			storeItem.OnUIDestroyed(this);
		}
	}
}

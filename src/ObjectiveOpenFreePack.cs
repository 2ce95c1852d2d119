/*
 * Each free pack opened adds one progress; Go opens the shop on its cards tab.
 */
using UnityEngine;

public class ObjectiveOpenFreePack : ObjectiveBase
{
	public int OnFreePackOpened()
	{
		return base.AddProgress(1);
	}

	public override string Description
	{
		get
		{
			return string.Format("Open {0} Free Pack(s)".Localise("DM_CLAIM_FREE_PACKS"), this.quantity);
		}
	}

	public override void Go()
	{
		// "quest" is passed along with the card filter as the source of this shop opening.
		Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "quest");
	}
}

/*
 * Shows the second wind gem cost on refresh and buys it when pressed.
 */
using UnityEngine;
using TMPro;

public partial class SecondWindPopup : BossLairUIElement
{
	public override void Refresh()
	{
		gemValueText.text = BossLairManager.Instance.secondWindCost.ToString();
	}

	public void OnBuyPressed()
	{
		BossLairManager.Instance.BuySecondWind();
	}
}

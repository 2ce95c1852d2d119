/*
 * Shows the current second wind gem cost on each refresh and passes a buy press to
 * BossLairManager.
 */
using UnityEngine;
using TMPro;

public class SecondWindPopup : BossLairUIElement
{
    [SerializeField]
    public TextMeshProUGUI gemValueText;

    public override void Refresh()
    {
        gemValueText.text = BossLairManager.Instance.secondWindCost.ToString();
    }

    public void OnBuyPressed()
    {
        BossLairManager.Instance.BuySecondWind();
    }
}

using UnityEngine;
using UnityEngine.UI;

public partial class UnknownCardUI : MonoBehaviour
{
	public Image rarityImage;

	private Card.ECardRarity rarity;

	public Card.ECardRarity Rarity
	{
		set
		{
			rarity = value;
			// When card button is in place
			var cb = GetComponent<CardButton>();
			// A CardButton takes priority; the bare rarity image is used only without one.
			if (cb) // Can be null, when not inicialized
			{
				cb.SetCardGraphics(Card.ECardElement.Neutral, rarity);
				cb.Desaturate = true;
			}
			else if (rarityImage)
			{
				// The rarity indexes both the icon set and the filled icon within it.
				rarityImage.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].filledIcons[(int)rarity];
			}
		}
		
		get
		{
			return rarity;
		}
	}
}

/*
 * Shows one gacha box as a button: assigning Box fills the best item, title, price and time left,
 * and Update then refreshes the time left every frame. Assigning null leaves the earlier text in
 * place.
 */
using TMPro;
using UnityEngine;

public partial class GachaBoxButton : MonoBehaviour
{
	public TextMeshProUGUI title;
	public TextMeshProUGUI cost;
	public TextMeshProUGUI timeRemaining;

	/// <summary>Shows the box's best item.</summary>
	public GameObject itemContainer;

	private GachaBox box;

	public GachaBox Box
	{
		get { return box; }

		set
		{
			box = value;

			if (box)
			{
				box.GetBestItem(itemContainer, true);

				title.text = !box.warBox ? "FEATURE_NAME_GACHA_BOX01".Localise() : "GW_WARBOX_TITLE".Localise();

				cost.text = Box.dipPrice.ToString();

				timeRemaining.text = Box.GetTimeRemainingString();
			}
		}
	}

	private void Update()
	{
		if (Box && timeRemaining)
		{
			timeRemaining.text = Box.GetTimeRemainingString();
		}
	}
}

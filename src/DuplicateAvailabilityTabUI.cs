using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One tab of the duplicate evolution screen naming a place where more copies of a card can be
/// found (a shop pack, the wishing well), with a button that goes there. Both texts carry a
/// TextTag that localises them.
/// </summary>
public class DuplicateAvailabilityTabUI : MonoBehaviour
{
	public GameObject AvailabilityText;

	public Button AvailabilityButton;

	public GameObject ButtonText;
}

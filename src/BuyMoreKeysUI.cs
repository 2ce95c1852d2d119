using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "no more keys" window of the map. The arena borrows its widgets (Pit.LoadUI hands them to
/// PitUI), so the key purchase looks the same everywhere.
/// </summary>
public class BuyMoreKeysUI : MonoBehaviour
{
    public Button okButton;
    public Button buyKeyButton;
    public Text buyKeyText;
    public Text keyPriceText;
}

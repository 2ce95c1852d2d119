/*
 * Each frame, fills staminaText with the player's current and maximum stamina through the
 * localised {0}/{1} format.
 */
using UnityEngine;

public partial class StaminaIntroUI : MonoBehaviour
{
    public UnityEngine.UI.Text staminaText;

    void Update()
    {
        staminaText.text = string.Format(LocalisationManager.Instance.GetLocalisedText("{0}/{1}"), Session.Instance.Player.Stamina, Session.Instance.Player.MaxStamina);
    }
}

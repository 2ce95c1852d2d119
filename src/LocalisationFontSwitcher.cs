/*
 * Applies the active localisation package's font to this object's TextMeshProUGUI when it is
 * enabled and when OnLanguageChanged is called. With outline set, it can also pick a font material
 * by outline colour. It does nothing while the manager or its package is missing, or while a
 * language switch is in progress.
 */
using UnityEngine;
using TMPro;


public partial class LocalisationFontSwitcher : MonoBehaviour
{
    public void OnLanguageChanged()
    {
        SetFont();
    }

    void OnEnable()
    {
        SetFont();
    }

    void SetFont()
    {
        if (LocalisationManager.Instance == null || LocalisationManager.Instance.ActivePackage == null || LocalisationManager.Instance.SwitchingLanguage)
            return;

        TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();

        if (text != null)
        {
            // If the font already matches, the method returns before the material is considered.
            if (LocalisationManager.Instance.ActivePackage.Font == text.font)
                return;

            text.font = LocalisationManager.Instance.ActivePackage.Font;

            if (outline)
            {
                // Takes the first package material whose outline colour exactly equals
                // outlineColor. If none matches, fontMaterial is not assigned here.
                Material material = LocalisationManager.Instance.ActivePackage.Materials.Find(x => x.GetColor(TMPro.ShaderUtilities.ID_OutlineColor) == outlineColor);

                if (material != null)
                    text.fontMaterial = material;
            }
        }
        else
        {
            Debug.LogError("LocalisationFontSwitcher without Text: " + name);
        }
    }

    // With outline set, the font material whose outline colour matches outlineColor is used.
    public bool outline;

    public Color outlineColor;
}

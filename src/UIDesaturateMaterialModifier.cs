using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits on each Image a UIDesaturate greys out, and swaps in the UI desaturation material while
/// that UIDesaturate is greyed.
/// </summary>
public class UIDesaturateMaterialModifier : MonoBehaviour, IMaterialModifier
{
	// Leaves this Image out of its UIDesaturate.
	public bool ignoreDesaturate;

	public UIDesaturate UIDesaturate { get; set; }

	private Material desaturatedMaterial;

	public Material GetModifiedMaterial(Material baseMaterial)
	{
		if (ignoreDesaturate || UIDesaturate == null || UIDesaturate.CurrentDesaturation <= 0f || Globals.UIDesaturationMaterial == null)
		{
			return baseMaterial;
		}

		// One copy per Image, so each can be greyed by its own amount.
		if (desaturatedMaterial == null)
		{
			desaturatedMaterial = Instantiate(Globals.UIDesaturationMaterial);
		}
		desaturatedMaterial.SetFloat("_Desaturation", Mathf.Clamp01(UIDesaturate.CurrentDesaturation));
		return desaturatedMaterial;
	}

	private void OnDestroy()
	{
		if (desaturatedMaterial != null)
		{
			Destroy(desaturatedMaterial);
		}
	}
}

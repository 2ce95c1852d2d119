/*
 * Holds the panels of one evolution's details and turns its go buttons on or off together. The
 * main go button and the go button of each material entry are greyed by a `UIDesaturate` when off
 * and full colour when on.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;

public partial class EvolutionDetails : MonoBehaviour {

	/// <summary>
	/// What the evolution gives, the list of materials it takes (one EvolutionMaterialUI
	/// each), and the slots for the duplicates it takes.
	/// </summary>
	public Text result;
	public GameObject materials;
	public GameObject dupesContainer;
	public GameObject dupesList;
	public Button goButton;

	public void ShowDupes()
	{
		dupesContainer.gameObject.SetActive (true);
	}

    private void EnableButton(Button button, bool enabled)
    {
        UIDesaturate uidesaturate = button.GetComponent<UIDesaturate>();
        float desaturation = enabled ? 0f : 1f;
        if (!uidesaturate)
        {
            // Adds the component when it is missing, so the first toggle works on buttons set up
            // without one.
            uidesaturate = button.gameObject.AddComponent<UIDesaturate>();
        }
        uidesaturate.SetDesaturation(desaturation);
        // Turning off the `Button` component stops clicks, while the desaturation only changes how
        // the button looks.
        button.enabled = enabled;
    }

    public void EnableGoButtons(bool enabled)
    {   
        EnableButton(goButton, enabled);
        if (materials && materials.transform.childCount > 0)
        {
            foreach (Transform child in materials.transform)
            {
                // Children without an `EvolutionMaterialUI` are skipped.
                if (child.gameObject.GetComponent<EvolutionMaterialUI>())
                {
                    EnableButton(child.gameObject.GetComponent<EvolutionMaterialUI>().goButton, enabled);
                }
            }
        }
    }
}

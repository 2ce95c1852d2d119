/*
 * Displays one crafting material, with an info panel that ShowInfo and HideInfo toggle through an
 * ActivationController. Update turns the icon on once its SpriteStreamer reports it is ready.
 * GetMore closes the PitUI if it is open, then opens GoToRelevantDungeonUI for this material with
 * a callback that sends "Back" three times to EvolutionUI's state machine.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class EvolutionMaterialUI : MonoBehaviour
{
	public CraftingMaterial material;

	public Image materialIcon;
	public TextMeshProUGUI materialName;
	public TextMeshProUGUI minQuantity;
	public TextMeshProUGUI maxQuantity;
	public TextMeshProUGUI ownQuantity;
	public Slider slider;
	/// <summary>
	/// Opens the list of places to get more of the material.
	/// </summary>
	public Button goButton;
	public GameObject info;

	private ActivationController activation = new ActivationController();
	private bool showInfo;
	private void Start()
	{
		activation.Add(info, () => showInfo, true);
	}

	private void Update()
	{
		activation.Update();
		SpriteStreamer component = materialIcon.GetComponent<SpriteStreamer>();
		// If there is no SpriteStreamer, the icon is never enabled here; once the icon is active,
		// the check stops changing it.
		if (!(component == null) && component.isReadyToDisplay && !materialIcon.IsActive())
		{
			materialIcon.enabled = true;
		}
	}

	public void ShowInfo()
	{
		showInfo = true;
	}

	public void HideInfo()
	{
		showInfo = false;
	}

	public void GetMore()
	{
		if (PitUI.IsActive())
		{
			Singleton<PitUI>.Instance.Deactivate();
		}
		GoToRelevantDungeonUI.Open(delegate
		{
			// The three events are sent one after another, only when GoToRelevantDungeonUI invokes
			// the callback.
			Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
		}, material);
	}
}

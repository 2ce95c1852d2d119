/*
 * Runs a name-entry dialog. Each frame, the OK button is enabled only when the result text
 * contains a non-whitespace character, and it is greyed out otherwise. Return clicks OK, and
 * Escape destroys the dialog.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class EnterYourName : MonoBehaviour
{
	public InputField inputField;

	/// <summary>The text typed into inputField.</summary>
	public TextMeshProUGUI result;

	/// <summary>Confirms the name; enabled only while result holds some text.</summary>
	public Button okButton;

	private void Update()
	{
		okButton.interactable = ((result.text.Trim() != string.Empty) ? true : false);
		okButton.GetComponent<Image>().material = ((!okButton.interactable) ? Globals.UIDesaturationMaterial : null);
		okButton.GetComponentInChildren<TextMeshProUGUI>().color = ((!okButton.interactable) ? Singleton<Globals>.Instance.disabledTextColor : Color.white);
		// Return sends a synthetic pointer click through the EventSystem so OK's handlers run as
		// if it were clicked; this is skipped for multi-line newline fields, where Return inserts
		// a line break.
		if (okButton.interactable && inputField.lineType != InputField.LineType.MultiLineNewline && Input.GetKeyDown(KeyCode.Return))
		{
			PointerEventData eventData = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute(okButton.gameObject, eventData, ExecuteEvents.pointerClickHandler);
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Cancel();
		}
	}

	public void Cancel()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}
}

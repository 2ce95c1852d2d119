/*
 * Fills a fixed row of text fields from one localised body string, placing its lines into the
 * fields in order.
 */
using UnityEngine;
using TMPro;

public class BossLairInfoPopup : BossLairUIElement
{
	private const string INFO_TEXT_KEY = "BL_INFO_SCREEN_BODY";

	[SerializeField]
	private TextMeshProUGUI[] infoTextFields;

	public override void Refresh()
	{
		string infoText = INFO_TEXT_KEY.Localise();
		string[] splitInfo = infoText.Split(new char[1]{'\n'});
		Debug.Log("Found [" + splitInfo.Length + "] info entries");

		for(int textIdx = 0; textIdx < infoTextFields.Length; textIdx++)
		{
			// A null field, a field past the last line, or an empty line is skipped and keeps its
			// previous text.
			if(infoTextFields[textIdx] == null || textIdx >= splitInfo.Length || string.IsNullOrEmpty(splitInfo[textIdx]))
				continue;

			// Every "* " in the line is removed, e.g. "* Keys refill" becomes "Keys refill".
			infoTextFields[textIdx].text = splitInfo[textIdx].Replace("* ", string.Empty);
		}
	}
}

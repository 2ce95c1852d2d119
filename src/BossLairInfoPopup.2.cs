using System;
using UnityEngine;

public partial class BossLairInfoPopup : BossLairUIElement
{
	override public void Refresh()
	{
		string rawInfo = INFO_TEXT_KEY.Localise();
		string[] infoLines = rawInfo.Split('\n');
		Debug.Log("Found [" + infoLines.Length + "] info entries");
		// Each non-empty line fills the field of the same index and loses its "* " bullet markers;
		// a field index past the last line is skipped.
		for (int i = 0; i < infoTextFields.Length; i++)
		{
			if (i >= infoLines.Length || infoTextFields[i] == null || String.IsNullOrEmpty(infoLines[i]))
				continue;

			infoTextFields[i].text = infoLines[i].Replace("* ", String.Empty);
		}
	}
}

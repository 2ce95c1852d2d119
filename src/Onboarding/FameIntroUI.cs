/*
 * Each frame, copies the session player's fame level, progress and name into the assigned UI
 * elements.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class FameIntroUI : MonoBehaviour {
	public Text fameLevel;
	public Image fameProgress;
	public Text playerName;

	// Update is called once per frame
	private void Update () {
		// Shown one-based, so a stored level of 0 displays as 1.
		fameLevel.text = (Singleton<Session>.Instance.Player.FameLevel + 1).ToString();
		// Float division gives a fill fraction, e.g. 30 of 120 fame fills 0.25.
		fameProgress.fillAmount = (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;
		playerName.text = Singleton<Session>.Instance.Player.PlayerName == null ? string.Empty : Singleton<Session>.Instance.Player.PlayerName;
	}
}

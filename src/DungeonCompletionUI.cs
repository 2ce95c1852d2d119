using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The screen at the end of a dungeon: the rewards received, a column of results (label and live
/// value), and for the arena the points won and the rank. Tapping on dismisses it.
/// </summary>
public class DungeonCompletionUI : MonoBehaviour
{
	// The "tap to continue" prompt, which closes the screen when tapped.
	public GameObject tapToContinue;
	public RewardsReceivedUI rewardsUI;
	// One row per result, each with a label Text and a value Text.
	public Transform statsList;
	public GameObject statRowPrefab;
	// The arena part: points won and the rank before and after.
	public GameObject pitInfo;
	public Text pitScoreText;
	public Text pitRankText;

	/// <summary>
	/// What closing the screen does; without it the dungeon's completion is ended.
	/// </summary>
	public Action onDismiss;

	private readonly List<KeyValuePair<Text, Func<string>>> values = new List<KeyValuePair<Text, Func<string>>>();

	private void Awake()
	{
		if (tapToContinue != null)
		{
			Button button = tapToContinue.GetComponent<Button>();
			if (button != null)
			{
				button.onClick.AddListener(OnClickedOk);
			}
		}
	}

	/// <summary>
	/// Shows the rewards filed under the clients, and the results: left_column[i] is the label of
	/// right_column[i], whose value is read again every frame.
	/// </summary>
	public void Show(List<string> clients, List<string> left_column, List<Func<string>> right_column)
	{
		gameObject.SetActive(true);
		if (pitInfo != null)
		{
			pitInfo.SetActive(false);
		}

		if (rewardsUI != null && clients != null && clients.Count > 0)
		{
			rewardsUI.GenerateUI(clients);
		}

		values.Clear();
		if (statsList != null)
		{
			foreach (Transform child in statsList)
			{
				Destroy(child.gameObject);
			}
		}

		if (left_column == null || statsList == null || statRowPrefab == null)
		{
			return;
		}

		for (int i = 0; i < left_column.Count; ++i)
		{
			GameObject row = Instantiate(statRowPrefab);
			row.transform.SetParent(statsList, false);
			Text[] texts = row.GetComponentsInChildren<Text>(true);
			if (texts.Length > 0)
			{
				texts[0].text = left_column[i].Localise();
			}
			if (texts.Length > 1 && right_column != null && i < right_column.Count && right_column[i] != null)
			{
				values.Add(new KeyValuePair<Text, Func<string>>(texts[1], right_column[i]));
			}
		}
		UpdateValues();
	}

	private void Update()
	{
		UpdateValues();
	}

	private void UpdateValues()
	{
		foreach (KeyValuePair<Text, Func<string>> value in values)
		{
			if (value.Key != null)
			{
				value.Key.text = value.Value();
			}
		}
	}

	/// <summary>
	/// The arena result: points won, and the rank before the fight against the rank now.
	/// </summary>
	public void SetPitInfo(int score_gained, int previous_score, PitUI.LeaderboardEntries leaderboard_info, int rank_before)
	{
		if (pitInfo != null)
		{
			pitInfo.SetActive(true);
		}
		if (pitScoreText != null)
		{
			pitScoreText.text = string.Format("{0} ({1}{2})", previous_score + score_gained, score_gained >= 0 ? "+" : string.Empty, score_gained);
		}

		if (pitRankText != null && leaderboard_info != null && leaderboard_info.players != null)
		{
			PitUI.LeaderBoardEntry entry = leaderboard_info.players.Find(x => x.id == Session.Instance.PlayerId);
			if (entry != null)
			{
				// Ranks are kept from 0 and shown from 1.
				pitRankText.text = string.Format("#{0} > #{1}", rank_before + 1, entry.rank + 1);
			}
		}
	}

	/// <summary>
	/// A tutorial battle's step takes the tap itself ("TapToContinue": its outro, which hides the
	/// prompt and ends the dungeon when it is done).
	/// </summary>
	public void OnClickedOk()
	{
		if (Onboarding.OnboardingManager.Instance != null && Onboarding.OnboardingManager.Instance.SendEvent("TapToContinue"))
		{
			return;
		}

		if (onDismiss != null)
		{
			onDismiss();
			return;
		}

		gameObject.SetActive(false);
		if (DungeonCompletion.Instance != null)
		{
			DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
		}
	}
}

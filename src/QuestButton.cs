/*
 * Displays one quest as a UI row, using its title, icon, background, progress bar and either a
 * collect button or an arrow. Setting Quest fills these once, Update refreshes the bar while
 * progress is flagged dirty, and LateUpdate re-evaluates the new-alert toggle that Awake
 * registers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public partial class QuestButton : MonoBehaviour
{
	/// <summary>The collect button, shown once the quest is complete.</summary>
	public Button button;
	public Image arrow;
	public Image BG;
	public Sprite normalSprite;
	public Sprite completeSprite;
	public Text title;
	public Image icon;
	public Image progress;
	public GameObject newAlert;

	/// <summary>
	/// Null until Quest is assigned, so Update and the alert condition check for null first.
	/// </summary>
	private Quest quest;
	private ActivationController Activation;

	public Quest Quest
	{
		set
		{
			quest = value;
			title.text = value.LocalisedQuestName;
			Sprite icon = quest.Icon;
			// Unity's bool test on a Sprite means a null icon keeps the sprite already shown.
			if (icon)
			{
				this.icon.sprite = icon;
			}
			if (quest.Complete)
			{
				button.gameObject.SetActive(true);
				arrow.gameObject.SetActive(false);
				BG.sprite = completeSprite;
			}
			else
			{
				button.gameObject.SetActive(false);
				arrow.gameObject.SetActive(true);
				BG.sprite = normalSprite;
			}
			progress.fillAmount = quest.Progress;
		}
		get
		{
			return quest;
		}
	}

	private void Awake()
	{
		Activation = new ActivationController();
		// The alert shows only for a quest that is assigned, incomplete and unseen.
		Activation.Add(newAlert, () => quest != null && !quest.Complete && !quest.Seen, false);
	}

	private void Update()
	{
		// The fill is copied again only when the quest flags changed progress.
		if (quest != null && quest.DirtyProgress)
		{
			progress.fillAmount = quest.Progress;
		}
	}

	private void LateUpdate()
	{
		Activation.Update();
	}
}

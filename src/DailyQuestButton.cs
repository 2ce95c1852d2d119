/*
 * Shows one daily quest as a row with a title, an icon, a progress fill and one of three end
 * states: collect button, go button or collected icon. Setting Quest redraws the row once, so
 * RewardCollected must be set before the quest is assigned. Update refreshes only the fill, and
 * only while the quest reports dirty progress. LateUpdate lets the activation controller toggle
 * the new-quest alert.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
public partial class DailyQuestButton : MonoBehaviour
{
	public Button button;
	public Image BG;
	public Sprite normalSprite;
	public Sprite selectedSprite;
	public Text title;
	public Image icon;
	public Image progress;
	public Button collectButton;
	public Button goButton;
	public Image collectedIcon;
	public GameObject newAlert;

	private Quest quest;
	private ActivationController Activation;

	public bool RewardCollected { get; set; }

	public Quest Quest
	{
		get
		{
			return quest;
		}
		set
		{
			quest = value;
			title.text = value.LocalisedQuestName;
			Sprite icon = quest.Icon;
			if (icon)
			{
				this.icon.sprite = icon;
			}
			// A collected reward overrides the quest's own state and forces a full bar whatever
			// Progress holds.
			if (RewardCollected)
			{
				progress.fillAmount = 1f;
				collectButton.gameObject.SetActive(false);
				goButton.gameObject.SetActive(false);
				collectedIcon.gameObject.SetActive(true);
			}
			else
			{
				progress.fillAmount = quest.Progress;
				if (quest.Complete)
				{
					collectButton.gameObject.SetActive(true);
					goButton.gameObject.SetActive(false);
					collectedIcon.gameObject.SetActive(false);
				}
				else
				{
					// CompleteAll quests never get a go button, even while incomplete.
					goButton.gameObject.SetActive(!quest.questSubcategory.Equals(Quest.ESubcategory.CompleteAll));
					collectButton.gameObject.SetActive(false);
					collectedIcon.gameObject.SetActive(false);
				}
			}
		}
	}

	private void Awake()
	{
		Activation = new ActivationController();
		// The alert shows only for an unseen, incomplete quest whose reward is uncollected, the
		// same test as IsNewAlertVisible.
		Activation.Add(newAlert, () => quest != null && !RewardCollected && !quest.Complete && !quest.Seen, false);
	}

	private void Update()
	{
		if (quest != null && quest.DirtyProgress)
		{
			progress.fillAmount = quest.Progress;
		}
	}

	private void LateUpdate()
	{
		Activation.Update();
	}

	public void SetSelected(bool selected)
	{
		BG.sprite = (selected ? selectedSprite : normalSprite);
	}

	private bool IsNewAlertVisible()
	{
		return quest != null && !RewardCollected && !quest.Complete && !quest.Seen;
	}
}

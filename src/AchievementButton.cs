using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the achievements list: the achievement's name, its summed objective progress, the
/// first plain reward, and a collect button once it is complete.
/// </summary>
public class AchievementButton : MonoBehaviour
{
	public Text title;
	public Text progressText;
	public Image progress;
	public Image rewardIcon;
	public Text rewardAmount;
	public Button collectButton;

	private Quest quest;

	public Quest Quest
	{
		get
		{
			return quest;
		}
		set
		{
			quest = value;
			if (quest == null)
			{
				return;
			}

			if (title)
			{
				title.text = quest.LocalisedQuestName;
			}

			// Progress is summed over all objectives, as in the achievement details: objectives
			// at 3/5 and 2/10 read 5/15.
			int current = 0;
			int total = 0;
			foreach (ObjectiveBase o in quest.GetComponents<ObjectiveBase>())
			{
				current += o.Progress;
				total += o.quantity;
			}

			if (progressText)
			{
				progressText.text = string.Format("{0}/{1}", current, total);
			}

			if (progress)
			{
				progress.fillAmount = quest.Progress;
			}

			Reward reward = quest.GetComponent<Reward>();
			if (reward)
			{
				if (rewardIcon)
				{
					rewardIcon.sprite = Globals.Instance.rewardUISprites[(int)reward.rewardType];
				}
				if (rewardAmount)
				{
					rewardAmount.text = reward.GetReward().ToString();
				}
			}
		}
	}
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One objective of a quest in the quest details: its text, progress and a tick once done.
/// </summary>
public class ObjectiveButton : MonoBehaviour
{
	public Text description;
	public Text progressText;
	public Image progress;
	public GameObject tick;

	private ObjectiveBase objective;

	public ObjectiveBase Objective
	{
		get
		{
			return objective;
		}
		set
		{
			objective = value;
			if (objective == null)
			{
				return;
			}

			if (description)
			{
				description.text = objective.OverrideDescription != string.Empty
					? objective.OverrideDescription.Localise()
					: objective.Description;
			}

			// Progress is capped at quantity by AddProgress, so the bar never overfills.
			if (progressText)
			{
				progressText.text = string.Format("{0}/{1}", objective.Progress, objective.quantity);
			}

			if (progress)
			{
				progress.fillAmount = objective.quantity > 0 ? (float)objective.Progress / objective.quantity : 1f;
			}

			if (tick)
			{
				tick.SetActive(objective.Complete);
			}
		}
	}
}

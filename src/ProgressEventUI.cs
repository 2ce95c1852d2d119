using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The popup that announces one progress event: a title, a line about what was achieved, and the
/// mentor's comment. Its state machine shows it ("Active") and closes it ("Inactive"), after which
/// it removes itself so ProgressEvents can show the next one.
/// </summary>
public class ProgressEventUI : MonoBehaviour
{
	public Text titleText;
	public Text descriptionText;
	// What the mentor says about the event; onboarding may replace it.
	public Text mentorText;

	/// <summary>
	/// The event shown; set by ProgressEvents before the popup starts.
	/// </summary>
	public ProgressEvent ProgressEvent { get; set; }

	private void Start()
	{
		StateMachine sm = GetComponent<StateMachine>();
		if (sm != null)
		{
			sm.SendEvent("Activate");
		}
		else
		{
			Fill();
		}
	}

	private void LateUpdate()
	{
		// Keeps the popup above siblings added after it.
		transform.SetAsLastSibling();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (change.To == "Active")
		{
			Fill();
		}
		else if (change.To == "Inactive" && change.From == "Active")
		{
			Destroy(gameObject);
		}
	}

	/// <summary>
	/// Closes the popup; wired to its OK button.
	/// </summary>
	public void Close()
	{
		StateMachine sm = GetComponent<StateMachine>();
		if (sm != null)
		{
			sm.SendEvent("Deactivate");
		}
		else
		{
			Destroy(gameObject);
		}
	}

	private void Fill()
	{
		if (ProgressEvent == null)
		{
			return;
		}

		string key = ProgressEvent.type.ToString();
		string title = ("PROGRESS_EVENT_" + key + "_TITLE").Localise();
		string description = ("PROGRESS_EVENT_" + key + "_DESC").Localise();

		ProgressEvents.ProgressEventArchetypeLevel archetypeLevel = ProgressEvent as ProgressEvents.ProgressEventArchetypeLevel;
		ProgressEvents.ProgressEventHireHero hireHero = ProgressEvent as ProgressEvents.ProgressEventHireHero;
		ProgressEvents.ProgressEventLocation location = ProgressEvent as ProgressEvents.ProgressEventLocation;
		ProgressEvents.ProgressEventFameLevel fameLevel = ProgressEvent as ProgressEvents.ProgressEventFameLevel;
		ProgressEvents.ProgressEventNewArchetypesUnlocked newArchetypes = ProgressEvent as ProgressEvents.ProgressEventNewArchetypesUnlocked;

		if (archetypeLevel != null && archetypeLevel.archetype != null)
		{
			// Levels are kept from 0 and shown from 1.
			description = string.Format(description, archetypeLevel.archetype.archetypeName.Localise(), archetypeLevel.level + 1);
		}
		else if (hireHero != null && hireHero.archetype != null)
		{
			description = string.Format(description, hireHero.archetype.archetypeName.Localise());
		}
		else if (location != null && location.location != null)
		{
			description = string.Format(description, location.location.GetDisplayName());
		}
		else if (fameLevel != null)
		{
			description = string.Format(description, fameLevel.fameLevel + 1);
		}
		else if (newArchetypes != null && newArchetypes.archetypes != null)
		{
			description = string.Format(description, newArchetypes.archetypes.Count);
		}

		if (titleText != null)
		{
			titleText.text = title;
		}
		if (descriptionText != null)
		{
			descriptionText.text = description;
		}
		if (mentorText != null)
		{
			mentorText.text = ("PROGRESS_EVENT_" + key + "_MENTOR").Localise();
		}
	}
}

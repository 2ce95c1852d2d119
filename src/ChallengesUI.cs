/*
 * Owns the challenge UI root. Setting ActiveChallenge clears the root's children and, for a new
 * challenge id, adds that challenge's uiPrefab. The root's activation condition is re-checked
 * every frame and on state machine changes.
 */
using UnityEngine;

public partial class ChallengesUI : Singleton<ChallengesUI>
{
	public GameObject ui;

	private Challenge activeChallenge = null;
	public Challenge ActiveChallenge
	{
		// Null clears the UI; an equal id keeps the existing UI, though the field is still
		// replaced.
		set
		{
			if (value == null)
			{
				// destroy the current ui
				foreach (Transform child in ui.transform)
				{
					Destroy(child.gameObject);
				}
			}
			else if (activeChallenge == null || value.Id != activeChallenge.Id)
			{
				// destroy the existing ui
				foreach (Transform child in ui.transform)
				{
					Destroy(child.gameObject);
				}

				// create the new ui
				if (value.uiPrefab != null)
				{
					var go = Instantiate(value.uiPrefab);
					go.transform.SetParent(ui.transform, false);
				}
			}

			activeChallenge = value;
		}
	}

	// Activation
	private ActivationController activation = new ActivationController();

	private void Start()
	{
		// The UI is active only while a challenge dungeon sequence is open and neither card
		// management nor the tavern is open.
		activation.Add(ui, () => FrontEnd.Instance.dungeons.CurrentState != "Inactive"
			&& FrontEnd.Instance.DungeonSequence != null
			&& FrontEnd.Instance.DungeonSequence.IsChallengeDungeonSequence
			&& !CardManagement.Instance.IsOpen()
			&& TavernUI.Instance.SM.CurrentState == "Inactive");
	}

	private void Update()
	{
		activation.Update();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();
	}
}

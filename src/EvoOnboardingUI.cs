/*
 * Drives the evolution onboarding overlay from a state machine. Start registers two visibility
 * rules with the activation controller, and each state change re-evaluates them. Entering
 * Onboarding starts a coroutine that builds a preview of the reward containers on the step prefab,
 * and only then marks the UI populated, so neither the root nor the panel shows before the rewards
 * are laid out. ShowRewards stores a step to forward and sends the machine to the reward pop-up.
 * The pop-up's dismiss button forwards that step to the onboarding manager and deactivates this
 * UI.
 */
using System.Collections;
using UnityEngine;

public partial class EvoOnboardingUI : Singleton<EvoOnboardingUI>
{
	private ActivationController activation = new ActivationController();
	private StateMachine _SM;

	public GameObject ui;
	public GameObject onboardingPanel;
	public GameObject text1;
	public UnityEngine.UI.Text text2;
	public UnityEngine.UI.Button collectRewardsButton;

	/// <summary>
	/// The onboarding step whose reward containers are previewed, and the evolution onboarding
	/// steps the player goes through.
	/// </summary>
	public GameObject evoStep1Prefab;
	public System.Collections.Generic.List<Onboarding.OnboardingStep> evoSteps = new System.Collections.Generic.List<Onboarding.OnboardingStep>();
	public GameObject rewardsPreview;
	public GameObject rewardsPopUpPrefab;

	private bool populated;
	private string nextStep;

	public StateMachine SM
	{
		get { return _SM; }
	}

	#region unity methods

	protected override void Awake()
	{
		base.Awake();
		_SM = GetComponent<StateMachine>();
	}

	public void Start()
	{
		// Both rules need populated, which PopulateRewards sets, so the UI stays hidden while
		// rewards load even after the state has changed.
		activation.Add(ui, () => _SM.CurrentState != "Inactive" && populated, false);
		activation.Add(onboardingPanel, () => _SM.CurrentState == "Onboarding" && populated, false);
	}

	#endregion

	#region state machine

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if (change.To == "Onboarding")
		{
			StartCoroutine(PopulateRewards());

			// At exactly the first evolution level text1 is hidden and one line is shown; above
			// that level text1 is shown with the other line.
			if (Session.Instance.Player.FameLevel == Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement) //Compares only if the level is the same as the unlock level
			{
				text1.SetActive(false);
				text2.text = "EVO_DUPES_TUTORIAL_04".Localise();
			}
			else 
			{
				text1.SetActive(true);
				text2.text = "EVO_DUPES_TUTORIAL_02".Localise();
			}
		}
		else if (change.To == "RewardPopUp")
		{
			GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
			RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
			if (rewards_ui)
			{
				rewards_ui.transform.SetParent(ui.transform, false);
				rewards_ui.GenerateUI(Onboarding.OnboardingManager.rewardCategory);
				rewards_ui.SetupDismissButtons(() =>
				{
					// nextStep is null when ShowRewards was called without a step, and then no
					// onboarding event is sent.
					if (nextStep != null)
					{
						Onboarding.OnboardingManager.Instance.SendEvent(nextStep);
					}

					Destroy(rewards_ui_go);
					SM.SendEvent("Deactivate");
				});
			}

			// Runs right after the pop-up is built, and also when the prefab has no
			// RewardsReceivedUI component.
			ReceivedRewardsManager.Instance.Clear(Onboarding.OnboardingManager.rewardCategory);
		}
	}

	#endregion

	#region populate

	public IEnumerator PopulateRewards()
	{
		// Pushed here and popped at the end; loading on-demand cards may span several frames in
		// between.
		ConnectingUI.Instance.Push();

		RewardContainer[] containers = evoStep1Prefab.GetComponents<RewardContainer>();

		for (int i = 0; i < containers.Length; i++)
		{
			RewardContainer container = containers[i];

			if (container.IsOnDemandCard() && !container.onDemandCard.IsLoaded)
			{
				// Unloaded cards are awaited one at a time, so the preview is built in container
				// order.
				yield return container.onDemandCard.Load(this);
			}

			GameObject reward_go = container.CreateRewardGO(true, true);
			// A container that creates no object is skipped and leaves no gap before Layout.
			if (!reward_go)
				continue;

			reward_go.transform.SetParent(rewardsPreview.transform, false);
			reward_go.transform.localPosition = Vector3.zero;
		}

		rewardsPreview.GetComponent<RewardCollection>().Layout();

		populated = true;
		ConnectingUI.Instance.Pop();
		// The rules registered in Start read populated, so they are re-evaluated here; the UI then
		// appears without waiting for another state change.
		activation.Update();
	}

	#endregion

	#region public methods

	public void ShowRewards(string next_step = null)
	{
		nextStep = next_step;
		_SM.SendEvent("ShowRewardPopUp");
	}

	public bool PlayerCurrentlyOnOnboarding()
	{
		// Below the first evolution entry's fame level this returns false. At or above it, any
		// uncompleted step in evoSteps gives true, and an empty list gives false.
		if (Session.Instance.Player.FameLevel < Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement) //Not yet at the fame requirement for evolution
		{
			return false;
		}
		foreach (Onboarding.OnboardingStep step in evoSteps)
		{
			if (!Session.Instance.Player.HasCompletedOnboardingStep(step))
			{
				return true;
			}
		}

		return false;
	}

	#endregion
}

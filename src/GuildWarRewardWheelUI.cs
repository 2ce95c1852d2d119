/*
 * Shows a reward tier on a spinning wheel, with a numbered description for each reward, and lets
 * the player spend the spins that the guild war controller grants. Populate must run after
 * RewardsTier is set. It fills the wheel and the descriptions and, between events, the spin count
 * and the rank text. SpinWheel starts the wheel, tells the controller a spin was used and sends a
 * spin command to the server. On the reply it stops the wheel on the returned reward, grants it
 * and moves the state machine to the reward pop-up. The arrow, spin button, info panel and ranking
 * buttons follow ShouldShowRankInfo, which is re-checked whenever OnStateMachineStateChange runs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarRewardWheelUI : MonoBehaviour
{
	public GameObject ui;
	public Text title;
	public SpinningWheel wheel;
	public GameObject arrow;
	public Button spinButton;
	public GameObject infoContainer;
	public Text numSpinsText;
	public Text rankText;
	public Transform rewardDescriptions;
	public GameObject rewardDescriptionPrefab;
	public Button leaderboardButton;
	public GameObject leaderboardPrefab;
	public Button guildRanksButton;
	public GameObject guildStandingPrefab;
	public RewardsReceivedUI rewardPopUp;
	public GameObject rewardPopUpEffects;
	public string rewardCategory = "guild_war_wheel";

	/// <summary>
	/// Taken from the same GameObject in Awake; state changes and the pop-up's dismiss callback
	/// drive it.
	/// </summary>
	private StateMachine _SM;
	private ActivationController activation = new ActivationController();
	/// <summary>
	/// Stays 0 unless Populate or SpinWheel reads it from the controller, so with no rank info the
	/// spin button stays off and clicks are ignored.
	/// </summary>
	private int remainingSpins;

	public GuildWarEventRewardsTier RewardsTier { get; set; }
	public StateMachine SM
	{
		get
		{
			return this._SM;
		}
	}

	void Awake()
	{
		this._SM = GetComponent<StateMachine>();
		// Each entry pairs an object with a condition that activation.Update applies; the pop-up
		// is visible only in the RewardPopUp state.
		this.activation.Add(this.rewardPopUp.gameObject, (Func<bool>)(() =>
		{
			return this._SM.CurrentState == "RewardPopUp";
		}), false);
		// The rank controls appear only between events, when no event is active but a previous one
		// exists.
		this.activation.Add(this.arrow, (Func<bool>)(() =>
		{
			return this.ShouldShowRankInfo();
		}), false);
		this.activation.Add(this.spinButton.gameObject, (Func<bool>)(() =>
		{
			return this.ShouldShowRankInfo();
		}), false);
		this.activation.Add(this.infoContainer.gameObject, (Func<bool>)(() =>
		{
			return this.ShouldShowRankInfo();
		}), false);
		this.activation.Add(this.leaderboardButton.gameObject, (Func<bool>)(() =>
		{
			return this.ShouldShowRankInfo();
		}), false);
		this.activation.Add(this.guildRanksButton.gameObject, (Func<bool>)(() =>
		{
			return this.ShouldShowRankInfo();
		}), false);


		// Clearing first means each click runs only this handler, even if Awake runs again.
		this.leaderboardButton.onClick.RemoveAllListeners();
		this.leaderboardButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() =>
		{
			GameObject leaderBoardInstance = Singleton<GuildWarController>.Instance.InstantiateUI(this.leaderboardPrefab);
			if (leaderBoardInstance)
			{
                GuildWarLeaderboard guildWarLeaderboard = leaderBoardInstance.GetComponent<GuildWarLeaderboard>();
				guildWarLeaderboard.TopPrizeButtonActive = false;
				guildWarLeaderboard.ZoomToMyGuild();
			}
		}));

		this.guildRanksButton.onClick.RemoveAllListeners();
		this.guildRanksButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() =>
		{
			GameObject leaderBoardInstance = Singleton<GuildWarController>.Instance.InstantiateUI(this.guildStandingPrefab);
			if (leaderBoardInstance)
			{
				GuildWarGuildStanding guildWarLeaderboard = leaderBoardInstance.GetComponent<GuildWarGuildStanding>();
				guildWarLeaderboard.Populate();
			}
		}));

	}

	private bool ShouldShowRankInfo()
	{
		return !Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() && Singleton<GuildWarController>.Instance.ThereIsAPreviousGuildWarEvent();
	}

	/// <summary>
	/// Clears the controller's reference so it does not point at this destroyed UI; the null check
	/// covers a controller that is already gone.
	/// </summary>
	void OnDestroy()
	{
		if (Singleton<GuildWarController>.Instance != null)
		{
			Singleton<GuildWarController>.Instance.RewardWheelUIInstance = null;
		}
	}

	void Start()
	{
		// Clicking the background object closes the whole wheel screen.
		Button uiButton = this.ui.GetComponent<Button>();
		if (uiButton != null)
		{
			uiButton.onClick.RemoveAllListeners();
			uiButton.onClick.AddListener(() => { Destroy(this.gameObject); });
		}

		if (this.spinButton != null)
		{
			this.spinButton.onClick.RemoveAllListeners();
			this.spinButton.onClick.AddListener(() => 
													{
														// remainingSpins is 0 before Populate reads it and
														// after the last spin, so those clicks do nothing.
														if (remainingSpins > 0)
														{
															SpinWheel();
														}
													});
		}
	}

	/// <summary>
	/// Runs every frame. While the wheel spins, the spin button and the background close are both
	/// off so the result cannot be skipped. Once it stops, the background closes again and the
	/// button follows remainingSpins.
	/// </summary>
	void Update()
	{
		if (wheel.IsSpinning())
		{
			this.EnableSpinButton(false);
			this.EnableDimmer(false);
		}
		else
		{
			if (remainingSpins == 0)
			{
				this.EnableSpinButton(false);
				this.EnableDimmer(true);
			}
			else
			{
				this.EnableSpinButton(true);
				this.EnableDimmer(true);
			}
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		this.activation.Update();
		// Entering RewardPopUp builds the pop-up from rewards queued under rewardCategory, then
		// clears that category so they are not shown twice; dismissing sends Back.
		if (change.To == "RewardPopUp")
		{
			this.rewardPopUpEffects.SetActive(false);
			this.rewardPopUp.GenerateUI(this.rewardCategory);
			this.rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() =>
			{
				_SM.SendEvent("Back");
			});
			Singleton<ReceivedRewardsManager>.Instance.Clear(this.rewardCategory);
		}


	}

	public void Populate()
	{
		if (this.RewardsTier)
		{
			this.title.text = this.RewardsTier.GetTierTitle();

			this.wheel.Rewards = this.RewardsTier.rewards;
			StartCoroutine(this.wheel.Populate());

			// Descriptions are numbered from 1, in the order of RewardsTier.rewards.
			int index = 1;
			foreach (RewardContainer reward in this.RewardsTier.rewards)
			{
				GameObject rewardDescriptionInstance = GameObject.Instantiate(this.rewardDescriptionPrefab);
				rewardDescriptionInstance.transform.SetParent(this.rewardDescriptions, false);
				GuildWarRewardDescription rewardDescription = rewardDescriptionInstance.GetComponent<GuildWarRewardDescription>();
				rewardDescription.Populate(index, reward);
				index++;
			}

			if (ShouldShowRankInfo())
			{
				var rank = Singleton<GuildWarController>.Instance.GetRankInfo();

				this.remainingSpins = Singleton<GuildWarController>.Instance.GetRemainingSpins();

				// Shows remaining spins against the total; without rank info the total falls back
				// to the remaining count, e.g. 2 left shows 2 and 2.
				this.numSpinsText.text = string.Format("GW_NUMBER_OF_SPINS".Localise(), this.remainingSpins, rank == null ? this.remainingSpins : rank.totalSpins);

				// rank is zero-based, so rank 0 shows as 1; -1 is shown when there is no rank
				// info.
				int myRank = rank == null ? -1 : rank.rank + 1;
				rankText.text = string.Format("GW_PLAYER_RANK_IN_GUILD".Localise(), myRank, Singleton<GuildWarController>.Instance.GuildMembersRanks.Count);

				if (remainingSpins == 0)
				{
					EnableSpinButton(false);
				}
			}
		}
	}

	public void SpinWheel()
 	{
		// This is the same check that hides the spin button, so a spin is refused outside the
		// between-events window.
		if (!ShouldShowRankInfo())
		{
			Debug.LogError("GuildWarRewardWheelUI - Spin Wheel: Can't spin wheel");
			return;
		}


		// The wheel spins and the count is re-read after OnSpinPerformed, before the server
		// replies; the wheel keeps turning until StopSpinning is called from the response.
		wheel.StartSpinning();

		Singleton<GuildWarController>.Instance.OnSpinPerformed();

		var rank = Singleton<GuildWarController>.Instance.GetRankInfo();
		this.remainingSpins = Singleton<GuildWarController>.Instance.GetRemainingSpins();
		this.numSpinsText.text = string.Format("GW_NUMBER_OF_SPINS".Localise(), this.remainingSpins, rank == null ? this.remainingSpins : rank.totalSpins);

		if(remainingSpins == 0)
		{
			EnableSpinButton(false);
		}

        CommandManager.Command spin_command = new CommandManager.Command { cmd = "guild_war_event_spin_wheel" };
        CommandManager.Packet spin_packet = new CommandManager.Packet();
		spin_packet.commands.Add(spin_command);

		// The callback always returns true, even when success is false or the reward id is not in
		// this tier; in those cases the screen is closed.
		spin_packet.validate = response =>
        {
			Debug.Log("Server  response: " + response);
			JArray resp = response as JArray;
			
        	JObject resp_0 = resp[0]["resp"] as JObject;
			bool success = (bool)resp_0["success"];

			if(success)
			{
				JArray added_cards = resp_0["added_cards"] as JArray;
				List<Card.CardPersistence> added_cards_persistences = new List<Card.CardPersistence>();
				// Each card is turned into JSON text and read back, converting the JToken into a
				// CardPersistence.
				foreach(var card in added_cards)
				{
					added_cards_persistences.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(card)));
				}

				string reward_container_id = (string)resp_0["reward_container_id"];

				// The wheel must land on the reward whose Id matches reward_container_id; index is
				// -1 when there is no tier or no match.
				int index = this.RewardsTier == null ? -1 : this.RewardsTier.rewards.FindIndex(x => x.Id == reward_container_id);
				RewardContainer reward = index == -1 ? null : this.RewardsTier.rewards[index];

				if (reward)
				{
					// Loading the on-demand card starts alongside the wheel's slowdown.
					if (reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded)
                    {
						StartCoroutine(reward.onDemandCard.Load(this));
					}

					// The reward is granted only in the callback given to StopSpinning, and the
					// pop-up state follows it.
					StartCoroutine(wheel.StopSpinning(reward.Id,
                    () =>
                    {
						reward.GiveReward(this.rewardCategory, false, added_cards_persistences, null);
						Analytics.OnGuildWarSpinRewards();
						this._SM.SendEvent("ShowRewardPopUp");

						if (reward.IsCard() && reward.card != null && reward.card.IsLegendary())
						{
							Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("FirstLegendaryReceived");
						}
					}));
				}
				else
				{
					Destroy(this.gameObject);
				}
			}
			else
			{
				Debug.LogError("Couldn't spin the wheel!!");
				Destroy(this.gameObject);
			}

			return true;
		};


        Singleton<CommandManager>.Instance.SendImmediate(spin_packet);
	}

	/// <summary>
	/// Desaturation 1 greys the button and 0 restores it; disabling the Button component blocks
	/// clicks without hiding the button.
	/// </summary>
	void EnableSpinButton(bool enable)
	{
		UIDesaturate imgDesaturate = this.spinButton.GetComponent<UIDesaturate>();
		float desatValue = 1.0f;

		if(enable)
		{
			desatValue = 0f;
		}

		imgDesaturate.SetDesaturation(desatValue);

		this.spinButton.enabled = enable;
	}
	

	/// <summary>
	/// All listeners are removed and the close handler is added back only when enabled, so a
	/// background tap closes the screen only while the wheel is stopped.
	/// </summary>
	void EnableDimmer(bool enable)
	{
		Button uiButton = this.ui.GetComponent<Button>();
		if (uiButton != null)
		{
			uiButton.onClick.RemoveAllListeners();
			if(enable)
			{
				uiButton.onClick.AddListener(() => { Destroy(this.gameObject); });
			}
		}
	}
}

/*
 * Runs a monthly daily-login reward calendar. Config (reward pools, gem and wildcard day tables,
 * SR cards, interval, month length) goes out and comes back through GetConfig and LoadConfig, and
 * the player's calendar state comes from the server through Initialise. Initialise must run before
 * any claim: it sets playerInfo, schedules the "reward ready" local notification and attaches a
 * RealtimeManager tick that counts secondsToNextCollection down. Claims are sent as server
 * commands, and their response callbacks update playerInfo, grant the reward, show a popup and
 * schedule the notification again.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class DailyLogin : Singleton<DailyLogin>, IConfigResource 
{
	/// <summary>
	/// The player's calendar state as the server keeps it.
	/// </summary>
	public partial class DailyLoginPersistence
	{
		/// <summary>
		/// Zero-based index into dailyRewards, so the month's final day is numDaysPerMonth - 1.
		/// </summary>
		public int currentDay;
		public int currentMonth;
		public bool canCollectReward;
		/// <summary>
		/// Starting value for secondsToNextCollection when Initialise runs.
		/// </summary>
		public long secondsToNextDailyBonus;
		/// <summary>One entry per day of the current month: whether that day's reward is claimed.</summary>
		public List<bool> dailyRewards = new List<bool>();
		/// <summary>Reward container ids granted so far this month, in day order.</summary>
		public List<string> claimedDailyRewards = new List<string>();
		/// <summary>Months whose last-day SR card has been claimed.</summary>
		public List<int> claimedSRCards = new List<int>();
	}

	protected partial class DailyLoginConfig : ConfigBase 
	{
		/// <summary>
		/// Reward containers are stored by id and turned back into objects by ConfigBase.Load in
		/// LoadConfig.
		/// </summary>
		public List<string> loginRewardIds;
		public List<OnDemandConfigResource.OnDemandConfigResourceConfig> cards;
		public string onboardingStepRequirement;
		public int dailyIntervalInSeconds;
		public int numDaysPerMonth;
		public List<int> gemRewardDays;
		public List<string> gemRewardIds;
		public List<int> wildcardRewardDays;
		public List<string> wildcardRewardIds;
		public bool dailyLoginActive;
	}

	[SerializeField] private ConfigId configId;

	/// <summary>Rewards the server picks from for ordinary days.</summary>
	public List<RewardContainer> loginRewards = new List<RewardContainer>();

	/// <summary>The SR cards offered on the last day of a month.</summary>
	public List<OnDemandCard> cards = new List<OnDemandCard>();

	/// <summary>The calendar only shows once the player has completed this step.</summary>
	public Onboarding.OnboardingStep onboardingStepRequirement;

	/// <summary>
	/// 86400 seconds is one day.
	/// </summary>
	public int dailyIntervalInSeconds = 86400;
	/// <summary>
	/// With 30, indices 0 to 28 are ordinary reward days and index 29 is the SR card day.
	/// </summary>
	public int numDaysPerMonth = 30;

	/// <summary>1-based days that give gems, each paired with the entry of gemRewards at the same index.</summary>
	public List<int> gemRewardDays = new List<int>();
	public List<RewardContainer> gemRewards = new List<RewardContainer>();

	/// <summary>1-based days that give a wildcard, paired by index with wildcardRewards.</summary>
	public List<int> wildcardRewardDays = new List<int>();
	public List<RewardContainer> wildcardRewards = new List<RewardContainer>();

	public bool dailyLoginActive = true;

	/// <summary>Owner key of the "reward ready" local notification.</summary>
	public string notificationOwner { get; private set; }

	/// <summary>
	/// Initialise replaces this. Until then the empty lists make CurrentDayAlreadyClaimed and
	/// CurrentSRCardAlreadyClaimed return false.
	/// </summary>
	private DailyLoginPersistence playerInfo = new DailyLoginPersistence();
	/// <summary>
	/// Local countdown lowered by RealtimeManager ticks and reset from each claim response.
	/// </summary>
	private long secondsToNextCollection;
	
	/// <summary>
	/// Creates a new config on every call. The day lists are assigned, not copied, so the config
	/// and this component share the same List instances.
	/// </summary>
	public void GetConfig( ref ConfigBase o )
    {
		o = new DailyLoginConfig();
		
		DailyLoginConfig config = o as DailyLoginConfig;

		config.loginRewardIds = ConfigBase.Save( loginRewards );

		// Each card writes its own config entry, which LoadConfig hands to
		// OnDemandCard.Initialise.
		config.cards = new List< OnDemandConfigResource.OnDemandConfigResourceConfig >();
        foreach (var c in cards )
        {
			config.cards.Add( c.GetConfig() );
		}

		config.onboardingStepRequirement = ConfigBase.Save( onboardingStepRequirement );

		config.dailyIntervalInSeconds = dailyIntervalInSeconds;
		config.numDaysPerMonth = numDaysPerMonth;

		config.gemRewardDays = gemRewardDays;
		config.gemRewardIds = ConfigBase.Save( gemRewards );

		config.wildcardRewardDays = wildcardRewardDays;
		config.wildcardRewardIds= ConfigBase.Save( wildcardRewards );

		config.dailyLoginActive = dailyLoginActive;
    }

    /// <summary>
    /// Reverses GetConfig. gemRewardDays must stay aligned by index with gemRewardIds, and
    /// wildcardRewardDays with wildcardRewardIds, because GetReward pairs them by position.
    /// </summary>
    public void LoadConfig( object o )
    {
		DailyLoginConfig config = o as DailyLoginConfig;

		loginRewards = ConfigBase.Load< RewardContainer >( config.loginRewardIds );

		// The card list is cleared first, so loading twice does not duplicate cards.
		cards.Clear();
		foreach ( OnDemandConfigResource.OnDemandConfigResourceConfig c in config.cards )
		{
			OnDemandCard card = new OnDemandCard();
			card.Initialise( c );
			cards.Add( card ); 
		}

		onboardingStepRequirement = ConfigBase.Load< Onboarding.OnboardingStep > ( config.onboardingStepRequirement );

		dailyIntervalInSeconds = config.dailyIntervalInSeconds;
		numDaysPerMonth = config.numDaysPerMonth;

		gemRewardDays = config.gemRewardDays;
		gemRewards = ConfigBase.Load< RewardContainer >( config.gemRewardIds );

		wildcardRewardDays = config.wildcardRewardDays;
		wildcardRewards = ConfigBase.Load< RewardContainer >( config.wildcardRewardIds );

		dailyLoginActive = config.dailyLoginActive;
    }

	public void ApplyConfigPatches()
	{
		// Patches apply only when a ConfigPatchManager exists; otherwise the serialized values
		// stay.
		if( ConfigPatchManager.Instance != null )
		{
			ConfigPatchManager.Instance.ApplyConfigPatches< DailyLoginConfig >( this, false );
		}
	}

	public DailyLogin()
	{
		notificationOwner = "daily_bonus_ready";
	}

    public string Id
    {
        get { return configId != null ? configId.Value : null; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new component
    /// gets a fresh config id.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }

    protected override void Awake()
    {
        base.Awake();

        // Runs after the base Awake, so the patches overwrite the serialized config.
        ApplyConfigPatches();
    }
	
	/// <summary>
	/// Clears any pending notification under the owner key, then schedules one only when the reward
	/// cannot be collected yet, timed secondsToNextDailyBonus from now. The RealtimeManager is
	/// added only when it is missing, so the countdown callback is registered on the first call
	/// alone.
	/// </summary>
	public void Initialise(DailyLoginPersistence dailyLoginInfo)
	{
		playerInfo = dailyLoginInfo;
		secondsToNextCollection = playerInfo.secondsToNextDailyBonus;

		NotificationManager.Instance.RemoveLocalNotification(notificationOwner);
		if (!playerInfo.canCollectReward)
		{
			NotificationManager.Instance.AddLocalNotification(notificationOwner, "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(secondsToNextCollection));
		}

		RealtimeManager rt = gameObject.GetComponent<RealtimeManager>();
		if (rt == null)
		{
			rt = gameObject.AddComponent<RealtimeManager>();
			rt.Add(new System.Action<int>(DecrementSecondsToNextCollection));
		}
	}

    public bool CanShowDailyLoginCalendar()
    {
        // All five conditions must hold, including the server's canCollectReward flag and the
        // player's onboarding progress.
        return FrontEnd.Instance != null
            && DailyLoginUI.Instance != null
            && dailyLoginActive
            && playerInfo.canCollectReward
            && Session.Instance.Player.HasCompletedOnboardingStep(onboardingStepRequirement);
    }
	
	public void ShowDailyLoginCalendarIfNeeded()
	{
		if( CanShowDailyLoginCalendar() )
		{
			DailyLoginUI.Instance.Activate();
		}
	}

	/// <summary>
	/// The calendar opens right away, before the start_daily_login response sets canCollectReward.
	/// </summary>
	public void ShowOnboardingLoginCalendar()
	{
		if (dailyLoginActive )
		{
			StartDailyLogin();
			ForceShowLoginCalendar();
		}
	}

	public void ForceShowLoginCalendar()
	{
		if( FrontEnd.Instance != null && DailyLoginUI.Instance != null && dailyLoginActive )
		{
			DailyLoginUI.Instance.Activate();
		}
	}
	
	public int GetCurrentDay()
	{
		return playerInfo.currentDay;
	}

	public int GetCurrentMonth()
	{
		return playerInfo.currentMonth;
	}
	
	public bool IsLastDay()
	{
		// Example: with numDaysPerMonth 30, day 29 is the last day.
		return GetCurrentDay() == (numDaysPerMonth - 1); 
	}
	
	/// <summary>
	/// On the last day the answer depends on whether this month's SR card was claimed, not on
	/// dailyRewards.
	/// </summary>
	public bool CurrentDayAlreadyClaimed()
	{
		if (playerInfo.dailyRewards.Count == 0)
		{
			return false;
		}
		
		if (IsLastDay())
		{
			return CurrentSRCardAlreadyClaimed();
		}
		
		var day = GetCurrentDay();
		// currentDay must be less than dailyRewards.Count.
		return playerInfo.dailyRewards[day];
	}
	
	public bool CurrentSRCardAlreadyClaimed()
	{
		if (playerInfo.claimedSRCards.Count == 0)
		{
			return false;
		}
		
		return playerInfo.claimedSRCards.Contains(playerInfo.currentMonth);
	}
	
	/// <summary>
	/// A day below claimedDailyRewards.Count was already granted, so its stored container id is
	/// looked up. A later day shows only a fixed gem or wildcard reward, and any other later day
	/// returns null because the server picks it. Example: day 4 checks for 5 in gemRewardDays; if 5
	/// is at index 2, it returns gemRewards[2], or null when gemRewards has only two entries.
	/// </summary>
	public RewardContainer GetReward(int day)
	{
		if (day < 0)
		{
			return null;
		}

		if (day >= playerInfo.claimedDailyRewards.Count)
		{
			// When a day is in both tables, the gem reward is returned.
			if (IsGemsDay(day))
			{
				var index = gemRewardDays.FindIndex(x => x == (day + 1));
				return (index >= gemRewards.Count) ? null : gemRewards[index];
			}
			else if(IsWildcardDay(day))
			{
				var index = wildcardRewardDays.FindIndex(x => x == (day + 1));
				return (index >= wildcardRewards.Count) ? null : wildcardRewards[index];
			}

			return null;
		}

		var reward_id = playerInfo.claimedDailyRewards[day];
		var gems_reward_candidates = new List<RewardContainer>();
		gems_reward_candidates.AddRange(loginRewards);
		gems_reward_candidates.AddRange(gemRewards);
		gems_reward_candidates.AddRange(wildcardRewards);
		// Searches every pool, and the first container with a matching id wins.
		return gems_reward_candidates.Find(x => (x.Id == reward_id));
	}
	
	public bool IsGemsDay(int day)
	{
		return gemRewardDays.Contains(day + 1);
	}
	
	public bool IsWildcardDay(int day)
	{
		return wildcardRewardDays.Contains(day + 1);
	}

	public int GetNumDailyRewards()
	{
		// Leaves out the final SR card day.
		return numDaysPerMonth - 1;
	}
	
	public int GetNumTotalRewards()
	{
		return numDaysPerMonth;
	}
	
	public bool ShouldShowCalendarButton()
	{
		// The button shows only after today's reward or SR card has been claimed.
		return dailyLoginActive
		    && CurrentDayAlreadyClaimed();
	}
	
	/// <summary>
	/// The connecting overlay pushed here is popped in the response callback. The response must be
	/// an array whose first element has a "resp" object with added_cards, reward_container_id and
	/// seconds_to_next_daily_bonus.
	/// </summary>
	public void ClaimTodaysReward()
	{
		ConnectingUI.Instance.Push();
		
		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "claim_daily_reward";
		
		CommandManager.Packet packet  = new CommandManager.Packet();
		packet.commands.Add(cmd);
		packet.validate = (response) =>
		{
			ConnectingUI.Instance.Pop();
			
			Debug.Log("Server  response: " + response);
			JArray array = response as JArray;
			JObject resp = array[0]["resp"] as JObject;
			JArray added_cards_array = resp["added_cards"] as JArray;
			var added_cards = new List<Card.CardPersistence>();
			foreach (var o in added_cards_array)
			{
				// The round trip through JSON text turns each JToken into a CardPersistence.
				added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(o)));
			}

			var is_gems_reward = (bool)resp["is_gems_reward"];
			var is_wildcard_reward = (bool)resp["is_wildcard_reward"];

			var reward_container_id = (string) resp["reward_container_id"];
			RewardContainer reward = null;
			var rewards_candidates = new List<RewardContainer>();
			rewards_candidates.AddRange(loginRewards);
			rewards_candidates.AddRange(gemRewards);
			rewards_candidates.AddRange(wildcardRewards);
			reward = rewards_candidates.Find(x => (x.Id == reward_container_id));


			var day = GetCurrentDay();
			// Local state is updated even when the container id matches no local reward.
			playerInfo.dailyRewards[day] = true;
			playerInfo.claimedDailyRewards.Add(reward_container_id);

			// After an ordinary claim, collecting stays possible only on the last day while that
			// month's SR card is unclaimed.
			playerInfo.canCollectReward = IsLastDay() && !CurrentSRCardAlreadyClaimed();

			if (reward)
			{
				// An on-demand card that is not loaded yet is loaded in a coroutine before it is
				// granted and shown.
				if (reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded)
				{
					StartCoroutine(ShowCardRewardPopUp(reward, added_cards));
				}
				else
				{
					reward.GiveReward(DailyLoginUI.Instance.rewardCategory, false, added_cards);
					Analytics.OnDailyLoginReward(DailyLoginUI.Instance.rewardCategory);

					DailyLoginUI.Instance.ShowRewardPopUp();
				}
			}
            // Resets the local countdown from the server and schedules the notification again.
            secondsToNextCollection = (long)resp["seconds_to_next_daily_bonus"];
			NotificationManager.Instance.AddLocalNotification(notificationOwner, "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(secondsToNextCollection));
			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}
	
	private IEnumerator ShowCardRewardPopUp(RewardContainer reward, List<Card.CardPersistence> added_cards)
	{
		ConnectingUI.Instance.Push();
		// The overlay stays up while the card asset loads.
		yield return reward.onDemandCard.Load(this);
		ConnectingUI.Instance.Pop ();
		
		reward.GiveReward(DailyLoginUI.Instance.rewardCategory, false, added_cards);
		DailyLoginUI.Instance.ShowRewardPopUp();
	}
	
	/// <summary>
	/// Marks the current month's SR card as claimed and stops collection until the server reports
	/// otherwise.
	/// </summary>
	public void ClaimSRCard()
	{
		ConnectingUI.Instance.Push();
		
		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "claim_srcard";
		
		CommandManager.Packet packet  = new CommandManager.Packet();
		packet.commands.Add(cmd);
		packet.validate = (response) =>
		{
			ConnectingUI.Instance.Pop();
			
			Debug.Log("Server  response: " + response);
			JArray array = response as JArray;
			JObject resp = array[0]["resp"] as JObject;
			JArray added_cards_array = resp["added_cards"] as JArray;
			var added_cards = new List<Card.CardPersistence>();
			foreach (var o in added_cards_array)
			{
				added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(o)));
			}

			var card_id = (string) resp["card_id"];
			playerInfo.claimedSRCards.Add(playerInfo.currentMonth);
			playerInfo.canCollectReward = false;

			// The server's card id must match a configured card. If none matches, nothing is
			// granted or shown locally, but the claim state and countdown are still updated.
			var card = cards.Find(x => x.Id == card_id);
			if (card != null)
			{
				var card_component = card.GetReference().GetComponent<Card>();
				RewardContainer.GiveRewardCard(card_component, DailyLoginUI.Instance.rewardCategory, 1, added_cards);

				DailyLoginUI.Instance.ShowSRCardRewardPopUp(card.GetReference());
				Analytics.OnDailyLoginReward(DailyLoginUI.Instance.rewardCategory);
			}
			else
			{
				Debug.Log("Daily Login - Error! The rewarded card on server is not present on client");
			}
            secondsToNextCollection = (long)resp["seconds_to_next_daily_bonus"];
			NotificationManager.Instance.AddLocalNotification(notificationOwner, "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(secondsToNextCollection));
			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}
	
	/// <summary>
	/// Sent without the connecting overlay. Its response only sets canCollectReward.
	/// </summary>
	void StartDailyLogin()
	{	
		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "start_daily_login";
		
		CommandManager.Packet packet  = new CommandManager.Packet();
		packet.commands.Add(cmd);
		packet.validate = (response) =>
		{
			Debug.Log("Server  response: " + response);
			JArray array = response as JArray;
			JObject resp = array[0]["resp"] as JObject;
			
			var can_collect = (bool) resp["can_collect"];
			playerInfo.canCollectReward = can_collect;
			
			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}
	
	/// <summary>
	/// Called by the RealtimeManager with the elapsed seconds. Once the countdown reaches zero the
	/// pending notification is removed, but canCollectReward is left unchanged.
	/// </summary>
	private void DecrementSecondsToNextCollection(int seconds)
	{
		secondsToNextCollection -= seconds; 
		if (secondsToNextCollection <= 0)
		{
			NotificationManager.Instance.RemoveLocalNotification(notificationOwner);
		}
	}
}

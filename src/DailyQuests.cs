using System;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The day's set of daily quests: easy and hard quests named by the server, the time left until
/// the next set, and the rewards each kind of daily quest gives. The quests themselves are active
/// quests of QuestManager; the set is fetched from v1/player/dailyquests once the player is logged
/// in and again when it expires.
/// </summary>
public class DailyQuests : Singleton<DailyQuests>
{
	/// <summary>The rewards for collecting one kind of daily quest.</summary>
	[Serializable]
	public class SubcategoryRewards
	{
		public Quest.ESubcategory subcategory;
		public List<RewardContainer> rewards = new List<RewardContainer>();
	}

	public List<SubcategoryRewards> rewardsBySubcategory = new List<SubcategoryRewards>();

	/// <summary>Daily quests are offered from this fame level on.</summary>
	public int fameLevelRequired;

	/// <summary>Ids of today's quests.</summary>
	public List<string> todayEasyQuests = new List<string>();
	public List<string> todayHardQuests = new List<string>();

	/// <summary>Time left on today's set.</summary>
	public long secondsToNextDailyQuests;

	private bool active;
	private bool pulled;
	private bool pulling;
	/// <summary>The current set has been shown (automatically or by the player).</summary>
	private bool setShown;
	private readonly Dictionary<string, Quest> collectedQuests = new Dictionary<string, Quest>();

	private void Start()
	{
		RealtimeManager realtime = gameObject.AddComponent<RealtimeManager>();
		realtime.Add(OnSecondsElapsed);
	}

	private void Update()
	{
		if (!pulled && !pulling && IsLoggedIn())
		{
			Pull();
		}
	}

	private static bool IsLoggedIn()
	{
		return Singleton<Session>.Instance != null
			&& Singleton<Session>.Instance.GetComponent<StateMachine>() != null
			&& Singleton<Session>.Instance.GetComponent<StateMachine>().CurrentState == Session.STATE_LOGGED_IN;
	}

	private void OnSecondsElapsed(int seconds)
	{
		if (!pulled)
		{
			return;
		}

		secondsToNextDailyQuests -= seconds;
		if (secondsToNextDailyQuests <= 0 && !pulling)
		{
			secondsToNextDailyQuests = 0;
			// The set has run out: the next one is fetched.
			pulled = false;
		}
	}

	/// <summary>
	/// Fetches today's set: { active, easyQuests: [ids], hardQuests: [ids], collectedQuests: [ids],
	/// secondsToNextDailyQuests }.
	/// </summary>
	public void Pull()
	{
		pulling = true;
		string uri = string.Format("v1/player/dailyquests?player={0}&sessionKey={1}",
			Session.Instance.PlayerId,
			Session.Instance.SessionKey);

		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (HTTPRequest req, HTTPResponse response) =>
		{
			pulling = false;
			if (response == null || !response.IsSuccess)
			{
				return;
			}

			Debug.Log("Pull daily quests results:");
			Debug.Log(response.DataAsText);

			JObject data = JObject.Parse(response.DataAsText);
			List<string> easy = data["easyQuests"] != null ? data["easyQuests"].ToObject<List<string>>() : new List<string>();
			List<string> hard = data["hardQuests"] != null ? data["hardQuests"].ToObject<List<string>>() : new List<string>();
			List<string> collected = data["collectedQuests"] != null ? data["collectedQuests"].ToObject<List<string>>() : new List<string>();

			bool new_set = !easy.SequenceEqual(todayEasyQuests) || !hard.SequenceEqual(todayHardQuests);

			active = data["active"] == null || (bool)data["active"];
			secondsToNextDailyQuests = data["secondsToNextDailyQuests"] != null ? (long)data["secondsToNextDailyQuests"] : 0;
			todayEasyQuests = easy;
			todayHardQuests = hard;
			pulled = true;

			// A quest of today's set counts as collected only if the server says so, even when
			// the same quest was collected on an earlier day.
			List<string> completed = Singleton<QuestManager>.Instance.CompletedQuests;
			foreach (string id in easy.Concat(hard))
			{
				if (collected.Contains(id))
				{
					if (!completed.Contains(id))
					{
						completed.Add(id);
					}
				}
				else
				{
					completed.Remove(id);
				}
			}

			if (new_set)
			{
				setShown = false;
				foreach (Quest q in collectedQuests.Values)
				{
					if (q)
					{
						Destroy(q.gameObject);
					}
				}
				collectedQuests.Clear();

				if (Singleton<DailyQuestsUI>.Instance != null)
				{
					Singleton<DailyQuestsUI>.Instance.NewRewardsSet();
				}
			}

			Singleton<QuestManager>.Instance.Refresh();
		});
		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	private IEnumerable<string> TodaysQuests
	{
		get { return todayEasyQuests.Concat(todayHardQuests); }
	}

	private IEnumerable<Quest> TodaysActiveQuests
	{
		get
		{
			List<string> today = TodaysQuests.ToList();
			return Singleton<QuestManager>.Instance.ActiveQuests.Where(q => today.Contains(q.Id));
		}
	}

	/// <summary>Daily quests are on, today's set has arrived and the player is far enough.</summary>
	public bool IsActive()
	{
		return active && pulled && GetTotalNumberOfQuests() > 0
			&& Singleton<Session>.Instance.Player.FameLevel >= fameLevelRequired;
	}

	public int GetTotalNumberOfQuests()
	{
		return todayEasyQuests.Count + todayHardQuests.Count;
	}

	/// <summary>How many of today's quests have been collected.</summary>
	public int GetNumCompletedQuests()
	{
		return TodaysQuests.Count(id => Singleton<QuestManager>.Instance.CompletedQuests.Contains(id));
	}

	public bool AllQuestsCompleted()
	{
		return GetTotalNumberOfQuests() > 0 && GetNumCompletedQuests() >= GetTotalNumberOfQuests();
	}

	/// <summary>Some of today's quests have not been looked at yet.</summary>
	public bool ThereAreNewQuests()
	{
		return TodaysActiveQuests.Any(q => !q.Seen);
	}

	/// <summary>Some of today's quests are complete and waiting to be collected.</summary>
	public bool ThereAreRewardsToCollect()
	{
		return TodaysActiveQuests.Any(q => q.Complete);
	}

	/// <summary>A new set is shown once, when the map opens.</summary>
	public bool ShouldShowDailyQuests()
	{
		return IsActive() && !setShown && ThereAreNewQuests();
	}

	public void ShowUI()
	{
		setShown = true;
		if (Singleton<DailyQuestsUI>.Instance != null)
		{
			Singleton<DailyQuestsUI>.Instance.Activate();
		}
	}

	/// <summary>The rewards for collecting a daily quest of the kind (empty when none are set).</summary>
	public List<RewardContainer> GetRewards(Quest.ESubcategory subcategory)
	{
		SubcategoryRewards entry = rewardsBySubcategory.Find(x => x.subcategory == subcategory);
		return entry != null ? new List<RewardContainer>(entry.rewards) : new List<RewardContainer>();
	}

	/// <summary>
	/// A quest of today's set for display: the active quest, or for a collected one a copy shown
	/// as done (its objectives are set full by Quest.Setup). Null for an unknown id.
	/// </summary>
	public Quest GetQuest(string quest_id)
	{
		Quest active_quest = Singleton<QuestManager>.Instance.ActiveQuests.Find(q => q.Id == quest_id);
		if (active_quest != null)
		{
			return active_quest;
		}

		Quest copy;
		if (collectedQuests.TryGetValue(quest_id, out copy) && copy != null)
		{
			return copy;
		}

		Quest config = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(quest_id);
		if (config == null)
		{
			return null;
		}

		copy = Instantiate(config);
		copy.name = config.name;
		copy.transform.SetParent(transform, false);
		// A collected quest makes no more progress: the copy stays inactive, so its objectives
		// never start (no brag registration, no polling).
		copy.gameObject.SetActive(false);
		collectedQuests[quest_id] = copy;
		return copy;
	}
}

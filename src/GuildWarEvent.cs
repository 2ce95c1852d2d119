/*
 * Holds one guild war event's settings and maps guilds' leaderboard ranks to reward tiers.
 * GetConfig and LoadConfig copy the settings to and from a GuildWarEventConfig, with the brag
 * stored by id, while Awake applies config patches and starts with an empty RewardTiers list.
 * InstantiateRewards must run before the tier queries, which otherwise see no tiers. A tier covers
 * either a fixed rank range or a share of the guilds signed up in GuildWarController, whose count
 * can change the ranges between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GuildWarEvent : TimedResource, IConfigResource
{
	/// <summary>
	/// Serialisable copy of the settings; bragCard and the reward tiers are not part of it.
	/// </summary>
	protected class GuildWarEventConfig : TimedResourceConfig
	{
		public string id;
		public string eventName;
		public int minPlayersGuild;
		public GuildWarController.Intensity intensity;
		public long warDurationSeconds;
		public long cooldownSeconds;
		public long cooldownAfterEndSeconds;
		public Card.ECardElement eventElement;
		public int elementBuff;
		public int bragCardBonusPointsPercentage;
		public string eventBragId;
		public int pointsForBragCompletion;
		public int maximumPurchasableBattleKeys;
		public int maximumBragBattleKeysAwardable;
		public int battleKeyRefillCount;
	}

	// Localisation key of the event's name
	public string eventName = string.Empty;
	// Fewest members a guild needs to take part (production only)
	public int minPlayersGuild;
	public GuildWarController.Intensity intensity;
	// Length of one war, and the pauses between wars and after the last one
	public long warDurationSeconds;
	public long cooldownSeconds;
	public long cooldownAfterEndSeconds;
	// The battleground's element, whose heroes get elementBuff
	public Card.ECardElement eventElement;
	public int elementBuff;
	// The event's brag card earns this many percent extra points
	public Card bragCard;
	public int bragCardBonusPointsPercentage;
	public BragBase eventBrag;
	public int pointsForBragCompletion;
	public int maximumPurchasableBattleKeys;
	public int maximumBragBattleKeysAwardable;
	public int battleKeyRefillCount;
	// Reward tier prefabs, best first; InstantiateRewards clones them into RewardTiers
	public List<GuildWarEventRewardsTier> rewardTiers = new List<GuildWarEventRewardsTier>();

	public List<GuildWarEventRewardsTier> RewardTiers { get; private set; }

	/// <summary>
	/// Taken from the start and end dates inherited from TimedResource, so it spans all wars and
	/// cooldowns.
	/// </summary>
	public double EventDurationSeconds => (endDate - startDate).TotalSeconds;

	public GuildWarEvent()
	{
	}

	public int GetMinPlayersGuild()
	{
		// Outside production, or with no Session at all, the answer differs: a missing Session
		// falls through to the configured value.
		if ((UnityEngine.Object)Singleton<Session>.Instance != (UnityEngine.Object)null && Singleton<Session>.Instance.GetServerType() != Session.ServerType.Production)
		{
			return 1;
		}
		return minPlayersGuild;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			// A null argument gets a new config of this subclass so the cast after the base call
			// succeeds.
			o = new GuildWarEventConfig();
		}
		base.GetConfig(ref o);
		GuildWarEventConfig guildWarEventConfig = o as GuildWarEventConfig;
		guildWarEventConfig.id = Id;
		guildWarEventConfig.eventName = eventName;
		guildWarEventConfig.minPlayersGuild = minPlayersGuild;
		guildWarEventConfig.intensity = intensity;
		guildWarEventConfig.warDurationSeconds = warDurationSeconds;
		guildWarEventConfig.cooldownSeconds = cooldownSeconds;
		guildWarEventConfig.cooldownAfterEndSeconds = cooldownAfterEndSeconds;
		guildWarEventConfig.eventElement = eventElement;
		guildWarEventConfig.elementBuff = elementBuff;
		guildWarEventConfig.bragCardBonusPointsPercentage = bragCardBonusPointsPercentage;
		// The brag is stored as its saved id and turned back into an object by ConfigBase.Load in
		// LoadConfig.
		guildWarEventConfig.eventBragId = ConfigBase.Save((IConfigResource)eventBrag);
		guildWarEventConfig.pointsForBragCompletion = pointsForBragCompletion;
		guildWarEventConfig.maximumPurchasableBattleKeys = maximumPurchasableBattleKeys;
		guildWarEventConfig.maximumBragBattleKeysAwardable = maximumBragBattleKeysAwardable;
		guildWarEventConfig.battleKeyRefillCount = battleKeyRefillCount;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		GuildWarEventConfig guildWarEventConfig = o as GuildWarEventConfig;
		eventName = guildWarEventConfig.eventName;
		minPlayersGuild = guildWarEventConfig.minPlayersGuild;
		intensity = guildWarEventConfig.intensity;
		warDurationSeconds = guildWarEventConfig.warDurationSeconds;
		cooldownSeconds = guildWarEventConfig.cooldownSeconds;
		cooldownAfterEndSeconds = guildWarEventConfig.cooldownAfterEndSeconds;
		eventElement = guildWarEventConfig.eventElement;
		elementBuff = guildWarEventConfig.elementBuff;
		bragCardBonusPointsPercentage = guildWarEventConfig.bragCardBonusPointsPercentage;
		eventBrag = ConfigBase.Load<BragBase>(guildWarEventConfig.eventBragId);
		pointsForBragCompletion = guildWarEventConfig.pointsForBragCompletion;
		maximumPurchasableBattleKeys = guildWarEventConfig.maximumPurchasableBattleKeys;
		maximumBragBattleKeysAwardable = guildWarEventConfig.maximumBragBattleKeysAwardable;
		battleKeyRefillCount = guildWarEventConfig.battleKeyRefillCount;
	}

	protected override void Awake()
	{
		// Patches run before RewardTiers is set, so the list is empty after Awake until
		// InstantiateRewards fills it.
		ApplyConfigPatches();
		RewardTiers = new List<GuildWarEventRewardsTier>();
	}

	public override void ApplyConfigPatches()
	{
		if ((UnityEngine.Object)Singleton<ConfigPatchManager>.Instance != (UnityEngine.Object)null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GuildWarEventConfig>(this, false);
		}
	}

	public void InstantiateRewards()
	{
		RewardTiers = new List<GuildWarEventRewardsTier>();
		foreach (GuildWarEventRewardsTier item in rewardTiers)
		{
			// Each prefab is cloned and parented to this object, keeping rewardTiers' order so
			// index 0 stays the best tier; calling again replaces the list but leaves earlier
			// clones as children.
			GameObject gameObject = UnityEngine.Object.Instantiate(item.gameObject) as GameObject;
			gameObject.transform.SetParent(base.transform, false);
			RewardTiers.Add(gameObject.GetComponent<GuildWarEventRewardsTier>());
		}
	}

	public RewardContainer GetBestReward()
	{
		// Before InstantiateRewards, or with no tiers configured, there is no reward to return.
		if (RewardTiers.Count == 0)
		{
			return null;
		}
		return RewardTiers[0].GetBestReward();
	}

	public GuildWarEventRewardsTier GetRelevantRewardsTier(int tier)
	{
		if (RewardTiers.Count == 0 || tier < 0 || tier >= RewardTiers.Count)
		{
			return null;
		}
		return RewardTiers[tier];
	}

	public int GetNumberOfRanksForTier(int tier)
	{
		if (tier >= RewardTiers.Count || tier < 0)
		{
			return 0;
		}
		GuildWarEventRewardsTier guildWarEventRewardsTier = RewardTiers[tier];
		// A percentage tier ends at that share of signed-up guilds, rounded half away from zero,
		// and starts right after the previous tier; e.g. 40 guilds, tiers at 10% and 25%: tier 1
		// has 10 - 4 = 6 ranks.
		if (guildWarEventRewardsTier.IsPercentage())
		{
			int numSignedUpGuilds = Singleton<GuildWarController>.Instance.NumSignedUpGuilds;
			int rankBefore = GetRankForTier(tier);
			if (rankBefore < 0)
			{
				return 0;
			}
			int tierEnd = (int)Math.Round(guildWarEventRewardsTier.maxPercentage * (float)numSignedUpGuilds / 100f, MidpointRounding.AwayFromZero);
			return tierEnd - rankBefore;
		}
		// Fixed tiers count both ends, so ranks 3 to 5 give 3.
		return guildWarEventRewardsTier.maxRank - guildWarEventRewardsTier.minRank + 1;
	}

	public int GetTierForRank(int rank)
	{
		// Rank comes in zero-based and is compared with one-based tier ranges.
		rank++;
		int rangeStart = 0;
		int rangeEnd = 0;
		for (int i = 0; i < RewardTiers.Count; i++)
		{
			GuildWarEventRewardsTier guildWarEventRewardsTier = RewardTiers[i];
			if (guildWarEventRewardsTier.isPercentage)
			{
				int tierEnd = (int)Math.Round(guildWarEventRewardsTier.maxPercentage * (float)Singleton<GuildWarController>.Instance.NumSignedUpGuilds / 100f, MidpointRounding.AwayFromZero);
				// A percentage tier that does not reach past the previous end keeps the previous
				// range; that range was already checked, so this tier never matches. After a fixed
				// tier, a percentage tier continues from its maxRank.
				if (tierEnd > rangeEnd)
				{
					rangeStart = rangeEnd + 1;
					rangeEnd = tierEnd;
				}
			}
			else
			{
				rangeStart = guildWarEventRewardsTier.minRank;
				rangeEnd = guildWarEventRewardsTier.maxRank;
			}
			if (rangeStart <= rank && rank <= rangeEnd)
			{
				return i;
			}
		}
		// Ranks below every tier fall into the last tier, and an empty list yields -1.
		return RewardTiers.Count - 1;
	}

	/// <summary>
	/// Returns the zero-based first rank of a tier, i.e. how many ranks lie above it, built with
	/// the same range walk as GetTierForRank; with 40 guilds and tiers at 10% and 25%, tier 1
	/// covers ranks 5 to 10 and gives 4.
	/// </summary>
	public int GetRankForTier(int tierIndex)
	{
		int rangeStart = 0;
		int rangeEnd = 0;
		for (int i = 0; i < RewardTiers.Count; i++)
		{
			GuildWarEventRewardsTier guildWarEventRewardsTier = RewardTiers[i];
			if (guildWarEventRewardsTier.isPercentage)
			{
				int tierEnd = (int)Math.Round(guildWarEventRewardsTier.maxPercentage * (float)Singleton<GuildWarController>.Instance.NumSignedUpGuilds / 100f, MidpointRounding.AwayFromZero);
				if (tierEnd > rangeEnd)
				{
					rangeStart = rangeEnd + 1;
					rangeEnd = tierEnd;
				}
				else if (tierIndex == i)
				{
					// A percentage tier that adds no ranks is reported as -1, which
					// GetNumberOfRanksForTier turns into 0.
					return -1;
				}
			}
			else
			{
				rangeStart = guildWarEventRewardsTier.minRank;
				rangeEnd = guildWarEventRewardsTier.maxRank;
			}
			if (tierIndex == i)
			{
				return rangeStart - 1;
			}
		}
		// Reached only when tierIndex is negative or not below the tier count.
		return -1;
	}

	public int GetNumberOfTiers()
	{
		return RewardTiers.Count;
	}
}

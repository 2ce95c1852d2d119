/*
 * Holds data and config-resource components for boss lair seasonal add-ons, card weakness bonuses
 * and bounties. SpecialWeakness keeps a card reference and its id in step: OnBeforeSerialize
 * writes the id, and OnAfterDeserialize resolves the card from ConfigResourceManager, starting an
 * on-demand load coroutine when it is not cached. Bounty and BountyLoot copy their public fields
 * into a nested ConfigBase subclass in GetConfig and back in LoadConfig. Along the way, references
 * to other resources become ids through ConfigBase.Save and ConfigBase.Load. Both components apply
 * config patches in Awake when a ConfigPatchManager instance exists.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[Serializable]
public class BossLairSeasonalEventData
{
	public GameObject mapAddOn; // prefab GO in resources to be put in the boss lair map IF a special event is happening
	public GameObject bossLairUIAddOn; // prefab GO in resources to be put in the boss lair map UI IF a special event is happening
	public Vector3 mapAddOnPosition;
	public Vector3 mapAddOnRotation;
}
/// <summary>
/// This class simply scales anything in a similar way to Element Modifier.
/// </summary>
public class ScaleModifier : MonoBehaviour
{
	public float scaleModifier; // to be set in inspector
}
[Serializable]
public class SpecialWeakness
{
	[HideInInspector]
	public string cardId;
	[JsonIgnore]
	public Card card;
	public float percentBoost;
	public int startEvoLevel;
	[NonSerialized]
	[JsonIgnore]
	public bool IsLoading;
	/// <summary>
	/// Stores the referenced card by its id.
	/// </summary>
	public void OnBeforeSerialize()
	{
		// A missing card is stored as an empty id, which OnAfterDeserialize treats as having no
		// card.
		cardId = card == null ? String.Empty : card.Id;
	}
	/// <summary>
	/// Restores the card reference from its id.
	/// </summary>
	public void OnAfterDeserialize()
	{
		// A null or empty id clears the card and skips both the cache lookup and on-demand
		// loading.
		if (String.IsNullOrEmpty(this.cardId))
		{
			this.card = null;
			return;
		}
		this.card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(this.cardId);
		// check for an uncached card and need to load it on demand.
		if (this.card == null)
		{
			// IsLoading stays true until LoadOnDemandCard finishes, and card is still null during
			// that time, so readers should check the flag first.
			IsLoading = true;
			// SpecialWeakness is not a MonoBehaviour, so the coroutine is hosted on the
			// BossLairManager singleton, which must exist at deserialization time.
			Singleton<BossLairManager>.Instance.StartCoroutine(LoadOnDemandCard());
		}
	}

	private IEnumerator LoadOnDemandCard()
	{
		OnDemandConfigResource onDemand = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(this.cardId);
		yield return onDemand.Load(Singleton<BossLairManager>.Instance);
		// The extra wait happens at most once and is not a loop, so the reference is read after
		// one more end of frame whether or not loading has finished.
		if (!onDemand.Finished)
		{
			yield return new WaitForEndOfFrame();
		}
        // convert gameobject to card
        GameObject cardObject = onDemand.GetReference(); 
        // A null reference leaves card null, but IsLoading is still cleared below, so a failed
        // load looks the same as a finished load with no card.
        if (cardObject != null)
        {
            this.card = cardObject.GetComponent<Card>();
        }
		IsLoading = false;
	}
}

#region Dawnbringer 006 - Bounties

public class Bounty : MonoBehaviour, IConfigResource
{
	public string Title;
	public string Subtitle;
	public List<Card.ECardElement> Elements;
	public int NumberOfHeroesRequired;
	public int Rarity;
	public RewardContainer GuaranteedReward;
	public Duration Duration;
	public Duration Cooldown;
	public BountyRewardPool BonusLootRewardPool;

	public string Id
	{
		// The Id is null until configId is assigned, which ResetId does when Unity calls Reset on
		// the component.
		get { return configId == null ? null : configId.Value; }
	}
	[SerializeField]
	private ConfigId configId;
	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}
	public class BountyConfig : ConfigBase
	{
		public string title;
		public string subtitle;
		public List<Card.ECardElement> elements;
		public int numberOfHeroesRequired;
		public int rarity;
		public string guaranteedRewardId;
		public long duration;
		public long cooldown;
		public string bonusLootRewardPoolId;
	}

	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BountyConfig();
		}
		// configBase must be a BountyConfig; any other type makes the cast give null and the field
		// writes fail.
		var config = (configBase as BountyConfig);
		config.title = Title;
		config.subtitle = Subtitle;
		// Assigning the list gives the config the same list instance, so later edits to either one
		// show in both.
		config.elements = Elements;
		config.numberOfHeroesRequired = NumberOfHeroesRequired;
		config.rarity = Rarity;
		config.guaranteedRewardId = ConfigBase.Save(GuaranteedReward);
		// Durations are stored as seconds in a long, and LoadConfig rebuilds each Timeframe from
		// those seconds with TimeSpan.FromSeconds.
		config.duration = Duration.TimeInSeconds;
		config.cooldown = Cooldown.TimeInSeconds;
		config.bonusLootRewardPoolId = ConfigBase.Save(BonusLootRewardPool);
	}

	public void LoadConfig(object configBase)
	{
		// As with GetConfig, the argument must be a BountyConfig or the reads below fail on a null
		// config.
		var config = (configBase as BountyConfig);
		this.Title = config.title;
		this.Subtitle = config.subtitle;
		this.Elements = config.elements;
		this.NumberOfHeroesRequired = config.numberOfHeroesRequired;
		this.Rarity = config.rarity;
		this.GuaranteedReward = ConfigBase.Load<RewardContainer>(config.guaranteedRewardId);
		// The Duration and Cooldown objects are kept and only their Timeframe is replaced, so both
		// must already be set.
		this.Duration.Timeframe = TimeSpan.FromSeconds(config.duration);
		this.Cooldown.Timeframe = TimeSpan.FromSeconds(config.cooldown);
        this.BonusLootRewardPool = ConfigBase.Load<BountyRewardPool>(config.bonusLootRewardPoolId);
	}

	void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		// Patches are applied on Awake, so patched values replace the serialized ones before other
		// code reads this bounty.
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BountyConfig>(this, false);
		}
	}

	/// <summary>
	/// Records a started bounty: which bounty, when it began, the archetype ids sent on it and the
	/// bonus loot percentage rolled for it.
	/// </summary>
	public class ActiveBountyData
	{
		public string bountyId;
		public long startTime;
		public List<string> archetypeIds;
		public int bonusLootPercentage;
	}

	/// <summary>
	/// Holds one archetype's cooldown as a start time plus a length, so it ends at
	/// cooldownStartTime + cooldownDuration.
	/// </summary>
	public class BountyArchetypeCooldown
	{
		public string archetypeId;
		public long cooldownStartTime;
		public long cooldownDuration;
	}

	public class BeginBountyData
	{
		public string bountyId;
		public List<string> archetypeIds;
	}
}

#endregion

#region Dawnbringer 006

public class BountyLoot : Singleton<BountyLoot>, IConfigResource
{
	[Serializable]
	public class BonusLootPercentageRange
	{
		public int minimumLevel;
		public int maximumLevel;
		public int bonusLootPercentage;
	}

	public float MaximumBonusLootPercentage;
	public int RefreshBountiesCost; // how much it costs to skip cooling down on bounties
	public List<BonusLootPercentageRange> BonusLootPercentageRanges;
	public List<BountyRewardPool> BonusLootRewardPools;
	public Onboarding.OnboardingStep BountyOnboardingStep;
	public Onboarding.OnboardingStep BountyCollectOnboardingStep;
	public Bounty OnboardingBounty;
	public float BonusLootVideoPercentage;
	public long BountyRefresh;
	public int MaximumNumberOfBounties;

	protected override bool Persistent 
	{ 
		get 
		{
			return true;
		}
	}

	public string Id
	{
		get { return configId == null ? null : configId.Value; }
	}
	[SerializeField]
	private ConfigId configId;
	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}
	public class BountyLootConfig : ConfigBase
	{
		public float maximumBonusLootPercentage;
		public int refreshBountiesCost;
		/// <summary>
		/// The lists start out empty, so a fresh config never holds null lists before GetConfig
		/// fills them.
		/// </summary>
		public List<BonusLootPercentageRange> bonusLootPercentageRanges = new List<BonusLootPercentageRange>();
		public List<string> bonusLootRewardPoolIds = new List<string>();
		public string bountyOnboardingStepId;
		public string bountyCollectOnboardingStepId;
		public string onboardingBountyId;
		public float bonusLootVideoPercentage;
		public long bountyRefresh;
		public int maximumNumberOfBounties;
	}

	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BountyLootConfig();
		}
		var config = (configBase as BountyLootConfig);
		config.maximumBonusLootPercentage = this.MaximumBonusLootPercentage;
		config.refreshBountiesCost = this.RefreshBountiesCost;
		// The ranges list is shared by reference, while the reward pools are turned into a list of
		// ids.
		config.bonusLootPercentageRanges = this.BonusLootPercentageRanges;
		// ConfigBase.Save maps each reward pool to its id, and LoadConfig maps the ids back with
		// ConfigBase.Load.
		config.bonusLootRewardPoolIds = ConfigBase.Save(this.BonusLootRewardPools);
		config.bountyOnboardingStepId = ConfigBase.Save(this.BountyOnboardingStep);
		config.bountyCollectOnboardingStepId = ConfigBase.Save(this.BountyCollectOnboardingStep);
		config.onboardingBountyId = ConfigBase.Save(this.OnboardingBounty);
		config.bonusLootVideoPercentage = this.BonusLootVideoPercentage;
		config.bountyRefresh = this.BountyRefresh;
		config.maximumNumberOfBounties = this.MaximumNumberOfBounties;
	}

	public void LoadConfig(object configBase)
	{
		// configBase must be a BountyLootConfig; any other type makes the cast give null and the
		// reads below fail.
		var config = (configBase as BountyLootConfig);
		this.MaximumBonusLootPercentage = config.maximumBonusLootPercentage;
		this.RefreshBountiesCost = config.refreshBountiesCost;
		this.BonusLootPercentageRanges = config.bonusLootPercentageRanges;
		this.BonusLootRewardPools = ConfigBase.Load<BountyRewardPool>(config.bonusLootRewardPoolIds);
		this.BountyOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.bountyOnboardingStepId);
		this.BountyCollectOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.bountyCollectOnboardingStepId);
		this.OnboardingBounty = ConfigBase.Load<Bounty>(config.onboardingBountyId);
		this.BonusLootVideoPercentage = config.bonusLootVideoPercentage;
		this.BountyRefresh = config.bountyRefresh;
		this.MaximumNumberOfBounties = config.maximumNumberOfBounties;
	}

	void Reset()
	{
		ResetId();
	}

	protected override void Awake()
	{
		// The Singleton base Awake runs before the config patches are applied to this instance.
		base.Awake();
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BountyLootConfig>(this, false);
		}
	}
}

#endregion

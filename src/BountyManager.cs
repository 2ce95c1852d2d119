/*
 * Keeps the client's view of the player's bounties: which are offered, which are running, which
 * heroes are busy or resting, and how long until new offers arrive. Pull fetches the full state
 * over HTTP and rebuilds these collections. CollectBounty, RefreshBounties and
 * OnIncentivisedVideoWatched send commands through CommandManager and act on the result in their
 * validate callbacks. A RealtimeManager added in Awake moves ServerTimeSeconds forward and counts
 * TimeUntilNewBounties down between pulls, so cooldown and remaining-time queries compare stored
 * server timestamps against this local clock. Bounty prefabs are instantiated as children of this
 * object and reused until the next Pull clears them.
 */
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BountyManager : Singleton<BountyManager>, IConfigResource
{
    /// <summary>
    /// Minimum fame level for IsUnlocked; saved and restored through BountyManagerConfig.
    /// </summary>
    public int FameLevelRequired;
    /// <summary>
    /// Archetype the player must own before IsUnlocked returns true; the config stores it as the
    /// string ConfigBase.Save produces.
    /// </summary>
    public Archetype BountyOnboardingArchetype;

    [SerializeField]
    ConfigId configId;

    /// <summary>
    /// Seconds until new offers arrive. Pull sets it and UpdateRemainingDuration lowers it on each
    /// tick, so between pulls it can drop below zero.
    /// </summary>
    public long TimeUntilNewBounties { get; private set; }
    public List<Bounty> AvailableBounties { get; private set; }
    public List<Bounty.ActiveBountyData> ActiveBounties { get; private set; }
    public List<Bounty.BountyArchetypeCooldown> BountyArchetypeCooldowns { get; private set; }
    public HashSet<string> BountyIdsWithBonusVideoWatched { get; private set; }
    /// <summary>
    /// Server clock in seconds as of the last Pull, advanced locally by IncrementServerTimeSeconds;
    /// every expiry and cooldown sum in this class is compared against it.
    /// </summary>
    public long ServerTimeSeconds { get; private set; }
    /// <summary>
    /// Set by Pull only when nothing is offered and at least one active bounty has reached its
    /// expiry time; ShouldShowAlert reads it.
    /// </summary>
    public bool HasAnyCompletedBounties { get; private set; }
    /// <summary>
    /// Archetype ids assigned to any active bounty, rebuilt by Pull from ActiveBounties.
    /// </summary>
    public HashSet<string> UnavailableArchetypes { get; private set; }

    /// <summary>
    /// A null list counts as empty, so this is false before Awake has created the lists.
    /// </summary>
    public bool HasAnyBountiesToShow
    {
        get
        {
            var hasAvailableBounties = AvailableBounties != null && AvailableBounties.Count > 0;
            var hasActiveBounties = ActiveBounties != null && ActiveBounties.Count > 0;
            return hasAvailableBounties || hasActiveBounties;
        }
    }

    /// <summary>
    /// Set on every realtime tick and cleared by Update once an open BountiesUI has redrawn its
    /// timers, so the redraw happens at most once per frame and only while the UI is open.
    /// </summary>
    bool NewBountiesTimerIsDirty;

    /// <summary>
    /// Null when no ConfigId has been assigned.
    /// </summary>
    public string Id => configId == null ? null : configId.Value;

    /// <summary>
    /// Unity calls Reset when the component is added in the editor, so each new instance gets a
    /// fresh id through this.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// A null configBase is replaced with a new BountyManagerConfig, which reaches the caller
    /// through the ref parameter.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BountyManagerConfig();
        }

        var config = configBase as BountyManagerConfig;
        config.fameLevelRequired = FameLevelRequired;
        config.bountyOnboardingArchetype = ConfigBase.Save(BountyOnboardingArchetype);
    }

    /// <summary>
    /// Inverse of GetConfig; the argument is expected to be a BountyManagerConfig.
    /// </summary>
    public void LoadConfig(object configBase)
    {
        var config = configBase as BountyManagerConfig;
        FameLevelRequired = config.fameLevelRequired;
        BountyOnboardingArchetype = ConfigBase.Load<Archetype>(config.bountyOnboardingArchetype);
    }

    void Reset()
    {
        ResetId();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BountyManagerConfig>(this);
        }
    }

    public class BountyManagerConfig : ConfigBase
    {
        public int fameLevelRequired;
        public string bountyOnboardingArchetype;
    }

    /// <summary>
    /// Both conditions must hold: fame level at least FameLevelRequired and the onboarding
    /// archetype owned.
    /// </summary>
    public bool IsUnlocked()
    {
        var hasReachedFameLevel = Session.Instance.Player.FameLevel >= FameLevelRequired;
        var hasCompletedTutorial = Session.Instance.Player.HasArchetype(Singleton<BountyManager>.Instance.BountyOnboardingArchetype);
        return hasReachedFameLevel && hasCompletedTutorial;
    }
    /// <summary>
    /// Patches are applied before the collections are created. The lists start empty rather than
    /// null, so Pull can Clear and Add into them.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        ApplyConfigPatches();

        ServerTimeSeconds = 0;
        TimeUntilNewBounties = 0;
        AvailableBounties = new List<Bounty>();
        ActiveBounties = new List<Bounty.ActiveBountyData>();
        BountyArchetypeCooldowns = new List<Bounty.BountyArchetypeCooldown>();
        UnavailableArchetypes = new HashSet<string>();
        BountyIdsWithBonusVideoWatched = new HashSet<string>();

        // Both callbacks take a count of elapsed seconds: one advances the server clock and the
        // other counts down to new bounties.
        var realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(UpdateRemainingDuration);
        realtimeManager.Add(IncrementServerTimeSeconds);
    }

    void IncrementServerTimeSeconds(int seconds)
    {
        ServerTimeSeconds += seconds;
    }

    /// <summary>
    /// Destroy runs at the end of the frame, so each bounty is unparented first; otherwise
    /// GetBounty, called later in the same response, would find the doomed objects through
    /// GetComponentsInChildren.
    /// </summary>
    void ClearBountyCache()
    {
        var bountyComponents = GetComponentsInChildren<Bounty>();
        foreach (var bountyComponent in bountyComponents)
        {
            bountyComponent.gameObject.transform.SetParent(null);
            GameObject.Destroy(bountyComponent.gameObject);
        }
    }

    /// <summary>
    /// Returns a cached child with this id if one exists. Otherwise it instantiates the prefab from
    /// ConfigResourceManager and parents it here so later calls reuse it. It returns null when no
    /// resource has that id.
    /// </summary>
    public Bounty GetBounty(string bountyId)
    {
        var bounty = gameObject.GetComponentsInChildren<Bounty>().FirstOrDefault(x => x.Id == bountyId);
        if (bounty == null)
        {
            var bountyPrefab = ConfigResourceManager.Instance.GetResource<Bounty>(bountyId);
            if (bountyPrefab)
            {
                bounty = Instantiate(bountyPrefab);
                if (bounty)
                {
                    bounty.gameObject.transform.SetParent(gameObject.transform);
                }
            }
        }

        return bounty;
    }

    /// <summary>
    /// Applies the dirty flag at most once per frame, and only while BountiesUI is open.
    /// </summary>
    public void Update()
    {
        if (NewBountiesTimerIsDirty && BountiesUI.Instance && BountiesUI.Instance.IsOpen)
        {
            BountiesUI.Instance.UpdateRemainingDuration();
            NewBountiesTimerIsDirty = false;
        }
    }

    /// <summary>
    /// The cooldown seconds become a TimeSpan for the localized text; 3725 seconds, for example,
    /// prints as 01:02:05.
    /// </summary>
    public string GetArchetypeCooldownString(Archetype archetype)
    {
        var timeSpan = new TimeSpan(0, 0, (int)GetArchetypeCooldown(archetype));
        return string.Format("DAILY_LOGIN_BOUNTIES_HERO_TIRED".Localise(), archetype.archetypeName.Localise(), timeSpan);
    }

    /// <summary>
    /// Looks only at active bounty assignments; cooldowns are ignored here.
    /// </summary>
    public bool IsArchetypeOnBounty(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0)
        {
            return UnavailableArchetypes.Any(x => x == archetype.Id);
        }
        return false;
    }

    /// <summary>
    /// An archetype is unavailable if it is on an active bounty or its cooldown has time left. With
    /// no cooldown entry, GetArchetypeCooldown returns 0, so the archetype counts as available.
    /// </summary>
    public bool IsArchetypeAvailable(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0 && UnavailableArchetypes.Contains(archetype.Id))
        {
            return false;
        }
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            return GetArchetypeCooldown(archetype) > 0 ? false : true;
        }
        return true;
    }

    /// <summary>
    /// Remaining seconds are start plus duration minus ServerTimeSeconds. With start 1000, duration
    /// 600 and server time 1300 this returns 300. Once the cooldown has passed the value is
    /// negative, which callers treat as "no cooldown" by comparing against zero.
    /// </summary>
    public long GetArchetypeCooldown(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            var cooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);
            if (cooldown != null)
            {
                var cooldownExpires = cooldown.cooldownStartTime + cooldown.cooldownDuration;
                var currentCoolDown = cooldownExpires - ServerTimeSeconds;
                return currentCoolDown;
            }
        }
        return 0;
    }

    /// <summary>
    /// Fraction of the cooldown still left, falling from 1 toward 0. With the same numbers, 300 /
    /// 600 gives 0.5. Once expired, or with no entry, it returns 0.
    /// </summary>
    public float GetArchetypeCooldownPercent(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            var cooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);
            if (cooldown != null)
            {
                var cooldownExpires = cooldown.cooldownStartTime + cooldown.cooldownDuration;
                var currentCoolDown = cooldownExpires - ServerTimeSeconds;
                if (currentCoolDown <= 0)
                {
                    return 0;
                }
                return (float)currentCoolDown / (float)cooldown.cooldownDuration;
            }
        }
        return 0f;
    }

    /// <summary>
    /// Works on a copy of the required elements. Each archetype, judged by its first element only,
    /// removes one matching element, so each required element is credited at most once. The result
    /// is the maximum bonus divided by the hero count, times the number of matches, truncated to
    /// int. With a maximum of 30, 3 heroes and 2 matches: 30 / 3 × 2 = 20.
    /// </summary>
    public int GetPercentageBoostForHeroElements(List<Card.ECardElement> elements, List<Archetype> archetypes, int numberOfHeroesRequired)
    {
        var remainingElements = new List<Card.ECardElement>(elements);
        var totalBonus = BountyLoot.Instance.MaximumBonusLootPercentage;
        var maxBonusForHeroElements = totalBonus / numberOfHeroesRequired;

        foreach (var archetype in archetypes)
        {
            var index = 0;
            var hasCounterElement = false;
            var counteredBy = Combatant.GetElementBeatenBy(archetype.elements[0]);
            for (; index < remainingElements.Count; index++)
            {
                if (remainingElements[index] == counteredBy)
                {
                    hasCounterElement = true;
                    break;
                }
            }

            if (hasCounterElement && index < remainingElements.Count)
            {
                // Removing the match stops a later hero with the same element from scoring this
                // slot again.
                remainingElements.RemoveAt(index);
            }
        }

        // Matched count is the number of elements removed from the copy.
        var totalElements = elements.Count - remainingElements.Count;
        var amountToIncreaseBonus = (int)(maxBonusForHeroElements * totalElements);
        return amountToIncreaseBonus;
    }

    /// <summary>
    /// Level is clamped to 1 through twice the fame cap; with a cap of 30, level 75 becomes 60. The
    /// first range whose inclusive bounds contain the level supplies the percentage. No match, or
    /// no BountyLoot instance, gives 0.
    /// </summary>
    public int GetPercentageBoostForHeroLevel(int level)
    {
        var fameLevelCap = Singleton<Session>.Instance.Player.fameLevelCap;
        level = Mathf.Clamp(level, 1, fameLevelCap * 2);
        if (BountyLoot.Instance)
        {
            foreach (var bonusLootPercentageRange in BountyLoot.Instance.BonusLootPercentageRanges)
            {
                if (level <= bonusLootPercentageRange.maximumLevel && level >= bonusLootPercentageRange.minimumLevel)
                {
                    return bonusLootPercentageRange.bonusLootPercentage;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// With a callback, a connecting overlay is pushed here and popped when the response arrives;
    /// without one the pull runs silently. The handler updates only the collections whose keys
    /// appear in the response, and the others keep their previous values.
    /// </summary>
    public void Pull(Action onPulled = null)
    {
        if (onPulled != null)
        {
            ConnectingUI.Instance.Push();
        }
        var uri = string.Format("v1/player/bounties?player={0}&sessionKey={1}",
            Session.Instance.PlayerId,
            Session.Instance.SessionKey);

        var httpRequest = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)),
            HTTPMethods.Get,
             delegate (HTTPRequest request, HTTPResponse response)
             {
                 if (onPulled != null)
                 {
                     ConnectingUI.Instance.Pop();
                 }

                 // Cached bounty objects are dropped first, so the GetBounty calls below
                 // instantiate fresh ones.
                 ClearBountyCache();

                 // Reset on every pull; it is recalculated only when activeBounties is present and
                 // nothing is offered.
                 HasAnyCompletedBounties = false;

                 Debug.Log("Pull Bounties results:");
                 Debug.Log(response.DataAsText);

                 var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
                 if (jsonObject.ContainsKey("serverTimeSeconds"))
                 {
                     // Json.NET stores JSON integers in an object dictionary as long, which is
                     // what this cast unboxes.
                     ServerTimeSeconds = (long)jsonObject["serverTimeSeconds"];
                 }

                 var totalAvailableBounties= 0;
                 if (jsonObject.ContainsKey("availableBounties"))
                 {
                     // Ids without a matching resource are skipped, so the list can end up shorter
                     // than the server's.
                     var availableBounties = JsonConvert.DeserializeObject<List<string>>(jsonObject["availableBounties"].ToString());
                     AvailableBounties.Clear();
                     foreach (var bountyId in availableBounties)
                     {
                         var bounty = GetBounty(bountyId);
                         if (bounty)
                         {
                             AvailableBounties.Add(bounty);
                         }
                     }
                     totalAvailableBounties = AvailableBounties.Count;
                 }

                 if (jsonObject.ContainsKey("activeBounties"))
                 {
                     ActiveBounties.Clear();
                     ActiveBounties = JsonConvert.DeserializeObject<List<Bounty.ActiveBountyData>>(jsonObject["activeBounties"].ToString());

                    // Latest expiry among the active bounties, in server seconds.
                    var timeToFinishLongestBounty = 0L;
                     // The "all bounties complete" notification is scheduled only when nothing is
                     // offered; otherwise it is cancelled.
                     if (totalAvailableBounties == 0)
                     {
                         foreach (var activeBountyData in ActiveBounties)
                         {
                             var bounty = GetBounty(activeBountyData.bountyId);
                             if (bounty)
                             {
                                // For example, start 5000 and duration 3600 expire at 8600; with
                                // server time 9000 that bounty counts as completed.
                                var bountyExpiryTime = activeBountyData.startTime + bounty.Duration.TimeInSeconds;
                                if (bountyExpiryTime > timeToFinishLongestBounty)
                                {
                                    timeToFinishLongestBounty = bountyExpiryTime;
                                }
                                 if (bountyExpiryTime <= ServerTimeSeconds)
                                 {
                                     HasAnyCompletedBounties = true;
                                 }
                             }
                         }

                         // Fires at local time now plus the remaining seconds; with a latest
                         // expiry of 8600 and server time 8000, that is 600 seconds from now.
                         if (timeToFinishLongestBounty > 0 && timeToFinishLongestBounty >= ServerTimeSeconds)
                         {
                             var timeUntilFinished = timeToFinishLongestBounty - ServerTimeSeconds;
                             NotificationManager.Instance.AddLocalNotification("all_bounties_complete", 
                                 "DAILY_LOGIN_BOUNTIES_NOTIFICATION_02".Localise(), 
                                 System.DateTime.Now.AddSeconds(timeUntilFinished));
                         }
                     }
                     else
                     {
                         NotificationManager.Instance.RemoveLocalNotification("all_bounties_complete");
                     }

                     
                     // Rebuilt from scratch, so heroes whose bounties are no longer active become
                     // selectable again.
                     UnavailableArchetypes.Clear();
                     foreach (var activeBountyData in ActiveBounties)
                     {
                         foreach (var archetype in activeBountyData.archetypeIds)
                         {
                             UnavailableArchetypes.Add(archetype);
                         }
                     }
                 }

                 if (jsonObject.ContainsKey("bountyArchetypeCooldowns"))
                 {
                     BountyArchetypeCooldowns.Clear();
                     BountyArchetypeCooldowns = JsonConvert.DeserializeObject<List<Bounty.BountyArchetypeCooldown>>(jsonObject["bountyArchetypeCooldowns"].ToString());
                 }

                 if (jsonObject.ContainsKey("timeUntilNewBounties"))
                 {
                     TimeUntilNewBounties = (long)jsonObject["timeUntilNewBounties"];
                     // The reminder is scheduled only while time remains and fewer bounties are
                     // active than the maximum allowed; otherwise it is cancelled.
                     if (TimeUntilNewBounties > 0 && ActiveBounties.Count < BountyLoot.Instance.MaximumNumberOfBounties)
                     {
                         NotificationManager.Instance.AddLocalNotification("bounties_cooldown", 
                             "DAILY_LOGIN_BOUNTIES_NOTIFICATION_03".Localise(), 
                             System.DateTime.Now.AddSeconds(TimeUntilNewBounties));
                     }
                     else
                     {
                         NotificationManager.Instance.RemoveLocalNotification("bounties_cooldown");
                     }
                 }

                if (jsonObject.ContainsKey("bountyIdsWithBonusVideoWatched"))
                {
                    BountyIdsWithBonusVideoWatched.Clear();
                    BountyIdsWithBonusVideoWatched = JsonConvert.DeserializeObject<HashSet<string>>(jsonObject["bountyIdsWithBonusVideoWatched"].ToString());
                }

                 // The callback runs after all state above has been updated.
                 if (onPulled != null)
                 {
                     onPulled();
                 }

                 // Timers are refreshed whenever the UI's state machine is in any state other than
                 // "Inactive".
                 if (BountiesUI.Instance != null && BountiesUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
                 {
                     BountiesUI.Instance.UpdateRemainingDuration();
                 }
             }
        );

        HTTPRequestManager.Instance.AddRequest(httpRequest);
    }

    /// <summary>
    /// Reports the video for the bounty BountiesUI currently holds as its bonus-video id. After the
    /// packet validates, that id is recorded locally, the UI adds the bonus percentage, and quests
    /// and analytics are notified. The id is read from the UI again inside the callback, so the
    /// callback uses the UI's value at that time.
    /// </summary>
    public void OnIncentivisedVideoWatched()
    {
        var command = new CommandManager.Command();
        command.cmd = "watch_incentivised_video";
        command.args["bountyId"] = BountiesUI.Instance.BonusLootVideoBountyId;

        var packet = new CommandManager.Packet();
        packet.commands.Add(command);

        packet.validate = response =>
        {
            BountyIdsWithBonusVideoWatched.Add(BountiesUI.Instance.BonusLootVideoBountyId);
            BountiesUI.Instance.AddBonusVideoPercentage();
            QuestManager.Instance.OnBonusLootActivated();
            Analytics.OnBountiesAdEnds();
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Sends complete_bounty. The first response entry's "resp" object names the reward containers
    /// and the cards given. Rewards are granted and shown, temporary components are destroyed, and
    /// quests learn which heroes were on the bounty.
    /// </summary>
    public void CollectBounty(string bountyId)
    {
        ConnectingUI.Instance.Push();

        var packet = new CommandManager.Packet();
        var command = new CommandManager.Command
        {
            cmd = "complete_bounty",
            args =
            {
                { "bountyId", bountyId }
            }
        };
        packet.commands.Add(command);

        packet.validate = response =>
        {
            ConnectingUI.Instance.Pop();
            Debug.Log($"Server response: {response}");
            Singleton<Onboarding.OnboardingManager>.Instance.SendEventToAll("CollectBounty");

            var responseArray = response as JArray;
            // The response is expected to be an array whose first element holds the "resp" object
            // for this command.
            var responseObject = responseArray[0]["resp"] as JObject;
            Singleton<NotificationManager>.Instance.RemoveLocalNotification(bountyId);
            var guaranteedRewardContainerId = (string)responseObject["guaranteedRewardContainerId"];
            var bonusRewardContainerId = (string)responseObject["bonusRewardContainerId"];
            var isBonusRandomContainerId = (bool)responseObject["isBonusRandom"];
            var bonusRandomRewardId = (string)responseObject["bonusRandomRewardId"];

            var cardsGiven = responseObject["cardsGiven"] as JArray;
            var cards = new List<Card.CardPersistence>();
            foreach (var cardToken in cardsGiven)
            {
                // Each card token is serialized and deserialized again to produce a
                // CardPersistence, which is handed to card rewards below.
                cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(cardToken)));
            }

            var guaranteedRewards = new List<RewardContainer>();
            var extraBonusRewards = new List<RewardContainer>();

            var cleanup = new List<MonoBehaviour>();

            if (guaranteedRewardContainerId != null && guaranteedRewardContainerId.Length > 0)
            {
                var guaranteedRewardContainer = ConfigResourceManager.Instance.GetResource<RewardContainer>(guaranteedRewardContainerId);
                guaranteedRewards.Add(guaranteedRewardContainer);
            }

            if (bonusRewardContainerId != null && bonusRewardContainerId.Length > 0)
            {
                var bonusRewardContainer = ConfigResourceManager.Instance.GetResource<RewardContainer>(bonusRewardContainerId);
                // A fixed container is granted as it is. A random one, or any container the server
                // marks as random, is rebuilt as a temporary RewardContainer describing the reward
                // the server picked in bonusRandomRewardId.
                if (bonusRewardContainer.IsRandomRewardSet() == false && isBonusRandomContainerId == false)
                {
                    extraBonusRewards.Add(bonusRewardContainer);
                }
                else
                {
                    var rewardSetType = bonusRewardContainer.randomRewardSet.RewardSet;
                    var rewardContainer = gameObject.AddComponent<RewardContainer>();
                    cleanup.Add(rewardContainer);
                    switch (rewardSetType)
                    {
                        case RandomRewardSet.RewardSetType.EvolutionMaterial:
                        case RandomRewardSet.RewardSetType.HeroRune:
                        case RandomRewardSet.RewardSetType.HeroCrystal:
                            // Material sets become a crafting-material Reward. The set's Quantity
                            // goes into baseAmountOffset, and the container keeps the configured
                            // container quantity.
                            var reward = gameObject.AddComponent<Reward>();
                            cleanup.Add(reward);
                            reward.rewardType = Reward.RewardType.CraftingMaterial;
                            reward.craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(bonusRandomRewardId);
                            reward.baseAmountOffset = bonusRewardContainer.randomRewardSet.Quantity;

                            rewardContainer.type = RewardContainerType.Reward;
                            rewardContainer.basicReward = reward;
                            rewardContainer.quantity = bonusRewardContainer.quantity;
                            break;
                        case RandomRewardSet.RewardSetType.BoosterCard:
                            var feederCard = ConfigResourceManager.Instance.GetResource<FeederCard>(bonusRandomRewardId);
                            rewardContainer.type = RewardContainerType.FeederCard;
                            rewardContainer.feederCard = feederCard;
                            // Quantities multiply: a set quantity of 2 and a container quantity of
                            // 3 give 6.
                            rewardContainer.quantity = bonusRewardContainer.randomRewardSet.Quantity * bonusRewardContainer.quantity;
                            break;
                        case RandomRewardSet.RewardSetType.BattleCard:
                            var onDemandCardConfig = ConfigResourceManager.Instance.GetResource<OnDemandConfigResource.OnDemandConfigResourceConfig>(bonusRandomRewardId);
                            // If the id is not an on-demand card config, it is looked up as a
                            // plain Card.
                            if (onDemandCardConfig == null)
                            {
                                var card = ConfigResourceManager.Instance.GetResource<Card>(bonusRandomRewardId);
                                rewardContainer.type = RewardContainerType.Card;
                                rewardContainer.card = card;
                            }
                            else
                            {
                                var onDemandCard = new OnDemandCard();
                                onDemandCard.Initialise(onDemandCardConfig);
                                rewardContainer.type = RewardContainerType.OnDemandCard;
                                rewardContainer.onDemandCard = onDemandCard;
                            }

                            rewardContainer.quantity = bonusRewardContainer.randomRewardSet.Quantity * bonusRewardContainer.quantity;
                            break;
                    }
                    extraBonusRewards.Add(rewardContainer);
                }
            }

            if (extraBonusRewards.Count > 0)
            {
                foreach (var reward in extraBonusRewards)
                {
                    // Only non-random containers are granted, and only card rewards receive the
                    // server's cards list.
                    if (reward.IsRandomRewardSet() == false)
                    {
                        reward.GiveReward("bounties_bonus", false, reward.IsCard() ? cards : null);
                    }
                }
            }

            // The rewards screen appears only when there is a guaranteed reward, and it also shows
            // the bonus rewards.
            if (guaranteedRewards.Count > 0)
            {
                foreach (var reward in guaranteedRewards)
                {
                    if (reward.IsRandomRewardSet() == false)
                    {
                        reward.GiveReward("bounties", false, reward.IsCard() ? cards : null);
                    }
                }

                BountiesUI.Instance.ShowRewards(guaranteedRewards, extraBonusRewards);
            }

            // The temporary components are destroyed only after they have been granted and passed
            // to the UI.
            cleanup.ForEach(x => Destroy(x));
            Analytics.OnCompleteBounty(bountyId);

            // ActiveBounties still comes from the last Pull, so it includes the collected bounty.
            // Its archetype ids are resolved against the player's owned archetypes, and any id the
            // player does not own is ignored.
            var activeArchetypes = new List<Archetype>();
            foreach (var activeBountyData in ActiveBounties)
            {
                if (activeBountyData.bountyId == bountyId)
                {
                    foreach (var archetypeId in activeBountyData.archetypeIds)
                    {
                        var archetype = Session.Instance.Player.Archetypes.Find(x => x.Id == archetypeId);
                        if (archetype)
                        {
                            activeArchetypes.Add(archetype);
                        }
                    }
                }
            }

            QuestManager.Instance.OnBountyCompleted(bountyId, activeArchetypes);
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// A reroll that costs gems on the server. An unsuccessful response pops the overlay and
    /// returns false without touching gems. On success, gemsDeducted is subtracted from Gems and
    /// added to TotalGemsSpent, then the UI is rebuilt. The overlay and callback apply only when a
    /// callback is given.
    /// </summary>
    public void RefreshBounties(Action onRefreshed = null)
    {
        if (onRefreshed != null)
        {
            ConnectingUI.Instance.Push();
        }

        var packet = new CommandManager.Packet();
        var command = new CommandManager.Command()
        {
            cmd = "refresh_bounties"
        };
        packet.commands.Add(command);

        packet.validate = response =>
        {
            Debug.Log($"Server response: {response}");

            var responseArray = response as JArray;
            var responseObject = responseArray[0]["resp"] as JObject;
            if (!(bool)responseObject["success"])
            {
                if (onRefreshed != null)
                {
                    ConnectingUI.Instance.Pop();
                }
                return false;
            }

            var gemsDeducted = (int)responseObject["gemsDeducted"];
            Singleton<Session>.Instance.Player.Gems -= gemsDeducted;
            Singleton<Session>.Instance.Player.TotalGemsSpent += gemsDeducted;

            if (onRefreshed != null)
            {
                ConnectingUI.Instance.Pop();
            }

            BountiesUI.Instance.ClearUI();
            BountiesUI.Instance.ShowUI();

            if (onRefreshed != null)
            {
                onRefreshed();
            }

            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Remaining time is start plus duration minus server time, floored at 0. With start 1000,
    /// duration 3600 and server time 4000 the result is 600. An unknown bounty id yields -1 and
    /// false.
    /// </summary>
    public bool TryCalculateRemainingTime(string bountyId, long startTime, out long remainingTime)
    {
        var bounty = GetBounty(bountyId);
        if (bounty)
        {
            var expiryTime = startTime + bounty.Duration.TimeInSeconds;
            remainingTime = expiryTime - ServerTimeSeconds;
            remainingTime = remainingTime <= 0 ? 0 : remainingTime;
            return true;
        }

        remainingTime = -1;
        return false;
    }

    /// <summary>
    /// Rebuilds the open UI only on the tick where the countdown crosses from positive to zero or
    /// below. With 5 seconds left and 10 elapsed, the value becomes -5 and the previous value of 5
    /// triggers one rebuild; later ticks start non-positive and do not repeat it.
    /// </summary>
    public void UpdateRemainingDuration(int elapsedSeconds)
    {
        NewBountiesTimerIsDirty = true;

        TimeUntilNewBounties -= elapsedSeconds;
        if (TimeUntilNewBounties + elapsedSeconds > 0 && TimeUntilNewBounties <= 0)
        {
            if (BountiesUI.Instance && BountiesUI.Instance.IsOpen)
            {
                BountiesUI.Instance.ClearUI();
                BountiesUI.Instance.ShowUI();
            }
        }
    }

    /// <summary>
    /// Checks run in order: locked means no alert; an unfinished onboarding step always alerts;
    /// otherwise there is an alert for offered bounties or a completed one.
    /// </summary>
    public bool ShouldShowAlert()
    {
        if (!IsUnlocked())
        {
            return false;
        }

        if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<BountyLoot>.Instance.BountyOnboardingStep))
        {
            return true;
        }

        if (AvailableBounties != null && AvailableBounties.Count > 0)
        {
            return true;
        }

        if (HasAnyCompletedBounties)
        {
            return true;
        }

        return false;
    }
}

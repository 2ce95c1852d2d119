/*
 * Keeps the client's view of the player's bounties. Pull fetches state over HTTP and rebuilds the
 * available and active bounty lists, the set of archetypes busy on bounties, the archetype
 * cooldowns and the scheduled local notifications. ServerTimeSeconds is set from each Pull and
 * then advanced by RealtimeManager callbacks, so cooldown and remaining-time queries stay current
 * between pulls. CollectBounty and RefreshBounties send command packets whose validate callbacks
 * grant rewards, adjust gems and rebuild BountiesUI. Awake must run before any Pull, because the
 * response handler clears collections that Awake creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BestHTTP;

public partial class BountyManager : Singleton<BountyManager>, IConfigResource
{
    #region Types
    public class BountyManagerConfig : ConfigBase
    {
    }
    #endregion

    /// <summary>
    /// True when either list holds at least one entry; a list that is still null counts as empty.
    /// </summary>
    public bool HasAnyBountiesToShow { get { return (AvailableBounties != null && AvailableBounties.Count > 0) || (ActiveBounties != null && ActiveBounties.Count > 0); } }

    #region IConfigResource Implementation
    public string Id { get { return configId != null ? configId.Value : null; } }

    /// <summary>
    /// Replaces the ConfigId with a fresh instance and resets its value, so Id returns the new
    /// value afterwards.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Creates a BountyManagerConfig when the caller passes null, so the caller's reference is
    /// filled in. It then copies the fame requirement and the serialized onboarding archetype into
    /// it. The cast assumes any non-null config passed in is a BountyManagerConfig.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BountyManagerConfig();
        }

        var bountyManagerConfig = configBase as BountyManagerConfig;

        bountyManagerConfig.fameLevelRequired = FameLevelRequired;
        bountyManagerConfig.bountyOnboardingArchetype = ConfigBase.Save(BountyOnboardingArchetype);
    }

    /// <summary>
    /// Reverse of GetConfig: restores the fame requirement and loads the archetype reference from
    /// the saved value.
    /// </summary>
    public void LoadConfig(object configBase)
    {
        var bountyManagerConfig = configBase as BountyManagerConfig;

        FameLevelRequired = bountyManagerConfig.fameLevelRequired;
        BountyOnboardingArchetype = ConfigBase.Load<Archetype>(bountyManagerConfig.bountyOnboardingArchetype);
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new instance
    /// gets its own config id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }
    #endregion

    /// <summary>
    /// Does nothing when no ConfigPatchManager instance exists yet.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BountyManager.BountyManagerConfig>(this, false);
        }
    }

    /// <summary>
    /// Both conditions must hold: the player's fame level is at least FameLevelRequired and the
    /// player owns the onboarding archetype.
    /// </summary>
    public bool IsUnlocked()
    {
        return Session.Instance.Player.FameLevel >= FameLevelRequired
            && Session.Instance.Player.HasArchetype(Singleton<BountyManager>.Instance.BountyOnboardingArchetype);
    }

    /// <summary>
    /// Config patches are applied first so patched values are in place before any state is built
    /// from them.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        ApplyConfigPatches();

        // These collections must exist before the first Pull response arrives, because the
        // response handler calls Clear on them.
        ServerTimeSeconds = 0;
        TimeUntilNewBounties = 0;
        AvailableBounties = new List<Bounty>();
        ActiveBounties = new List<Bounty.ActiveBountyData>();
        BountyArchetypeCooldowns = new List<Bounty.BountyArchetypeCooldown>();
        UnavailableArchetypes = new HashSet<string>();
        BountyIdsWithBonusVideoWatched = new HashSet<string>();

        // Both callbacks receive a count of elapsed seconds from the RealtimeManager added to this
        // object. One counts down the new-bounty timer and the other advances the local server
        // clock.
        RealtimeManager localServerManager = gameObject.AddComponent<RealtimeManager>();
        localServerManager.Add(UpdateRemainingDuration);
        localServerManager.Add(IncrementServerTimeSeconds);
    }

    /// <summary>
    /// Keeps ServerTimeSeconds moving forward between pulls, so cooldowns and remaining times
    /// shrink without new server data.
    /// </summary>
    void IncrementServerTimeSeconds(int seconds)
    {
        ServerTimeSeconds += seconds;
    }

    /// <summary>
    /// Destroys every Bounty instance parented under this manager, so the next GetBounty calls
    /// create fresh copies from the config resources.
    /// </summary>
    void ClearBountyCache()
    {
        Bounty[] allBounties = GetComponentsInChildren<Bounty>();

        foreach (Bounty bounty in allBounties)
        {
            // Destroy is deferred to the end of the frame, so detaching first keeps
            // GetComponentsInChildren calls in the same frame from finding the doomed instances.
            bounty.gameObject.transform.SetParent(null);
            UnityEngine.Object.Destroy(bounty.gameObject);
        }
    }

    /// <summary>
    /// Reuses a Bounty already parented under this object when one has the id. Otherwise it
    /// instantiates a copy of the config resource and parents it here, so later lookups find it.
    /// Returns null when no resource exists for the id.
    /// </summary>
    public Bounty GetBounty(string bountyId)
    {
        Bounty bounty = gameObject.GetComponentsInChildren<Bounty>().FirstOrDefault(x => x.Id == bountyId);

        if (bounty == null)
        {
            var bountyResource = ConfigResourceManager.Instance.GetResource<Bounty>(bountyId);

            if (bountyResource)
            {
                bounty = (Bounty)UnityEngine.Object.Instantiate(bountyResource);

                if (bounty)
                {
                    bounty.gameObject.transform.SetParent(gameObject.transform);
                }
            }
        }
        
        return bounty;
    }

    /// <summary>
    /// The dirty flag is set on every realtime tick, but it is only cleared once the UI is open.
    /// The first frame the UI is open therefore refreshes its timer.
    /// </summary>
    public void Update()
    {
        if (NewBountiesTimerIsDirty)
        {
            if (BountiesUI.Instance && BountiesUI.Instance.IsOpen)
            {
                BountiesUI.Instance.UpdateRemainingDuration();
                NewBountiesTimerIsDirty = false;
            }
        }
    }

    /// <summary>
    /// The cooldown is given in whole seconds, so a remaining 3725 seconds is shown as 01:02:05 in
    /// the localised message.
    /// </summary>
    public string GetArchetypeCooldownString(Archetype archetype)
    {
        var timeSpan = new System.TimeSpan(0, 0, (int)GetArchetypeCooldown(archetype));
        return string.Format("DAILY_LOGIN_BOUNTIES_HERO_TIRED".Localise(), archetype.archetypeName.Localise(), timeSpan);
    }

    /// <summary>
    /// True only when the archetype's id is among the archetypes assigned to active bounties, which
    /// Pull rebuilds.
    /// </summary>
    public bool IsArchetypeOnBounty(Archetype archetype)
    {
        return UnavailableArchetypes != null && UnavailableArchetypes.Count > 0 && UnavailableArchetypes.Any(x => x == archetype.Id);
    }

    /// <summary>
    /// An archetype is available when it is not on an active bounty and it has no cooldown left. A
    /// cooldown that has expired, which gives a negative or zero remaining time, also counts as
    /// available.
    /// </summary>
    public bool IsArchetypeAvailable(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0 && UnavailableArchetypes.Contains(archetype.Id))
        {
            return false;
        }
        else if (BountyArchetypeCooldowns == null || BountyArchetypeCooldowns.Count <= 0 || GetArchetypeCooldown(archetype) <= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the first cooldown entry for the archetype and returns its end time minus the local
    /// server clock. The result goes negative once the cooldown has passed. Returns 0 when the
    /// archetype has no entry.
    /// </summary>
    public long GetArchetypeCooldown(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            Bounty.BountyArchetypeCooldown bountyArchetypeCooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);
            if (bountyArchetypeCooldown != null)
            {
                long cooldownTimeEnd = bountyArchetypeCooldown.cooldownStartTime + bountyArchetypeCooldown.cooldownDuration;
                // Example: start 1000 and duration 3600 give an end of 4600. With
                // ServerTimeSeconds at 2000, this returns 2600.
                long timeRemaining = cooldownTimeEnd - ServerTimeSeconds;
                return timeRemaining;
            }
        }

        return 0;
    }

    /// <summary>
    /// Gives the fraction of the cooldown still remaining. It falls from 1 toward 0 as the clock
    /// advances, and it is 0 when there is no entry or the cooldown has ended.
    /// </summary>
    public float GetArchetypeCooldownPercent(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            Bounty.BountyArchetypeCooldown bountyArchetypeCooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);
            if (bountyArchetypeCooldown != null)
            {
                long cooldownTimeEnd = bountyArchetypeCooldown.cooldownStartTime + bountyArchetypeCooldown.cooldownDuration;
                long timeRemaining = cooldownTimeEnd - ServerTimeSeconds;
                if (timeRemaining <= 0)
                {
                    return 0.0f;
                }
                else
                {
                    // Example: 2600 seconds left of a 3600-second cooldown gives about 0.72.
                    return timeRemaining / (float)bountyArchetypeCooldown.cooldownDuration;
                }
            }
        }

        return 0.0f;
    }

    /// <summary>
    /// Get a bonus bounty loot percentage based on hero element affinities. The maximum bonus is
    /// split evenly between the required number of heroes. For each bounty element the heroes are strong against,
    /// they receive an equal share of the maximum bonus.
    /// eg. if 1 out of 3 heroes is strong against one of the elements, they make up 33% of the maximum
    ///     bonus of looting rewards.
    /// </summary>
    public int GetPercentageBoostForHeroElements(List<Card.ECardElement> elements, List<Archetype> archetypes, int numberOfHeroesRequired)
    {
        // Each hero can cancel at most one element, and only through the first of its elements. A
        // duplicate element in the list needs a separate hero to beat each copy. Example: a
        // maximum of 30 with 3 heroes required gives 10 per hero. Elements [Fire, Water, Fire] and
        // two heroes beating Fire cancel both Fire entries, so the result is 20.
        List<Card.ECardElement> elementsLeftToBeat = new List<Card.ECardElement>(elements);
        float maxPercentagePerHero = BountyLoot.Instance.MaximumBonusLootPercentage / numberOfHeroesRequired;
        int bonusPercentage = 0;

        foreach (var archetype in archetypes)
        {
            // The index is declared outside the loop so that, after the break, it still points at
            // the matched element.
            int i = 0;
            bool removed = false;

            Card.ECardElement elementBeat = Combatant.GetElementBeatenBy(archetype.elements[0]);
            for (; i < elementsLeftToBeat.Count; ++i)
            {
                if (elementsLeftToBeat[i] == elementBeat)
                {
                    removed = true;
                    break;
                }
            }

            if (removed && i < elementsLeftToBeat.Count)
            {
                elementsLeftToBeat.RemoveAt(i);
            }
        }

        // Elements removed from the working copy are the ones beaten, and the result is truncated
        // to an int.
        int numberOfElementsBeat = elements.Count - elementsLeftToBeat.Count;
        bonusPercentage = (int)(maxPercentagePerHero * numberOfElementsBeat);

        return bonusPercentage;
    }

    /// <summary>
    /// Returns the bonus of the first range containing the level. It returns 0 when no range
    /// matches or no BountyLoot instance exists.
    /// </summary>
    public int GetPercentageBoostForHeroLevel(int level)
    {
        int levelCap = Session.Instance.Player.fameLevelCap;

        // Levels are clamped to 1 through twice the fame cap. With a cap of 30, a level of 75 is
        // looked up as 60.
        level = Mathf.Clamp(level, 1, levelCap * 2);

        if (BountyLoot.Instance)
        {
            foreach (BountyLoot.BonusLootPercentageRange bountyLootLevelPercentageRange in BountyLoot.Instance.BonusLootPercentageRanges)
            {
                if (level <= bountyLootLevelPercentageRange.maximumLevel &&
                    level >= bountyLootLevelPercentageRange.minimumLevel)
                {
                    return bountyLootLevelPercentageRange.bonusLootPercentage;
                }
            }
        }

        return 0;
    }

    #region Server Requests
    #region Pull
    /// <summary>
    /// Passing a callback also shows the connecting overlay for the duration of the request; a
    /// silent pull shows nothing.
    /// </summary>
    public void Pull(Action onPulled = null)
    {
        if (onPulled != null)
        {
            ConnectingUI.Instance.Push();
        }
        
        string uri = string.Format("v1/player/bounties?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);

        HTTPRequest httpRequest = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response)
        {
            if (onPulled != null)
            {
                ConnectingUI.Instance.Pop();
            }

            // The old instances are destroyed before the lists are rebuilt. GetBounty below then
            // instantiates fresh copies for the ids in the response.
            ClearBountyCache();

            HasAnyCompletedBounties = false;

            Debug.Log("Pull Bounties results:");
            Debug.Log(response.DataAsText);
            // Newtonsoft reads JSON integers in an object dictionary as long, which is why the
            // top-level numbers are cast to long. Nested arrays come back as JSON tokens, so they
            // are turned back into text and deserialized to their own types.
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

            if (data.ContainsKey("serverTimeSeconds"))
            {
                ServerTimeSeconds = (long)data["serverTimeSeconds"];
            }

            int numAvailableBounties = 0;
            if (data.ContainsKey("availableBounties"))
            {
                List<string> bountyIdList = JsonConvert.DeserializeObject<List<string>>(data["availableBounties"].ToString());
            
                AvailableBounties.Clear();

                foreach (string bountyId in bountyIdList)
                {
                    Bounty bounty = GetBounty(bountyId);
                    if (bounty)
                    {
                        AvailableBounties.Add(bounty);
                    }
                }

                numAvailableBounties = AvailableBounties.Count;
            }

            if (data.ContainsKey("activeBounties"))
            {
                ActiveBounties.Clear();

                // The completion notification and HasAnyCompletedBounties are only worked out when
                // no bounties are available. When bounties are available, the notification is
                // removed instead.
                ActiveBounties = JsonConvert.DeserializeObject<List<Bounty.ActiveBountyData>>(data["activeBounties"].ToString());

                if (numAvailableBounties == 0)
                {
                    long latestFinishTime = 0;

                    foreach (Bounty.ActiveBountyData activeBountyData in ActiveBounties)
                    {
                        Bounty bounty = GetBounty(activeBountyData.bountyId);

                        if (bounty)
                        {
                            // Example: with the server clock at 5000, a bounty started at 4000
                            // with 600 seconds ends at 4600, so it counts as completed. Another
                            // started at 4800 with 3600 seconds ends at 8400, which becomes the
                            // latest finish time, and the notification fires 3400 seconds from
                            // now.
                            long bountyEnd = activeBountyData.startTime + bounty.Duration.TimeInSeconds;

                            if (bountyEnd > latestFinishTime)
                            {
                                latestFinishTime = bountyEnd;
                            }

                            if (bountyEnd <= ServerTimeSeconds)
                            {
                                HasAnyCompletedBounties = true;
                            }
                        }
                    }

                    // No notification is scheduled when there are no active bounties, because
                    // latestFinishTime stays 0.
                    if (latestFinishTime > 0 && latestFinishTime >= ServerTimeSeconds)
                    {
                        long secondsUntilFinished = latestFinishTime - ServerTimeSeconds;
                        NotificationManager.Instance.AddLocalNotification("all_bounties_complete", "DAILY_LOGIN_BOUNTIES_NOTIFICATION_02".Localise(), System.DateTime.Now.AddSeconds(secondsUntilFinished));
                    }
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("all_bounties_complete");
                }

                // Rebuilt from scratch, so an archetype stays unavailable only while some active
                // bounty lists it.
                UnavailableArchetypes.Clear();

                foreach (var activeBounty in ActiveBounties)
                {
                    foreach (string str in activeBounty.archetypeIds)
                    {
                        UnavailableArchetypes.Add(str);
                    }
                }
            }

            if (data.ContainsKey("bountyArchetypeCooldowns"))
            {
                BountyArchetypeCooldowns.Clear();

                BountyArchetypeCooldowns = JsonConvert.DeserializeObject<List<Bounty.BountyArchetypeCooldown>>(data["bountyArchetypeCooldowns"].ToString());
            }

            if (data.ContainsKey("timeUntilNewBounties"))
            {
                TimeUntilNewBounties = (long)data["timeUntilNewBounties"];

                // The new-bounties reminder is only scheduled when a wait remains and there is
                // room for more active bounties; otherwise any pending reminder is removed.
                if (TimeUntilNewBounties > 0 && ActiveBounties.Count < BountyLoot.Instance.MaximumNumberOfBounties)
                {
                    NotificationManager.Instance.AddLocalNotification("bounties_cooldown", "DAILY_LOGIN_BOUNTIES_NOTIFICATION_03".Localise(), System.DateTime.Now.AddSeconds(TimeUntilNewBounties));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("bounties_cooldown");
                }
            }

            if (data.ContainsKey("bountyIdsWithBonusVideoWatched"))
            {
                BountyIdsWithBonusVideoWatched.Clear();

                BountyIdsWithBonusVideoWatched = JsonConvert.DeserializeObject<HashSet<string>>(data["bountyIdsWithBonusVideoWatched"].ToString());
            }

            // The caller's callback runs after all state above has been updated from the response.
            if (onPulled != null)
            {
                onPulled();
            }

            // Refreshes timers on any BountiesUI whose state machine is in a state other than
            // Inactive.
            if (BountiesUI.Instance != null && BountiesUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            {
                BountiesUI.Instance.UpdateRemainingDuration();
            }
        });

        HTTPRequestManager.Instance.AddRequest(httpRequest, true);
    }

    /// <summary>
    /// The bonus is recorded locally only after the server accepts the command. The validate
    /// callback then marks the bounty, adds the percentage in the UI and notifies quests and
    /// analytics.
    /// </summary>
    public void OnIncentivisedVideoWatched()
    {
        CommandManager.Command command = new CommandManager.Command();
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
    #endregion

    #region Collect
    /// <summary>
    /// The overlay pushed here is popped at the start of the validate callback. Collected rewards
    /// come from the first entry's "resp" object in the server's array.
    /// </summary>
    public void CollectBounty(string bountyId)
    {
        ConnectingUI.Instance.Push();

        CommandManager.Packet packet = new CommandManager.Packet();

        CommandManager.Command command = new CommandManager.Command() { cmd = "complete_bounty", args = { { "bountyId", bountyId } } };

        packet.commands.Add(command);

        packet.validate = response =>
        {
            ConnectingUI.Instance.Pop();

            Debug.Log("Server response: " + response);

            Singleton<Onboarding.OnboardingManager>.Instance.SendEventToAll("CollectBounty");

            var jsonData = response as JArray;
            var resp = jsonData[0]["resp"] as JObject;

            Singleton<NotificationManager>.Instance.RemoveLocalNotification(bountyId);

            string guaranteedRewardsContainerId = (string)resp["guaranteedRewardContainerId"];
            string bonusRewardContainerId = (string)resp["bonusRewardContainerId"];
            bool isBonusRandom = (bool)resp["isBonusRandom"];
            string bonusRandomRewardId = (string)resp["bonusRandomRewardId"];

            var cardsGiven = resp["cardsGiven"] as JArray;
            List<Card.CardPersistence> cards = new List<Card.CardPersistence>();

            foreach (var card in cardsGiven)
            {
                cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(card)));
            }

            List<RewardContainer> guaranteedRewardContainer = new List<RewardContainer>();
            List<RewardContainer> bonusRewardContainers = new List<RewardContainer>();

            List<MonoBehaviour> objsToDestroy = new List<MonoBehaviour>();

            // Empty or missing container ids are skipped, so a response with neither id grants
            // nothing and shows no rewards.
            if (guaranteedRewardsContainerId != null && guaranteedRewardsContainerId.Length > 0)
            {
                var guaranteedRewardContainerResource = ConfigResourceManager.Instance.GetResource<RewardContainer>(guaranteedRewardsContainerId);
                guaranteedRewardContainer.Add(guaranteedRewardContainerResource);
            }

            if (bonusRewardContainerId != null && bonusRewardContainerId.Length > 0)
            {
                var bonusRewardContainerResource = ConfigResourceManager.Instance.GetResource<RewardContainer>(bonusRewardContainerId);

                // A random bonus is turned into a concrete container built on this object from the
                // id the server rolled. Each component created for it is listed so it can be
                // destroyed after use.
                if (bonusRewardContainerResource.IsRandomRewardSet() || isBonusRandom)
                {
                    var type = bonusRewardContainerResource.randomRewardSet.RewardSet;
                    RewardContainer rewardContainer = gameObject.AddComponent<RewardContainer>();
                    objsToDestroy.Add(rewardContainer);

                    switch (type)
                    {
                        case RandomRewardSet.RewardSetType.HeroRune:
                        case RandomRewardSet.RewardSetType.HeroCrystal:
                        case RandomRewardSet.RewardSetType.EvolutionMaterial:
                            {
                                var reward = gameObject.AddComponent<Reward>();
                                objsToDestroy.Add(reward);

                                reward.rewardType = Reward.RewardType.CraftingMaterial;
                                reward.craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(bonusRandomRewardId);
                                // For crafting materials, the set's quantity becomes the reward's
                                // base amount, while the container's quantity comes from the
                                // resource.
                                reward.baseAmountOffset = bonusRewardContainerResource.randomRewardSet.Quantity;
                                rewardContainer.type = RewardContainerType.Reward;
                                rewardContainer.basicReward = reward;
                                rewardContainer.quantity = bonusRewardContainerResource.quantity;
                                break;
                            }
                        case RandomRewardSet.RewardSetType.BoosterCard:
                            {
                                FeederCard feederCard = ConfigResourceManager.Instance.GetResource<FeederCard>(bonusRandomRewardId);
                                rewardContainer.type = RewardContainerType.FeederCard;
                                rewardContainer.feederCard = feederCard;
                                // Example: a set quantity of 2 in a container with quantity 3
                                // grants 6 booster cards.
                                rewardContainer.quantity = bonusRewardContainerResource.randomRewardSet.Quantity * bonusRewardContainerResource.quantity;
                                break;
                            }
                        case RandomRewardSet.RewardSetType.BattleCard:
                            {
                                var onDemandCardResourceConfig = ConfigResourceManager.Instance.GetResource<OnDemandConfigResource.OnDemandConfigResourceConfig>(bonusRandomRewardId);

                                // The rolled id is first looked up as an on-demand card config
                                // and, when that lookup returns null, as a regular Card resource.
                                if (onDemandCardResourceConfig == null)
                                {
                                    var card = ConfigResourceManager.Instance.GetResource<Card>(bonusRandomRewardId);
                                    rewardContainer.type = RewardContainerType.Card;
                                    rewardContainer.card = card;
                                }
                                else
                                {
                                    var onDemandCard = new OnDemandCard();
                                    onDemandCard.Initialise(onDemandCardResourceConfig);
                                    rewardContainer.type = RewardContainerType.OnDemandCard;
                                    rewardContainer.onDemandCard = onDemandCard;
                                }
                                rewardContainer.quantity = bonusRewardContainerResource.randomRewardSet.Quantity * bonusRewardContainerResource.quantity;
                                break;
                            }
                    }

                    bonusRewardContainers.Add(rewardContainer);
                }
                else
                {
                    bonusRewardContainers.Add(bonusRewardContainerResource);
                }
            }

            // Containers still marked as random reward sets are skipped, so only concrete
            // containers grant anything. The server's card list is passed only to card containers.
            if (bonusRewardContainers.Count > 0)
            {
                foreach (RewardContainer rewardContainer in bonusRewardContainers)
                {
                    if (!rewardContainer.IsRandomRewardSet())
                    {
                        rewardContainer.GiveReward("bounties_bonus", false, rewardContainer.IsCard() ? cards : null);
                    }
                }
            }

            if (guaranteedRewardContainer.Count > 0)
            {
                foreach (RewardContainer rewardContainer in guaranteedRewardContainer)
                {
                    if (!rewardContainer.IsRandomRewardSet())
                    {
                        rewardContainer.GiveReward("bounties", false, rewardContainer.IsCard() ? cards : null);
                    }
                }

                // Rewards are only shown when a guaranteed container exists; the bonus containers
                // are shown alongside it.
                BountiesUI.Instance.ShowRewards(guaranteedRewardContainer, bonusRewardContainers);
            }

            // Unity defers Destroy to the end of the frame, so the temporary components passed to
            // ShowRewards remain usable for the rest of this frame.
            objsToDestroy.ForEach(x => UnityEngine.Object.Destroy(x));

            Analytics.OnCompleteBounty(bountyId);

            // The heroes are taken from the active bounty data kept since the last Pull. Ids the
            // player no longer owns are dropped before quests are notified.
            List<Archetype> archetypes = new List<Archetype>();

            foreach (Bounty.ActiveBountyData activeBountyData in ActiveBounties)
            {
                if (activeBountyData.bountyId == bountyId)
                {
                    foreach (var archetypeId in activeBountyData.archetypeIds)
                    {
                        Archetype archetype = Session.Instance.Player.Archetypes.Find(x => x.Id == archetypeId);

                        if (archetype)
                        {
                            archetypes.Add(archetype);
                        }
                    }
                }
            }

            Singleton<QuestManager>.Instance.OnBountyCompleted(bountyId, archetypes);
            
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }
    #endregion

    #region RefreshBounties
    /// <summary>
    /// Like Pull, the overlay is shown only when a callback is given. Every exit path of the
    /// validate callback pops it under the same condition.
    /// </summary>
    public void RefreshBounties(Action onRefreshed = null)
    {
        if (onRefreshed != null)
        {
            ConnectingUI.Instance.Push();
        }

        CommandManager.Packet packet = new CommandManager.Packet();

        CommandManager.Command command = new CommandManager.Command() { cmd = "refresh_bounties" };

        packet.commands.Add(command);

        packet.validate = response =>
        {
            Debug.Log("Server response: " + response);

            var jsonData = response as JArray;
            var resp = jsonData[0]["resp"] as JObject;

            // A refusal from the server returns false without changing gems or UI.
            if (!(bool)resp["success"])
            {
                if (onRefreshed != null)
                {
                    ConnectingUI.Instance.Pop();
                }

                return false;
            }

            // The local gem balance is adjusted by the amount the server reports as deducted,
            // rather than by a cost worked out on the client.
            int gemCost = (int)resp["gemsDeducted"];

            Session.Instance.Player.Gems -= gemCost;
            Session.Instance.Player.TotalGemsSpent += gemCost;

            if (onRefreshed != null)
            {
                ConnectingUI.Instance.Pop();
            }

            // The UI is cleared and rebuilt so it shows the new set of bounties.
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

    #endregion
    #endregion

    /// <summary>
    /// Returns false and -1 for an id with no bounty resource. Otherwise the remaining time is
    /// clamped at 0. Example: start 1000, duration 300 and server clock 1200 give 100.
    /// </summary>
    public bool TryCalculateRemainingTime(string bountyId, long startTime, out long remainingTime)
    {
        Bounty bounty = GetBounty(bountyId);
        if (bounty)
        {
            long bountyEnd = startTime + bounty.Duration.TimeInSeconds;

            remainingTime = bountyEnd - ServerTimeSeconds;
            remainingTime = remainingTime > 0 ? remainingTime : 0;

            return true;
        }
        else
        {
            remainingTime = -1;
        }

        return false;
    }

    /// <summary>
    /// Runs on each realtime tick. It marks the timer dirty for Update and counts down the wait for
    /// new bounties.
    /// </summary>
    public void UpdateRemainingDuration(int elapsedSeconds)
    {
        NewBountiesTimerIsDirty = true;
        TimeUntilNewBounties -= elapsedSeconds;
        // True only on the tick where the wait goes from positive to zero or below. Example: 3
        // seconds left and 5 elapsed gives -2, and -2 + 5 > 0, so the UI is rebuilt once. The next
        // tick gives -3, and -3 + 1 is not > 0.
        if (TimeUntilNewBounties + elapsedSeconds > 0 && TimeUntilNewBounties <= 0)
        {
            if (BountiesUI.Instance && BountiesUI.Instance.IsOpen)
            {
                BountiesUI.Instance.ClearUI();
                BountiesUI.Instance.ShowUI();
            }
        }
    }

    #region Bounty alert
    /// <summary>
    /// Checks run in order. A locked feature never alerts. An unfinished onboarding step always
    /// alerts. After that, an alert needs an available bounty or a completed one found by the last
    /// Pull.
    /// </summary>
    public bool ShouldShowAlert()
    {
        if (!IsUnlocked())
        {
            return false;
        }
        
        if (!Session.Instance.Player.HasCompletedOnboardingStep(BountyLoot.Instance.BountyOnboardingStep))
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

    #endregion
}

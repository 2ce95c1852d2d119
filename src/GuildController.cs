/*
 * Keeps the client's view of the player's guild and carries out guild actions against the game
 * server. Server state comes in through Pull, an HTTP GET that rebuilds the current guild,
 * invitations, join requests and cooldown counters. Actions go out as CommandManager packets whose
 * validate callbacks update chat, quests and UI. Many of them publish a chat message tagged
 * "pull", and OnMessageReceived turns that tag into a Pull on every guild member's client. Four
 * RealtimeManager-driven countdowns and a periodic heartbeat also trigger pulls or refresh the
 * active-member count. Tunables round-trip through the nested GuildConfig so they can be loaded or
 * patched.
 */
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public partial class GuildController : Singleton<GuildController>, IConfigResource
{
    /// <summary>
    /// Copies every tunable into a GuildConfig, creating one when the caller passes null so the ref
    /// hands back a filled object. The dungeon is stored by its Id string, and the gift points list
    /// is turned into a rarity-keyed dictionary.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new GuildController.GuildConfig();
        }

        GuildController.GuildConfig config = o as GuildController.GuildConfig;
        config.fameLevelRequired = fameLevelRequired;
        config.maximumSize = maximumSize;
        config.createGuildCost = createGuildCost;
        config.secondsBetweenBoosterCardRequests = secondsBetweenBoosterCardRequests;
        config.numberOfBoostersToRequest = numberOfBoostersToRequest;
        config.maxGiftRarity = maxGiftRarity;
        config.giftPointsRequiredForReward = giftPointsRequiredForReward;
        config.messageAllExpirationInSeconds = messageAllExpirationInSeconds;
        config.activityTimeoutInSeconds = activityTimeoutInSeconds;
        config.heartBeatPeriodInSeconds = heartBeatPeriodInSeconds;
        config.maxBoosterDonationsPerInterval = maxBoosterDonationsPerInterval;
        config.boosterDonationIntervalInSeconds = boosterDonationIntervalInSeconds;
        config.secondsBetweenMessageAll = secondsBetweenMessageAll;
        config.giftPointsIntervalInSeconds = giftPointsIntervalInSeconds;
        config.giftPointsIntervalWarningInSeconds = giftPointsIntervalWarningInSeconds;
        config.maxMessagesToShow = maxMessagesToShow;
        config.disableGuilds = disableGuilds;
        // Reads dungeon.Id, so dungeon must be assigned before this runs.
        config.dungeon = dungeon.Id;
        config.sceneName = sceneName;
        config.partySize = partySize;
        config.joinRequestExpirationInSeconds = joinRequestExpirationInSeconds;
        config.maxJoinRequests = maxJoinRequests;
        // List index i becomes key (Card.ECardRarity)i. For example, [1, 2, 5, 10, 20] maps rarity
        // 0 to 1 point and rarity 4 to 20 points. The indexer overwrites existing keys, so a
        // reused config object takes the new values.
        for (int i = 0; i < giftPointsPerRarity.Count; i++)
        {
            config.giftPointsPerRarity[(Card.ECardRarity)i] = giftPointsPerRarity[i];
        }
    }

    /// <summary>
    /// Reverse of GetConfig: it writes each config value back onto this controller. The dungeon is
    /// resolved back from its Id through ConfigResourceManager.
    /// </summary>
    public void LoadConfig(object o)
    {
        GuildController.GuildConfig config = o as GuildController.GuildConfig;
        fameLevelRequired = config.fameLevelRequired;
        maximumSize = config.maximumSize;
        createGuildCost = config.createGuildCost;
        secondsBetweenBoosterCardRequests = config.secondsBetweenBoosterCardRequests;
        numberOfBoostersToRequest = config.numberOfBoostersToRequest;
        maxGiftRarity = config.maxGiftRarity;
        giftPointsRequiredForReward = config.giftPointsRequiredForReward;
        messageAllExpirationInSeconds = config.messageAllExpirationInSeconds;
        activityTimeoutInSeconds = config.activityTimeoutInSeconds;
        heartBeatPeriodInSeconds = config.heartBeatPeriodInSeconds;
        maxBoosterDonationsPerInterval = config.maxBoosterDonationsPerInterval;
        boosterDonationIntervalInSeconds = config.boosterDonationIntervalInSeconds;
        secondsBetweenMessageAll = config.secondsBetweenMessageAll;
        giftPointsIntervalInSeconds = config.giftPointsIntervalInSeconds;
        giftPointsIntervalWarningInSeconds = config.giftPointsIntervalWarningInSeconds;
        maxMessagesToShow = config.maxMessagesToShow;
        disableGuilds = config.disableGuilds;
        dungeon = ConfigResourceManager.Instance.GetResource<PVPDungeon>(config.dungeon);
        sceneName = config.sceneName;
        partySize = config.partySize;
        joinRequestExpirationInSeconds = config.joinRequestExpirationInSeconds;
        maxJoinRequests = config.maxJoinRequests;

        // The list is rebuilt from scratch, and the loop reads exactly the five rarity keys 0
        // through 4 in order. The config's dictionary must hold an entry for each of them, because
        // a missing key makes the indexer throw.
        giftPointsPerRarity = new List<int>();
        for (int i = 0; i <= 4; i++)
        {
            giftPointsPerRarity.Add(config.giftPointsPerRarity[(Card.ECardRarity)i]);
        }
    }

    /// <summary>
    /// Null until a ConfigId has been assigned, for example by ResetId.
    /// </summary>
    public string Id
    {
        get
        {
            return configId == null ? null : configId.Value;
        }
    }

    /// <summary>
    /// Replaces the ConfigId with a new instance and calls ResetValue on it.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives the
    /// component a new config id at that point.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    private partial class GuildConfig : ConfigBase
    {
        /// <summary>
        /// Serializable mirror of the controller's public tunables. Every field pairs one-to-one
        /// with a controller field of the same name, except dungeon, which holds the dungeon's Id.
        /// </summary>
        public int fameLevelRequired;
        public int maximumSize;
        public int createGuildCost;
        public int secondsBetweenBoosterCardRequests;
        public int numberOfBoostersToRequest;
        public Card.ECardRarity maxGiftRarity;
        public int giftPointsRequiredForReward;
        public int messageAllExpirationInSeconds;
        public int activityTimeoutInSeconds;
        public int heartBeatPeriodInSeconds;
        public int maxBoosterDonationsPerInterval;
        public int boosterDonationIntervalInSeconds;
        public int secondsBetweenMessageAll;
        public int giftPointsIntervalInSeconds;
        public int giftPointsIntervalWarningInSeconds;
        public int maxMessagesToShow;
        public bool disableGuilds;
        public string dungeon;
        public string sceneName;
        public int partySize;
        public int joinRequestExpirationInSeconds;
        public int maxJoinRequests;
        public Dictionary<Card.ECardRarity, int> giftPointsPerRarity;

        /// <summary>
        /// The dictionary is created here so GetConfig can write into it straight after
        /// construction.
        /// </summary>
        public GuildConfig()
        {
            giftPointsPerRarity = new Dictionary<Card.ECardRarity, int>();
        }
    }

    /// <summary>
    /// Setting the guild also keeps the three chat item lists in step with it, and it re-sorts
    /// members for the guild screen.
    /// </summary>
    public Guild PlayerGuild
    {
        get
        {
            return playerGuild;
        }

        set
        {
            // Null means no guild, so every chat list is emptied, including the chat messages.
            if(value == null)
            {
                playerGuild = value;
                MessageChatItems.Clear();
                BoosterRequestChatItems.Clear();
                JoinRequestChatItems.Clear();
            }
            else if(playerGuild == null || playerGuild.id != value.id)
            {
                // Either no guild was held before or the id differs, so this is a different guild.
                // Messages from the previous guild must not survive, and RebuildChatItems clears
                // all three lists.
                playerGuild = value;
                RebuildChatItems();
            }
            else
            {
                // Same guild id: this is a refresh from a Pull. RefreshChatItems rebuilds only the
                // booster and join request items, so chat messages received so far are kept.
                playerGuild = value;
                RefreshChatItems();
            }

            // Members are sorted on every assignment, including a refresh of the same guild. The
            // member list UI is rebuilt only while the guild screen's state machine is out of
            // "Inactive".
            if (playerGuild != null)
            {
                playerGuild.SortMembers();
                if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive")
                {
                    Singleton<GuildUI>.Instance.guildInfo.RebuildMemberList();
                }
            }
        }
    }

    /// <summary>
    /// Order matters here. Patches are applied before the countdowns copy the interval settings, so
    /// patched values take effect. The lists are created before the PlayerGuild setter runs,
    /// because the setter clears them.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        ApplyConfigPatches();

        SM = GetComponent<StateMachine>();

        GuildInvitations = new List<Guild>();
        GuildsToJoin = new List<Guild>();
        MessageChatItems = new List<ChatItemMessage>();
        BoosterRequestChatItems = new List<ChatItemBoosterRequest>();
        JoinRequestChatItems = new List<ChatItemJoinRequest>();

        // Goes through the setter, which clears the freshly created chat lists and starts the
        // controller with no guild.
        PlayerGuild = null;

        // These are local starting values only. The first Pull that finds a guild overwrites all
        // four countdowns and BoosterDonationsLeft with server values.
        SecondsToNextBoosterDonationsInterval = boosterDonationIntervalInSeconds;
        BoosterDonationsLeft = maxBoosterDonationsPerInterval;

        // Zero leaves the message-all countdown idle, because DecrementSecondsToNextMessageAll
        // only counts while the value is above 0.
        SecondsToNextMessageAll = 0;

        SecondsToNextGiftPointsInterval = giftPointsIntervalInSeconds;
        PlayerJoinRequests = new HashSet<string>();

        GiftCollections = 0;
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<GuildController.GuildConfig>(this);
        }
    }

    /// <summary>
    /// Runs after Awake, so patched config values are already in place.
    /// </summary>
    void Start()
    {
        // RealtimeManager calls each registered method with an elapsed number of seconds, and each
        // method counts down and pulls when it reaches zero.
        RealtimeManager rm = gameObject.AddComponent<RealtimeManager>();
        rm.Add(DecrementSecondsToNextRequest);
        rm.Add(DecrementSecondsToNextDonationsInterval);
        rm.Add(DecrementSecondsToNextMessageAll);
        rm.Add(DecrementSecondsToNextGiftPointsInterval);

        // The first heartbeat fires at once (delay 0). The period is read only here, so a later
        // change to heartBeatPeriodInSeconds does not alter the repeat rate. Unity's
        // InvokeRepeating resolves the method by its name string, so renaming HeartBeat breaks
        // this call.
        InvokeRepeating("HeartBeat", 0f, heartBeatPeriodInSeconds);

        // Counts the player as the one active member until a heartbeat or Pull reports the real
        // number.
        ActiveMembers = 1;
    }

    /// <summary>
    /// Reports the player as online and reads back how many guild members are active.
    /// </summary>
    void HeartBeat()
    {
        // Skipped when neither the front end nor a game is running.
        if (FrontEnd.Instance != null || Game.Instance != null)
        {
            HTTPRequest request = new HTTPRequest(
                new Uri(Session.Instance.GetUri("v1/player/heartbeat")),
                HTTPMethods.Post,
                (HTTPRequest req, HTTPResponse response) =>
                {
                    // The body must be a JSON object whose values are all integers. The
                    // "active_guild_members" key is required, because the dictionary indexer
                    // throws when it is missing.
                    Dictionary<string, int> values = JsonConvert.DeserializeObject<Dictionary<string, int>>(response.DataAsText);
                    // Clamped so the count never drops below 1. A server value of 0 is shown as 1,
                    // which is the player.
                    ActiveMembers = Mathf.Max(values["active_guild_members"], 1);
                });
            request.AddField("player", Session.Instance.PlayerId);
            request.AddField("sessionKey", Session.Instance.SessionKey);
            HTTPRequestManager.Instance.AddRequest(request);
        }
    }

    /// <summary>
    /// The guard is &gt;= 0, unlike the request and message-all counters, so a value sitting at
    /// exactly 0 still ticks. Worked example: at 1 with seconds = 1 it becomes 0 and pulls. On the
    /// next tick it becomes -1 and pulls again, unless the first Pull's response has already set a
    /// fresh positive value. Once negative, the countdown stays idle until Pull sets it.
    /// </summary>
    void DecrementSecondsToNextDonationsInterval(int seconds)
    {
        if (SecondsToNextBoosterDonationsInterval >= 0)
        {
            SecondsToNextBoosterDonationsInterval -= seconds;
            if (SecondsToNextBoosterDonationsInterval <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Idle at 0 or below. Worked example: at 3 with ticks of 2 seconds it goes 3 → 1 with no pull,
    /// then 1 → -1 with a pull, after which CanMakeRequest is true. RequestBoosters or Pull restart
    /// it.
    /// </summary>
    void DecrementSecondsToNextRequest(int seconds)
    {
        if (SecondsToNextRequest > 0)
        {
            SecondsToNextRequest -= seconds;
            if (SecondsToNextRequest <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Same countdown pattern as the request timer. It is armed by MessageAll's success callback or
    /// by Pull, and when it expires it pulls fresh guild state.
    /// </summary>
    void DecrementSecondsToNextMessageAll(int seconds)
    {
        if (SecondsToNextMessageAll > 0)
        {
            SecondsToNextMessageAll -= seconds;
            if (SecondsToNextMessageAll <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Same &gt;= 0 guard as the donations interval, so a countdown landing on exactly 0 ticks once
    /// more to a negative value and can pull a second time.
    /// </summary>
    void DecrementSecondsToNextGiftPointsInterval(int seconds)
    {
        if (SecondsToNextGiftPointsInterval >= 0)
        {
            SecondsToNextGiftPointsInterval -= seconds;
            if (SecondsToNextGiftPointsInterval <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Opens the guild screen through three gates in order: the fame level check, then the player's
    /// cheater flag, then whether a GuildUI exists. With no GuildUI instance, nothing happens.
    /// </summary>
    public void ShowUI()
    {
        if (!IsUnlocked())
        {
            List<MessageBox.ButtonData> buttons;

            // The locked message is formatted with fameLevelRequired + 1, while IsUnlocked
            // compares fameLevelRequired against the player's FameLevel.
            MessageBoxManager.Instance.Enqueue(
                String.Format("GUILD_FAME_LOCK".Localise(), fameLevelRequired + 1),
                true,
                buttons = new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });
        }
        else if (Session.Instance.Player.Cheater)
        {
            List<MessageBox.ButtonData> buttons;
            MessageBoxManager.Instance.Enqueue(
                String.Format("SERVER_CHEATER_GUILD_LOCKED".Localise(), new string[] { }),
                true,
                buttons = new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });
        }
        else if (Singleton<GuildUI>.Instance)
        {
            // Pulls first so the screen opens on current data. show_ui = true lets a "kicked"
            // response inside Pull run its UI handling even though the guild screen is still
            // inactive. Guild chat is joined only when the pull found a guild.
            Pull(() =>
            {
                if (PlayerGuild != null)
                {
                    Chat.JoinGuildChat(PlayerGuild.id);
                }
                Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenGuild");
                Singleton<GuildUI>.Instance.SM.SendEvent("Activate");
            }, true);
        }
    }

    /// <summary>
    /// Fetches the player's guild state with a GET and applies it. A non-null on_pulled marks a
    /// user-facing pull: ConnectingUI is pushed here and popped just before on_pulled runs.
    /// Background pulls from timers and chat pass null. show_ui only affects the "kicked" case.
    /// </summary>
    public void Pull(System.Action on_pulled = null, bool show_ui = false)
    {
        // Both early returns skip the request and never call on_pulled. A caller waiting on the
        // callback therefore gets nothing when guilds are disabled or no FrontEnd is loaded, for
        // example during a game.
        if (disableGuilds)
        {
            return;
        }

        if (FrontEnd.Instance == null)
        {
            return;
        }

        if (on_pulled != null)
        {
            ConnectingUI.Instance.Push();
        }

        // The player id and session key travel as query parameters on this GET.
        string uri = string.Format("v1/guild/get?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse response)
        {
            Debug.Log(response.DataAsText);
            // Json.NET turns nested objects and arrays into JObject or JArray values here. Each
            // later ToString() yields their JSON text, which is then deserialized again into the
            // typed models.
            Dictionary<string, object> values = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            if (values.ContainsKey("playerGuild"))
            {

                // A "playerGuild" key means the player is in a guild. Once that key is present,
                // "booster_requests" and the five countdown keys further down are required,
                // because the dictionary indexer throws when they are missing.
                string guildJson = values["playerGuild"].ToString();
                Guild newGuild = JsonConvert.DeserializeObject<Guild>(guildJson);
                newGuild.boosterCardRequests = JsonConvert.DeserializeObject<List<GuildBoosterCardRequest>>(values["booster_requests"].ToString());

                // Members, arena score and active count are optional. When a key is absent the new
                // Guild keeps its deserialized defaults, and ActiveMembers keeps its previous
                // value.
                if (values.ContainsKey("members"))
                {
                    List<GuildMember> members = JsonConvert.DeserializeObject<List<GuildMember>>(values["members"].ToString());
                    newGuild.SetMembers(members);
                }

                if (values.ContainsKey("arenaScore"))
                {
                    newGuild.arenaScore = Convert.ToInt32(values["arenaScore"]);
                }

                if (values.ContainsKey("active_guild_members"))
                {
                    ActiveMembers = Mathf.Max(Convert.ToInt32(values["active_guild_members"]), 1);
                }

                // The setter compares ids with the old guild: a new guild rebuilds all chat items,
                // while the same guild keeps chat messages and refreshes only the request items.
                PlayerGuild = newGuild;

                // Only a JSON null for "playerGuild" gives a null guild here, and then the quest
                // hook is skipped.
                if (PlayerGuild != null)
                {
                    Singleton<QuestManager>.Instance.OnJoinGuild();
                }

                // This value is read as a long and cast down to int. The other counters are read
                // directly as int.
                SecondsToNextRequest = (int)(long)JsonConvert.DeserializeObject<long>(values["seconds_to_next_booster_card_request"].ToString());
                SecondsToNextBoosterDonationsInterval = JsonConvert.DeserializeObject<int>(values["seconds_to_next_donations_interval"].ToString());
                BoosterDonationsLeft = JsonConvert.DeserializeObject<int>(values["remaining_donations"].ToString());
                SecondsToNextMessageAll = JsonConvert.DeserializeObject<int>(values["seconds_to_next_message_all"].ToString());
                SecondsToNextGiftPointsInterval = JsonConvert.DeserializeObject<int>(values["seconds_to_next_gift_points_interval"].ToString());

                // Guild messages go to the mailbox only on background pulls, that is, when
                // on_pulled is null and a MailBoxUI exists.
                if (on_pulled == null && Singleton<MailBoxUI>.Instance)
                {
                    Singleton<MailBoxUI>.Instance.AddGuildMessages(PlayerGuild.messages);
                }

                if(values.ContainsKey("gift_collections"))
                {
                    GiftCollections = Convert.ToInt32(values["gift_collections"]);
                }
            }
            else
            {
                // The "kicked" branch is handled in full only when the caller asked for UI or the
                // guild screen is open. Otherwise control falls through to PlayerGuild = null, and
                // the invitation lists keep their previous contents.
                if (values.ContainsKey("kicked"))
                {
                    if (show_ui || Singleton<GuildUI>.Instance != null && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive")
                    {
                        PlayerGuild = null;
                        ConnectingUI.Instance.Pop();
                        string name = Convert.ToString(values["kicked"]);
                        if (Singleton<GuildUI>.Instance != null)
                        {
                            Singleton<GuildUI>.Instance.SM.SendEvent("Quit");
                        }
                        // Queues a "guild_reset" command after a kick.
                        CommandManager.Command command = new CommandManager.Command
                        {
                            cmd = "guild_reset"
                        };

                        CommandManager.Packet packet = new CommandManager.Packet();
                        packet.commands.Add(command);
                        CommandManager.Instance.AddPacket(packet);

                        List<MessageBox.ButtonData> buttons;

                        MessageBoxManager.Instance.Enqueue(
                            string.Format("GUILD_PLAYER_KICKED_OUT".Localise(), name),
                            false,
                            buttons = new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });

                        // Returning here skips the final block, so on_pulled is not called after a
                        // kick. ConnectingUI was popped a few lines earlier instead.
                        return;
                    }
                }
                else
                {
                    // No guild and no kick: the lists are replaced, so keys missing from the
                    // response leave them empty rather than stale.
                    GuildInvitations = new List<Guild>();
                    if (values.ContainsKey("guildInvitations"))
                    {
                        GuildInvitations = JsonConvert.DeserializeObject<List<Guild>>(values["guildInvitations"].ToString());
                    }

                    GuildsToJoin = new List<Guild>();
                    if (values.ContainsKey("guildsToJoin"))
                    {
                        GuildsToJoin = JsonConvert.DeserializeObject<List<Guild>>(values["guildsToJoin"].ToString());
                    }

                    // Cleared first, then replaced by the server's set when present. This discards
                    // entries that RequestToJoinGuild added locally.
                    PlayerJoinRequests.Clear();
                    if (values.ContainsKey("joinRequests"))
                    {
                        PlayerJoinRequests = JsonConvert.DeserializeObject<HashSet<string>>(values["joinRequests"].ToString());
                    }
                }
                // Runs for both no-guild outcomes that reach it, which clears all chat item lists
                // through the setter.
                PlayerGuild = null;
            }

            // The pop comes before on_pulled, so a callback that starts another Push/Pop pair sees
            // a balanced counter.
            if (on_pulled != null)
            {
                ConnectingUI.Instance.Pop();
                on_pulled();
            }

        });

        HTTPRequestManager.Instance.AddRequest(request);
    }

    /// <summary>
    /// Replaces a guild's member list with a fresh one from the server. A null guild sends nothing
    /// and never calls on_pulled.
    /// </summary>
    public void PullGuildMembers(Guild guild, System.Action on_pulled)
    {
        if (guild != null)
        {
            ConnectingUI.Instance.Push();

            string uri = string.Format("v1/guild/getmembers?player={0}&sessionKey={1}&guild={2}", Session.Instance.PlayerId, Session.Instance.SessionKey, guild.id);
            HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse response)
            {
                Debug.Log(response.DataAsText);
                List<GuildMember> members = JsonConvert.DeserializeObject<List<GuildMember>>(response.DataAsText);
                if (guild != null)
                {
                    guild.SetMembers(members);
                   
                    // on_pulled runs before the ConnectingUI pop, while the spinner is still
                    // shown.
                    if (on_pulled != null)
                    {
                        on_pulled();
                    }
                }

                ConnectingUI.Instance.Pop();
            });

            HTTPRequestManager.Instance.AddRequest(request);
        }
    }

    /// <summary>
    /// The invitation is removed locally before the server sees the decline, so it vanishes from
    /// the list at once. The next Pull replaces GuildInvitations from the server either way.
    /// </summary>
    public void DenyInvite(Guild guild)
    {
        GuildInvitations.Remove(guild);
        CommandManager.Command command = new CommandManager.Command
        {
            cmd = "guild_invite_decline"
        };
        command.args.Add("player", Session.Instance.PlayerId);
        command.args.Add("guildId", guild.id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // Every validate callback in this class reads the response as a JArray whose first element
        // carries a "resp" object. This one only logs the response and returns true.
        packet.validate = (object response) =>
        {
            Debug.Log(response);
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// on_success runs only when the server reports success and the follow-up Pull has finished. On
    /// failure the spinner is popped and the caller is not told.
    /// </summary>
    public void JoinGuild(Guild guild, System.Action on_success)
    {
        ConnectingUI.Instance.Push();

        CommandManager.Command command = new CommandManager.Command
        {
            cmd = "guild_join"
        };
        command.args.Add("player", Session.Instance.PlayerId);
        command.args.Add("guildId", guild.id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) =>
        {
            Debug.Log(response);
            // Typical response shape: [{"resp": {"success": true, ...}}]. A response that is not a
            // JArray, or that lacks "resp" or "success", throws here.
            JArray resp_array = response as JArray;
            JObject resp = resp_array[0]["resp"] as JObject;

            if ((bool)resp["success"])
            {
                // Pull pushes its own ConnectingUI entry, so the pop just below does not hide the
                // spinner while the pull is in flight. The join announcement is published only
                // when the pull confirms a guild, and it goes out after guild chat is joined so it
                // reaches the new guild's channel.
                Pull(() =>
                {
                    if (PlayerGuild != null)
                    {
                        List<string> msg_params = new List<string>
                        {
                            "GUILD_SOCIAL_MESSAGES_JOINED_GUILD",
                            Session.Instance.Player.PlayerName
                        };

                        Chat.JoinGuildChat(PlayerGuild.id);
                        Chat.PublishMessageWithData(msg_params, "pull");
                        Singleton<GuildWarController>.Instance.PullEventData();
                    }

                    if (on_success != null)
                    {
                        on_success();
                    }

                });
            }

            ConnectingUI.Instance.Pop();
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Sends a join request and records the guild id in PlayerJoinRequests straight away, without
    /// waiting for the reply. That set is replaced on the next Pull that finds no guild.
    /// </summary>
    public void RequestToJoinGuild(Guild guild)
    {
        if (guild != null)
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command
            {
                cmd = "guild_request_join"
            };
            command.args.Add("guildId", guild.id);
            // Server time is converted to milliseconds, matching ChatItemBase.TimeStamp. For
            // example, 120 s is sent as 120000.
            command.args.Add("chat_timestamp", Shop.Instance.ServerTimeSeconds * 1000);

            CommandManager.Packet packet = new CommandManager.Packet();
            // The confirmation box appears only on success. On failure the spinner is popped with
            // no message.
            packet.validate = (object response) =>
            {
                ConnectingUI.Instance.Pop();
                JArray resp_array = response as JArray;
                JObject resp = resp_array[0]["resp"] as JObject;

                if ((bool)resp["success"])
                {

                    MessageBoxManager.Instance.Enqueue(
                        "GUILD_SOCIAL_REQUEST_TO_JOIN_SENT".Localise(),
                        true,
                        new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });
                }
                return true; };

            packet.commands.Add(command);
            CommandManager.Instance.AddPacket(packet);
            PlayerJoinRequests.Add(guild.id);
        }
    }

    /// <summary>
    /// Runs only when the current player has invite rights in the given guild. Otherwise nothing is
    /// sent and on_success is not called.
    /// </summary>
    public void AcceptJoinRequest(Guild guild, GuildJoinRequest request, System.Action on_success)
    {
        if (guild != null && guild.CanInvite(Session.Instance.PlayerId))
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command
            {
                cmd = "guild_accept_join_request"
            };
            command.args.Add("guildId", guild.id);
            command.args.Add("requesting_player_id", request.playerId);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.validate = (object response) =>
            {
                ConnectingUI.Instance.Pop();
                JArray resp_array = response as JArray;
                JObject resp = resp_array[0]["resp"] as JObject;

                if ((bool)resp["success"])
                {
                    List<string> msg_params = new List<string>
                    {
                        "GUILD_SOCIAL_MESSAGES_ACCEPTED_INTO_GUILD",
                        request.playerName,
                        Session.Instance.Player.PlayerName
                    };

                    // Tagged "pull", so every guild member's OnMessageReceived re-pulls and sees
                    // the new member.
                    Chat.PublishMessageWithData(msg_params, "pull");

                    if (on_success != null)
                    {
                        on_success();
                    }
                }

                return true;
            };

            packet.commands.Add(command);
            CommandManager.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Same permission gate and response handling as AcceptJoinRequest.
    /// </summary>
    public void DenyJoinRequest(Guild guild, GuildJoinRequest request, System.Action on_success)
    {
        if (guild != null && guild.CanInvite(Session.Instance.PlayerId))
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command
            {
                cmd = "guild_deny_join_request"
            };
            command.args.Add("guildId", guild.id);
            command.args.Add("requesting_player_id", request.playerId);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.validate = (object response) =>
            {
                ConnectingUI.Instance.Pop();
                JArray resp_array = response as JArray;
                JObject resp = resp_array[0]["resp"] as JObject;

                if ((bool)resp["success"])
                {
                    List<string> msg_params = new List<string>
                    {
                        "GUILD_SOCIAL_MESSAGES_DENIED_INTO_GUILD",
                        request.playerName,
                        Session.Instance.Player.PlayerName
                    };

                    // Tagged "info" rather than "pull", so receivers show the text without
                    // re-pulling guild state.
                    Chat.PublishMessageWithData(msg_params, "info");

                    if (on_success != null)
                    {
                        on_success();
                    }
                }

                return true;
            };

            packet.commands.Add(command);
            CommandManager.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Local removal only, matched by reference to the request object, and no server command is
    /// sent. The next RebuildChatItems or RefreshChatItems recreates the items from
    /// PlayerGuild.joinRequests.
    /// </summary>
    public void DeleteJoinRequest(GuildJoinRequest request)
    {
        JoinRequestChatItems.RemoveAll(x => x.Request == request);
    }

    /// <summary>
    /// Asynchronous guild search. on_complete receives the deserialized list, which can be null if
    /// the body is JSON null.
    /// </summary>
    public void SearchForGuild(string str, bool joinable_only, string language, int min_fame_level, int max_fame_level, System.Action<List<Guild>> on_complete)
    {
        // The bool is formatted by .NET as "True" or "False", so joinable_only = true produces
        // joinableonly=True.
        string uri = string.Format("v1/guild/getguilds?player={0}&sessionKey={1}&name={2}&joinableonly={3}&language={4}&minfamelevel={5}&maxfamelevel={6}",
            Session.Instance.PlayerId, Session.Instance.SessionKey, str, joinable_only, language, min_fame_level, max_fame_level);
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse response)
        {
            Debug.Log(response.DataAsText);
            List<Guild> guilds = JsonConvert.DeserializeObject<List<Guild>>(response.DataAsText);
            if (on_complete != null)
            {
                on_complete(guilds);
            }
        });

        HTTPRequestManager.Instance.AddRequest(request);
    }

    /// <summary>
    /// The command is built and queued only inside the SpendGold callback, so the create request
    /// goes out from there with createGuildCost as the amount.
    /// </summary>
    public void CreateGuild(Guild guild, System.Action on_success)
    {
        Session.Instance.Player.SpendGold(createGuildCost, () =>
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "guild_create";
            command.args.Add("player", Session.Instance.PlayerId);
            command.args.Add("name", guild.name);
            command.args.Add("motto", guild.motto);
            // Crest values, minimum fame level and access type are sent as their ToString() text.
            command.args.Add("crestBG", guild.crestBG.ToString());
            command.args.Add("crestIcon", guild.crestIcon.ToString());
            command.args.Add("crestBGColor", guild.crestBGColor.ToString());
            command.args.Add("language", guild.language);
            command.args.Add("minFameLevel", guild.minFameLevel.ToString());
            command.args.Add("accessType", guild.accessType.ToString());

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = delegate (object response)
            {
                Debug.Log(response);
                JArray resp_array = response as JArray;
                JObject resp = resp_array[0]["resp"] as JObject;
                // The new guild is parsed and installed only when a callback was supplied. Without
                // one, PlayerGuild stays unset until a later Pull. The quest hook and the pop run
                // in both cases.
                if (on_success != null)
                {
                    Guild newGuild = JsonConvert.DeserializeObject<Guild>(resp["playerGuild"].ToString());
                    if (newGuild != null)
                    {
                        PlayerGuild = newGuild;
                        // Copies the server-assigned id onto the guild object the GuildUI holds.
                        if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo.Guild != null)
                        {
                            Singleton<GuildUI>.Instance.guildInfo.Guild.id = newGuild.id;
                        }
                        Chat.JoinGuildChat(PlayerGuild.id);
                    }

                    on_success();
                }

                Singleton<QuestManager>.Instance.OnJoinGuild();
                ConnectingUI.Instance.Pop();
                return true;
            };

            CommandManager.Instance.AddPacket(packet);
        });
    }

    /// <summary>
    /// PlayerGuild is cleared as soon as the command is queued, before the server answers, so the
    /// UI stops showing the guild at once.
    /// </summary>
    public void LeaveGuild()
    {
        if (PlayerGuild != null)
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "guild_leave";
            command.args.Add("player", Session.Instance.PlayerId);
            command.args.Add("guildId", PlayerGuild.id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                ConnectingUI.Instance.Pop();
                JArray resp_array = response as JArray;
                JObject resp = resp_array[0]["resp"] as JObject;

                // On success the departure notice is published before LeaveGuildChat, while the
                // client is still in the guild channel. The "pull" tag makes the remaining members
                // refresh.
                if ((bool)resp["success"])
                {
                    List<string> msg_params = new List<string>
                    {
                        "GUILD_SOCIAL_MESSAGES_PLAYER_LEFT_GUILD",
                        Session.Instance.Player.PlayerName
                    };

                    Chat.PublishMessageWithData(msg_params, "pull");
                    Chat.LeaveGuildChat();
                    Singleton<GuildWarController>.Instance.PullEventData();
                    Singleton<GuildUI>.Instance.SM.SendEvent("Quit");
                }

                Debug.Log(response);
                return true;
            };

            CommandManager.Instance.AddPacket(packet);

            PlayerGuild = null;
        }
    }

    /// <summary>
    /// Fetches invitable players. min_fame_level is sent as the "famelevel" parameter, and
    /// on_receive_players gets the deserialized list.
    /// </summary>
    public void SearchForPlayers(string search, string language, int min_fame_level, System.Action<List<PlayerInfo>> on_receive_players)
    {
        string uri = string.Format("v1/guild/getinvitableplayers?player={0}&sessionKey={1}&name={2}&famelevel={3}&language={4}", 
                Session.Instance.PlayerId, Session.Instance.SessionKey, search, min_fame_level, language);

        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse response)
        {
            Debug.Log(response.DataAsText);
            List<PlayerInfo> players = JsonConvert.DeserializeObject<List<PlayerInfo>>(response.DataAsText);
            if (on_receive_players != null)
            {
                on_receive_players(players);
            }
        });

        HTTPRequestManager.Instance.AddRequest(request);
    }

    /// <summary>
    /// Adds the request locally before the server replies, so it shows at once. The request's id
    /// stays unset until validate copies it from the response. PlayerGuild must be non-null.
    /// </summary>
    public void RequestBoosters(Card.ECardElement element)
    {
        GuildBoosterCardRequest request = new GuildBoosterCardRequest();
        // Milliseconds, the same unit as the chat item timestamps that order the chat history.
        request.chatTimeStamp = Shop.Instance.ServerTimeSeconds * 1000;
        request.element = element;
        request.playerId = Session.Instance.PlayerId;
        PlayerGuild.boosterCardRequests.Add(request);

        ChatItemBoosterRequest chat_item_request = new ChatItemBoosterRequest(request);
        BoosterRequestChatItems.Add(chat_item_request);

        // The chat view is updated directly only while guildInfo is in its "Chat" state. Otherwise
        // the item waits in BoosterRequestChatItems until the view is rebuilt.
        if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
        {
            Singleton<GuildUI>.Instance.guildInfo.AddChatBoosterRequest(chat_item_request);
        }

        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "guild_request_booster_card";
        command.args.Add("guildId", PlayerGuild.id);
        command.args.Add("element", element.ToString());
        command.args.Add("chat_time_stamp", request.chatTimeStamp);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) =>
        {
            Debug.Log(response);
            JArray resp_array = response as JArray;
            JObject resp = resp_array[0]["resp"] as JObject;
            // Stores the server id on the same request object held in the guild and the chat item,
            // so later donations can name it.
            string id = (string)resp["id"];
            request.id = id;
            Chat.PublishMessageWithData(new List<string>(), "pull");
            Singleton<QuestManager>.Instance.OnRequestBoostersGuild(element);
            return true;
        };

        CommandManager.Instance.AddPacket(packet);

        // Starts the request cooldown, so CanMakeRequest turns false until the countdown reaches 0
        // or a Pull resets it.
        SecondsToNextRequest = secondsBetweenBoosterCardRequests;
    }


    /// <summary>
    /// Records the donation, awards gift points, removes the card and spends one donation slot, all
    /// locally before the server command is queued.
    /// </summary>
    public void DonateBooster(GuildBoosterCardRequest request, FeederCard card)
    {
        request.donations.Add(new GuildBoosterCardDonation(Session.Instance.PlayerId, card.Id));

        if (PlayerGuild != null)
        {
            // Points come from giftPointsPerRarity by the rarity's integer value. With [1, 2, 5,
            // 10, 20], a rarity valued 2 earns 5 points. The list needs an entry for every rarity
            // a card can have.
            PlayerGuild.AddGiftPoints(Session.Instance.PlayerId, giftPointsPerRarity[(int)card.rarity]);
        }

        Session.Instance.Player.RemoveFeederCard(card);
        // Counts down the donations left in the current interval. The next Pull overwrites it with
        // the server's "remaining_donations".
        BoosterDonationsLeft -= 1;

        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "guild_donate_booster_card";
        command.args.Add("guildId", PlayerGuild.id);
        command.args.Add("request_id", request.id);
        command.args.Add("booster_id", card.Id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) =>
        {
            Debug.Log(response);
            Chat.PublishMessageWithData(new List<string>(), "pull");
            Singleton<QuestManager>.Instance.OnDonateBoostersGuild();
            Analytics.OnDonateBoosterCard(card);
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Removes the request's chat items by reference. While the chat view is open, it also destroys
    /// every booster request row whose item wraps that same request.
    /// </summary>
    public void DeleteBoosterRequest(GuildBoosterCardRequest request)
    {
        BoosterRequestChatItems.RemoveAll(x => x.Request == request);

        if(Singleton<GuildUI>.Instance != null && 
            Singleton<GuildUI>.Instance.guildInfo != null &&
            Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
        {
            GuildBoosterRequestMessageUI[] boosterMessages = 
                Singleton<GuildUI>.Instance.guildInfo.GetComponentsInChildren<GuildBoosterRequestMessageUI>();
            foreach(GuildBoosterRequestMessageUI requestMessage in boosterMessages)
            {
                if(requestMessage.BoosterRequest.Request == request)
                {
                    Destroy(requestMessage.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Spends giftPointsRequiredForReward of the player's gift points locally. For example, 130
    /// points with a requirement of 100 leaves 30. It then grants every Reward component on this
    /// GameObject under the "guild" key, which is cleared first so only this collection's rewards
    /// are shown.
    /// </summary>
    public void CollectBonusGift()
    {
        if(PlayerGuild != null)
        {
            PlayerGuild.SetGiftPoints(Session.Instance.PlayerId, PlayerGuild.GetGiftPoints(Session.Instance.PlayerId) - GuildController.Instance.giftPointsRequiredForReward);

            Singleton<ReceivedRewardsManager>.Instance.Clear("guild");
            Reward[] rewards = GetComponents<Reward>();
            foreach (Reward reward in rewards)
            {
                reward.GiveReward("guild", false, true);
            }

            if (Singleton<GuildUI>.Instance)
            {
                Singleton<GuildUI>.Instance.GiveRewards("guild");
            }

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "guild_collect_bonus_gift";
            List<string> reward_ids = new List<string>();
            // The ids of the rewards just granted are sent, so the server knows which rewards this
            // collection gave.
            rewards.ToList().ForEach(x => reward_ids.Add(x.Id));
            command.args.Add("rewards", reward_ids);
            command.args.Add("guildId", PlayerGuild.id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                Debug.Log(response);

                Singleton<QuestManager>.Instance.OnCollectGiftBoxGuild();
                Analytics.OnCollectGiftBoxGuild();

                return true;
            };

            CommandManager.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Handles each incoming guild chat message, and ignores all of them while the player has no
    /// guild.
    /// </summary>
    public void OnMessageReceived(Chat.Message message)
    {
        if (PlayerGuild != null)
        {
            // The "pull" tag is how other clients ask this one to refresh guild state.
            if (message.data == "pull")
            {
                Pull(null);
            }

            // An empty string or "[]" counts as no visible text, so tag-only messages such as the
            // ones published with an empty parameter list add no chat item.
            if (message.message != string.Empty && message.message != "[]")
            {
                ChatItemMessage chatItemMessage = new ChatItemMessage(message);
                MessageChatItems.Add(chatItemMessage);
                // Keeps at most maxMessagesToShow items, oldest first out. With a limit of 50 and
                // 53 items, the UI objects at indices 0 to 2 are destroyed and those three items
                // removed.
                if(MessageChatItems.Count > maxMessagesToShow)
                {
                    for(int i=0; i< MessageChatItems.Count - maxMessagesToShow; i++)
                    {
                        Destroy(MessageChatItems[i].ui);
                    }
                    MessageChatItems.RemoveRange(0, MessageChatItems.Count - maxMessagesToShow);
                }
                if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
                {
                    Singleton<GuildUI>.Instance.guildInfo.AddChatItem(chatItemMessage);
                }
            }
        }
    }

    /// <summary>
    /// Sends an invitation from the player's current guild, and only when the player may invite in
    /// it. The confirmation box appears whatever the response says.
    /// </summary>
    public void SendInvite(Guild inviting_guild, PlayerInfo invited_player)
    {
        if (PlayerGuild != null && PlayerGuild.CanInvite(Session.Instance.PlayerId))
        {
            ConnectingUI.Instance.Push();

            CommandManager.Command command = new CommandManager.Command
            {
                cmd = "guild_invite"
            };
            command.args.Add("player", Session.Instance.PlayerId);
            command.args.Add("invitedPlayer", invited_player.playerId);
            command.args.Add("guildId", PlayerGuild.id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                Debug.Log(response);
                ConnectingUI.Instance.Pop();
                MessageBoxManager.Instance.Enqueue(
                    "GUILD_INVITE_SENT".Localise(),
                    true,
                    new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });
                return true;
            };

            CommandManager.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Unlocked when the player's FameLevel is at least fameLevelRequired. For example, a
    /// requirement of 10 is met at FameLevel 10.
    /// </summary>
    public bool IsUnlocked()
    {
        return fameLevelRequired <= Session.Instance.Player.FameLevel;
    }

    /// <summary>
    /// The map alert shows until the "OpenGuild" onboarding step is done. After that it shows for
    /// pending invites when the player has no guild, and for an available booster request when the
    /// player has one.
    /// </summary>
    public bool ShouldShowMapAlert()
    {
        if (!Onboarding.OnboardingManager.Instance.HasCompleted("OpenGuild"))
        {
            return true;
        }

        if (PlayerGuild == null)
        {
            if (HasInvites())
            {
                return true;
            }
        }
        else
        {
            if (CanMakeRequest())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for any value at or below 0, including negatives left after the countdown overshoots.
    /// </summary>
    public bool CanMakeRequest()
    {
        return SecondsToNextRequest <= 0;
    }

    public bool HasInvites()
    {
        return GuildInvitations != null && GuildInvitations.Count > 0;
    }

    /// <summary>
    /// Sends a message to the whole guild. Only whitespace is checked by trimming, and the
    /// untrimmed message is sent. PlayerGuild must be non-null.
    /// </summary>
    public void MessageAll(string message)
    {
        if (message.Trim() != String.Empty)
        {
            ConnectingUI.Instance.Push();

            CommandManager.Packet packet = new CommandManager.Packet();

            CommandManager.Command command = new CommandManager.Command
            {
                cmd = "guild_message_all"
            };
            command.args.Add("message", message);
            command.args.Add("guildId", PlayerGuild.id);

            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                ConnectingUI.Instance.Pop();
                JArray resp_array = response as JArray;
                JObject resp = resp_array[0]["resp"] as JObject;

                bool success = (bool)resp["success"];
                if (success)
                {
                    // On success the message-all cooldown starts locally. Push notifications are
                    // sent only after the server accepts the message.
                    Chat.PublishMessageWithData(new List<string>(), "pull");
                    SecondsToNextMessageAll = secondsBetweenMessageAll;
                    
                    MessageBoxManager.Instance.Enqueue(
                        "GUILD_MESSAGE_ALL_SENT_CONFIRMATION".Localise(),
                        true,
                        new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });

                    SendPushNotificationToMembers();
                }

                return true;
            };

            CommandManager.Instance.AddPacket(packet);
        }
    }

    // Sends Push Notification to all Guild Members.
    // Notification is sent in recipient's language setting
    void SendPushNotificationToMembers()
    {
        // Parallel lists: messages[i] is the text for playerIds[i]. The sender is skipped, so a
        // guild whose only member is the sender produces two empty lists.
        List<string> playerIds = new List<string>();
        List<string> messages = new List<string>();

        // Localisation works through the manager's active language, so it is switched to each
        // member's language in turn. The player's own language is saved here and restored after
        // the loop.
        string currentLanguage = LocalisationManager.Instance.ActiveLanguage;
        foreach (GuildMember member in this.PlayerGuild.members)
        {
            if (member.playerId != Session.Instance.PlayerId)
            {
                playerIds.Add(member.playerId);
                string locID = "NOTIFICATION_MESSAGE_FROM_GUILD";
                LocalisationManager.Instance.SetLanguage(member.language);
                messages.Add(locID.Localise());
            }
        }

        // Posted as a JSON body rather than form fields.
        Dictionary<string, object> jsonPayload = new Dictionary<string, object> {
            { "player", Session.Instance.PlayerId },
            { "sessionKey", Session.Instance.SessionKey },
            { "player_ids", playerIds },
            { "messages", messages }
        };

        LocalisationManager.Instance.SetLanguage(currentLanguage);

        var req = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/player/pushnotifications")), HTTPMethods.Post,
                                  (req_, response) =>
        {
            var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            // The response must hold "success" and "num_recipients". The count is only logged.
            var success = (bool)json["success"];
            var recipients = Convert.ToInt32(json["num_recipients"]);

            if (success)
            {
                Debug.Log("Push notifications successfully sent to " + recipients + " guild members");
            }
        });

        req.RawData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonPayload));
        req.AddHeader("Content-Type", "application/json");
        HTTPRequestManager.Instance.AddRequest(req);
    }

    /// <summary>
    /// Sends the current crest, fame limit, access type, motto and language of PlayerGuild, so
    /// callers edit those fields on PlayerGuild before calling. No validate callback is set.
    /// </summary>
    public void SendEditCommand()
    {
        if (PlayerGuild != null)
        {
            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "guild_edit";
            command.args.Add("guildId", PlayerGuild.id);
            command.args.Add("crest_bg", PlayerGuild.crestBG);
            command.args.Add("crest_bg_color", PlayerGuild.crestBGColor);
            command.args.Add("crest_icon", PlayerGuild.crestIcon);
            command.args.Add("min_fame_level", PlayerGuild.minFameLevel);
            command.args.Add("access_type", PlayerGuild.accessType.ToString());
            command.args.Add("motto", PlayerGuild.motto);
            command.args.Add("language", PlayerGuild.language);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            CommandManager.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Kicks a member of the current guild. PlayerGuild must be non-null.
    /// </summary>
    public void KickMember(string kicked_id, System.Action on_success)
    {
        ConnectingUI.Instance.Push();

        // The member is looked up before the request, so the callback still has the name even
        // after a later Pull drops the member.
        GuildMember member = PlayerGuild.GetMember(kicked_id);
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "guild_kick";
        command.args.Add("guildId", PlayerGuild.id);
        command.args.Add("kicked_id", kicked_id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.validate = (object response) =>
        {
            ConnectingUI.Instance.Pop();

            JArray resp_array = response as JArray;
            JObject resp = resp_array[0]["resp"] as JObject;

            bool success = (bool)resp["success"];
            if (success)
            {
                List<string> msg_params = new List<string>
                {
                    "GUILD_SOCIAL_MESSAGES_PLAYER_KICKED",
                    member.name,
                    Session.Instance.Player.PlayerName
                };

                Chat.PublishMessageWithData(msg_params, "pull");

                if (on_success != null)
                {
                    on_success();
                }
            }

            return true;
        };

        packet.commands.Add(command);
        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Changes a member's rank, captures the old position for choosing the announcement, and calls
    /// on_success only when the server reports success.
    /// </summary>
    public void ChangeMemberPosition(EGuildPosition new_position, string target_player_id, System.Action on_success)
    {
        ConnectingUI.Instance.Push();

        GuildMember member = PlayerGuild.GetMember(target_player_id);
        EGuildPosition old_position = member.position;
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "guild_change_member_position";
        command.args.Add("guildId", PlayerGuild.id);
        command.args.Add("position", new_position.ToString());
        command.args.Add("target_player_id", target_player_id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.validate = (object response) =>
        {
            ConnectingUI.Instance.Pop();
            JArray resp_array = response as JArray;
            JObject resp = resp_array[0]["resp"] as JObject;
            bool success = (bool)resp["success"];
            if (success)
            {
                List<string> msg_params;
                // Becoming Leader gets its own message whatever the old position was. Otherwise a
                // larger enum value counts as a demotion, so the ordering of EGuildPosition
                // decides which message is sent.
                if (new_position == EGuildPosition.Leader)
                {
                    msg_params = new List<string>
                    {
                        "GUILD_SOCIAL_MESSAGE_NEW_LEADER",
                        member.name
                    };

                    Chat.PublishMessageWithData(msg_params, "pull");
                }
                else if (old_position < new_position)
                {
                    msg_params = new List<string>
                        {
                            "GUILD_SOCIAL_MESSAGES_PLAYER_DEMOTED",
                            member.name,
                            Session.Instance.Player.PlayerName
                        };

                    Chat.PublishMessageWithData(msg_params, "pull");
                }
                else
                {
                    msg_params = new List<string>
                        {
                            "GUILD_SOCIAL_MESSAGES_PLAYER_PROMOTED",
                            member.name,
                            Session.Instance.Player.PlayerName
                        };

                    Chat.PublishMessageWithData(msg_params, "pull");
                }

                if (on_success != null)
                {
                    on_success();
                }
            }

            return true;
        };

        packet.commands.Add(command);
        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Full rebuild for a newly set guild. Chat messages are cleared too, and only requests present
    /// in PlayerGuild are recreated.
    /// </summary>
    public void RebuildChatItems()
    {
        BoosterRequestChatItems.Clear();
        JoinRequestChatItems.Clear();
        MessageChatItems.Clear();

        if (PlayerGuild != null)
        {
            foreach (GuildBoosterCardRequest request in PlayerGuild.boosterCardRequests)
            {
                ChatItemBoosterRequest chatItemRequest = new ChatItemBoosterRequest(request);
                BoosterRequestChatItems.Add(chatItemRequest);
            }

            // Join requests from players who are already members are skipped, so accepted players
            // stop showing as requests.
            foreach (GuildJoinRequest joinRequest in PlayerGuild.joinRequests)
            {
                if (!PlayerGuild.IsGuildMember(joinRequest.playerId))
                {
                    ChatItemJoinRequest chatJoinItemRequest = new ChatItemJoinRequest(joinRequest);
                    JoinRequestChatItems.Add(chatJoinItemRequest);
                }
            }
        }
    }

    /// <summary>
    /// Used when the same guild is set again. Chat messages are kept, and PlayerGuild must be
    /// non-null.
    /// </summary>
    public void RefreshChatItems()
    {
        BoosterRequestChatItems.Clear();
        JoinRequestChatItems.Clear();

        foreach (GuildBoosterCardRequest request in PlayerGuild.boosterCardRequests)
        {
            ChatItemBoosterRequest chatItemRequest = new ChatItemBoosterRequest(request);
            BoosterRequestChatItems.Add(chatItemRequest);
        }

        foreach (GuildJoinRequest joinRequest in PlayerGuild.joinRequests)
        {
            if (!PlayerGuild.IsGuildMember(joinRequest.playerId))
            {
                ChatItemJoinRequest chatJoinItemRequest = new ChatItemJoinRequest(joinRequest);
                JoinRequestChatItems.Add(chatJoinItemRequest);
            }
        }

        // An open chat view is redrawn, and booster donations are awarded through the GuildUI.
        if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
        {
            Singleton<GuildUI>.Instance.guildInfo.RefreshChatHistory();
            Singleton<GuildUI>.Instance.guildInfo.AwardBoosterDonations();
        }
    }

    public abstract partial class ChatItemBase
    {
        /// <summary>
        /// Each subclass wraps a single source object and exposes its timestamp, so the chat
        /// history can merge different kinds of entries.
        /// </summary>
        protected ChatItemBase()
        { }

        // Milliseconds; orders messages, booster requests and join requests in one chat history
        public abstract long TimeStamp { get; }
    }

    public partial class ChatItemMessage : ChatItemBase
    {
        private Chat.Message message;

        public ChatItemMessage(Chat.Message m)
        {
            message = m;
        }

        public Chat.Message Message { get { return message; } } 

        public override long TimeStamp
        {
            get { return message.timestamp; }
        }

        /// <summary>
        /// The chat row created for this message. OnMessageReceived destroys it when the message is
        /// trimmed.
        /// </summary>
        public GameObject ui { get; set; }
    }

    public partial class ChatItemBoosterRequest : ChatItemBase
    {
        /// <summary>
        /// Kept by reference, so DeleteBoosterRequest can find this item by comparing requests.
        /// </summary>
        private GuildBoosterCardRequest request;

        public ChatItemBoosterRequest(GuildBoosterCardRequest r)
        {
            request = r;
        }

        public GuildBoosterCardRequest Request { get { return request; } }

        public override long TimeStamp
        {
            get { return request.chatTimeStamp; }
        }
    }

    public partial class ChatItemJoinRequest : ChatItemBase
    {
        private GuildJoinRequest request;

        public ChatItemJoinRequest(GuildJoinRequest req)
        {
            request = req;
        }

        public GuildJoinRequest Request { get { return request; } }

        public override long TimeStamp
        {
            get { return request.chatTimeStamp; }
        }
    }

    /// <summary>
    /// Sets whether the player blocks guild invitations. Once the server answers, it pulls again
    /// and reloads the invitation list into the guild UI.
    /// </summary>
    public void SetBlockInvites(bool block)
    {
        ConnectingUI.Instance.Push();

        CommandManager.Command command = new CommandManager.Command
        {
            cmd = "set_block_invites"
        };
        command.args.Add("block", block);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) =>
        {
            Debug.Log(response);
            // The flag is stored without checking the response.
            Session.Instance.Player.BlockInvites = block;
            ConnectingUI.Instance.Pop();

            // The pop before Pull is balanced by Pull's own push, because a callback is passed.
            Pull(() =>
             {
                 Singleton<GuildUI>.Instance.AddGuildsToList(Singleton<GuildController>.Instance.GuildInvitations, true);
             });

            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Loads a guild member's player data as the duel opponent, then opens team choice in the
    /// screen matching gameMode. The matching UI must already be loaded, otherwise the method logs
    /// an error and returns without a request.
    /// </summary>
    public void OpenDuelTeamSelection(GuildMember member, DungeonFlow.EGameMode gameMode = DungeonFlow.EGameMode.GuildDuel)
    {
        if (gameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            if (Singleton<GuildUI>.Instance == null || 
                Singleton<GuildUI>.Instance.guildInfo == null ||
                Singleton<GuildUI>.Instance.guildInfo.guildDuel == null)
            {
                Debug.LogError("Guild UI not completely loaded");
                return;
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            if (Singleton<GuildWarUI>.Instance == null ||
                Singleton<GuildWarUI>.Instance.battleUI == null)
            {
                Debug.LogError("Guild War UI not completely loaded");
                return;
            }
        }
        
        ConnectingUI.Instance.Push();

        string uri = string.Format("v1/player/getplayerinfo?player={0}&sessionKey={1}&id_requested_player={2}",
            Session.Instance.PlayerId, Session.Instance.SessionKey, member.playerId);
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse response)
        {
            // A null response pops the spinner and opens nothing.
            if (response != null)
            {
                Debug.Log(response.DataAsText);
                StartCoroutine(OnOpponentInfoPull(response, member.playerId, gameMode));
            }
            else
            {
                // The coroutine pops the spinner in the success path, after the opponent is built.
                ConnectingUI.Instance.Pop();
            }
        });

        HTTPRequestManager.Instance.AddRequest(request);
    }

    /// <summary>
    /// Builds the opponent as a Player object parented to this controller, so ClearDuelPlayers can
    /// find and destroy it later.
    /// </summary>
    IEnumerator OnOpponentInfoPull(HTTPResponse response, string playerId, DungeonFlow.EGameMode gameMode)
    {
        Matchmaking.Opponent opponent = new Matchmaking.Opponent();
        opponent.playerId = playerId;
        GameObject go = Instantiate(Singleton<Matchmaking>.Instance.playerPrefab.gameObject);
        go.transform.SetParent(transform);
        // The text is parsed and serialized again, so Deserialize receives JSON written by
        // Json.NET rather than the raw response text. The coroutine waits until deserialization
        // finishes before using the player.
        yield return StartCoroutine(go.GetComponent<Player>().Deserialize(JsonConvert.SerializeObject(JsonConvert.DeserializeObject(response.DataAsText))));

        opponent.player = go.GetComponent<Player>();
        // opponentPlayer is set here, and OnWin and OnLose read its name, so they depend on this
        // coroutine having completed.
        opponentPlayer = opponent;

        ConnectingUI.Instance.Pop();

        // Any game mode other than the two handled here opens no team selection.
        if (gameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            Singleton<GuildUI>.Instance.guildInfo.guildDuel.ChooseTeam();
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            Singleton<GuildWarUI>.Instance.battleUI.ChooseTeam();
        }
        
    }

    /// <summary>
    /// Runs the caller's action first, then announces the duel win to the guild with a "pull" tag.
    /// </summary>
    public void OnWin(System.Action action)
    {
        action();
        List<string> msg_params = new List<string>
        {
            "GUILD_SOCIAL_MESSAGE_DUEL_SUCCESS",
            Session.Instance.Player.PlayerName,
            opponentPlayer.player.PlayerName
        };

        Chat.PublishMessageWithData(msg_params, "pull");
    }
    
    /// <summary>
    /// Same order as OnWin, with the failure message.
    /// </summary>
    public void OnLose(System.Action action)
    {
        action();
        List<string> msg_params = new List<string>
        {
            "GUILD_SOCIAL_MESSAGE_DUEL_FAIL",
            Session.Instance.Player.PlayerName,
            opponentPlayer.player.PlayerName
        };

        Chat.PublishMessageWithData(msg_params, "pull");
    }

    /// <summary>
    /// Destroys every Player under this controller, including opponents built by
    /// OnOpponentInfoPull.
    /// </summary>
    public void ClearDuelPlayers()
    {
        Player[] players = GetComponentsInChildren<Player>();
        foreach(Player player in players)
        {
            Destroy(player.gameObject);
        }
    }

    /// <summary>
    /// Appends the first element of each opponent archetype that is set. The list must already
    /// exist, and an unset archetype adds nothing.
    /// </summary>
    public void GetOpponentElements(ref List<Card.ECardElement> opponent_elements)
    {
        if(opponentArchetype1)
        {
            opponent_elements.Add(opponentArchetype1.elements[0]);
        }
        if (opponentArchetype2)
        {
            opponent_elements.Add(opponentArchetype2.elements[0]);
        }
    }

    /// <summary>
    /// Serialized so the id set by ResetId persists in the component's saved data.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    // Config (patched through GuildConfig)
    public int fameLevelRequired;
    public int maximumSize;
    public int createGuildCost;
    public int secondsBetweenBoosterCardRequests;
    public int numberOfBoostersToRequest;
    // Highest card rarity that may be donated to a booster request
    public Card.ECardRarity maxGiftRarity;
    public int giftPointsRequiredForReward;
    public int messageAllExpirationInSeconds;
    public int activityTimeoutInSeconds;
    /// <summary>
    /// Read once in Start for InvokeRepeating.
    /// </summary>
    public int heartBeatPeriodInSeconds = 60;
    public int maxBoosterDonationsPerInterval;
    public int boosterDonationIntervalInSeconds;
    public int secondsBetweenMessageAll;
    public int giftPointsIntervalInSeconds;
    public int giftPointsIntervalWarningInSeconds;
    /// <summary>
    /// Upper bound on MessageChatItems, applied in OnMessageReceived.
    /// </summary>
    public int maxMessagesToShow = 50;
    public bool disableGuilds;
    // Guild duel battle: dungeon, battle scene and team size
    public PVPDungeon dungeon;
    public string sceneName;
    public int partySize;
    public int joinRequestExpirationInSeconds;
    public int maxJoinRequests;
    // Gift points a donation earns, indexed by (int)Card.ECardRarity
    public List<int> giftPointsPerRarity = new List<int>();

    // Rank badge per EGuildPosition, indexed by (int)position
    public List<Sprite> memberStars;

    public StateMachine SM { get; private set; }

    /// <summary>
    /// Backing field for PlayerGuild. Writes should go through the setter so the chat lists stay in
    /// step.
    /// </summary>
    private Guild playerGuild;

    public List<Guild> GuildInvitations { get; private set; }
    public List<Guild> GuildsToJoin { get; private set; }
    // Guild ids this player has asked to join
    public HashSet<string> PlayerJoinRequests { get; private set; }

    /// <summary>
    /// Chat history sources, kept in step with PlayerGuild by its setter.
    /// </summary>
    public List<ChatItemMessage> MessageChatItems { get; private set; }
    public List<ChatItemBoosterRequest> BoosterRequestChatItems { get; private set; }
    public List<ChatItemJoinRequest> JoinRequestChatItems { get; private set; }

    // Guild members seen active recently, never below 1 (this player)
    public int ActiveMembers { get; private set; }
    /// <summary>
    /// Reset from the server on each Pull that finds a guild, and decremented locally by
    /// DonateBooster.
    /// </summary>
    public int BoosterDonationsLeft { get; private set; }
    /// <summary>
    /// Set from "gift_collections" when Pull sees that key, otherwise kept.
    /// </summary>
    public int GiftCollections { get; private set; }

    // Countdowns in seconds, driven by RealtimeManager and reset by Pull
    public int SecondsToNextRequest { get; private set; }
    public int SecondsToNextBoosterDonationsInterval { get; private set; }
    public int SecondsToNextMessageAll { get; private set; }
    public int SecondsToNextGiftPointsInterval { get; private set; }

    // The member being duelled and the two heroes chosen to face
    public Matchmaking.Opponent opponentPlayer;
    public Archetype opponentArchetype1;
    public Archetype opponentArchetype2;
}

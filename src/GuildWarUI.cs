/*
 * Runs the guild war screen from the StateMachine on the same object. State changes arrive in
 * OnStateMachineStateChange, which starts loading crest icons when the screen leaves "Inactive",
 * marks the battlelog for rebuilding on entering "Battlelog", and tears down the donation list,
 * the battle UI and the crest sprites on returning to "Inactive". While active, Update waits for
 * the crests before SetupBattlelog runs, then refreshes the key count, status text and attack
 * button. A log row's donate button leads to OpenArchetypeDonationUI and
 * GuildWarController.DonateArchetype. Attack and HandleBuyingBattleKeys gate battles on war time
 * and keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The guild war screen ("Battlelog"): how the current war stands, the guilds fighting it, the
/// guild's hero requests, the player's battle keys, and the way into a war battle through
/// battleUI (a GuildDuelUI in GuildWarBattle mode). Opened by GuildWarController for a signed-up
/// player while an event runs.
/// </summary>
public class GuildWarUI : Singleton<GuildWarUI>
{
    /// <summary>
    /// Root of the screen, shown whenever the state machine is not "Inactive".
    /// </summary>
    public GameObject ui;
    // Opponent and team choice for war battles
    public GuildDuelUI battleUI;

    public Text warStatusText;
    public Text battleKeysText;
    public Button attackButton;
    public Button buyKeysButton;
    public Button requestHeroButton;
    public Button closeButton;

    // Battlelog rows, each a GuildWarBattleInfoUI
    public Transform battlelogList;
    public GameObject battleInfoPrefab;

    // Hero donation to a guildmate's request
    public GameObject archetypeDonationUI;
    public Transform donationHeroList;
    public HeroCollectionItem donationHeroPrefab;

    public GameObject battleKeysPopupPrefab;

    public StateMachine SM { get; private set; }

    /// <summary>
    /// Holds visibility rules for ui and archetypeDonationUI; each Update call applies them again.
    /// </summary>
    private ActivationController activation = new ActivationController();
    // Loads the crest icons while the screen is open; null once loaded
    private OnDemandReferenceLoader crestLoader;
    /// <summary>
    /// Set on entering "Battlelog" and by OnWarEnded, cleared by SetupBattlelog.
    /// </summary>
    private bool battlelogPending;
    /// <summary>
    /// Non-null exactly while the donation panel should show; its activation rule reads it.
    /// </summary>
    private GuildWar.GuildWarArchetypeRequest donatingTo;

    protected override bool Persistent
    {
        get { return false; }
    }

    protected override void Awake()
    {
        base.Awake();
        // Read here rather than in Start because Start's activation rules and Update use SM, and
        // Awake always runs before Start.
        SM = GetComponent<StateMachine>();
    }

    private void Start()
    {
        activation.Add(ui, () => SM.CurrentState != "Inactive");
        activation.Add(archetypeDonationUI, () => SM.CurrentState != "Inactive" && donatingTo != null);
        // Applies the rules at once, so the screen starts hidden while the machine is "Inactive".
        activation.Update();

        attackButton.onClick.AddListener(Attack);
        buyKeysButton.onClick.AddListener(HandleBuyingBattleKeys);
        requestHeroButton.onClick.AddListener(() => Singleton<GuildWarController>.Instance.RequestArchetype());
        if (closeButton)
        {
            closeButton.onClick.AddListener(Deactivate);
        }
    }

    private void Update()
    {
        // The loader is polled until it reports loaded and is then dropped; a null loader is what
        // CrestIconsLoaded treats as done.
        if (crestLoader != null && !crestLoader.HasLoaded)
        {
            crestLoader.Update();
        }
        else
        {
            crestLoader = null;
        }

        activation.Update();

        if (SM.CurrentState == "Inactive")
        {
            return;
        }

        // The battlelog waits for the crests it shows.
        if (battlelogPending && CrestIconsLoaded())
        {
            SetupBattlelog();
        }

        RefreshBattleKeys();
        warStatusText.text = WarStatus();
        // Attack checks war time again itself, so this only mirrors the state.
        attackButton.interactable = Singleton<GuildWarController>.Instance.IsWarTime();
    }

    public bool IsActive()
    {
        return SM != null && SM.CurrentState != "Inactive";
    }

    public void Deactivate()
    {
        SM.SendEvent("Deactivate");
    }

    public bool CrestIconsLoaded()
    {
        return crestLoader == null;
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        // Without a GuildUI no loader is made, so crestLoader stays null, CrestIconsLoaded returns
        // true and the battlelog is built without waiting.
        if (change.From == "Inactive" && change.To != "Inactive" && Singleton<GuildUI>.Instance)
        {
            crestLoader = new OnDemandReferenceLoader();
            foreach (OnDemandSprite crestIcon in Singleton<GuildUI>.Instance.crestIcons)
            {
                crestLoader.AddReference(crestIcon, null);
            }
            crestLoader.Load();
        }

        if (change.To == "Battlelog")
        {
            battlelogPending = true;
        }

        // The string.Empty check skips the machine's first entry into "Inactive".
        if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
        {
            // Closing the screen also closes the donation panel and any battle choice, releases
            // the crest sprites and drops the loader, so the next opening loads them again.
            CloseArchetypeDonationUI();
            if (battleUI && battleUI.IsActive())
            {
                battleUI.Deactivate();
            }
            if (Singleton<GuildUI>.Instance)
            {
                foreach (OnDemandSprite crestIcon in Singleton<GuildUI>.Instance.crestIcons)
                {
                    crestIcon.Unload(true);
                }
            }
            crestLoader = null;
        }
    }

    /// <summary>
    /// Rebuilds the battlelog: the war's state, one line per guild in the war with its total
    /// score, then the guild's hero requests, newest first.
    /// </summary>
    public void SetupBattlelog()
    {
        // Cleared first so Update does not rebuild again next frame.
        battlelogPending = false;
        GuildWarController controller = Singleton<GuildWarController>.Instance;

        // Unity's Destroy takes effect at the end of the frame, so the old rows still sit in the
        // list; new rows are inserted from sibling index 0, ahead of them.
        foreach (Transform child in battlelogList)
        {
            Destroy(child.gameObject);
        }

        int index = 0;

        GuildWarController.LogItemMessage status = new GuildWarController.LogItemMessage();
        status.messageType = GuildWarController.LogItemMessage.MessageType.Info;
        // The row gets the WarStatus method as well as its current text.
        status.dynamicMessage = WarStatus;
        status.message = WarStatus();
        AddLogItem(status, ref index);

        if (controller.CurrentGuildWar != null)
        {
            foreach (GuildWar.GuildWarParticipant participant in controller.CurrentGuildWar.participants)
            {
                // Participants whose guild GuildWarController has not attached are left out of the
                // log.
                if (participant.guild == null)
                {
                    continue;
                }

                // The guild's line shows the sum of its members' scores, e.g. members on 120 and
                // 80 give "Name: 200".
                int score = 0;
                foreach (GuildWar.GuildWarGuildMemberScore memberScore in participant.scores.Values)
                {
                    score += memberScore.score;
                }

                GuildWarController.LogItemMessage line = new GuildWarController.LogItemMessage();
                line.messageType = GuildWarController.LogItemMessage.MessageType.Info;
                line.message = string.Format("{0}: {1}", participant.guild.name, score);
                line.crest_bg = participant.guild.crestBG;
                line.crest_bgBorder = participant.guild.crestBGColor;
                line.crest_icon = participant.guild.crestIcon;
                AddLogItem(line, ref index);
            }
        }

        // Sorted on a copy so the controller's list keeps its order; descending timestamps put the
        // newest request first.
        List<GuildWar.GuildWarArchetypeRequest> requests = new List<GuildWar.GuildWarArchetypeRequest>(controller.ArchetypeRequests);
        requests.Sort((a, b) => b.timeStamp.CompareTo(a.timeStamp));
        // A limit of zero or less means every request may be listed.
        int maxRequests = controller.maxDonationLogEntries > 0 ? controller.maxDonationLogEntries : requests.Count;
        for (int i = 0; i < requests.Count && i < maxRequests; i++)
        {
            // This cap counts all rows, status and guild lines included: with a cap of 5, a status
            // line and two guilds leave room for two requests.
            if (controller.maxBattleLogEntries > 0 && index >= controller.maxBattleLogEntries)
            {
                break;
            }
            AddArchetypeRequestLog(requests[i], ref index);
        }
    }

    /// <summary>
    /// Adds a hero request line at position index (moving index on), with a button that lets
    /// other guild members donate a hero to it.
    /// </summary>
    public void AddArchetypeRequestLog(GuildWar.GuildWarArchetypeRequest request, ref int index)
    {
        Guild guild = Singleton<GuildController>.Instance.PlayerGuild;
        // Falls back to the raw player id when the player has no guild.
        string requester = guild != null ? guild.PlayerIdToName(request.requesterId) : request.requesterId;

        GuildWarController.LogItemMessage line = new GuildWarController.LogItemMessage();
        line.messageType = GuildWarController.LogItemMessage.MessageType.ArchetypeRequest;
        line.request = request;
        line.timestamp = request.timeStamp;
        // A request counts as fulfilled only once both donor and hero are set.
        if (request.donorId != null && request.archetypeId != null)
        {
            string donor = guild != null ? guild.PlayerIdToName(request.donorId) : request.donorId;
            line.message = string.Format("GW_GUILDMATE_HERO".Localise(), donor) + " -> " + requester;
        }
        else
        {
            line.message = string.Format("GW_REQUEST_HERO_LOG".Localise(), requester);
        }

        GuildWarBattleInfoUI row = AddLogItem(line, ref index);
        // Passing true finds the button even if it is inactive in the prefab.
        Button donate = row.GetComponentInChildren<Button>(true);
        if (donate)
        {
            // Cleared first so a click opens the donation list for this request only.
            donate.onClick.RemoveAllListeners();
            donate.onClick.AddListener(() => OpenArchetypeDonationUI(request));
        }
    }

    private GuildWarBattleInfoUI AddLogItem(GuildWarController.LogItemMessage message, ref int index)
    {
        GameObject go = Instantiate(battleInfoPrefab);
        // Passing false keeps the prefab's local layout under the list; the sibling index places
        // the row and index moves on for the next one.
        go.transform.SetParent(battlelogList, false);
        go.transform.SetSiblingIndex(index);
        index++;

        GuildWarBattleInfoUI row = go.GetComponent<GuildWarBattleInfoUI>();
        row.Message = message;
        row.ActivateUI();
        return row;
    }

    /// <summary>
    /// Lists the player's heroes not yet donated this war; picking one donates it to the request.
    /// </summary>
    private void OpenArchetypeDonationUI(GuildWar.GuildWarArchetypeRequest request)
    {
        // Nothing opens for the player's own request or one already fulfilled.
        if (request.requesterId == Singleton<Session>.Instance.PlayerId || request.donorId != null)
        {
            return;
        }

        donatingTo = request;
        foreach (Transform child in donationHeroList)
        {
            Destroy(child.gameObject);
        }

        List<string> donated = Singleton<GuildWarController>.Instance.DonatedArchetypes;
        foreach (Archetype archetype in Singleton<Session>.Instance.Player.Archetypes)
        {
            // Heroes the player has already donated this war are not offered again.
            if (donated.Contains(archetype.Id))
            {
                continue;
            }

            // The click handler captures this local, so each button donates its own hero.
            Archetype hero = archetype;
            HeroCollectionItem item = Instantiate(donationHeroPrefab);
            item.transform.SetParent(donationHeroList, false);
            item.Archetype = hero;
            Button button = item.GetComponentInChildren<Button>(true);
            if (button)
            {
                button.onClick.AddListener(() =>
                {
                    // The donation is sent with the requester's id and the hero's id, then the
                    // panel closes.
                    Singleton<GuildWarController>.Instance.DonateArchetype(request.requesterId, hero.Id);
                    CloseArchetypeDonationUI();
                });
            }
        }
        // donatingTo is now set, so this shows the panel at once instead of next frame.
        activation.Update();
    }

    public void CloseArchetypeDonationUI()
    {
        donatingTo = null;
        // Checked because this also runs on closing the screen and on OnWarEnded.
        if (donationHeroList)
        {
            foreach (Transform child in donationHeroList)
            {
                Destroy(child.gameObject);
            }
        }
        activation.Update();
    }

    /// <summary>
    /// The war is over: a battle being chosen can no longer start, and the log shows the pause.
    /// </summary>
    public void OnWarEnded()
    {
        CloseArchetypeDonationUI();
        if (battleUI && battleUI.IsActive())
        {
            battleUI.Deactivate();
        }
        // Only a screen showing the battlelog is rebuilt now; entering "Battlelog" later sets the
        // flag anyway.
        if (IsActive() && SM.CurrentState == "Battlelog")
        {
            battlelogPending = true;
        }
    }

    /// <summary>
    /// Shows the new key count once the purchase is confirmed, and closes the key popup.
    /// </summary>
    public IEnumerator OnKeysPurchased()
    {
        // Waits one frame before reading the key count and closing the popup.
        yield return null;

        RefreshBattleKeys();
        GuildWarController controller = Singleton<GuildWarController>.Instance;
        if (controller.BattleKeysPopupInstance != null)
        {
            Destroy(controller.BattleKeysPopupInstance);
            controller.BattleKeysPopupInstance = null;
        }
    }

    /// <summary>
    /// Opens the key shop while keys can still be bought in this war, else says why not.
    /// </summary>
    public void HandleBuyingBattleKeys()
    {
        GuildWarController controller = Singleton<GuildWarController>.Instance;
        GuildWarEvent guildWar = controller.ActiveGuildWarEvent;
        // No running event means no keys to buy; with a limit of 10 and 10 already bought this
        // war, 10 - 10 = 0 is also false.
        bool keysLeftToBuy = guildWar != null &&
            guildWar.maximumPurchasableBattleKeys - Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar > 0;

        if (controller.CanBuyBattleKeys && keysLeftToBuy)
        {
            // At most one key popup exists; it is kept on the controller so OnKeysPurchased can
            // destroy it.
            if (controller.BattleKeysPopupInstance == null)
            {
                controller.BattleKeysPopupInstance = controller.InstantiateUI(battleKeysPopupPrefab);
            }
        }
        else
        {
            // In either failure case the message reports zero keys left.
            Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("GUILD_WARS_REMAINING_KEYS".Localise(), 0), true,
                new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });
        }
    }

    /// <summary>
    /// Opens the opponent choice against the guild this one is fighting, if the player has the
    /// keys for a battle.
    /// </summary>
    private void Attack()
    {
        GuildWarController controller = Singleton<GuildWarController>.Instance;
        if (!controller.IsWarTime() || controller.CurrentGuildWar == null)
        {
            return;
        }

        // Too few keys sends the player to the key shop instead of a battle.
        if (Singleton<Session>.Instance.Player.BattleKeys < controller.battleKeyCost)
        {
            HandleBuyingBattleKeys();
            return;
        }

        // Null when the player's guild is not in this war or has no opponent.
        GuildWar.GuildWarParticipant opponent = controller.CurrentGuildWar.GetOpponentParticipant(Singleton<GuildController>.Instance.PlayerGuild);
        if (opponent == null || opponent.guild == null)
        {
            return;
        }

        // The dungeon is set before the opponent list is built with their scores, and only then is
        // the battle UI shown.
        battleUI.SetUpDungeon(DungeonFlow.EGameMode.GuildWarBattle, controller.dungeon, controller.sceneName, controller.partySize);
        battleUI.RebuildDuelMemberList(opponent.guild.members, opponent.scores);
        battleUI.Activate();
    }

    private void RefreshBattleKeys()
    {
        battleKeysText.text = string.Format("GUILD_WARS_KEY_COUNT".Localise(), Singleton<Session>.Instance.Player.BattleKeys);
    }

    private string WarStatus()
    {
        GuildWarController controller = Singleton<GuildWarController>.Instance;
        if (controller.IsWarTime())
        {
            // The seconds become a TimeSpan, e.g. 3725 seconds is 1 hour, 2 minutes and 5 seconds.
            return string.Format("GUILD_WARS_REMAINING_WAR_DURATION".Localise(),
                RealtimeManager.TimeSpanToString(new TimeSpan(0, 0, controller.SecondsToEndOfWar)));
        }
        if (controller.IsCooldownTime())
        {
            return "GW_PEACETIME".Localise() + " " + string.Format("GW_WARS_START".Localise(), new TimeSpan(0, 0, controller.SecondsToNextWar));
        }
        // Clamped to zero, so once the event has ended the status reads zero time left.
        return string.Format("GW_ENDS_IN".Localise(), new TimeSpan(0, 0, Mathf.Max(0, controller.SecondsToEventEnd)));
    }
}

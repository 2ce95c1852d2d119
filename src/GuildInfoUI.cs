/*
 * Runs the guild window panel. A StateMachine on the same object names the current screen, such as
 * Chat, GuildHub, Manage, JoinGuild, CreateGuild, InvitePlayers, SearchGuild or Inactive. Awake
 * builds an ActivationController of visibility predicates that Update re-applies every frame.
 * OnStateMachineStateChange reacts to each transition: it retitles the window, rebuilds the member
 * or chat lists, snapshots or restores editable guild data, and forwards events to the parent
 * GuildUI state machine. In Chat, Update refreshes counters, cooldowns and the gift-points bar
 * from the GuildController singleton. The booster donation windows fill card lists whose loading
 * state holds back the fade-in of the donation canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// The shown guild, Guild, is read and assigned throughout but is not declared in this class, so it
/// comes from GuildInfoBase.
/// </summary>
public class GuildInfoUI : GuildInfoBase 
{
    /// <summary>
    /// Parent window. Its state machine receives the OpenGuild, Back, Quit and SearchGuild events
    /// sent from here, and its DisplayGuild is cleared when this panel closes.
    /// </summary>
    public GuildUI guildUI;

    // Guild header
    public GameObject guildInfoElements;
    public Text title;
    public GuildCrest crest;
    public GameObject mottoContainer;
    public Text motto;
    public Text language;
    public Text minFameLevel;
    public Text accessType;
    /// <summary>
    /// Every icon in this list shares the IsInEditMode predicate, so all of them appear and
    /// disappear together.
    /// </summary>
    public List<GameObject> editIcons;
    public GameObject editNameIcon;
    public Button saveButton;

    // Per-state groups
    public GameObject guildItems;
    public GameObject searchItems;
    public GameObject createGuildElements;
    public GameObject guildEmptyElements;
    public GameObject joinGuildElements;
    public GameObject guildHubElements;
    public GameObject manageGuildElements;
    public GameObject chatElements;

    // Tabs
    public GameObject guildTabs;
    public GameObject chatTabBar;
    public UIDesaturate chatTabDesat;
    public GameObject myGuildTabBar;
    public UIDesaturate myGuildTabDesat;
    public GameObject searchTabBar;
    public UIDesaturate searchTabDesat;
    public GameObject guildTabBar;
    public UIDesaturate guildTabDesat;

    // Joining
    public Button joinButton;
    public Text joinButtonText;
    public GameObject denyButton;

    // Members
    public RectTransform guildMemberList;
    public GameObject guildMemberButtonPrefab;
    public GameObject memberInfoElements;
    public GuildMemberInfo memberInfo;
    public GameObject inviteButton;
    public GameObject messageAllButton;

    // Player search (invites)
    public InputField searchInput;
    public Button searchButton;
    public Transform searchResultsList;
    public GameObject guildInviteButtonPrefab;
    public Text playerSearchMinFameText;
    public Text playerSearchLanguage;

    // Duels
    public GameObject duelButton;
    public GameObject guildDuelPrefab;
    public GuildDuelUI guildDuel;

    // Chat
    public Transform chatHistoryItems;
    public RectTransform chatViewport;
    public GameObject infoChatPrefab;
    public GameObject playerChatPrefab;
    public GameObject neutralChatPrefab;
    public GameObject requestBoosterPrefab;
    public GameObject requestJoinPrefab;
    public GameObject onlineGroup;
    public Text onlineText;
    public GameObject numRequestsAboveContainer;
    public Text numRequestsAboveText;
    public GameObject numRequestsBelowContainer;
    public Text numRequestsBelowText;

    // Booster requests and donations
    public Button requestButton;
    public Text requestButtonText;
    public GameObject requestBoostersWindow;
    public GameObject requestBoosterButtonPrefab;
    public Transform requestBoosterList;
    public GameObject donateBoostersWindow;
    public CanvasGroup donateBoosterCanvas;
    public Transform donateBoosterList;
    public Transform boosterDonorList;
    public GameObject boosterDonorPrefab;
    public GameObject boosterRequestReceivingTitle;
    public GameObject boosterRequestDonatingTitle;

    // Gift box
    public Button giftCollectButton;
    public Image giftPointsBarFill;
    public Text giftPointsResetTimer;

    /// <summary>
    /// CurrentState is compared against literal state names throughout this class, so renaming a
    /// state in the machine means updating every one of those strings.
    /// </summary>
    public StateMachine SM { get; private set; }
    /// <summary>
    /// Holds GameObject and predicate pairs. Update and OnStateMachineStateChange call
    /// activation.Update to apply them, so it must be filled in Awake before the first Update.
    /// </summary>
    private ActivationController activation;

    // Feeder card buttons still loading in the donation window
    private List<IOnDemandDisplayStatus> loadingItems;
    // Snapshot taken on entering Manage, restored when the edit is not saved
    private Guild preEditedGuildData;
    // The booster request whose donation window is open
    private GuildBoosterCardRequest boosterRequestDonatingTo;
    /// <summary>
    /// Drives the visibility of requestBoostersWindow. RequestBoosters clears it once an element
    /// has been chosen.
    /// </summary>
    private bool requestingBoosters;
    // Set while the chat history is rebuilt, so single additions don't each scroll
    private bool isRebuildingChat;
    /// <summary>
    /// Counts of donatable booster requests scrolled above or below the viewport.
    /// CheckForOffscreenBooster recomputes them, and each indicator container shows only while its
    /// count is above zero.
    /// </summary>
    private int numRequestsAbove;
    private int numRequestsBelow;

    /// <summary>
    /// Registers every visibility predicate and then builds the element picker. The lambdas read
    /// fields and state at evaluation time, not at registration, so later changes to Guild or the
    /// flags take effect on the next activation.Update.
    /// </summary>
    private void Awake()
    {
        loadingItems = new List<IOnDemandDisplayStatus>();

        SM = GetComponent<StateMachine>();
        activation = new ActivationController();

        // The guild body hides during player search, and during guild search until a guild has
        // been picked.
        activation.Add(guildItems, () => SM.CurrentState != "InvitePlayers" &&
            !(SM.CurrentState == "SearchGuild" && Guild == null));
        activation.Add(searchItems, () => SM.CurrentState == "InvitePlayers");
        activation.Add(createGuildElements, () => SM.CurrentState == "CreateGuild");
        activation.Add(guildEmptyElements, () => SM.CurrentState == "GuildHub" && IsEmpty());
        activation.Add(joinGuildElements, () => SM.CurrentState == "JoinGuild");
        activation.Add(guildHubElements, () => SM.CurrentState == "GuildHub");
        activation.Add(manageGuildElements, () => SM.CurrentState == "Manage");
        activation.Add(saveButton.gameObject, () => SM.CurrentState == "Manage" && IsInEditMode());
        activation.Add(memberInfoElements, () => SM.CurrentState == "Manage" && memberInfo.GuildMember != null);

        // Deny appears only for someone else's guild that was opened from an invitation.
        activation.Add(denyButton, () => Guild != null && !IsPlayersGuild() && guildUI.showJoinType == GuildUI.EShowJoinType.Invite);
        activation.Add(joinButton.gameObject, JoinButtonAvailable);
        // Invite needs both the local player's invite permission and room below the controller's
        // maximumSize.
        activation.Add(inviteButton, () => Guild != null && Guild.CanInvite(Singleton<Session>.Instance.PlayerId) &&
            Guild.GetMemberCount() < Singleton<GuildController>.Instance.maximumSize);
        activation.Add(messageAllButton, () => Guild != null && Guild.CanMessageAll(Singleton<Session>.Instance.PlayerId));
        // An empty motto hides its container, except in edit mode, where the placeholder must stay
        // reachable.
        activation.Add(mottoContainer, () => Guild != null && (Guild.motto != string.Empty || IsInEditMode()));

        // Because && binds tighter than ||, the Guild != null test applies only to SearchGuild;
        // the other listed states show the header unconditionally.
        activation.Add(guildInfoElements, () => SM.CurrentState == "Manage" || SM.CurrentState == "CreateGuild" ||
            SM.CurrentState == "JoinGuild" || SM.CurrentState == "InvitePlayers" || SM.CurrentState == "GuildHub" ||
            SM.CurrentState == "SearchGuild" && Guild != null);
        // This groups as (not CreateGuild and it is the player's guild) or SearchGuild.
        activation.Add(guildTabs, () => SM.CurrentState != "CreateGuild" && IsPlayersGuild() || SM.CurrentState == "SearchGuild");
        activation.Add(chatElements, () => SM.CurrentState == "Chat");

        activation.Add(requestBoostersWindow, () => requestingBoosters);
        activation.Add(donateBoostersWindow, () => boosterRequestDonatingTo != null);
        // Both the donor list and the receiving title need the request to have donations. With no
        // donations, only the donating title shows, so one window serves both receiving and
        // giving.
        activation.Add(boosterDonorList.gameObject, () => boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count > 0);
        activation.Add(boosterRequestReceivingTitle, () => boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count > 0);
        activation.Add(boosterRequestDonatingTitle, () => boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count == 0);

        activation.Add(numRequestsAboveContainer, () => numRequestsAbove > 0);
        activation.Add(numRequestsBelowContainer, () => numRequestsBelow > 0);
        activation.Add(duelButton, () => Guild != null && IsPlayersGuild() && Guild.GetMemberCount() > 1);

        // The loop adds one identical predicate per icon, so the icons cannot be shown
        // individually.
        foreach (var editIcon in editIcons)
        {
            activation.Add(editIcon, () => IsInEditMode());
        }
        activation.Add(editNameIcon, () => IsInCreateMode());

        activation.Add(onlineGroup, () => SM.CurrentState == "Chat");

        // Adds one request button per Card.ECardElement value, in enum order.
        foreach (Card.ECardElement e in Enum.GetValues(typeof(Card.ECardElement)))
        {
            // Copying to a local gives each click listener its own element value to capture.
            var el = e;
            GameObject go = Instantiate(requestBoosterButtonPrefab);
            go.transform.SetParent(requestBoosterList, false);
            GuildBoosterButton ui = go.GetComponent<GuildBoosterButton>();
            ui.Element = el;
            Button b = go.GetComponent<Button>();
            b.onClick.AddListener(() => RequestBoosters(el));
        }
    }

    /// <summary>
    /// The guild must exist, the player's FameLevel must be at least minFameLevel, access must not
    /// be Closed, and there must be room. For example, a guild with minFameLevel 3 and a level-2
    /// player gives false. The local minFameLevel holds all of these checks combined.
    /// </summary>
    private bool JoinButtonAvailable()
    {
        bool minFameLevel = Guild != null && Guild.minFameLevel <= Singleton<Session>.Instance.Player.FameLevel &&
            Guild.accessType != EGuildAccess.Closed &&
            Guild.GetMemberCount() < Singleton<GuildController>.Instance.maximumSize;
        
        // For an InviteOnly guild, the button also hides once the player already has a pending
        // join request to this guild id.
        if (Guild != null && Guild.accessType == EGuildAccess.InviteOnly)
        {
            if (Singleton<GuildController>.Instance.PlayerJoinRequests.Contains(Guild.id))
            {
                return false;
            }
        }

        return minFameLevel;
    }

    private bool IsPlayersGuild()
    {
        // Tells the player's own guild apart from one merely being browsed.
        return Singleton<GuildController>.Instance.PlayerGuild == Guild;
    }

    /// <summary>
    /// This looks at the player's guild, not the shown one. A count of 1 or less means the player
    /// is alone, which brings up the empty-guild elements in GuildHub.
    /// </summary>
    private bool IsEmpty()
    {
        return Singleton<GuildController>.Instance.PlayerGuild != null &&
            Singleton<GuildController>.Instance.PlayerGuild.members.Count <= 1;
    }

    /// <summary>
    /// Only this mode shows editNameIcon, so the name can be edited only while the guild is being
    /// created.
    /// </summary>
    public bool IsInCreateMode()
    {
        return Guild != null && (SM.CurrentState == "CreateGuild");
    }

    /// <summary>
    /// True while creating a guild, or in Manage when the local player has edit rights. It gates
    /// the save button, the edit icons and the visibility of an empty motto.
    /// </summary>
    public bool IsInEditMode()
    {
        return Guild != null && SM.CurrentState == "CreateGuild" ||
            (SM.CurrentState == "Manage" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId));
    }

    /// <summary>
    /// Applies visibility first and then prunes finished loading items. The per-state work that
    /// follows reads the pruned count.
    /// </summary>
    private void Update()
    {
        activation.Update();

        // The loop runs backwards so that RemoveAt never shifts entries it has not yet visited. It
        // drops entries that are gone or already ready to display.
        for (int i = loadingItems.Count - 1; i >= 0; i--)
        {
            if (loadingItems[i] == null || loadingItems[i].isReadyToDisplay)
                loadingItems.RemoveAt(i);
        }

        if (SM.CurrentState == "Chat")
        {
            CheckForOffscreenBooster();
            onlineText.text = string.Format("GUILD_SOCIAL_PLAYERS_ONLINE".Localise(), 
                Singleton<GuildController>.Instance.ActiveMembers,
                Singleton<GuildController>.Instance.PlayerGuild.members.Count);
            // The canvas stays fully transparent while any card is loading, then eases in. The
            // factor 10 times deltaTime closes about a sixth of the remaining gap per frame at 60
            // fps.
            if (loadingItems.Count > 0)
                donateBoosterCanvas.alpha = 0f;
            else 
                donateBoosterCanvas.alpha = Mathf.Lerp(donateBoosterCanvas.alpha, 1f, Time.deltaTime * 10f);
            
            // During the request cooldown the button is disabled and shows a TimeSpan countdown;
            // for example, 90 seconds reads 00:01:30.
            if (Singleton<GuildController>.Instance.SecondsToNextRequest > 0)
            {
                TimeSpan countdown = TimeSpan.FromSeconds(Singleton<GuildController>.Instance.SecondsToNextRequest);
                requestButtonText.text = string.Format("GUILD_NEXT_REQUEST_COUNTDOWN".Localise(), 
                    countdown.ToString());
                requestButton.interactable = false;
            }
            else 
            {
                requestButtonText.text = "GUILD_BUTTON_REQUEST_BOOSTERS".Localise();
                requestButton.interactable = true;
            }
            
            int giftPoints = Guild.GetGiftPoints(Singleton<Session>.Instance.PlayerId);
            // This is progress within the current reward cycle: points above those already used by
            // earlier collections, divided by the per-reward requirement. For example, with 100
            // required, 2 collections and 250 points, it gives (250 - 200) / 100 = 0.5.
            float giftPointsPercent = (giftPoints - Singleton<GuildController>.Instance.giftPointsRequiredForReward * Singleton<GuildController>.Instance.GiftCollections)
                                    / (float)Singleton<GuildController>.Instance.giftPointsRequiredForReward;
            
            // Zero points snaps the bar to empty instead of easing, so it resets at once.
            if (giftPoints == 0)
                giftPointsBarFill.fillAmount = 0f;
            else 
                giftPointsBarFill.fillAmount = Mathf.Lerp(giftPointsBarFill.fillAmount, giftPointsPercent, Time.deltaTime * 5f);
            
            // Update UI state
            if (giftPoints >= Singleton<GuildController>.Instance.giftPointsRequiredForReward *
                (Singleton<GuildController>.Instance.GiftCollections + 1))
            {
                UIPulse pulse = giftCollectButton.GetComponent<UIPulse>();
                if (pulse == null)
                {
                    pulse = giftCollectButton.gameObject.AddComponent<UIPulse>();
                    pulse.MaxScale = 1.1f;
                }
                giftCollectButton.interactable = true;
            }
            else 
            {
                UIPulse pulse = giftCollectButton.GetComponent<UIPulse>();
                if (pulse != null)
                    pulse.Remove();
                giftCollectButton.interactable = false;
            }
            
            // The reset timer shows only inside the warning window and while the count is
            // non-negative. The "c" format prints 125 seconds as 00:02:05.
            if (Singleton<GuildController>.Instance.SecondsToNextGiftPointsInterval < Singleton<GuildController>.Instance.giftPointsIntervalWarningInSeconds &&
                Singleton<GuildController>.Instance.SecondsToNextGiftPointsInterval >= 0)
            {
                TimeSpan countdown = new TimeSpan(0, 0, Singleton<GuildController>.Instance.SecondsToNextGiftPointsInterval);
                giftPointsResetTimer.text = string.Format("{0:c}", countdown);
            }
            else 
            {
                giftPointsResetTimer.text = string.Empty;
            }
        }
        else if (SM.CurrentState == "JoinGuild")
        {
            // This matches JoinGuild's branching: an open guild or a pending invitation gets Join;
            // anything else gets a request label.
            if (Guild.accessType == EGuildAccess.Open || Singleton<GuildController>.Instance.GuildInvitations.Find(x => x.id == Guild.id) != null)
                joinButtonText.text = "GUILD_BUTTON_JOIN".Localise();
            else
                joinButtonText.text = "GUILD_BUTTON_REQUEST_TO_JOIN".Localise();
        }
    }

    /// <summary>
    /// Forcing a layout pass first makes rect.height include children added this frame. Setting
    /// anchoredPosition.y to content height minus viewport height scrolls to the end; for example,
    /// 800 - 500 gives 300. Content that fits is left in place.
    /// </summary>
    public void JumpToBottomOfChat()
    {
        RectTransform items = chatHistoryItems as RectTransform;

        LayoutRebuilder.ForceRebuildLayoutImmediate(items);

        if (items.rect.height > chatViewport.rect.height)
            items.anchoredPosition = new Vector2(0f, items.rect.height - chatViewport.rect.height);
    }

    /// <summary>
    /// Being within 50 units of the bottom offset counts as at the bottom, and content shorter than
    /// the viewport always counts. Callers sample this before adding a row, to decide whether to
    /// follow new messages.
    /// </summary>
    private bool IsAtBottomOfChat()
    {
        RectTransform items = chatHistoryItems as RectTransform;

        if (items.rect.height > chatViewport.rect.height)
        {
            if (Mathf.Abs(items.anchoredPosition.y - (items.rect.height - chatViewport.rect.height)) > 50f)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Counts donatable booster requests outside the viewport and writes the totals to the
    /// indicator texts. Only rows whose CanDonateTo is true count, and counting happens only when
    /// the content is taller than the viewport.
    /// </summary>
    private void CheckForOffscreenBooster()
    {
        RectTransform items = chatHistoryItems as RectTransform;

        if (items.rect.height > chatViewport.rect.height)
        {
            numRequestsAbove = 0;
            numRequestsBelow = 0;

            // Counting is skipped when no controller instance exists, which leaves both counts at
            // zero.
            if (Singleton<GuildController>.Instance)
            {
                for (int i = 0; i < items.transform.childCount; i++)
                {
                    Transform child = items.transform.GetChild(i);
                    GuildBoosterRequestMessageUI booster_ui = child.GetComponent<GuildBoosterRequestMessageUI>();
                    if (booster_ui != null && booster_ui.CanDonateTo())
                    {
                        RectTransform child_rt = booster_ui.transform as RectTransform;

                        // y is the row's distance below the viewport top. With the content
                        // scrolled to 300, a row at anchoredPosition.y -100 gives y = -200
                        // (above), and a row at -900 gives 600, which is below a 500-high
                        // viewport.
                        float y = -(child_rt.anchoredPosition.y + items.anchoredPosition.y);
                        if (y < 0)
                            numRequestsAbove++;
                        if (y > chatViewport.rect.height)
                            numRequestsBelow++;
                    }
                }
            }

            numRequestsAboveText.text = numRequestsAbove.ToString();
            numRequestsBelowText.text = numRequestsBelow.ToString();
        }
    }

    /// <summary>
    /// Walks the children from last to first, so the first donatable row found above the viewport
    /// is the one nearest to it. It scrolls to centre that row, then recounts.
    /// </summary>
    public void NextRequestAbove()
    {
        RectTransform items = chatHistoryItems as RectTransform;

        if (items.rect.height > chatViewport.rect.height)
        {
            for (int i = items.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = items.transform.GetChild(i);
                GuildBoosterRequestMessageUI booster_ui = child.GetComponent<GuildBoosterRequestMessageUI>();
                if (booster_ui != null && booster_ui.CanDonateTo())
                {
                    RectTransform child_rt = booster_ui.transform as RectTransform;

                    float y = -(child_rt.anchoredPosition.y + items.anchoredPosition.y);
                    if (y < 0)
                    {
                        Vector2 v = items.anchoredPosition;
                        // Adding the negative y and subtracting half the viewport centres the row,
                        // and the clamp keeps the scroll within [0, content - viewport]. For
                        // example, 300 - 200 - 250 = -150 clamps to 0.
                        v.y += y;
                        v.y -= chatViewport.rect.height / 2f;
                        v.y = Mathf.Clamp(v.y, 0f, items.rect.height - chatViewport.rect.height);
                        items.anchoredPosition = v;
                        CheckForOffscreenBooster();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the children in order, so the first donatable row below the viewport is the nearest
    /// one, and scrolls to centre it. For example, scroll 0, y 600 and a 500 viewport give 350,
    /// which clamps to 300 for an 800-high content.
    /// </summary>
    public void NextRequestBelow()
    {
        RectTransform items = chatHistoryItems as RectTransform;

        if (items.rect.height > chatViewport.rect.height)
        {
            for (int i = 0; i < items.transform.childCount; i++)
            {
                Transform child = items.transform.GetChild(i);
                GuildBoosterRequestMessageUI booster_ui = child.GetComponent<GuildBoosterRequestMessageUI>();
                if (booster_ui != null && booster_ui.CanDonateTo())
                {
                    RectTransform child_rt = booster_ui.transform as RectTransform;

                    float y = -(child_rt.anchoredPosition.y + items.anchoredPosition.y);
                    if (y > chatViewport.rect.height)
                    {
                        Vector2 v = items.anchoredPosition;
                        v.y += (y - (chatViewport.rect.height / 2f));
                        v.y = Mathf.Clamp(v.y, 0f, items.rect.height - chatViewport.rect.height);
                        items.anchoredPosition = v;
                        CheckForOffscreenBooster();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Dims every tab and enables its bar, then restores full colour and hides the bar for the tab
    /// matching the current state. Manage shares the My Guild tab with GuildHub.
    /// </summary>
    private void UpdateTabs()
    {
        chatTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
        myGuildTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
        searchTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
        guildTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);

        chatTabBar.SetActive(true);
        myGuildTabBar.SetActive(true);
        searchTabBar.SetActive(true);
        guildTabBar.SetActive(true);

        // By default, everything is active except what this state is
        if (SM.CurrentState == "Chat")
        {
            chatTabDesat.SetDesaturation(0f);
            chatTabBar.SetActive(false);
        }
        else if (SM.CurrentState == "GuildHub" || SM.CurrentState == "Manage")
        {
            myGuildTabDesat.SetDesaturation(0f);
            myGuildTabBar.SetActive(false);
        }
        else if (SM.CurrentState == "InvitePlayers")
        {
            searchTabDesat.SetDesaturation(0f);
            searchTabBar.SetActive(false);
        }
        else if (SM.CurrentState == "SearchGuild")
        {
            guildTabDesat.SetDesaturation(0f);
            guildTabBar.SetActive(false);
        }
    }

    /// <summary>
    /// The order matters here. Leaving SearchGuild restores Guild before any later branch reads it.
    /// The To branches run before the From branches, and the final activation.Update makes
    /// visibility match the new state in this frame instead of the next.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // If going back from base search, make sure we still have a pointer back to our guild
        if (change.From == "SearchGuild")
        {
            Guild = Singleton<GuildController>.Instance.PlayerGuild;
            guildUI.SM.SendEvent("OpenGuild");
        }
        
        UpdateTabs();

        // If we're closing, clear the displayed guild
        if (change.To == "Inactive" && change.From != string.Empty)
        {
            if (change.EventTrigger == "Deny")
            {
                // DenyInvite receives the shown guild before DisplayGuild is cleared below.
                guildUI.DenyInvite(Guild);
            }
            else
            {
                // If escaping from creating a guild, let the window close properly
                if (change.From == "CreateGuild") guildUI.SM.SendEvent("Back");

                // If I just left the guild, close out the guild window
                if (Singleton<GuildController>.Instance.PlayerGuild != null) guildUI.SM.SendEvent("Quit");
            }

            guildUI.DisplayGuild = null;
        }
        else if (change.To == "CreateGuild")
        {
            guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
        }
        else if (change.To == "InvitePlayers")
        {
            searchInput.text = string.Empty;
            guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
            guildUI.searchMinFame = Singleton<GuildController>.Instance.PlayerGuild.minFameLevel;
            SearchForPlayers(string.Empty);
            // The stored minimum fame is zero-based and is displayed one higher, so 0 shows as 1.
            playerSearchMinFameText.text = "" + (guildUI.searchMinFame + 1);
            // An empty search language is displayed as the localised any-language label.
            playerSearchLanguage.text = Singleton<GuildUI>.Instance.SearchLanguage != string.Empty ?
                Singleton<GuildUI>.Instance.SearchLanguage : "GUILD_LANGUAGE_ANY".Localise();
        }
        else if (change.To == "JoinGuild")
        {
            RebuildMemberList();
        }
        else if (change.To == "Chat")
        {
            // The duel UI is created lazily, only once, on the first Chat entry with a guild.
            // Clearing the listeners first prevents a second Activate handler from being attached.
            if (Guild != null && guildDuel == null)
            {
                GameObject go = Instantiate(guildDuelPrefab);
                go.transform.SetParent(transform, false);
                guildDuel = go.GetComponent<GuildDuelUI>();
                guildDuel.SetUpDungeon(DungeonFlow.EGameMode.GuildDuel, Singleton<GuildController>.Instance.dungeon,
                    Singleton<GuildController>.Instance.sceneName, Singleton<GuildController>.Instance.partySize);
                guildDuel.RebuildDuelMemberList(Guild.members);
                duelButton.GetComponent<Button>().onClick.RemoveAllListeners();
                duelButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    guildDuel.Activate();
                });
            }

            // The window title changes only when the guild has more than one member.
            if (Guild.members.Count > 1) guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();

            // Runs before the rebuild so that the chat group is already active when
            // RebuildChatHistory forces a layout pass and scrolls.
            activation.Update();

            RebuildChatHistory();
            // Runs after the rebuild. It may open the view-donation window for the player's own
            // booster request and collect it.
            AwardBoosterDonations();
        }
        else if (change.To == "Manage" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId))
        {
            // The snapshot is taken only when the player can edit. It copies just the editable
            // fields into a fresh Guild, which the Manage exit path restores from.
            preEditedGuildData = new Guild();
            preEditedGuildData.CopyEditableData(Guild);
            // The placeholder text goes only into the label. Guild.motto stays empty, and leaving
            // Manage resets the label.
            if (Guild.motto == string.Empty)
                motto.text = "GUILD_CREATE_GUILD_MOTTO_HERE".Localise();
        }
        else if (change.To == "SearchGuild")
        {
            // Clearing Guild hides the header during guild search until a guild is chosen. Leaving
            // SearchGuild later restores the player's guild.
            Guild = null;
            guildUI.SM.SendEvent("SearchGuild");
        }

        // From edit state
        if (change.From == "Manage")
        {
            // Save with permission sends the edit to the server. Any other exit by an editor
            // copies the snapshot back and redraws the header, which discards unsaved changes.
            if (change.EventTrigger == "Save" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId))
            {
                // Send the data to server
                Singleton<GuildController>.Instance.SendEditCommand();
            }
            // Reset the data back to its pre-edit state
            else if (Guild.CanEdit(Singleton<Session>.Instance.PlayerId) && preEditedGuildData != null)
            {
                Guild.CopyEditableData(preEditedGuildData);
                RefreshUIElements();
            }

            // Dropping the snapshot means a later restore has nothing to copy until Manage is
            // entered again. The motto label is reset to the real motto, replacing any
            // placeholder.
            preEditedGuildData = null;
            motto.text = Guild.motto;
        }
        else if (change.From == "InvitePlayers")
        {
            RebuildMemberList();
        }

        activation.Update();
    }

    protected override void Refresh()
    {
        // A refresh redraws both the header and the member rows through RebuildMemberList.
        RebuildMemberList();
    }

    /// <summary>
    /// Redraws the header from the shown guild: name, motto, crest, language, minimum fame level
    /// (shown one-based) and membership type.
    /// </summary>
    private void RefreshUIElements()
    {
        if (Guild == null)
        {
            return;
        }

        title.text = Guild.name;
        motto.text = Guild.motto;
        if (crest)
        {
            crest.Guild = Guild;
        }
        language.text = Guild.language;
        // Shown one-based with a plus sign; a stored 4 displays as "5+".
        minFameLevel.text = string.Format("{0}+", Guild.minFameLevel + 1);
        // Builds a localisation key from the upper-cased enum name; InviteOnly gives
        // GUILD_MEMBERSHIP_TYPE_INVITEONLY.
        accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", Guild.accessType.ToString().ToUpper()).Localise();
    }

    /// <summary>
    /// Redraws the header, replaces every member row and resets the list scroll to the top. Each
    /// row gets a reference back to this panel so it can call CanEditMember and EditMember, and any
    /// existing duel UI receives the same member list.
    /// </summary>
    public void RebuildMemberList()
    {
        RefreshUIElements();

        foreach (Transform t in guildMemberList)
            Destroy(t.gameObject);

        guildMemberList.anchoredPosition = Vector2.zero;

        if (Guild != null)
        {
            for (int i = 0; i < Guild.members.Count; i++)
            {
                GuildMember member = Guild.members[i];
                GameObject go = Instantiate(guildMemberButtonPrefab);
                go.transform.SetParent(guildMemberList, false);
                GuildMemberButton gmb = go.GetComponent<GuildMemberButton>();
                gmb.GuildMember = member;
                gmb.infoUI = this;
            }
        }

        if (Guild != null && guildDuel != null)
            guildDuel.RebuildDuelMemberList(Guild.members);
    }

    /// <summary>
    /// Rebuilds the chat from the controller's message, join request and booster request lists,
    /// merged in ascending timestamp order. isRebuildingChat stops each addition from scrolling on
    /// its own, and a single jump to the bottom follows at the end.
    /// </summary>
    public void RebuildChatHistory()
    {
        foreach (Transform t in chatHistoryItems)
            Destroy(t.gameObject);
        
        isRebuildingChat = true;
        List<GuildController.ChatItemBase> chatItems = new List<GuildController.ChatItemBase>();

        chatItems.AddRange(Singleton<GuildController>.Instance.MessageChatItems.Cast<GuildController.ChatItemBase>());
        chatItems.AddRange(Singleton<GuildController>.Instance.JoinRequestChatItems.Cast<GuildController.ChatItemBase>());
        chatItems.AddRange(Singleton<GuildController>.Instance.BoosterRequestChatItems.Cast<GuildController.ChatItemBase>());

        // List.Sort is not stable, so items sharing a timestamp may appear in either order.
        chatItems.Sort((x, y) => 
        {
            if (x.TimeStamp == y.TimeStamp) return 0;
            else if (x.TimeStamp < y.TimeStamp) return -1;
            return 1;
        });
        
        // Despite its name, this is the number of oldest messages to skip. With 120 messages and a
        // maximum of 100, the first 20 are dropped; a count at or under the maximum gives zero or
        // less, so all are shown. Join and booster requests are never skipped.
        int numMessagesToShow = Singleton<GuildController>.Instance.MessageChatItems.Count - 
            Singleton<GuildController>.Instance.maxMessagesToShow;
        int numMessagesShown = 0;
        for (int i = 0; i < chatItems.Count; i++)
        {
            GuildController.ChatItemBase item = chatItems[i];

            var message = item as GuildController.ChatItemMessage;
            if (message != null)
            {
                if (numMessagesShown >= numMessagesToShow) 
                {
                    AddChatItem(message);
                }
                numMessagesShown++;
            }

            var boosterRequest = item as GuildController.ChatItemBoosterRequest;
            if (boosterRequest != null) AddChatBoosterRequest(boosterRequest);

            var joinRequest = item as GuildController.ChatItemJoinRequest;
            if (joinRequest != null) AddJoinRequest(joinRequest);
        }

        isRebuildingChat = false;

        JumpToBottomOfChat();
    }

    /// <summary>
    /// While the history is hidden, isRebuildingChat stays true, so rows added meanwhile do not
    /// scroll the chat.
    /// </summary>
    public void ActivateChatHistoryItems(bool activate)
    {
        isRebuildingChat = !activate;
        chatHistoryItems.gameObject.SetActive(activate);
    }

    public void DoSearch()
    {
        SearchForPlayers(searchInput.text);
    }

    /// <summary>
    /// Clears the results, converts the displayed language label back to its English name, and
    /// starts an asynchronous controller search. The search button stays hidden until the callback
    /// fills the list.
    /// </summary>
    public void SearchForPlayers(string search)
    {
        foreach (Transform t in searchResultsList)
            Destroy(t.gameObject);

        guildMemberList.anchoredPosition = Vector2.zero;

        string searchLanguage = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(playerSearchLanguage.text);
        int searchFame = guildUI.searchMinFame;

        searchButton.gameObject.SetActive(false);

        // Grab the players
        Singleton<GuildController>.Instance.SearchForPlayers(search, searchLanguage, searchFame, (List<PlayerInfo> players) =>
        {
            // Then display them
            searchButton.gameObject.SetActive(true);

            foreach (PlayerInfo player in players)
            {
                GameObject invite_go = Instantiate(guildInviteButtonPrefab);
                invite_go.transform.SetParent(searchResultsList, false);
                GuildInviteButton invite_gib = invite_go.GetComponent<GuildInviteButton>();
                invite_gib.Player = player;
                // Each row's listener captures its own player. A click sends the invite for that
                // player and removes only that row.
                PlayerInfo player_copy = player;
                invite_gib.inviteButton.onClick.AddListener(() =>
                {
                    // Invite this player to the guild
                    Singleton<GuildController>.Instance.SendInvite(Guild, player_copy);
                    Destroy(invite_go);
                });
            }
        });
    }

    public void SaySomething()
    {
        // Opens the on-screen keyboard with OnEndEditChatMessage as its completion callback.
        Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(OnEndEditChatMessage, string.Empty,
            -1, Singleton<GuildUI>.Instance.messageAllPrefab);
    }

    /// <summary>
    /// Messages that are empty or only whitespace are dropped. Other messages are published as
    /// typed, without trimming.
    /// </summary>
    public void OnEndEditChatMessage(string s)
    {
        string trimmedMessage = s.Trim();
        if (trimmedMessage != string.Empty)
        {
            Chat.PublishMessage(s);
        }
    }

    /// <summary>
    /// Picks a prefab per message: an info row when Message.data is non-empty, a player row for the
    /// local player's own messages, and a neutral row for anyone else. The bottom check comes
    /// before the row is added, so the chat follows new messages only if it was already at the
    /// bottom.
    /// </summary>
    public void AddChatItem(GuildController.ChatItemMessage message)
    {
        bool wasAtBottom = IsAtBottomOfChat();

        if (message.Message.data != string.Empty)
        {
            GameObject newMessage_go = Instantiate(infoChatPrefab);
            message.ui = newMessage_go;
            GuildInfoMessageUI newMessage_gim = newMessage_go.GetComponent<GuildInfoMessageUI>();
            newMessage_gim.Message = message;
            newMessage_go.transform.SetParent(chatHistoryItems, false);
        }
        else if (message.Message.playerId == Singleton<Session>.Instance.PlayerId)
        {
            GameObject newMessage_go = Instantiate(playerChatPrefab);
            message.ui = newMessage_go;
            GuildChatElement newMessage_gce = newMessage_go.GetComponent<GuildChatElement>();
            // When the guild's lookup returns "???", the name carried by the message is shown
            // instead.
            if (Guild.PlayerIdToName(message.Message.playerId) == "???")
            {
                newMessage_gce.PlayerName = message.Message.playerName;
            }
            else
            {
                newMessage_gce.PlayerName = Guild.PlayerIdToName(message.Message.playerId);
            }
            newMessage_gce.Message = message;
            newMessage_go.transform.SetParent(chatHistoryItems, false);
        }
        else
        {
            GameObject newMessage_go = Instantiate(neutralChatPrefab);
            message.ui = newMessage_go;
            GuildChatElement newMessage_gce = newMessage_go.GetComponent<GuildChatElement>();
            if (Guild.PlayerIdToName(message.Message.playerId) == "???")
            {
                newMessage_gce.PlayerName = message.Message.playerName;
            }
            else
            {
                newMessage_gce.PlayerName = Guild.PlayerIdToName(message.Message.playerId);
            }
            newMessage_gce.Message = message;
            newMessage_go.transform.SetParent(chatHistoryItems, false);
        }

        // If we were at the bottom, keep us there because we're a chat window
        if (wasAtBottom && !isRebuildingChat)
            JumpToBottomOfChat();
    }

    /// <summary>
    /// Adds a booster request row named from the guild's member lookup, keeping the chat at the
    /// bottom when it was already there.
    /// </summary>
    public void AddChatBoosterRequest(GuildController.ChatItemBoosterRequest request)
    {
        bool wasAtBottom = IsAtBottomOfChat();

        GameObject newMessage_go = Instantiate(requestBoosterPrefab);
        GuildBoosterRequestMessageUI newMessage_grm = newMessage_go.GetComponent<GuildBoosterRequestMessageUI>();
        newMessage_grm.PlayerName = Guild.PlayerIdToName(request.Request.playerId);
        newMessage_grm.BoosterRequest = request;
        newMessage_go.transform.SetParent(chatHistoryItems, false);

        // If we were at the bottom, keep us there because we're a chat window
        if (wasAtBottom && !isRebuildingChat)
            JumpToBottomOfChat();
    }

    /// <summary>
    /// Adds a join request row, with the same follow-the-bottom rule as the other additions.
    /// </summary>
    public void AddJoinRequest(GuildController.ChatItemJoinRequest request)
    {
        bool wasAtBottom = IsAtBottomOfChat();

        GameObject newMessage_go = Instantiate(requestJoinPrefab);
        GuildJoinRequestMessageUI newMessage_grm = newMessage_go.GetComponent<GuildJoinRequestMessageUI>();
        newMessage_grm.Request = request;
        newMessage_go.transform.SetParent(chatHistoryItems, false);

        // If we were at the bottom, keep us there because we're a chat window
        if (wasAtBottom && !isRebuildingChat)
            JumpToBottomOfChat();
    }

    /// <summary>
    /// Reconciles the existing rows with the controller lists without a full rebuild. Join request
    /// rows are matched by requester playerId, and booster rows by request id. Rows with no match
    /// are destroyed, missing rows are appended, and matching booster rows are refreshed and handed
    /// the current request object.
    /// </summary>
    public void RefreshChatHistory()
    {
        List<GuildJoinRequestMessageUI> joinUIs = chatHistoryItems.GetComponentsInChildren<GuildJoinRequestMessageUI>().ToList();
        foreach (GuildJoinRequestMessageUI join_ui in joinUIs)
        {
            if (Singleton<GuildController>.Instance.JoinRequestChatItems.Find(x => x.Request.playerId == join_ui.Request.Request.playerId) == null)
                Destroy(join_ui.gameObject);
        }

        foreach (GuildController.ChatItemJoinRequest request in Singleton<GuildController>.Instance.JoinRequestChatItems)
        {
            var ui = joinUIs.Find(x => x.Request.Request.playerId == request.Request.playerId);
            if (ui == null)
                AddJoinRequest(request);
        }

        List<GuildBoosterRequestMessageUI> boosterUIs = chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().ToList();
        foreach (GuildBoosterRequestMessageUI booster_ui in boosterUIs)
        {
            if (Singleton<GuildController>.Instance.BoosterRequestChatItems.Find(x => x.Request.id == booster_ui.BoosterRequest.Request.id) == null)
                Destroy(booster_ui.gameObject);
            else
                booster_ui.RefreshUI();
        }

        foreach (GuildController.ChatItemBoosterRequest request in Singleton<GuildController>.Instance.BoosterRequestChatItems)
        {
            var ui = boosterUIs.Find(x => x.BoosterRequest.Request.id == request.Request.id);
            if (ui == null)
                AddChatBoosterRequest(request);
            else 
                ui.BoosterRequest = request;
        }
    }

    /// <summary>
    /// Opens the window that shows donations received for a request. With collect set, only
    /// uncollected donations are listed; each is marked collected, its card is added to the player,
    /// and a single collect command goes to the server. Setting boosterRequestDonatingTo makes the
    /// window appear through its predicate, and the cleared loadingItems and zero alpha make the
    /// canvas fade in once the cards load.
    /// </summary>
    public void PopulateViewDonationWindow(GuildBoosterCardRequest request, bool collect)
    {
        donateBoosterCanvas.alpha = 0;

        loadingItems.Clear();

        foreach (Transform t in donateBoosterList)
            Destroy(t.gameObject);
        foreach (Transform t in boosterDonorList)
            Destroy(t.gameObject);

        boosterRequestDonatingTo = request;

        // Throw in donations
        List<FeederCard> added_feeders = new List<FeederCard>();
        for (int i = 0; i < request.donations.Count; i++)
        {
            if (collect)
            {
                // Marking happens before the card lookup, so a donation whose booster id resolves
                // to no card is still marked collected.
                if (request.donations[i].collected)
                    continue;
                else
                    request.donations[i].collected = true;
            }

            FeederCard card = Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>(request.donations[i].boosterId);
            if (card != null)
            {
                // Setup the UI
                GameObject bestCard_go = Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
                bestCard_go.transform.SetParent(donateBoosterList, false);
                FeederCardButton bestCard_fcb = bestCard_go.GetComponentInChildren<FeederCardButton>();
                if (bestCard_fcb)
                {
                    bestCard_fcb.Card = card;
                    loadingItems.Add(bestCard_fcb);
                }

                // Who sent it?
                bestCard_go = Instantiate(boosterDonorPrefab);
                bestCard_go.transform.SetParent(boosterDonorList, false);
                Text donorText = bestCard_go.GetComponentInChildren<Text>();
                if (donorText)
                    donorText.text = Guild.PlayerIdToName(request.donations[i].playerId);

                // Should we collect this card?
                if (collect)
                {
                    Singleton<Session>.Instance.Player.AddFeederCard(card, false);
                    added_feeders.Add(card);
                }
            }
        }

        if (collect)
        {
            CommandManager.Command bm_command = new CommandManager.Command();
            bm_command.cmd = "guild_collect_booster_card_donation";
            bm_command.args.Add("guildId", Guild.id);
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(bm_command);
            // The packet's validate callback logs the response, reports the collected cards to
            // analytics and accepts the response by returning true.
            packet.validate = (object response) =>
            {
                Debug.Log(response);
                Analytics.OnCollectBoosterCardDonations(added_feeders);
                return true;
            };
            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Opens the window for giving to a request when the player has donations left. It lists every
    /// configured feeder card of the requested element with rarity up to maxGiftRarity, together
    /// with how many copies the player owns. Otherwise it queues a message box whose text is
    /// produced by NoDonationsLeftString.
    /// </summary>
    public void PopulateDonateBoosterWindow(GuildBoosterCardRequest request)
    {
        if (Singleton<GuildController>.Instance.BoosterDonationsLeft > 0)
        {
            donateBoosterCanvas.alpha = 0;
            foreach (Transform t in donateBoosterList)
                Destroy(t.gameObject);

            foreach (Transform t in boosterDonorList)
                Destroy(t.gameObject);

            boosterRequestDonatingTo = request;

            List<FeederCard> cards = Singleton<ConfigResourceManager>.Instance.GetResources<FeederCard>();
            Dictionary<string, int> feederCount = new Dictionary<string, int>();
            for (int i = 0; i < cards.Count; i++)
            {
                FeederCard card = cards[i];
                if (card.Element == request.element && card.rarity <= Singleton<GuildController>.Instance.maxGiftRarity)
                    feederCount.Add(card.Id, 0);
            }

            for (int i = 0; i < Singleton<Session>.Instance.Player.FeederCards.Count; i++)
            {
                FeederCard card = Singleton<Session>.Instance.Player.FeederCards[i];
                // Counts the player's copies of each listed card; owning three copies of one shows
                // a quantity of 3.
                if (feederCount.ContainsKey(card.Id)) ++feederCount[card.Id];
            }

            foreach (KeyValuePair<string, int> kvp in feederCount)
            {
                FeederCard card = Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>(kvp.Key);

                if (card != null)
                {
                    // Setup the UI
                    GameObject bestCard_go = Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
                    bestCard_go.transform.SetParent(donateBoosterList, false);
                    FeederCardButton bestCard_fcb = bestCard_go.GetComponentInChildren<FeederCardButton>();
                    if (bestCard_fcb)
                    {
                        bestCard_fcb.Card = card;
                        loadingItems.Add(bestCard_fcb);
                    }
                    RewardUI bestCard_ui = bestCard_go.GetComponent<RewardUI>();
                    if (bestCard_ui)
                    {
                        bestCard_ui.quantity.text = kvp.Value + string.Empty;
                    }

                    // Owned cards get a click that donates and closes the window through its
                    // predicate. Unowned cards are fully desaturated and get no listener.
                    if (kvp.Value > 0)
                    {
                        Button bestCardSelectButton = bestCard_go.GetComponentInChildren<Button>();
                        if (bestCardSelectButton)
                        {
                            bestCardSelectButton.onClick.AddListener(() =>
                            {
                                Singleton<GuildController>.Instance.DonateBooster(request, card);
                                boosterRequestDonatingTo = null;
                            });
                        }
                    }
                    else
                    {
                        UIDesaturate desat = bestCard_go.AddComponent<UIDesaturate>();
                        desat.SetDesaturation(1f);
                    }
                }
            }
        }
        else
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(
                NoDonationsLeftString, true,
                new List<MessageBox.ButtonData>() {
                    new MessageBox.ButtonData(
                    "FE_OK".Localise(),
                    MessageBox.ButtonData.ButtonType.Generic)
                    },
            () =>
            {
                // This callback reports whether donations have become available again.
                return Singleton<GuildController>.Instance.BoosterDonationsLeft > 0;
            }, null, null);
        }
    }

    /// <summary>
    /// Rewrites {1} to {1:c} so the countdown TimeSpan prints as hours, minutes and seconds; for
    /// example, 3725 seconds gives 01:02:05. {0} receives the per-interval donation cap.
    /// </summary>
    private string NoDonationsLeftString()
    {
        TimeSpan countdown = new TimeSpan(0, 0, Singleton<GuildController>.Instance.SecondsToNextBoosterDonationsInterval);
        string s = "GUILD_DONATION_CAP_REACHED".Localise().Replace("{1}", "{1:c}");
        return string.Format(s, Singleton<GuildController>.Instance.maxBoosterDonationsPerInterval,
            countdown);
    }

    /// <summary>
    /// Clearing boosterRequestDonatingTo hides the donate window through its predicate. Emptying
    /// loadingItems stops it from holding the canvas transparent.
    /// </summary>
    public void CloseDonateBoosterWindow()
    {
        loadingItems.Clear();
        boosterRequestDonatingTo = null;

        foreach (Transform t in donateBoosterList)
            Destroy(t.gameObject);
        foreach (Transform t in boosterDonorList)
            Destroy(t.gameObject);
    }

    public void RequestBoosters(Card.ECardElement element)
    {
        // Clearing the flag hides the element picker before the request is sent.
        requestingBoosters = false;
        Singleton<GuildController>.Instance.RequestBoosters(element);
    }

    public void CollectBonusGift()
    {
        Singleton<GuildController>.Instance.CollectBonusGift();
    }

    /// <summary>
    /// Uses the same rule as the join button label: an open guild or a pending invitation joins
    /// directly, then switches to OpenGuild and refreshes once the controller calls back. Any other
    /// guild gets a join request instead.
    /// </summary>
    public void JoinGuild()
    {
        if (Guild != null)
        {
            if (Guild.accessType == EGuildAccess.Open ||
                Singleton<GuildController>.Instance.GuildInvitations.Find(x => x.id == Guild.id) != null)
                Singleton<GuildController>.Instance.JoinGuild(Guild, (System.Action)(() =>
                {
                    SM.SendEvent("OpenGuild");
                    Refresh();
                }));
            else
                Singleton<GuildController>.Instance.RequestToJoinGuild(Guild);
        }
    }

    /// <summary>
    /// True only in Manage, and only when the local player's edit rights cover that particular
    /// member.
    /// </summary>
    public bool CanEditMember(GuildMember other)
    {
        return SM.CurrentState == "Manage" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId, other.playerId);
    }

    public void EditMember(GuildMember gm)
    {
        // Setting a member makes memberInfoElements appear through its predicate, and
        // FinishEditingMember hides it again by clearing the member.
        memberInfo.GuildMember = gm;
        memberInfo.infoUI = this;
    }

    public void FinishEditingMember()
    {
        memberInfo.GuildMember = null;
    }

    /// <summary>
    /// Looks up the local player's own booster request in the player's guild. If any donation is
    /// uncollected, it opens the view window in collect mode.
    /// </summary>
    public void AwardBoosterDonations()
    {
        GuildBoosterCardRequest myRequest = Singleton<GuildController>.Instance.PlayerGuild.boosterCardRequests.Find(x => x.playerId == Singleton<Session>.Instance.PlayerId);
        if (myRequest != null)
        {
            if (myRequest.donations.Find(x => !x.collected) != null)
            {
                PopulateViewDonationWindow(myRequest, true);

                // After collecting, the request is deleted once the donation count reaches
                // numberOfBoostersToRequest; with 5 requested and 5 received, it is removed.
                if (myRequest.donations.Count >= Singleton<GuildController>.Instance.numberOfBoostersToRequest)
                    Singleton<GuildController>.Instance.DeleteBoosterRequest(myRequest);
            }
        }
    }
}

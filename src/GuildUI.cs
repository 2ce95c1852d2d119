/*
 * Runs the guild screen. A StateMachine on the same object picks the view: join list, guild
 * search, guild creation or the player's own guild. An ActivationController re-checks a set of
 * show/hide predicates every frame. Start registers those predicates and the button listeners.
 * Update fades the canvas, drives the crest icon loader and, once loading ends in the "Active"
 * state, sends the player to their guild or to the invite or join list. OnStateMachineStateChange
 * fills lists, runs searches, zooms the world map and loads or unloads crest icons. The predicates
 * read shared fields such as showJoinType, searchMinFame, the language values and the
 * selectLanguage and selectCrest flags.
 */
using System;
using System.Collections.Generic;
using static FrontEnd;
using Onboarding;
using UnityEngine;
using UnityEngine.UI;

public partial class GuildUI : Singleton<GuildUI>
{
    // Which list the join screen shows: none yet, guilds to join, or invitations
    public enum EShowJoinType
    {
        /// <summary>
        /// Update resets to this value so that ShowInvites or ShowGuildsToJoin always sees a change
        /// and sends "JoinGuild".
        /// </summary>
        None,
        Normal,
        Invite
    }

    public GameObject ui;
    public CanvasGroup uiCanvas;
    public Text windowTitle;
    public GuildInfoUI guildInfo;

    // Join / search lists
    public ScrollRect guildScrollRect;
    public RectTransform guildList;
    public GameObject guildButtonPrefab;
    public GameObject joinGuildTabs;
    public GameObject joinGuildElements;
    public GameObject inviteElements;
    public GameObject invitationsPip;
    public GameObject guildsTabBar;
    public UIDesaturate guildsTabDesat;
    public GameObject guildInvitationsTabBar;
    public UIDesaturate guildInvitationsTabDesat;
    /// <summary>
    /// Desaturation applied to whichever join tab is not selected; the selected tab gets 0.
    /// </summary>
    public float tabDesaturateAmount = 1f;
    public Toggle blockInvitesToggle;

    // Guild search
    public GameObject searchGuild;
    public GameObject noSearchResults;
    public InputField searchInput;
    public Button searchButton;
    public Toggle searchJoinableToggle;
    public Text searchMinFameText;
    public Text searchGuildLanguage;
    // Zero-based minimum fame level of the guild and player searches
    public int searchMinFame;

    // Guild creation
    public Button createGuild;
    public Text createGuildCost;

    // Language picker
    public GameObject languages;
    public Toggle anyLanguageToggle;
    private bool selectLanguage;
    /// <summary>
    /// Label text of the language picked while editing a guild; kept apart from SearchLanguage so
    /// editing a guild does not change the search filter.
    /// </summary>
    private string editingLanguage = string.Empty;
    // Language filter of the searches; empty means any language
    public string SearchLanguage { get; private set; }

    // Crest picker; a guild's crest fields index these lists
    public GameObject selectCrestWindow;
    public GameObject crestList;
    public GameObject guildCrestPrefab;
    public List<Sprite> crestBackgrounds;
    public List<Sprite> crestBackgroundBorders;
    public List<Color> crestBackgroundColours;
    public List<OnDemandSprite> crestIcons;
    /// <summary>
    /// Read by the crest window's activation predicate; EditCrest sets it and SelectCrest clears
    /// it.
    /// </summary>
    private bool selectCrest;

    public Button toGuildWarsButton;
    public GameObject messageAllPrefab;
    public GameObject rewardsReceivedPrefab;

    public StateMachine SM { get; private set; }
    /// <summary>
    /// In the JoinGuild state, picks which list is loaded and which tab looks selected.
    /// </summary>
    public EShowJoinType showJoinType = EShowJoinType.None;

    /// <summary>
    /// Holds object and predicate pairs; each call to its Update shows or hides the objects by
    /// their predicates.
    /// </summary>
    private ActivationController activation;
    // Loads the crest icons while the screen opens; null once loaded
    private OnDemandReferenceLoader onDemandReferenceLoader;

    public GuildUI()
    {
        activation = new ActivationController();
    }

    protected override bool Persistent
    {
        get { return false; }
    }

    /// <summary>
    /// Proxies the detail panel's guild; null stands for "no guild shown", which the predicates use
    /// to choose between the list views and the guild detail view.
    /// </summary>
    public Guild DisplayGuild
    {
        get { return guildInfo ? guildInfo.Guild : null; }
        set
        {
            if (guildInfo)
                guildInfo.Guild = value;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // Fetched in Awake because the predicates registered in Start, and every Update, read SM.
        SM = GetComponent<StateMachine>();
    }

    private void Start()
    {
        searchMinFame = Singleton<GuildController>.Instance.fameLevelRequired;

        searchJoinableToggle.isOn = false;
        // These predicates are only evaluated when activation.Update runs, so the views follow
        // state and field changes once per frame, or at once where a method calls
        // activation.Update itself.
        activation.Add(ui, delegate { return SM.CurrentState != "Inactive"; });
        activation.Add(guildScrollRect.gameObject,
            delegate { return (SM.CurrentState == "JoinGuild" || SM.CurrentState == "SearchGuild") && DisplayGuild == null; });
        activation.Add(joinGuildTabs, delegate { return SM.CurrentState == "JoinGuild" && DisplayGuild == null; });
        activation.Add(joinGuildElements,
            delegate { return SM.CurrentState == "JoinGuild" && DisplayGuild == null && showJoinType == EShowJoinType.Normal; });
        activation.Add(inviteElements,
            delegate { return SM.CurrentState == "JoinGuild" && DisplayGuild == null && showJoinType == EShowJoinType.Invite; });
        activation.Add(searchGuild, delegate { return SM.CurrentState == "SearchGuild" && DisplayGuild == null; });
        // Empty-results text shows in the search state whenever the list holds no rows, including
        // before the first search.
        activation.Add(noSearchResults, delegate { return SM.CurrentState == "SearchGuild" && guildList.childCount == 0; });
        activation.Add(createGuild.gameObject, delegate { return SM.CurrentState == "CreateGuild"; });
        // The detail panel stays visible without a guild while its own state machine is in
        // "SearchGuild".
        activation.Add(guildInfo.gameObject,
            delegate { return DisplayGuild != null || guildInfo.SM.CurrentState == "SearchGuild"; });
        activation.Add(languages, delegate { return selectLanguage; });
        activation.Add(selectCrestWindow, delegate { return selectCrest; });
        activation.Add(invitationsPip, delegate { return HasInvites(); });
        activation.Add(anyLanguageToggle.gameObject, delegate { return selectLanguage && !guildInfo.IsInEditMode(); });
        activation.Add(toGuildWarsButton.gameObject,
            delegate { return Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent(); });

        // Clears any listeners already on the button, so a click only closes this screen and then
        // opens the battle log.
        toGuildWarsButton.onClick.RemoveAllListeners();
        toGuildWarsButton.onClick.AddListener(
            () =>
            {
                Close();
                Singleton<GuildWarController>.Instance.ShowBattlelog();
            }
        );

        // The edit language starts as the active localisation package's language string, while the
        // search filter starts as any language.
        editingLanguage = Singleton<LocalisationManager>.Instance.ActivePackage.languageString;
        SearchLanguage = string.Empty;
        blockInvitesToggle.isOn = Singleton<Session>.Instance.Player.BlockInvites;
        // Toggling writes the new block setting straight through to the guild controller.
        blockInvitesToggle.onValueChanged.AddListener(blockInvites => { Singleton<GuildController>.Instance.SetBlockInvites(blockInvites); });
    }

    private void Update()
    {
        activation.Update();
        // The canvas aims for invisible while crest icons are still loading or the "OpenGuild"
        // onboarding step is incomplete. Lerping by deltaTime*10 closes a fixed share of the gap
        // each frame: at 60 fps about 17%, so alpha goes from 0 to about 0.84 in 10 frames.
        var targetAlpha = onDemandReferenceLoader != null ? 0f : 1f;
        if (!Singleton<OnboardingManager>.Instance.HasCompleted("OpenGuild"))
            targetAlpha = 0f;
        uiCanvas.alpha = Mathf.Lerp(uiCanvas.alpha, targetAlpha, Time.deltaTime * 10f);

        // The loader is advanced until HasLoaded and then dropped to null; null is the signal that
        // lets Close, Back and the routing below proceed.
        if (onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded)
            onDemandReferenceLoader.Update();
        else
            onDemandReferenceLoader = null;

        // "Active" is only an entry state: once loading is done, this moves on at once. A guild
        // with more than one member opens in "OpenGuild" mode; a guild with only the player (count
        // 1) opens "InvitePlayers".
        if (SM.CurrentState == "Active" && onDemandReferenceLoader == null)
        {
            if (Singleton<GuildController>.Instance.PlayerGuild != null)
            {
                SM.SendEvent("OpenGuild");
                var openGuild = Singleton<GuildController>.Instance.PlayerGuild.members.Count > 1
                    ? "OpenGuild"
                    : "InvitePlayers";
                ShowGuildInfo(Singleton<GuildController>.Instance.PlayerGuild, openGuild);
            }
            else
            {
                // Reset so the Show call below always differs from the current type and sends
                // "JoinGuild".
                showJoinType = EShowJoinType.None;
                if (HasInvites())
                    ShowInvites();
                else
                    ShowGuildsToJoin();
            }
        }

        // With "joinable" on, the minimum cannot exceed the player's own fame level. For example,
        // FameLevel 4 and searchMinFame 6 give 4, shown as "5" because the value is zero-based.
        if (searchJoinableToggle.isOn)
            if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
            {
                searchMinFame = Mathf.Min(searchMinFame, Singleton<Session>.Instance.Player.FameLevel);
                searchMinFameText.text = (searchMinFame + 1).ToString();
            }
    }

    public bool IsActive()
    {
        return SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Reacts to a transition given as From and To state names. It runs activation.Update first so
    /// objects match the new state before the branches below fill them.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        // Starting from alpha 0 makes Update fade the screen in; clearing the guild makes the list
        // views' predicates true again.
        if (change.To == "Active")
        {
            uiCanvas.alpha = 0f;
            DisplayGuild = null;
        }
        else if (change.To == "JoinGuild")
        {
            windowTitle.text = "GUILD_BANNER_JOIN".Localise();
            // Normal: the guilds tab is full colour with its bar hidden, and the invitations tab
            // is dimmed with its bar shown. Any other type swaps the two.
            if (showJoinType == EShowJoinType.Normal)
            {
                guildsTabDesat.SetDesaturation(0f);
                guildsTabBar.SetActive(false);
                guildInvitationsTabDesat.SetDesaturation(tabDesaturateAmount);
                guildInvitationsTabBar.SetActive(true);
            }
            else
            {
                guildsTabDesat.SetDesaturation(tabDesaturateAmount);
                guildsTabBar.SetActive(true);
                guildInvitationsTabDesat.SetDesaturation(0f);
                guildInvitationsTabBar.SetActive(false);
            }

            // Any type other than Normal loads the invitations, but only Invite marks the rows as
            // invites, which keeps their deny button and lets join skip the access check.
            var guildList = showJoinType != EShowJoinType.Normal
                ? Singleton<GuildController>.Instance.GuildInvitations
                : Singleton<GuildController>.Instance.GuildsToJoin;
            AddGuildsToList(guildList, showJoinType == EShowJoinType.Invite);
        }
        else if (change.To == "SearchGuild")
        {
            windowTitle.text = "GUILD_BANNER_FIND_A_GUILD".Localise();

            // Old rows are removed on every entry to the search state, whether a search follows or
            // not.
            foreach (Transform child in this.guildList)
                Destroy(child.gameObject);

            // A SearchGuild-to-SearchGuild transition means "run the search". Any other entry
            // resets the fame and language filters instead.
            if (change.From == "SearchGuild")
            {
                var query = searchInput.text.Trim();
                // The shown label is local text, so it is converted to the English language name
                // before the request.
                var labelForLanguage = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(
                    searchGuildLanguage.text);
                var minFameLevel = searchMinFame;
                // The fame range runs from the chosen minimum up to the player's current FameLevel
                // when only joinable guilds are wanted, otherwise up to the player's fameLevelCap.
                var maxFameLevel = searchJoinableToggle.isOn
                    ? Singleton<Session>.Instance.Player.FameLevel
                    : Singleton<Session>.Instance.Player.fameLevelCap;
                // The search button stays hidden until the results callback returns, so no second
                // search can be started meanwhile.
                searchButton.gameObject.SetActive(false);
                Singleton<GuildController>.Instance.SearchForGuild(query, searchJoinableToggle.isOn, labelForLanguage,
                    minFameLevel, maxFameLevel,
                    (List<Guild> results) =>
                    {
                        searchButton.gameObject.SetActive(true);
                        AddGuildsToList(results);
                    }
                );
            }
            else
            {
                searchMinFame = Singleton<GuildController>.Instance.fameLevelRequired;
                searchMinFameText.text = (searchMinFame + 1).ToString();
                searchGuildLanguage.text = SearchLanguage != string.Empty
                    ? SearchLanguage
                    : "GUILD_LANGUAGE_ANY".Localise();
            }
        }
        else if (change.To == "CreateGuild")
        {
            // Builds an unsaved draft guild with an empty name, the active language, the required
            // fame level and the player as leader. Nothing is sent to the server until CreateGuild
            // is called.
            windowTitle.text = "GUILD_BUTTON_CREATE_GUILD".Localise();
            createGuildCost.text = Singleton<GuildController>.Instance.createGuildCost.ToString();
            var guild = new Guild(string.Empty);
            guild.language = Singleton<LocalisationManager>.Instance.ActiveLanguage;
            guild.minFameLevel = Singleton<GuildController>.Instance.fameLevelRequired;
            guild.AddMember(EGuildPosition.Leader, Singleton<Session>.Instance.PlayerId,
                Singleton<Session>.Instance.Player);
            ShowGuildInfo(guild, "CreateGuild");
        }

        // On opening from Inactive, a new loader is created. Until it finishes, Update keeps the
        // canvas transparent, routing waits, and Close and Back do nothing.
        if (change.From == "Inactive" && change.To != "Inactive")
        {
            onDemandReferenceLoader = new OnDemandReferenceLoader();

            // zoom in to the guild banner
            var guildLocation = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Guild);
            if (guildLocation != null)
                guildLocation.ZoomIn();

            foreach (var crestIcon in crestIcons)
                onDemandReferenceLoader.AddReference(crestIcon, null);

            onDemandReferenceLoader.Load();
        }

        // Closing: an empty From marks the initial state and is skipped. Otherwise the detail
        // panel quits, the map zooms out, the crest sprites are unloaded and guild chat is left if
        // the player has a guild.
        if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
        {
            guildInfo.SM.SendEvent("Quit");

            // zoom out
            var guildLocation = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Guild);
            if (guildLocation != null)
            {
                Singleton<WorldMap>.Instance.UpdateCameraActivation();
                guildLocation.ZoomOut(false);
            }

            // unload sprites
            foreach (var crestIcon in crestIcons)
                crestIcon.Unload(true);

            if (Singleton<GuildController>.Instance.PlayerGuild != null)
                Chat.LeaveGuildChat();
        }
    }

    /// <summary>
    /// Rebuilds the scroll list with one GuildButton per guild, after destroying the old rows and
    /// resetting the list position to zero. When the detail panel is in its "SearchGuild" state, a
    /// row click only loads members into that panel and the join and deny buttons are hidden.
    /// Otherwise, a row click loads members and opens "JoinGuild" mode. Join joins at once for open
    /// guilds or invitations and opens the detail view for any other guild. Deny is kept only for
    /// invitations.
    /// </summary>
    public void AddGuildsToList(List<Guild> guild_list, bool invites = false)
    {
        foreach (Transform child in this.guildList)
            Destroy(child.gameObject);
        this.guildList.anchoredPosition = Vector2.zero;

        for (var i = 0; i < guild_list.Count; i++)
        {
            // A fresh local on each pass, so every row's listeners capture their own guild rather
            // than the shared loop index.
            var guild = guild_list[i];
            var buttonObject = Instantiate(guildButtonPrefab);
            buttonObject.transform.SetParent(this.guildList, false);
            var guildButton = buttonObject.GetComponent<GuildButton>();
            guildButton.Guild = guild;

            if (guildInfo.SM.CurrentState == "SearchGuild")
            {
                guildButton.button.onClick.AddListener(delegate
                {
                    Singleton<GuildController>.Instance.PullGuildMembers(guild, delegate
                    {
                        guildInfo.Guild = guild;
                    });
                });

                guildButton.joinButton.gameObject.SetActive(false);
                guildButton.denyButton.gameObject.SetActive(false);
            }
            else
            {
                guildButton.button.onClick.AddListener(
                    () => { Singleton<GuildController>.Instance.PullGuildMembers(guild, () => { ShowGuildInfo(guild, "JoinGuild"); }); }
                );
                guildButton.joinButton.onClick.AddListener(delegate
                {
                    if (guild.accessType == EGuildAccess.Open || invites)
                        JoinGuild(guild);
                    else
                    {
                        Singleton<GuildController>.Instance.PullGuildMembers(guild,
                            () => { ShowGuildInfo(guild, "JoinGuild"); });
                    }
                });
                guildButton.denyButton.onClick.AddListener(delegate { DenyInvite(guild); });
                if (!invites)
                    guildButton.denyButton.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Sends "JoinGuild" only when the type changes; calling it again while already on Normal does
    /// not reload the list.
    /// </summary>
    public void ShowGuildsToJoin()
    {
        if (showJoinType != EShowJoinType.Normal)
        {
            showJoinType = EShowJoinType.Normal;
            SM.SendEvent("JoinGuild");
        }
    }

    /// <summary>
    /// Same as ShowGuildsToJoin but for invitations; DenyInvite resends the event itself when it
    /// needs a refresh without a type change.
    /// </summary>
    public void ShowInvites()
    {
        if (showJoinType != EShowJoinType.Invite)
        {
            showJoinType = EShowJoinType.Invite;
            SM.SendEvent("JoinGuild");
        }
    }

    /// <summary>
    /// Unity's object bool check returns false when the controller singleton is missing instead of
    /// calling into it.
    /// </summary>
    public bool HasInvites()
    {
        return Singleton<GuildController>.Instance && Singleton<GuildController>.Instance.HasInvites();
    }

    /// <summary>
    /// Only works in edit mode. The label key is built from the upper-cased enum name, so Open
    /// becomes GUILD_MEMBERSHIP_TYPE_OPEN.
    /// </summary>
    public void NextMembershipType()
    {
        if (guildInfo.IsInEditMode())
        {
            NextMembershipType(ref guildInfo.Guild.accessType);
            guildInfo.accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guildInfo.Guild.accessType.ToString().ToUpper()).Localise();
        }
    }

    public void PrevMembershipType()
    {
        if (guildInfo.IsInEditMode())
        {
            PrevMembershipType(ref guildInfo.Guild.accessType);
            guildInfo.accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guildInfo.Guild.accessType.ToString().ToUpper()).Localise();
        }
    }

    /// <summary>
    /// Cycles the access value through 0, 1, 2 and wraps: 2 becomes 3, which becomes 0.
    /// </summary>
    public void NextMembershipType(ref EGuildAccess membership_type)
    {
        var accessValue = (int)membership_type;
        accessValue++;
        if (accessValue > 2)
            accessValue = 0;
        membership_type = (EGuildAccess)accessValue;
    }

    /// <summary>
    /// Cycles backwards: 0 becomes -1, which wraps to 2.
    /// </summary>
    public void PrevMembershipType(ref EGuildAccess membership_type)
    {
        var accessValue = (int)membership_type;
        accessValue--;
        if (accessValue < 0)
            accessValue = 2;
        membership_type = (EGuildAccess)accessValue;
    }

    /// <summary>
    /// The target is chosen in order: this screen's search states use searchMinFame with the
    /// joinable toggle. Otherwise, the detail panel's player search ("InvitePlayers") uses the same
    /// searchMinFame without it. Otherwise, edit mode uses the guild's own minimum. Labels show the
    /// value plus one.
    /// </summary>
    public void NextMinFameLevel()
    {
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
        {
            NextMinFameLevel(ref searchMinFame, searchJoinableToggle.isOn);
            searchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.SM.CurrentState == "InvitePlayers")
        {
            NextMinFameLevel(ref searchMinFame, false);
            guildInfo.playerSearchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.IsInEditMode())
        {
            NextMinFameLevel(ref guildInfo.Guild.minFameLevel, false);
            guildInfo.minFameLevel.text = string.Format("{0}+", guildInfo.Guild.minFameLevel + 1);
        }
    }

    /// <summary>
    /// Steps up and wraps to the required fame level past the maximum. The maximum is the fame cap,
    /// or in the search states with joinable on, the player's FameLevel. For example, required 0,
    /// FameLevel 3 and joinable on: 3 becomes 4, which is over 3, so it wraps to 0.
    /// </summary>
    private void NextMinFameLevel(ref int min_fame, bool joinable)
    {
        min_fame++;
        var maxFame = Singleton<Session>.Instance.Player.fameLevelCap;
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
            maxFame = joinable ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;
        if (min_fame > maxFame)
            min_fame = Singleton<GuildController>.Instance.fameLevelRequired;
    }

    public void PrevMinFameLevel()
    {
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
        {
            PrevMinFameLevel(ref searchMinFame, searchJoinableToggle.isOn);
            searchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.SM.CurrentState == "InvitePlayers")
        {
            PrevMinFameLevel(ref searchMinFame, false);
            guildInfo.playerSearchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.IsInEditMode())
        {
            PrevMinFameLevel(ref guildInfo.Guild.minFameLevel, false);
            guildInfo.minFameLevel.text = string.Format("{0}+", guildInfo.Guild.minFameLevel + 1);
        }
    }

    /// <summary>
    /// Steps down and wraps to the same maximum as NextMinFameLevel when dropping below the
    /// required level. For example, required 2 and value 2: it becomes 1, which is under 2, so it
    /// jumps to the maximum.
    /// </summary>
    public void PrevMinFameLevel(ref int min_fame, bool joinable)
    {
        min_fame--;
        var maxFame = Singleton<Session>.Instance.Player.fameLevelCap;
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
            maxFame = joinable ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;
        if (min_fame < Singleton<GuildController>.Instance.fameLevelRequired)
            min_fame = maxFame;
    }

    /// <summary>
    /// Ignored while crest icons are loading; otherwise both this screen's and the detail panel's
    /// machines get "Quit".
    /// </summary>
    private void Close()
    {
        if (onDemandReferenceLoader == null)
        {
            SM.SendEvent("Quit");
            guildInfo.SM.SendEvent("Quit");
        }
    }

    /// <summary>
    /// Also ignored while loading. Back goes to the detail panel when a guild is shown or that
    /// panel is searching, and only otherwise to this screen's machine.
    /// </summary>
    public void Back()
    {
        if (onDemandReferenceLoader == null)
        {
            if (DisplayGuild != null)
                guildInfo.SM.SendEvent("Back");
            else if (guildInfo.SM.CurrentState == "SearchGuild")
                guildInfo.SM.SendEvent("Back");
            else
                SM.SendEvent("Back");
        }
    }

    /// <summary>
    /// Opens the picker only while editing a guild, searching guilds with no guild shown, or
    /// inviting players. Toggles, including inactive ones, are preset to match the current value:
    /// editingLanguage in edit mode, SearchLanguage otherwise, with the any-language toggle on when
    /// the value is empty. Labels are read from a UI Text or, failing that, a TextMeshPro text.
    /// </summary>
    public void ChooseLanguage()
    {
        if (guildInfo.IsInEditMode() ||
            (SM.CurrentState == "SearchGuild" && guildInfo.Guild == null) ||
            guildInfo.SM.CurrentState == "InvitePlayers")
        {
            var selectedLanguage = !guildInfo.IsInEditMode() ? SearchLanguage : editingLanguage;
            var languageChoices = languages.GetComponentsInChildren<Toggle>(true);
            foreach (var toggle in languageChoices)
                if (toggle == anyLanguageToggle)
                    toggle.isOn = selectedLanguage == string.Empty;
                else
                {
                    var label = toggle.GetComponentInChildren<Text>();
                    if (label)
                    {
                        if (label) toggle.isOn = label.text == selectedLanguage;
                    }
                    else
                    {
                        var tmPro = toggle.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                        if (tmPro)
                            toggle.isOn = tmPro.text == selectedLanguage;
                    }
                }

            selectLanguage = true;
        }
    }

    /// <summary>
    /// The first toggle that is on decides; the break stops the scan. The any-language toggle
    /// always clears SearchLanguage. Any other label goes to editingLanguage in edit mode and to
    /// SearchLanguage otherwise. If no toggle is on, both values stay unchanged.
    /// </summary>
    public void ConfirmLanguageChoice()
    {
        var languageChoices = languages.GetComponentsInChildren<Toggle>(true);
        foreach (var toggle in languageChoices)
            if (toggle.isOn)
            {
                if (toggle == anyLanguageToggle)
                    SearchLanguage = string.Empty;
                else
                {
                    var label = toggle.GetComponentInChildren<Text>();
                    if (label)
                    {
                        if (label)
                        {
                            if (guildInfo.IsInEditMode())
                                editingLanguage = label.text;
                            else
                                SearchLanguage = label.text;
                        }
                    }
                    else
                    {
                        var tmPro = toggle.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                        if (tmPro)
                        {
                            if (guildInfo.IsInEditMode())
                                editingLanguage = tmPro.text;
                            else
                                SearchLanguage = tmPro.text;
                        }
                    }
                }

                break;
            }

        // Only the label of the current context is refreshed. In edit mode, the guild stores the
        // English language name while its label keeps the local text.
        if (SM.CurrentState == "SearchGuild")
            searchGuildLanguage.text = SearchLanguage != string.Empty ? SearchLanguage : "GUILD_LANGUAGE_ANY".Localise();
        else if (guildInfo.SM.CurrentState == "InvitePlayers")
        {
            if (guildInfo.Guild != null)
                guildInfo.playerSearchLanguage.text = SearchLanguage != string.Empty
                    ? SearchLanguage
                    : "GUILD_LANGUAGE_ANY".Localise();
        }
        else if (guildInfo.Guild != null)
        {
            guildInfo.Guild.language =
                Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(editingLanguage);
            guildInfo.language.text = editingLanguage;
        }

        selectLanguage = false;
    }

    /// <summary>
    /// Only in edit mode. The crest grid is built once, on the first call when the list is empty,
    /// with one button per colour, background and icon combination: 4 colours, 3 backgrounds and 10
    /// icons give 120 crests.
    /// </summary>
    public void EditCrest()
    {
        if (guildInfo.IsInEditMode())
        {
            selectCrest = true;

            if (crestList.transform.childCount == 0)
                for (var col = 0; col < crestBackgroundColours.Count; col++)
                    for (var bg = 0; bg < crestBackgrounds.Count; bg++)
                        for (var icon = 0; icon < crestIcons.Count; icon++)
                        {
                            var guildCrest = Instantiate(guildCrestPrefab);
                            var crest = guildCrest.GetComponent<GuildCrest>();
                            crest.Set(bg, col, icon);
                            crest.transform.SetParent(crestList.transform, false);
                            var crestButton = guildCrest.AddComponent<Button>();
                            // C# for-loop variables are shared across iterations, so copies are
                            // taken; without them every button would select the final indices.
                            var bg_i_copy = bg;
                            var bg_col_i_copy = col;
                            var icon_i_copy = icon;
                            crestButton.onClick.AddListener(() => { SelectCrest(bg_i_copy, bg_col_i_copy, icon_i_copy); });
                        }
        }
    }

    /// <summary>
    /// Writes the chosen list indices into DisplayGuild, which must be non-null, and updates the
    /// panel's crest preview if there is one.
    /// </summary>
    public void SelectCrest(int bg, int bg_color, int icon)
    {
        DisplayGuild.crestBG = bg;
        DisplayGuild.crestBGColor = bg_color;
        DisplayGuild.crestIcon = icon;
        if (guildInfo.crest)
            guildInfo.crest.Set(bg, bg_color, icon);
        selectCrest = false;
    }

    /// <summary>
    /// Only in create mode. Input that is blank after trimming is ignored; other input is stored
    /// untrimmed as both the draft name and the title.
    /// </summary>
    public void EditGuildName()
    {
        if (guildInfo.IsInCreateMode())
            Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(delegate (string guild_name)
            {
                if (guild_name.Trim() != string.Empty)
                {
                    DisplayGuild.name = guild_name;
                    guildInfo.title.text = guild_name;
                }
            }, "ENTER_GUILD_NAME".Localise(), 16);
    }

    /// <summary>
    /// Same rule for the motto, but allowed in any edit mode.
    /// </summary>
    public void EditGuildMotto()
    {
        if (guildInfo.IsInEditMode())
            Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(delegate (string motto)
            {
                if (motto.Trim() != string.Empty)
                {
                    DisplayGuild.motto = motto;
                    guildInfo.motto.text = motto;
                }
            }, "ENTER_GUILD_MOTTO".Localise(), 25);
    }

    /// <summary>
    /// DisplayGuild is set and activation.Update run before the event, because the detail panel's
    /// predicate needs a guild to make its object active before its machine receives the mode.
    /// </summary>
    private void ShowGuildInfo(Guild guild, string mode)
    {
        DisplayGuild = guild;

        activation.Update();
        Debug.Log($"Current GuildInfo state [{guildInfo.SM.CurrentState}]");

        guildInfo.SM.SendEvent(mode);

        if (mode == "CreateGuild")
        {
            guildInfo.title.text = "GUILD_CREATE_GUILD_NAME_HERE".Localise();
            guildInfo.motto.text = "GUILD_CREATE_GUILD_MOTTO_HERE".Localise();
        }
    }

    /// <summary>
    /// If invitations remain, "JoinGuild" is resent directly, because ShowInvites would send
    /// nothing while the type is already Invite.
    /// </summary>
    public void DenyInvite(Guild guild)
    {
        Singleton<GuildController>.Instance.DenyInvite(guild);
        if (!HasInvites())
            ShowGuildsToJoin();
        else
            SM.SendEvent("JoinGuild"); // force to refresh
    }

    /// <summary>
    /// Opens the guild view only from the join request's callback, using the controller's
    /// PlayerGuild rather than the row's guild.
    /// </summary>
    private void JoinGuild(Guild guild)
    {
        Singleton<GuildController>.Instance.JoinGuild(guild, () =>
        {
            SM.SendEvent("OpenGuild");
            ShowGuildInfo(Singleton<GuildController>.Instance.PlayerGuild, "OpenGuild");
        });
    }

    /// <summary>
    /// Does nothing without a draft guild. A name that is blank after trimming shows a message.
    /// Otherwise the create request runs, and its callback moves this screen to "GuildCreated" and
    /// the panel to "InvitePlayers".
    /// </summary>
    public void CreateGuild()
    {
        if (DisplayGuild != null)
            if (DisplayGuild.name.Trim() == string.Empty)
                Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_GIVE_YOUR_GUILD_A_NAME".Localise(), true,
                    new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())});
            else
                Singleton<GuildController>.Instance.CreateGuild(DisplayGuild, () =>
                {
                    SM.SendEvent("GuildCreated");
                    guildInfo.SM.SendEvent("InvitePlayers");
                });
    }

    /// <summary>
    /// Checks run in order: a guild war forbidding leaving, then a sole member whose guild may not
    /// be deleted, then a leader with other members. Each shows a message only. Otherwise a yes/no
    /// box asks before leaving. For example, a leader alone in the guild, with deletion allowed,
    /// gets the confirmation.
    /// </summary>
    public void LeaveGuild()
    {
        var playerMember = Singleton<GuildController>.Instance.PlayerGuild.GetMember(Singleton<Session>.Instance.PlayerId);
        if (Singleton<GuildWarController>.Instance.LeavingGuildForbidden)
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_LEAVE".Localise(), false,
                new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())});
        else if (Singleton<GuildController>.Instance.PlayerGuild.members.Count == 1 && Singleton<GuildWarController>.Instance.DeletingGuildForbidden)
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_LEAVE".Localise(), false,
                new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())});
        else if (playerMember.position == EGuildPosition.Leader && Singleton<GuildController>.Instance.PlayerGuild.members.Count > 1)
            Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_LEAVE_TEXT_LEADER".Localise(), false,
                new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())});
        else
            Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_LEAVE_TEXT".Localise(), false, new List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate { Singleton<GuildController>.Instance.LeaveGuild(); }),
                new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate { }, MessageBox.ButtonData.ButtonType.Cancel)
            });
    }

    /// <summary>
    /// The rewards view is parented under the screen's root, given the giver's name as its only
    /// entry, and destroys itself when dismissed.
    /// </summary>
    public void GiveRewards(string giver)
    {
        var rewards_ui_go = Instantiate(rewardsReceivedPrefab);

        var rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
        if (rewards_ui)
        {
            rewards_ui.transform.SetParent(ui.transform, false);

            rewards_ui.GenerateUI(new List<string>
            {
                giver
            });

            rewards_ui.SetupDismissButtons(delegate
            {
                Destroy(rewards_ui_go);
            });
        }
    }

    /// <summary>
    /// When the cooldown has ended, the keyboard's text goes straight to the controller's
    /// MessageAll. Otherwise a message box shows the remaining time, with a condition that turns
    /// true once the cooldown reaches zero.
    /// </summary>
    public void MessageAll()
    {
        if (Singleton<GuildController>.Instance.SecondsToNextMessageAll <= 0)
            Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(Singleton<GuildController>.Instance.MessageAll,
                string.Empty, -1, messageAllPrefab);
        else
            Singleton<MessageBoxManager>.Instance.Enqueue(MessageAllUnavailable, true,
                new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())},
                () => Singleton<GuildController>.Instance.SecondsToNextMessageAll <= 0);
    }

    private string MessageAllUnavailable()
    {
        // Seconds become a TimeSpan formatted into the localized template; for example, 125
        // seconds formats as 00:02:05.
        var timeSpan = new TimeSpan(0, 0, Singleton<GuildController>.Instance.SecondsToNextMessageAll);
        return string.Format("GUILD_MESSAGE_ALL_COOLDOWN".Localise(), timeSpan);
    }
}

/*
 * Fetches one page of the boss event leaderboard from the server and shows it in a fixed set of
 * row widgets. Each button handler changes private view state (guild or global, player-relative or
 * index-based start, damage or finish time) and then calls UpdateDisplayedEntries. That method
 * builds the query string and disables the navigation buttons while the request runs. On response,
 * RefreshLeaderboard fills the rows and resets the state from the data. maxEntries holds -1 until
 * the first response arrives, and after that it bounds paging.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using Newtonsoft.Json;

/// <summary>
/// This class is for the damage leaderboard screen in boss lair. It has the job of pulling leaderboard data and displaying it.
/// It also handles calls based on whether the rankings are based on guild or global, or what place on the leaderboard a player has.
/// </summary>

public partial class BossLairDamageLeaderboardScreen : BossLairUIElement
{
    /// <summary>
    /// This point of this class is to pull details 
    /// on leaderboard data across clients so it needs
    /// to be able to serialize and deserialize itself
    /// in both print and in memory data.
    /// </summary>
    public partial class LeaderboardEntries
    {
        /// <summary>
        /// Rows for the requested page. RefreshLeaderboard treats a null list and an empty list the
        /// same way.
        /// </summary>
        public List<LeaderBoardEntry> players;

        /// <summary>
        /// Size of the whole board. It is copied into maxEntries to bound paging and is shown after
        /// a slash.
        /// </summary>
        public int totalPlayers;

        /// <summary>
        /// Newtonsoft calls this constructor before it fills the fields, so players stays an empty
        /// list when the JSON leaves it out.
        /// </summary>
        public LeaderboardEntries()
        {
            players = new List<LeaderBoardEntry>();
        }
    }

    public partial class LeaderBoardEntry
    {
        /// <summary>
        /// Compared with Session.Instance.PlayerId to mark the local player's own row.
        /// </summary>
        public string id;

        public string name;

        /// <summary>
        /// Used to sort the rows. The first row's rank becomes the new startIdx.
        /// </summary>
        public int rank;

        public int score;

        public bool premiumTime;
    }

    // {0} is the number of entries, {1} the boss event id.
    private const string LEADERBOARD_URI = "v1/bosslair/leaderboard?count={0}&bossEventId={1}";
    /// <summary>
    /// Same placeholders as LEADERBOARD_URI. Used when doDamage is false.
    /// </summary>
    private const string LEADERBOARD_FINISH_TIME_URI = "v1/bosslair/leaderboardfinishtime?count={0}&bossEventId={1}";
    /// <summary>
    /// START_PLAYER and START_IDX are never both appended. doStartRelativeToPlayer picks one of
    /// them.
    /// </summary>
    private const string START_PLAYER = "&rootPlayer={0}";
    private const string START_IDX = "&start={0}";
    private const string GUILD_ID = "&guildId={0}";
    private const string DO_PAGES = "&pages={0}";
    /// <summary>
    /// Sent as the requested count, and also the step used by PageUp and PageDown.
    /// </summary>
    private const int NUM_ENTRIES_TO_SHOW = 10;

    /// <summary>
    /// Rows are filled in order. Any row past the number of returned players is hidden.
    /// </summary>
    public ArenaLeaderboardEntryUI[] leaderboardEntries;
    public GameObject leaderboardLoadingUI;
    public Text totalText;
    public Button globalsButton;
    public Button guildButton;
    public Button topPlayersButton;
    public Button meButton;
    public Button pageUpButton;
    public Button pageDownButton;
    public Button damageButton;
    public Button finishTimeButton;
    public GameObject damageIcon;
    public GameObject timeIcon;

    /// <summary>
    /// Replaced by the first returned rank after each response, so paging steps from where the
    /// server actually started.
    /// </summary>
    private int startIdx;
    /// <summary>
    /// -1 means the total is not known yet. PageDown then skips its upper clamp, and the page-down
    /// button stays disabled because startIdx &lt; -11 is false.
    /// </summary>
    private int maxEntries;
    private bool doStartRelativeToPlayer;
    private bool doPages;
    private bool doDamage;
    private bool doGuildFilter;
    private bool isRequestInProgress;

    /// <summary>
    /// Starts in damage mode, global, relative to the local player, with paging requested.
    /// </summary>
    public BossLairDamageLeaderboardScreen()
    {
        maxEntries = -1;
        doStartRelativeToPlayer = true;
        doPages = true;
        doDamage = true;
    }

    /// <summary>
    /// Hides every row before the base enable logic runs, so rows from an earlier visit are not
    /// shown while new data loads.
    /// </summary>
    protected override void OnEnable()
    {
        for (int i = 0; i < leaderboardEntries.Length; i++)
        {
            leaderboardEntries[i].gameObject.SetActive(false);
        }
        base.OnEnable();
    }

    public override void Refresh()
    {
        UpdateDisplayedEntries();
    }

    /// <summary>
    /// startIdx is reset, but while doStartRelativeToPlayer is set the request sends rootPlayer
    /// instead, so the reset only affects index-based views.
    /// </summary>
    public void OnGlobalPressed()
    {
        if (doGuildFilter)
        {
            doGuildFilter = false;
            startIdx = 0;
            UpdateDisplayedEntries();
        }
    }

    public void OnGuildPressed()
    {
        if (doGuildFilter)
        {
            return;
        }
        startIdx = 0;
        doGuildFilter = true;
        UpdateDisplayedEntries();
    }

    public void OnMyPositionPressed()
    {
        if (doStartRelativeToPlayer)
        {
            return;
        }
        doStartRelativeToPlayer = true;
        UpdateDisplayedEntries();
    }

    /// <summary>
    /// The guard uses startIdx, which the last response set to its first rank, so the top page
    /// (rank 0) does not request again.
    /// </summary>
    public void OnTopPlayersPressed()
    {
        if (startIdx == 0)
        {
            return;
        }
        doStartRelativeToPlayer = false;
        startIdx = 0;
        UpdateDisplayedEntries();
    }

    /// <summary>
    /// Example: with startIdx 5, Max(0, 5 - 10) clamps the result to 0.
    /// </summary>
    public void PageUp()
    {
        doStartRelativeToPlayer = false;
        startIdx = Mathf.Max(0, startIdx - NUM_ENTRIES_TO_SHOW);
        UpdateDisplayedEntries();
    }

    /// <summary>
    /// Example: with maxEntries 25 and startIdx 20, Min(24, 30) gives 24.
    /// </summary>
    public void PageDown()
    {
        doStartRelativeToPlayer = false;
        startIdx = maxEntries != -1 ? Mathf.Min(maxEntries - 1, startIdx + NUM_ENTRIES_TO_SHOW) : startIdx + NUM_ENTRIES_TO_SHOW;
        UpdateDisplayedEntries();
    }


    public void OnDamagePressed()
    {
        if (doDamage)
        {
            return;
        }
        doDamage = true;
        UpdateDisplayedEntries();
    }

    public void OnFinishTimePressed()
    {
        if (!doDamage)
        {
            return;
        }
        doDamage = false;
        UpdateDisplayedEntries();
    }


    /// <summary>
    /// Navigation buttons are locked while a request is pending. The damage and finish-time toggles
    /// only reflect the current mode.
    /// </summary>
    private void RefreshButtonStates()
    {
        globalsButton.interactable = !isRequestInProgress && doGuildFilter;
        guildButton.interactable = !isRequestInProgress && !doGuildFilter && GuildController.Instance.PlayerGuild != null;
        topPlayersButton.interactable = !isRequestInProgress && startIdx > 0;
        meButton.interactable = !isRequestInProgress && !doStartRelativeToPlayer;
        pageUpButton.interactable = !isRequestInProgress && startIdx > 0;
        pageDownButton.interactable = !isRequestInProgress && startIdx < maxEntries - NUM_ENTRIES_TO_SHOW;
        damageButton.interactable = !doDamage;
        finishTimeButton.interactable = doDamage;
        
        damageIcon.SetActive(doDamage);
        timeIcon.SetActive(!doDamage);
    }


    /// <summary>
    /// Example with default state except index-based start:
    /// "v1/bosslair/leaderboard?count=10&amp;bossEventId=&lt;id&gt;&amp;start=20&amp;pages=true".
    /// The guild parameter is added only when the filter is on and the player has a guild.
    /// </summary>
    private void UpdateDisplayedEntries()
    {

        isRequestInProgress = true;
        RefreshButtonStates();

        SetWaitingVisuals(true);
        StringBuilder uri = new StringBuilder();
        uri.Append(string.Format(doDamage ? LEADERBOARD_URI : LEADERBOARD_FINISH_TIME_URI, NUM_ENTRIES_TO_SHOW.ToString(), BossLairManager.Instance.BossEventId));

        if (doStartRelativeToPlayer)
        {
            uri.Append(string.Format(START_PLAYER, Session.Instance.PlayerId));
        }
        else
        {
            uri.Append(string.Format(START_IDX, startIdx.ToString()));
        }
        if (doGuildFilter && GuildController.Instance.PlayerGuild != null)
        {
            uri.Append(string.Format(GUILD_ID, GuildController.Instance.PlayerGuild.id));
        }

        if (doPages)
        {
            uri.Append(string.Format(DO_PAGES, "true"));
        }

        HTTPRequest leaderboardRequest =
            new HTTPRequest(new Uri(Session.Instance.GetUri(uri.ToString())), HTTPMethods.Get, (HTTPRequest request, HTTPResponse response) =>
            {

                // Rows are filled before the in-progress flag clears, so the buttons are
                // re-enabled against the new startIdx and maxEntries.
                RefreshLeaderboard(JsonConvert.DeserializeObject<LeaderboardEntries>(response.DataAsText));
                isRequestInProgress = false;
                SetWaitingVisuals(false);
                RefreshButtonStates();

            });
        HTTPRequestManager.Instance.AddRequest(leaderboardRequest, true);
    }

    private void RefreshLeaderboard(LeaderboardEntries leaderboardData)
    {
        maxEntries = leaderboardData.totalPlayers;
        totalText.text = "/" + maxEntries.ToString();

        // An empty page resets startIdx to 0 and hides every row.
        if (leaderboardData.players == null || leaderboardData.players.Count == 0)
        {
            startIdx = 0;
            for (int i = 0; i < leaderboardEntries.Length; i++)
            {
                leaderboardEntries[i].gameObject.SetActive(false);
            }
            return;
        }

        // After sorting, row i shows the i-th lowest rank.
        leaderboardData.players.Sort(new Comparison<LeaderBoardEntry>(SortByRank));
        startIdx = leaderboardData.players[0].rank;

        string playerId = Session.Instance.PlayerId;
        for (int i = 0; i < leaderboardEntries.Length; i++)
        {
            if (i >= leaderboardData.players.Count)
            {
                leaderboardEntries[i].gameObject.SetActive(false);
            }

            else
            {
                leaderboardEntries[i].gameObject.SetActive(true);
                leaderboardEntries[i].SetFromEntry(leaderboardData.players[i], leaderboardData.players[i].id == playerId, !doDamage);
                // If the local player appears on this page, the view switches back to
                // player-relative mode. This disables the me button, and the next request sends
                // rootPlayer.
                if (leaderboardData.players[i].id == playerId)
                {
                    doStartRelativeToPlayer = true;
                }
            }
        }
    }

    private void SetWaitingVisuals(bool doShow)
    {
        leaderboardLoadingUI.SetActive(doShow);
    }


    /// <summary>
    /// Orders by ascending rank. A null a compares equal to anything. A null b makes a non-null a
    /// sort after it.
    /// </summary>
    private int SortByRank(LeaderBoardEntry a, LeaderBoardEntry b)
    {
        if (a == null && b == null)
        {
            return 0;
        }
        if (a == null)
        {
            return 0;
        }
        // anything is greater than null
        if (b == null)
        {
            return 1;
        }
        return a.rank.CompareTo(b.rank);
    }
}

/*
 * Drives a paged guild war leaderboard panel. The page and tier navigation methods move the shared
 * start rank held by the GuildWarController singleton, then ask that controller to fetch
 * numLeaderboardEntries rows, and PopulateLeaderboard rebuilds the list when the fetch calls back.
 * PopulateLeaderboard also derives displayTier from the start rank and shows that tier's prize.
 * Update reads displayTier every frame to enable or disable the tier, top and my-guild buttons.
 * The tier searches skip tiers whose GetRankForTier returns -1.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarLeaderboard : MonoBehaviour
{
    public Button closeButton;
    public GameObject leaderboardEntries;
    public GameObject leaderboardEntryPrefab;
    public GameObject leaderboardUpButtonPrefab;
    public GameObject leaderboardDownButtonPrefab;
    public int numLeaderboardEntries = 10;
    public Button tierUpButton;
    public Button tierDownButton;
    public Button topGuildsButton;
    public Button myGuildButton;
    // The prize of the tier being shown
    public GuildWarRewardUI topPrize;

    /// <summary>
    /// Reward tier index of the page currently shown. Only PopulateLeaderboard sets it, clamped to
    /// at least 0, and Update and both tier searches start from it.
    /// </summary>
    private int displayTier;

    /// <summary>
    /// Copied onto topPrize.ButtonActive only when the list is rebuilt, so a change takes effect at
    /// the next population.
    /// </summary>
    public bool TopPrizeButtonActive { get; set; }

    // Use this for initialization
    private void Start()
    {
        if (closeButton != null)
        {
            // Clears listeners added at runtime before adding the one that destroys this whole
            // panel.
            closeButton.onClick.RemoveAllListeners();
            closeButton.onClick.AddListener(() =>
            {
                Destroy(gameObject);
            });
        }
    }

    // Update is called once per frame
    private void Update()
    {
        var relevant_event = Singleton<GuildWarController>.Instance.GetRelevantEvent();
        // Both the tier-up and top buttons are disabled on tier 0, since there is nothing above it
        // to move to.
        tierUpButton.interactable = topGuildsButton.interactable = displayTier > 0;
        // Tier-down needs a higher tier index to exist and FindPreviousTier to find one with a
        // rank. For example, with 4 tiers, displayTier 2 and tier 3 returning -1, the search
        // returns 4 and the button is disabled.
        tierDownButton.interactable = displayTier < relevant_event.GetNumberOfTiers() - 1 && FindPreviousTier() < relevant_event.GetNumberOfTiers();
        // A Rank of -1 means the guild has no leaderboard place. The button is also off when the
        // guild's reward tier is already the one shown.
        myGuildButton.interactable = (Singleton<GuildWarController>.Instance.Rank != -1) && Singleton<GuildWarController>.Instance.GetGuildRewardsTierNumber() != displayTier;
    }

    public void ZoomToMyGuild()
    {
        // The guild's own rank becomes the start rank of the fetched page.
        Singleton<GuildWarController>.Instance.LeaderboardRankToShow = (int)Singleton<GuildWarController>.Instance.Rank;
        var force_refresh = true;
        // Without a rank the view falls back to the top of the board, and the refresh flag is
        // passed as false, as in the other navigation calls.
        if (Singleton<GuildWarController>.Instance.LeaderboardRankToShow == -1)
        {
            Singleton<GuildWarController>.Instance.LeaderboardRankToShow = 0;
            force_refresh = false;
        }
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, force_refresh, () => PopulateLeaderboard());
    }

    public void ZoomToTop()
    {
        Singleton<GuildWarController>.Instance.LeaderboardRankToShow = 0;
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => PopulateLeaderboard());
    }

    public void NextLeaderboardPage()
    {
        Singleton<GuildWarController>.Instance.LeaderboardRankToShow += numLeaderboardEntries;
        // Clamps the start so the last page is full. With 25 guilds and 10 rows, moving from 10 to
        // 20 gives 30 > 25, so the start becomes 15. A guild count of 0 or less skips the clamp.
        if (Singleton<GuildWarController>.Instance.NumSignedUpGuilds > 0 && Singleton<GuildWarController>.Instance.LeaderboardRankToShow + numLeaderboardEntries > Singleton<GuildWarController>.Instance.NumSignedUpGuilds)
        {
            Singleton<GuildWarController>.Instance.LeaderboardRankToShow = Singleton<GuildWarController>.Instance.NumSignedUpGuilds - numLeaderboardEntries;
        }
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => PopulateLeaderboard());
    }

    public void NextLeaderboardTier()
    {
        var guild_war_event = Singleton<GuildWarController>.Instance.GetRelevantEvent();
        var next_tier = FindNextTier();
        // FindNextTier returns -1 when called from tier 0, and that is clamped back to tier 0.
        if (next_tier < 0)
        {
            next_tier = 0;
        }
        // Jumps to the first rank of the chosen tier. displayTier itself changes only after the
        // fetch, in PopulateLeaderboard.
        Singleton<GuildWarController>.Instance.LeaderboardRankToShow = guild_war_event.GetRankForTier(next_tier);
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => PopulateLeaderboard());
    }

    private int FindNextTier()
    {
        var guild_war_event = Singleton<GuildWarController>.Instance.GetRelevantEvent();
        // Walks toward tier 0 from the tier just above, skipping tiers whose rank is -1. It stops
        // at 0 even if tier 0 has no rank, and returns -1 only when started from tier 0.
        var tier = displayTier - 1;
        while (guild_war_event.GetRankForTier(tier) == -1 && tier > 0)
        {
            --tier;
        }
        return tier;
    }

    public void PreviousLeaderboardPage()
    {
        Singleton<GuildWarController>.Instance.LeaderboardRankToShow -= numLeaderboardEntries;
        // Steps back one page and clamps at rank 0, so a start of 5 with 10 rows becomes 0.
        if (Singleton<GuildWarController>.Instance.LeaderboardRankToShow < 0)
        {
            Singleton<GuildWarController>.Instance.LeaderboardRankToShow = 0;
        }
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => PopulateLeaderboard());
    }

    public void PreviousLeaderboardTier()
    {
        var guild_war_event = Singleton<GuildWarController>.Instance.GetRelevantEvent();
        var next_tier = FindPreviousTier();
        // A result at or past RewardTiers.Count means no later tier with a rank was found, so
        // nothing is fetched.
        if (next_tier >= guild_war_event.RewardTiers.Count)
        {
            return;
        }
        Singleton<GuildWarController>.Instance.LeaderboardRankToShow = guild_war_event.GetRankForTier(next_tier);
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => PopulateLeaderboard());
    }

    private int FindPreviousTier()
    {
        var guild_war_event = Singleton<GuildWarController>.Instance.GetRelevantEvent();
        // Searches the tiers after displayTier, skipping those whose rank is -1. It returns
        // GetNumberOfTiers() when none is found.
        var tier = displayTier + 1;
        while (guild_war_event.GetRankForTier(tier) == -1 && tier < guild_war_event.GetNumberOfTiers())
        {
            ++tier;
        }
        return tier;
    }

    private void PopulateLeaderboard(bool relative_to_player = false, bool only_display_tier = false)
    {
        // Destroy is deferred to the end of the frame, so the old rows stay as children until
        // then, while the new ones are appended after them.
        foreach (Transform child in leaderboardEntries.transform)
        {
            Destroy(child.gameObject);
        }

        // The up button appears only when the first fetched row is past rank 0, meaning an earlier
        // page exists. It is added first, so it sits above the rows.
        if (Singleton<GuildWarController>.Instance.LeaderboardEntries.Count > 0 && Singleton<GuildWarController>.Instance.LeaderboardEntries[0].rank > 0)
        {
            var go = Instantiate(leaderboardUpButtonPrefab) as GameObject;
            go.transform.SetParent(leaderboardEntries.transform, false);
            var button = go.GetComponent<Button>();
            button.onClick.AddListener(() => PreviousLeaderboardPage());
        }

        foreach (var entry in Singleton<GuildWarController>.Instance.LeaderboardEntries)
        {
            var go = Instantiate(leaderboardEntryPrefab) as GameObject;
            go.transform.SetParent(leaderboardEntries.transform, false);
            var entry_ui = go.GetComponent<GuildWarLeaderboardEntryUI>();
            entry_ui.LeaderboardEntry = entry;
            entry_ui.scoreText.text = entry.score.ToString();
            entry_ui.winsLossesText.text = string.Format("{0}/{1}", entry.wins, entry.losses);
        }

        // The down button appears while the start rank is below NumSignedUpGuilds minus the page
        // size. With 25 guilds and 10 rows it shows at starts 0 to 14 but not at 15. A count of -1
        // hides it.
        if (Singleton<GuildWarController>.Instance.NumSignedUpGuilds > -1 && Singleton<GuildWarController>.Instance.LeaderboardRankToShow < Singleton<GuildWarController>.Instance.NumSignedUpGuilds - numLeaderboardEntries)
        {
            var go = Instantiate(leaderboardDownButtonPrefab) as GameObject;
            go.transform.SetParent(leaderboardEntries.transform, false);
            var button = go.GetComponent<Button>();
            button.onClick.AddListener(() => NextLeaderboardPage());
        }

        var guild_war_event = Singleton<GuildWarController>.Instance.GetRelevantEvent();

        // The shown tier comes from the start rank, not from the rows, and a negative result from
        // GetTierForRank is clamped to tier 0.
        displayTier = guild_war_event.GetTierForRank(Singleton<GuildWarController>.Instance.LeaderboardRankToShow);
        if (displayTier < 0)
        {
            displayTier = 0;
        }
        topPrize.RewardsTier = Singleton<GuildWarController>.Instance.GetRewardsTier(displayTier);
        topPrize.ButtonActive = TopPrizeButtonActive;
        // The prize view fills itself in a coroutine run on this component, so it stops if this
        // panel is destroyed or its GameObject is deactivated.
        StartCoroutine(topPrize.Populate());
    }
}

/*
 * Popup listing member scores for either the player's own guild or another guild picked from the
 * leaderboard. A caller either sets opponentGuild or leaves it null, then calls Populate, which
 * fills the reward-tier line, shows or hides the crest block and asks GuildWarController to fetch
 * member ranks. The rows are built only in the fetch callback, from whichever controller list
 * matches the mode. The close button destroys the whole popup.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public partial class GuildWarGuildStanding : MonoBehaviour
{
    public Button closeButton;
    public Text guildCurrentRewardText;
    // Crest and name, shown only for another guild
    public GameObject guildInfoContainer;
    public GuildCrest guildCrest;
    public Text guildName;
    public GameObject playersList;
    public GameObject playersListEntryPrefab;

    /// <summary>
    /// Null means the player's own guild; Populate and SetupGuildRanks both branch on it, so it
    /// must be set before Populate is called.
    /// </summary>
    public GuildWarController.LeaderboardEntry opponentGuild { get; set; }

    void Start()
    {
        if (closeButton != null)
        {
            closeButton.onClick.RemoveAllListeners();
            closeButton.onClick.AddListener(() => { Destroy(this.gameObject); } );
        }
    }

    public void Populate()
    {
        // Both keys are formatted with the tier title as their only argument; the key depends on
        // whether an event is still active.
        string tierLocKey = GuildWarController.Instance.ThereIsAnActiveGuildWarEvent() ? "GW_CURRENT_REWARD_TIER" : "GW_TITLE_FINAL_REWARD_TIER";

        if (opponentGuild != null)
        {
            GuildWarEvent ev = GuildWarController.Instance.GetRelevantEvent();
            // The guild's rank is mapped to a tier index, then to the tier object; if no tier is
            // found the reward text keeps its previous value.
            int currentTier = ev.GetTierForRank(opponentGuild.rank);
            GuildWarEventRewardsTier rewardsTier = GuildWarController.Instance.GetRewardsTier(currentTier);
            if (rewardsTier != null)
            {
                guildCurrentRewardText.text = string.Format(tierLocKey.Localise(), rewardsTier.GetTierTitle());
            }

            if (guildInfoContainer != null)
            {
                guildInfoContainer.SetActive(true);
                guildCrest.Set(opponentGuild.crest_bg, opponentGuild.crest_bgBorder, opponentGuild.crest_icon);
                guildName.text = opponentGuild.name;
            }

            // Rows appear only when the controller calls back after fetching ranks for this guild
            // id.
            GuildWarController.Instance.GetOpponentGuildRank(opponentGuild.id, delegate {
                SetupGuildRanks();
            });
        }
        else
        {
            GuildWarEventRewardsTier rewardsTier = GuildWarController.Instance.GetGuildRewardsTier();
            if (rewardsTier != null)
            {
                guildCurrentRewardText.text = string.Format(tierLocKey.Localise(), rewardsTier.GetTierTitle());
            }

            if (guildInfoContainer != null)
            {
                guildInfoContainer.SetActive(false);
            }

            GuildWarController.Instance.GetGuildRank(delegate {
                SetupGuildRanks();
            });
        }
    }

    private void SetupGuildRanks()
    {
        // Checks only the list for the current mode; when it is missing the error is logged and
        // the existing rows stay as they are.
        if ((opponentGuild == null && GuildWarController.Instance.GuildMembersRanks == null) ||
            (opponentGuild != null && GuildWarController.Instance.OpponentGuildMembersRanks == null))
        {
            Debug.LogError("No ranks within guild!");
            return;
        }

        // Clears previous rows so a repeated fetch does not duplicate entries; Unity removes them
        // at the end of the frame.
        foreach (Transform child in playersList.transform)
        {
            Destroy(child.gameObject);
        }

        List<GuildWarController.GuildRankingEntry> members = (opponentGuild == null) ? GuildWarController.Instance.GuildMembersRanks : GuildWarController.Instance.OpponentGuildMembersRanks;

        foreach (GuildWarController.GuildRankingEntry entry in members)
        {
            GameObject listRowObject = Instantiate(playersListEntryPrefab);
            // Passing false keeps the prefab's local layout values instead of its world position.
            listRowObject.transform.SetParent(playersList.transform, false);

            GuildWarMemberButton button = listRowObject.GetComponent<GuildWarMemberButton>();
            button.SetUpScores(new GuildWar.GuildWarGuildMemberScore(entry));

            // Builds a GuildMember from the ranking entry's id, name, fame level and position so
            // the row carries member data alongside its scores.
            GuildMember member = new GuildMember
            {
                playerId = entry.id,
                name = entry.name,
                fameLevel = entry.fameLevel,
                position = entry.position
            };

            button.GuildMember = member;
        }
    }
}

/*
 * Leaderboard row that, when tapped, opens the guild standing popup for the guild in its entry.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarLeaderboardEntryUI : GuildWarTopGuild
{
    public Text scoreText;
    public Text winsLossesText;
    public GameObject guildStandingPrefab;

    public void OnTapMember()
    {
        // Nothing opens without an entry or when InstantiateUI gives no object; setting
        // opponentGuild before Populate selects the other-guild view.
        if (leaderboardEntry != null)
        {
            GameObject guildStandingUIObj = GuildWarController.Instance.InstantiateUI(guildStandingPrefab);
            if (guildStandingUIObj)
            {
                GuildWarGuildStanding popup = guildStandingUIObj.GetComponent<GuildWarGuildStanding>();
                popup.opponentGuild = leaderboardEntry;
                popup.Populate();
            }
        }
    }
}

/*
 * Fills one guild's row in a guild war leaderboard from the entry assigned to LeaderboardEntry:
 * rank text, name, crest and background tint. The tint marks the player's own guild, preferring
 * the guild recorded for the war event over current membership.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuildWarTopGuild : MonoBehaviour {
    public TextMeshProUGUI guildRank;
    public Text guildName;
    public GuildCrest crest;
    public Image bg;
    public Color myGuildColor;
    public Color otherColor;

    protected GuildWarController.LeaderboardEntry leaderboardEntry;

    public GuildWarController.LeaderboardEntry LeaderboardEntry {
        get => leaderboardEntry;
        set {
            leaderboardEntry = value;
            // Assigning null stores it but keeps the previous text, tint and crest.
            if(leaderboardEntry != null) {
                // Rank is zero-based, so rank 0 shows "#1".
                guildRank.text = string.Format("#{0}", leaderboardEntry.rank + 1);
                guildName.text = leaderboardEntry.name;
                if(bg) {
                    // Current guild membership is checked only when no war-event guild id is set.
                    if(!string.IsNullOrEmpty(Session.Instance.Player.GuildForWarEvent)) {
                        bg.color = leaderboardEntry.id == Session.Instance.Player.GuildForWarEvent ? myGuildColor : otherColor;
                    } else if(GuildController.Instance.PlayerGuild != null) {
                        bg.color = leaderboardEntry.id == GuildController.Instance.PlayerGuild.id ? myGuildColor : otherColor;
                    } else {
                        bg.color = otherColor;
                    }
                }
                crest.Set(leaderboardEntry.crest_bg, leaderboardEntry.crest_bgBorder, leaderboardEntry.crest_icon);
            }
        }
    }
}

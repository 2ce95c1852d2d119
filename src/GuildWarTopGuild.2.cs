/*
 * Fills a guild row from a leaderboard entry: one-based rank, name, crest and a background colour
 * that marks the player's guild. Setting null only stores the value.
 */
using SimpleUI;
using UnityEngine;

public partial class GuildWarTopGuild : MonoBehaviour
{
	public GuildWarController.LeaderboardEntry LeaderboardEntry
	{
		set
		{
			leaderboardEntry = value;
			if (leaderboardEntry != null)
			{
				guildRank.text = string.Format("#{0}", leaderboardEntry.rank + 1);
				guildName.text = leaderboardEntry.name;
				if (bg)
				{
					// The war-event guild id takes priority over the player's current guild; with
					// neither, the row uses otherColor.
					if (!string.IsNullOrEmpty(Singleton<Session>.Instance.Player.GuildForWarEvent))
					{
						bg.color = leaderboardEntry.id == Singleton<Session>.Instance.Player.GuildForWarEvent ? myGuildColor : otherColor;
					}
					else if (Singleton<GuildController>.Instance.PlayerGuild != null)
					{
						bg.color = leaderboardEntry.id == Singleton<GuildController>.Instance.PlayerGuild.id ? myGuildColor : otherColor;
					}
					else
					{
						bg.color = otherColor;
					}
				}

				crest.Set(leaderboardEntry.crest_bg, leaderboardEntry.crest_bgBorder, leaderboardEntry.crest_icon);
			}
		}

		get
		{
			return leaderboardEntry;
		}
	}
}

/*
 * Fills a guild war member row with wins, losses, score and up to three strike icons; tapping it
 * opens that member's team view for guild war battle.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class GuildWarsBattleMemberButton : GuildMemberInfoBase {
	public TextMeshProUGUI Wins;
	public TextMeshProUGUI Losses;
	public TextMeshProUGUI Score;
	public List<Image> Strikes;

	public void OnTapMember() {
		// view team
		if (GuildMember != null) {
			Singleton<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildWarBattle);
		}
	}

	public virtual void SetUpScores(GuildWar.GuildWarGuildMemberScore score) {
		Wins.text = string.Format("{0}", score.wins);
		Losses.text = string.Format("{0}", score.losses);
		Score.text = string.Format("{0}", score.score);
		foreach (Image s in Strikes) {
			s.gameObject.SetActive(false);
		}

		// Shows at most three strikes, so 5 lights three icons; Strikes needs that many entries.
		int numStrikes = (score.strikes > 3) ? 3 : score.strikes;
		for (int i = 0; i < numStrikes; i++) {
			Strikes[i].gameObject.SetActive(true);
		}
	}
}

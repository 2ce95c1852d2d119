/*
 * Shows one guild member's war results and opens duel team selection against that member when
 * tapped. SetUpScores fills the wins, losses and defensive wins line and the score, and lights one
 * strike mark per strike.
 */
using static GuildWarController;
using static GuildWarController.ControllerHelpers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GuildWarBattleMemberButton : GuildMemberInfoBase
{
	// Wins / losses / defensive wins line, and the war score
	public Text wldwText;
	public Text scoreText;
	// Strike marks, at least three
	public List<Image> Strikes;

	public void OnTapMember()
	{
		// A tap does nothing until a member has been assigned.
		if (this.GuildMember != null)
		{
			Singleton<GuildController>.Instance.OpenDuelTeamSelection(this.GuildMember, DungeonFlow.EGameMode.GuildWarBattle);
		}
	}

	public override void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
	{
		this.wldwText.text = string.Format("GW_WINS_LOSSES_DEFENCES_COLOURS".Localise(), score.wins, score.losses, score.defensiveWins);
		this.scoreText.text = string.Format("{0}", score.score);
		if (this.Strikes != null && this.Strikes.Count > 0)
		{
			// All marks are hidden first, so a lower strike count clears marks left by an earlier
			// call.
			foreach (Image image in this.Strikes)
			{
				image.gameObject.SetActive(false);
			}
			// The count is capped at three; five strikes light only the first three marks.
			int litStrikeCount = (score.strikes <= 3) ? score.strikes : 3;
			for (int i = 0; i < litStrikeCount; i++)
			{
				this.Strikes[i].gameObject.SetActive(true);
			}
		}
	}
}

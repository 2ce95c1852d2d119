/*
 * Member row that adds the member's total spin count to the base class's score display.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class GuildWarMemberButton : GuildWarBattleMemberButton
{
    public Text spinsText;

    public override void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
    {
        base.SetUpScores(score);

        spinsText.text = string.Format("{0}", score.totalSpins);
    }
}

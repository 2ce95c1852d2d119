/*
 * Opens guild duel team selection against the member shown on this button.
 */
using UnityEngine;

public class GuildDuelMemberButton : GuildMemberInfoBase
{
	public void OnTapMember()
	{
		if(GuildMember != null)
			Singleton<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildDuel);
	}
}

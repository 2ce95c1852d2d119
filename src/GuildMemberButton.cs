/*
 * Controls one tappable guild member row. Each late frame it enables the button and the edit icon
 * from the viewer's edit rights, and a tap passes the member to whichever screens are set.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildMemberButton : GuildMemberInfoBase
{
	public Button button;
	// Shown on rows the viewer may promote, demote or kick
	public GameObject editIcon;

	public void OnTapMember()
	{
		if (GuildMember != null && infoUI && infoUI.Guild != null)
		{
			infoUI.EditMember(GuildMember);
		}
		if (bossLairMemberSelectUI != null)
		{
			bossLairMemberSelectUI.OnTapMember(GuildMember);
		}
	}
	
	private void LateUpdate()
	{
		bool allowChange = false;
		if (GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Singleton<Session>.Instance.PlayerId)
		{
			allowChange = true;
		}
		// Boss lair selection keeps the button usable even when the viewer cannot edit this
		// member.
		button.interactable = allowChange || bossLairMemberSelectUI != null;
		editIcon.SetActive(allowChange);
	}
}

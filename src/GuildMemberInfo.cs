/*
 * Shows a detail panel for one guild member with kick, demote and promote buttons, which are gated
 * by conditions registered in Awake and rechecked every frame. Each action first checks guild war
 * state and shows a blocking message if changes are forbidden. Otherwise it sends the request to
 * the guild controller, and it updates the local member record only in the success callback.
 * Promoting someone to leader needs a confirmation, and the viewer then becomes co-leader locally.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class GuildMemberInfo : GuildMemberInfoBase
{
	private void Awake()
	{
		activation = new ActivationController();
		// Each button is registered with a condition, and none of the conditions can pass on the
		// viewer's own row.
		activation.Add(kickButton.gameObject, () => {
			return infoUI && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Singleton<Session>.Instance.PlayerId;
		});
		activation.Add(demoteButton.gameObject, () => {
			// Demote also fails for leaders and for plain members, since Member is the lowest rank
			// this code assigns.
			return infoUI && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Singleton<Session>.Instance.PlayerId && GuildMember.position != EGuildPosition.Leader && GuildMember.position != EGuildPosition.Member;
		});
		activation.Add(PromoteButton.gameObject, () => {
			return infoUI && infoUI.CanEditMember(GuildMember) && GuildMember.playerId != Singleton<Session>.Instance.PlayerId && GuildMember.position != EGuildPosition.Leader;
		});
		// The conditions are evaluated once here so the buttons start in the right state before
		// the first frame's Update.
		activation.Update();
	}
	
	private void Update()
	{
		base.Update();
		activation.Update();
	}
	
	private void LateUpdate()
	{	
	}
	
	public void PromoteMember()
	{
		if(Singleton<GuildWarController>.Instance.ChangingMemberPositionForbidden)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_GUILD_NO_PROMOTE_DEMOTE"), false, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
		}
		else
		{
			if(GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember) && GuildMember.position != EGuildPosition.Leader)
			{
				// Ranks step up one at a time: Member becomes Elder, Elder becomes CoLeader and
				// CoLeader becomes Leader. Any other non-leader position also becomes Elder.
				EGuildPosition new_rank = EGuildPosition.Elder;
				if(GuildMember.position == EGuildPosition.Elder)
					new_rank = EGuildPosition.CoLeader;
				else if(GuildMember.position == EGuildPosition.CoLeader)
					new_rank = EGuildPosition.Leader;
				
				if(new_rank == EGuildPosition.Leader)
				{
					Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GUILD_REPLACE_LEADER_CONFIRM"), false, new List<MessageBox.ButtonData>()
					{
							new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"),
							(MessageBox.ButtonData o) =>
							{
								// The leader handover runs only if the viewer confirms with Yes.
								Singleton<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, () => 
								{
									GuildMember.position = new_rank;
									if(Singleton<GuildController>.Instance.PlayerGuild != null)
									{
										// After the handover succeeds, the viewer's own entry in
										// the player guild is set to CoLeader locally.
										Singleton<GuildController>.Instance.PlayerGuild.SetPosition(Singleton<Session>.Instance.PlayerId, EGuildPosition.CoLeader);
									}
									infoUI.FinishEditingMember();
								});
							},MessageBox.ButtonData.ButtonType.Generic),
							new MessageBox.ButtonDataAction(StringExtension.Localise("FE_NO"),
							(MessageBox.ButtonData o) =>
							{
								// Do nothing.
							}, MessageBox.ButtonData.ButtonType.Cancel)
						}
					);
				}
				else
				{
					// Lower promotions need no confirmation, and the member's local rank changes
					// only once the request succeeds.
					Singleton<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, () => { GuildMember.position = new_rank; } );
				}
			}
		}
	}
	
	public void DemoteMember()
	{
		if(Singleton<GuildWarController>.Instance.ChangingMemberPositionForbidden)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_GUILD_NO_PROMOTE_DEMOTE"), false, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
		}
		else
		{
			if(GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember) && GuildMember.position != EGuildPosition.Leader)
			{
				// CoLeader drops to Elder, and any other non-leader position, Elder included,
				// drops to Member.
				EGuildPosition new_rank = EGuildPosition.Member;
				if(GuildMember.position == EGuildPosition.CoLeader)
					new_rank = EGuildPosition.Elder;

				Singleton<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, () => { GuildMember.position = new_rank; } );
			}
		}
	}
	
	public void KickMember()
	{
		// Kicking is gated by the leave-guild rule rather than the position-change rule.
		if(Singleton<GuildWarController>.Instance.LeavingGuildForbidden)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_GUILD_NO_LEAVE"), false, new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
		}
		else
		{
			if(GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember))
			{
				Singleton<GuildController>.Instance.KickMember(GuildMember.playerId, () => 
				{
					// Only after the server confirms, the member is removed locally, the editor is
					// closed and the list is rebuilt, in that order.
					infoUI.Guild.RemoveMember(GuildMember);
					infoUI.FinishEditingMember();
					infoUI.RebuildMemberList();
				});
			}
		}
	}

	/// <summary>
	/// These are assigned in the inspector, and Awake dereferences all three.
	/// </summary>
	[SerializeField] private Button kickButton, demoteButton, PromoteButton;

	private ActivationController activation;
}

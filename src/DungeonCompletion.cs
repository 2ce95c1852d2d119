/*
 * Tracks a dungeon run through its StateMachine. On entering DungeonCrawling it clears monster and
 * dungeon received rewards and records the starting stars, a zero kill count and each team
 * member's fractional level. On ShowUI it fires an onboarding event, then either deactivates after
 * pending toasts (Pit and Catacombs) or shows the completion UI for those reward keys. Returning
 * to Inactive sends Quit to DungeonFlow.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public partial class DungeonCompletion : Singleton< DungeonCompletion >
{
	// Recorded when the run starts, so the completion screen can show what changed.
	public int startingStars { get; private set; }
	public int kills { get; private set; }
	public Dictionary< Archetype, float > StartingLevels { get; private set; }

	public void OnStateMachineStateChange( StateMachine.StateChange change )
	{
		if( change.To == "DungeonCrawling" )
		{
			ReceivedRewardsManager.Instance.Clear( "monster" );
			ReceivedRewardsManager.Instance.Clear( "dungeon" );

			startingStars = DungeonManager.Instance.GetDungeonStars( DungeonFlow.Instance.Dungeon );

			kills = 0;

			StartingLevels = new Dictionary< Archetype, float >();

			foreach( CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members )
			{
				// Level 2 with 30 of 120 experience gives 2 + 1 + 0.25 = 3.25; Add throws if an
				// archetype appears twice in the team.
				float level = member.Archetype.Level + 1 + ( float )member.Archetype.Experience / ( float )member.Archetype.GetExperienceToNextLevel( member.Archetype.Level );

				StartingLevels.Add( member.Archetype, level );
			}
		}
		else if( change.To == "ShowUI" )
		{
			// must call this before instantiating completion dialog so that monsters unlock
			Onboarding.OnboardingManager.Instance.SendEvent( "GiveDungeonRewards" );

			if(DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit
				|| DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
			{
				// Delay disable for FTUE
				StartCoroutine(DelayDeactivation());
			}
			else
			{
				Game.Instance.completionUI.gameObject.SetActive( true );
				Game.Instance.completionUI.Show( new List< string > { "monster", "dungeon" }, null, null );
			}
		}
		else if( change.To == "Inactive" && change.From != string.Empty )
		{
			// Changes with an empty From are ignored.
			DungeonFlow.Instance.GetComponent< StateMachine >().SendEvent( "Quit" );
		}
	}

	IEnumerator DelayDeactivation()
	{
		if(ToastNotifier.Instance && ToastNotifier.Instance.HasMessagesReadyToDisplay())
		{
			// Waits one toast display time plus half a second only when toasts are queued;
			// otherwise deactivates at once.
			yield return new WaitForSeconds(ToastNotificationBase.DisplayTime + 0.5f);
		}
		DungeonCompletion.Instance.GetComponent< StateMachine >().SendEvent( "Deactivate" );
	}
}

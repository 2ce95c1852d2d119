/*
 * Completes when the player joins a guild; Go sends the player to the guild location on the main
 * map.
 */
using UnityEngine;

public class ObjectiveJoinAGuild : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return "QUEST_BE_IN_A_GUILD_OBJECTIVE".Localise();
		}
	}

	public int OnJoinGuild()
	{
		// One unit per join.
		return base.AddProgress(1);
	}

	public override void Go()
	{
		// The main map is shown first, then the location tap is sent to FrontEnd.
		Singleton<WorldMap>.Instance.GoToMainMap();
		Singleton<FrontEnd>.Instance.OnLocationTapped(6);
	}
}

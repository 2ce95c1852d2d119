/*
 * Mirrors the player's evolution artisan level as progress, passing the difference to AddProgress
 * on refresh; the description's target level is quantity + 1.
 */
using System;

public class ObjectiveHaveEvolutionArtisanAtLevel : ObjectiveBase
{
	public ObjectiveHaveEvolutionArtisanAtLevel()
	{
	}

	public override string Description
	{
		get
		{
			return string.Format("Train the Apothecary Master to Level {0}".Localise("QS_HAVE_ARTISAN_AT_LEVEL"), quantity + 1);
		}
	}

	public int OnRefreshArtisanLevel()
	{
		int currentLevel = Singleton<Session>.Instance.Player.EvolutionArtisanLevel;
		return AddProgress(currentLevel - Progress);
	}

	public override void Go()
	{
		Singleton<FrontEnd>.Instance.OnLocationTapped(1);
	}
}

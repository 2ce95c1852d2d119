/// <summary>
/// Tracks Gauntlet waves beaten on one floor and sends the player to the battle tower location.
/// </summary>
public class ObjectiveReachCatacombsWave : ObjectiveCatacombs
{
	public override string Description
	{
		get
		{
			if (this.quantity > 1)
			{
				// The level field is zero-based, so level 0 reads as floor 1.
				return string.Format("Beat {0} waves of enemies in floor {1} of the Gauntlet.".Localise("QS_GAUNTLET_WAVES"), this.quantity, this.level + 1);
			}
			return string.Format("Beat a wave of enemies in floor {0} of the Gauntlet.".Localise("QS_GAUNTLET_WAVE"), this.level + 1);
		}
	}

	public int OnBeatCatacombsWave(int wave, int catacombs_level)
	{
		if (catacombs_level == this.level)
		{
			// The wave number is absolute, so only its difference from current progress is added;
			// for example, progress 2 and wave 5 add 3.
			return base.AddProgress(wave - base.Progress);
		}
		return 0;
	}

	public override void Go()
	{
		Singleton<FrontEnd>.Instance.OnLocationTapped(FrontEnd.MapLocation.BattleTower);
	}
}

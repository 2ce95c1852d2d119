/*
 * Counts Gauntlet dungeon clears. Without specificLevel, each clear adds one. With specificLevel
 * set, progress follows the dungeon index reached on one floor. Go taps location 2.
 */
using System;

public class ObjectiveBeatCatacombsDungeon : ObjectiveCatacombs
{
	public override string Description
	{
		get
		{
			if (this.specificLevel)
			{
				// level is shown one-based.
				return string.Format("Complete dungeon {0} in floor {1} of the Gauntlet.".Localise("QS_BEAT_CATACOMBS_DUNGEON"), this.quantity, this.level + 1);
			}
			return string.Format("Complete {0} dungeons in the Gauntlet.".Localise("DM_BEAT_DUNGEONS_CATACOMBS"), this.quantity);
		}
	}

	public int OnBeatCatacombsDungeon(int dungeon, int catacombs_level)
	{
		if (this.specificLevel)
		{
			if (catacombs_level == this.level)
			{
				// Moves progress to dungeon + 1 by adding the difference. With Progress 2 and
				// dungeon 4, this calls AddProgress(3) and progress becomes 5. A lower dungeon
				// gives a non-positive amount, so nothing changes.
				return this.AddProgress(dungeon + 1 - this.Progress);
			}
		}
		else
		{
			return this.AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		global::Singleton<global::FrontEnd>.Instance.OnLocationTapped(2);
	}
}

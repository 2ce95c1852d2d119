
/// <summary>
/// Completes when rewards are collected from a dungeon numbered at or beyond quantity on the
/// configured Gauntlet floor; quantity serves as the dungeon number.
/// </summary>
public class ObjectiveCollectCatacombsReward : ObjectiveCatacombs
{
	public override string Description
	{
		get
		{
			return string.Format("Collect the rewards from Dungeon {0} in floor {1} of the Gauntlet.".Localise("QS_COLLECT_CATACOMBS_REWARDS"), this.quantity, this.level + 1);
		}
	}

	public int OnCollectCatacombsRewards(int catacombs_level, int dungeon)
	{
		if (dungeon + 1 >= this.quantity && this.level == catacombs_level)
		{
			// Adds dungeon + 1, which AddProgress caps at quantity. For example, quantity 3 and
			// dungeon 4 add 5, which is capped to 3, so a single qualifying collection completes
			// the objective.
			return this.AddProgress(dungeon + 1);
		}
		return 0;
	}

	public override void Go()
	{
		global::Singleton<global::FrontEnd>.Instance.OnLocationTapped(2);
	}
}

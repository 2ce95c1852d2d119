public abstract class ObjectiveGold : ObjectiveBase
{
	/// <summary>
	/// Called by QuestManager when the player collects gold; returns how much progress it made.
	/// </summary>
	public abstract int OnCollectGold(int amount);

	public override void Go()
	{
		// The team is set up once the dungeon UI has opened.
		GoToRelevantDungeonUI.Open(delegate
		{
			this.SetUpTeam();
		});
	}
}

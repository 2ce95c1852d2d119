public abstract class ObjectiveGold : ObjectiveBase
{
	public override void Go()
	{
		// The team is set up once the dungeon UI has opened.
		GoToRelevantDungeonUI.Open(delegate
		{
			this.SetUpTeam();
		});
	}
}

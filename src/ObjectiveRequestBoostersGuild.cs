/// <summary>
/// Counts each guild booster request as one step, whatever its element, and sends the player to the
/// town alley on the main map.
/// </summary>
public class ObjectiveRequestBoostersGuild : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return string.Format("QUEST_REQUEST_BOOSTERS_OBJECTIVE".Localise(), this.quantity);
		}
	}

	public virtual int OnRequestBoostersGuild(Card.ECardElement element)
	{
		return base.AddProgress(1);
	}

	public override void Go()
	{
		Singleton<WorldMap>.Instance.GoToMainMap();
		Singleton<FrontEnd>.Instance.OnLocationTapped(FrontEnd.MapLocation.TownAlley);
	}
}

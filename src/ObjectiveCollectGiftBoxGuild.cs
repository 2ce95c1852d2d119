
/// <summary>
/// Counts guild gift box collections, one per call. Go returns to the main map and then taps
/// location 6.
/// </summary>
public class ObjectiveCollectGiftBoxGuild : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return string.Format("QUEST_COLLECT_GIFT_BOX_OBJECTIVE".Localise(), this.quantity);
		}
	}

	public int OnCollectGiftBoxGuild()
	{
		return this.AddProgress(1);
	}

	public override void Go()
	{
		global::Singleton<global::WorldMap>.Instance.GoToMainMap();
		global::Singleton<global::FrontEnd>.Instance.OnLocationTapped(6);
	}
}

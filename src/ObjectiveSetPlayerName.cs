/// <summary>
/// Completes after one nickname is set and opens the player profile screen by sending it the
/// Activate event.
/// </summary>
public class ObjectiveSetPlayerName : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return "Set your nickname".Localise("QS_PLAYER_NAME");
		}
	}

	public int OnSetPlayerName()
	{
		return base.AddProgress(1);
	}

	public override void Go()
	{
		Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
	}
}

/// <summary>
/// Something the player achieved that is announced with a popup once the player is back on the
/// map (a hero hired or levelled up, a new fame level, a location unlocked, ...). ProgressEvents
/// queues them; each kind is a subclass that carries its own details.
/// </summary>
public class ProgressEvent
{
	/// <summary>
	/// The kind of event. Only SEASON_FAME_REWARD is named by the game's code; the others
	/// follow the kinds of event the game raises.
	/// </summary>
	public enum Types
	{
		ARCHETYPE_LEVEL,
		HIRE_HERO,
		FAME_LEVEL,
		LOCATION,
		NEW_ARCHETYPES_UNLOCKED,
		SEASON_FAME_REWARD
	}

	public Types type;

	public ProgressEvent()
	{
	}

	public ProgressEvent(Types type)
	{
		this.type = type;
	}
}

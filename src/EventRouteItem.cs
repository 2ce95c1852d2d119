using System;

/// <summary>
/// One entry of an action's event routing: when InEvent arrives, OutEvent is sent to the
/// performer, after Delay seconds of animation time.
/// </summary>
[Serializable]
public class EventRouteItem
{
	public string InEvent = string.Empty;

	public string OutEvent = string.Empty;

	public float Delay;

	/// <summary>The route is used once, then removed.</summary>
	public bool OneOff;

	/// <summary>The incoming event is swallowed: the action does not handle it itself.</summary>
	public bool IgnoreInEvent;
}

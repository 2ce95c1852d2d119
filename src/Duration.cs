using System;
using UnityEngine;

/// <summary>
/// A length of time set in the inspector (a bounty's duration or cooldown). It is kept as whole
/// seconds, so a Timeframe with a fraction of a second is cut down to the second below. A value
/// type, so a field of it always exists and a config load can set its Timeframe in place.
/// </summary>
[Serializable]
public struct Duration
{
	[SerializeField]
	private long seconds;

	public TimeSpan Timeframe
	{
		get { return TimeSpan.FromSeconds(seconds); }
		set { seconds = (long)value.TotalSeconds; }
	}

	/// <summary>The length in whole seconds, as configs and the server store it.</summary>
	public long TimeInSeconds
	{
		get { return seconds; }
	}
}

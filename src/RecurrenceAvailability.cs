using System;
using UnityEngine;

/// <summary>
/// A window of time that comes back at a fixed period: it opens at the first start, stays open for
/// its duration, and opens again every period after that (for example a weekly boss event).
/// </summary>
public class RecurrenceAvailability : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	// Milliseconds since 1970-01-01 (UTC) of the first opening.
	public long start;
	public long periodSeconds;
	public long durationSeconds;

	private class RecurrenceAvailabilityConfig : ConfigBase
	{
		public long start;
		public long periodSeconds;
		public long durationSeconds;
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new RecurrenceAvailabilityConfig();
		}
		RecurrenceAvailabilityConfig c = o as RecurrenceAvailabilityConfig;
		c.start = start;
		c.periodSeconds = periodSeconds;
		c.durationSeconds = durationSeconds;
	}

	public void LoadConfig(object o)
	{
		RecurrenceAvailabilityConfig c = o as RecurrenceAvailabilityConfig;
		start = c.start;
		periodSeconds = c.periodSeconds;
		durationSeconds = c.durationSeconds;
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<RecurrenceAvailabilityConfig>(this, false);
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}
}

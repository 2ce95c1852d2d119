/*
 * Holds a count limit and an interval, keeping the interval as a TimeSpan at runtime and as
 * seconds for Unity's serializer and for config.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

public partial class TimeIntervalLimit : MonoBehaviour, IConfigResource, ISerializationCallbackReceiver
{
	[SerializeField]
	private ConfigId configId;

	// How many times something may happen within each interval.
	public int limit;

	[SerializeField]
	private double intervalSeconds;

	[NonSerialized]
	public TimeSpan interval;

	/// <summary>
	/// Seconds are written from interval, so changes made to interval at runtime are what get
	/// saved.
	/// </summary>
	public void OnBeforeSerialize()
	{
		intervalSeconds = interval.TotalSeconds;
	}

	public void OnAfterDeserialize()
	{
		interval = TimeSpan.FromSeconds(intervalSeconds);
	}
	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TimeIntervalLimitConfig();
		}

		TimeIntervalLimitConfig a = o as TimeIntervalLimitConfig;
		a.intervalSeconds = intervalSeconds;
		a.limit = limit;
	}

	public void LoadConfig(object o)
	{
		TimeIntervalLimitConfig a = o as TimeIntervalLimitConfig;
		intervalSeconds = a.intervalSeconds;
		limit = a.limit;
		// Rebuilds the TimeSpan right after taking the seconds, so interval matches the loaded
		// config without waiting for deserialization.
		OnAfterDeserialize();
	}
	
	public string Id => configId?.Value;
	
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
	}

	private partial class TimeIntervalLimitConfig : ConfigBase
	{
		public double intervalSeconds;
		public int limit;
	}
}

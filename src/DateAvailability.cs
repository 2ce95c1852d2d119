/*
 * Keeps an optional start and end time for when something is available. The times are stored as
 * millisecond counts from 1970-01-01 for serialization and as DateTime values for comparison.
 * Unity's serialization callbacks convert between the two forms. LoadConfig reuses the deserialize
 * step, so loaded config values also reach the DateTime fields. IsAvailable and
 * GetSecondsToEndDate take a server time in whole seconds.
 */
using System;
using UnityEngine;

public partial class DateAvailability : MonoBehaviour, IConfigResource, ISerializationCallbackReceiver
{
	[SerializeField]
	private ConfigId configId;

	public bool hasStartDate;

	public bool hasEndDate;

	// Milliseconds since 1970-01-01, kept in step with startDate and endDate.
	[SerializeField]
	private double start;

	[SerializeField]
	private double end;

	[NonSerialized]
	public DateTime startDate;

	[NonSerialized]
	public DateTime endDate;

	bool HasStartDate()
	{
		return hasStartDate;
	}

	bool HasEndDate()
	{
		return hasEndDate;
	}

	/// <summary>
	/// Overwrites start and end from startDate and endDate, so a change made only to the
	/// millisecond fields is lost at the next save.
	/// </summary>
	public void OnBeforeSerialize()
	{
		DateTime epochStart = new System.DateTime(1970, 1, 1, 0,0,0,0);

		TimeSpan totalMS = startDate - epochStart;

		start = totalMS.TotalMilliseconds;

		totalMS = endDate - epochStart;

		end = totalMS.TotalMilliseconds;
	}

	public void OnAfterDeserialize()
	{
		DateTime epochStart = new System.DateTime(1970, 1, 1, 0,0,0,0);

		TimeSpan MilliSecondFromEpochStart = TimeSpan.FromMilliseconds(start);
		startDate = epochStart + MilliSecondFromEpochStart;

		MilliSecondFromEpochStart = TimeSpan.FromMilliseconds(end);
		endDate = epochStart + MilliSecondFromEpochStart;
	}

	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new DateAvailabilityConfig();

		var dateAvailabilityConfig = o as DateAvailabilityConfig;

		dateAvailabilityConfig.hasStartDate = hasStartDate;
		// The cast to long drops any fraction of a millisecond, and a missing date is written as
		// 0.
		dateAvailabilityConfig.start = !hasStartDate ? 0 : (long)start;

		dateAvailabilityConfig.hasEndDate = hasEndDate;
		dateAvailabilityConfig.end = !hasEndDate ? 0 : (long)end;
	}

	public void LoadConfig(System.Object o)
	{
		var dateAvailabilityConfig = o as DateAvailabilityConfig;

		hasStartDate = dateAvailabilityConfig.hasStartDate;
		start = dateAvailabilityConfig.start;

		hasEndDate = dateAvailabilityConfig.hasEndDate;
		end = dateAvailabilityConfig.end;

		// Rebuilds startDate and endDate from the loaded milliseconds.
		OnAfterDeserialize();
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null;}
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DateAvailabilityConfig>(this);
		}
	}

	/// <summary>
	/// The start is inclusive and the end exclusive: with an end at 5,000,000 ms, a server time of
	/// 5000 s is already unavailable.
	/// </summary>
	public bool IsAvailable(long server_seconds)
	{
		DateTime epochStart = new System.DateTime(1970, 1, 1, 0,0,0,0);
		TimeSpan serverTime = TimeSpan.FromMilliseconds(server_seconds * 1000);
		DateTime utcDate = epochStart + serverTime;

		if(hasStartDate && utcDate < startDate)
		{
			return false;
		}

		if(hasEndDate && utcDate >= endDate)
		{
			return false;
		}

		return true;
	}

	public int GetSecondsToEndDate(long server_seconds)
	{
		if (hasEndDate)
		{
			// Works in milliseconds from the stored end: with end 90,500 and a server time of 60
			// s, (90,500 − 60,000) / 1000 = 30.5, truncated to 30; the result goes negative once
			// the end has passed.
			double seconds = (end - server_seconds * 1000) / 1000;
			return (int)seconds;
		}

		// Also 0 when there is no end date.
		return 0;
	}

	private partial class DateAvailabilityConfig : ConfigBase
	{
		public bool hasStartDate;
		public long start;
		public bool hasEndDate;
		public long end;

		public DateAvailabilityConfig()
		{

		}
	}
}

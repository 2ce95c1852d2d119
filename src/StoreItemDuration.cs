/*
 * Gives a store item a limited sale window. The length is kept in seconds, and the seconds left
 * are worked out from the shop's server time and the stamp the shop holds for the item's id. The
 * length goes through config get, load and patching like the item's other config parts.
 */
using System;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

public partial class StoreItemDuration : MonoBehaviour, ISerializationCallbackReceiver, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	/// <summary>How long the item stays on sale, in seconds, from the shop's stamp for it.</summary>
	[SerializeField]
	protected double totalSeconds;

	private TimeSpan timeSpan;

	public void OnBeforeSerialize()
	{
		totalSeconds = timeSpan.TotalSeconds;
	}

	public void OnAfterDeserialize()
	{
		timeSpan = TimeSpan.FromSeconds(totalSeconds);
	}

	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new StoreItemDurationConfig();
		}

		StoreItemDurationConfig a = o as StoreItemDurationConfig;
		a.totalSeconds = totalSeconds;
	}

	public virtual void LoadConfig(object o)
	{
		StoreItemDurationConfig a = o as StoreItemDurationConfig;
		totalSeconds = a.totalSeconds;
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

	protected virtual void Awake()
	{
		ApplyConfigPatches();
	}

	public virtual void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<StoreItemDurationConfig>(this, false);
		}
	}
	
	public bool IsActive()
	{
		return GetSecondsLeft() > 0;
	}

	/// <summary>
	/// Zero when the item, the shop or its stamp for the id is missing; stamps are divided by 1000,
	/// as milliseconds. Example: a 3600 s length, server time 10000 and stamp 9,000,000 give 9000,
	/// so 3600 − 1000 = 2600 left; results below zero become 0.
	/// </summary>
	public int GetSecondsLeft()
	{
		int secondsLeft = 0;
		if (GetComponent<StoreItem>() != null && Shop.Instance != null && Shop.Instance.StoreItemTimeStamps.ContainsKey(GetComponent<StoreItem>().Id))
		{
			secondsLeft = (int)(totalSeconds - (Shop.Instance.ServerTimeSeconds - Shop.Instance.StoreItemTimeStamps[GetComponent<StoreItem>().Id] / 1000));
		}

		return Mathf.Max (0, secondsLeft);
	}

	protected partial class StoreItemDurationConfig : ConfigBase
	{
		public double totalSeconds;

		public StoreItemDurationConfig() {}
	}
}

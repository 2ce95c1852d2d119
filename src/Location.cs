/*
 * Gives a map location a persistent ConfigId and a name that can be written into and read back
 * from a LocationConfig, and lets ConfigPatchManager patch that config during Awake when a patch
 * manager exists.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;	
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class Location : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	public string locationName;

	#region Config
	private class LocationConfig : ConfigBase
	{
		public string locationName;
	}
	
	public void GetConfig(ref ConfigBase o)
	{
		o = new LocationConfig();
		LocationConfig config = o as LocationConfig;

		config.locationName = locationName;
	}

	public void LoadConfig(object o)
	{
		// Expects a LocationConfig; any other type gives null here and the next line throws.
		LocationConfig config = o as LocationConfig;
		locationName = config.locationName;
	}
	
	public string Id { get { return configId != null ? configId.Value : null; }}
	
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

	// Apply config patches
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<LocationConfig>(this);
		}
	}

	#endregion
}

/*
 * Acts as a scene registry of config resources: looks up entries of its resources list by
 * IConfigResource Id or by type, and filters its on-demand resources by their declared Type. It is
 * itself an IConfigResource whose config is the list of on-demand resource configs, so Awake asks
 * ConfigPatchManager to patch that list; GetConfig snapshots each on-demand resource's config, and
 * LoadConfig rebuilds the list from a patched config once.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class ConfigResourceManager : Singleton<ConfigResourceManager>, IConfigResource 
{
	public ConfigResourceManager() {}
	
	/// <summary>
	/// Logs the first entry of resources whose Id equals searchId, with its GameObject as log
	/// context; entries that are not IConfigResource are skipped.
	/// </summary>
	[Inspect]
	void FindConfigItem()
	{
		// find all resources
		foreach (var resource in resources)
		{
			var r = resource as IConfigResource;
			if( r != null )
			{
				if( r.Id == searchId )
				{
					Debug.Log("Found Item: "+resource.name,resource.gameObject);
					return;
				}
			}
		}

		Debug.Log("Item not found");
	}

	private partial class ConfigResourceManagerConfig : ConfigBase
	{
		public ConfigResourceManagerConfig()
		{
			onDemandResources = new List<OnDemandConfigResource.OnDemandConfigResourceConfig>();
		}
	}

	public void GetConfig( ref ConfigBase o )
	{
		o = new ConfigResourceManagerConfig();
		ConfigResourceManagerConfig t = o as ConfigResourceManagerConfig;
		t.version = version;
		foreach( var r in onDemandResources )
		{
			t.onDemandResources.Add( r.GetConfig() );
		}
	}

	public void LoadConfig( object o )
	{
		// patched makes only the first LoadConfig take effect; later calls leave the on-demand
		// list as it is.
		if( patched ) return;

		patched = true;
		ConfigResourceManagerConfig t = o as ConfigResourceManagerConfig;
		// Existing on-demand entries are dropped and new OnDemandConfigResource objects are
		// initialised from each config in order.
		onDemandResources.Clear();
		foreach( var rc in t.onDemandResources )
		{
			OnDemandConfigResource r = new OnDemandConfigResource();
			r.Initialise( rc );
			onDemandResources.Add( r );
		}
	}

	public string Id { get { return configId != null ? configId.Value : null; } }

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset()
	{
		ResetId();
	}

	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();
	}

	//convenient shortcut method applying config patches
	public void ApplyConfigPatches()
	{
		if(ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<ConfigResourceManagerConfig>( this );
		}
	}

	// get a single resource in the scene with a given Id and cast to the required type
	public T GetResource<T>(string id) where T : class
	{
		if( id == null || id == string.Empty )
		{
			return null;
		}
		
		// first try to find a non-streamed resource
		MonoBehaviour b = resources.Find( x => x != null && (x as IConfigResource).Id == id );

		if( b == null )
		{
			return null;
		} else {
			T r = b as T;
			// A match of the wrong type logs an error and still returns null, just as no match
			// does.
			if(r == null )
			{
				Debug.LogError("The resource with id "+id+" is of not of the type supplied");
			}

			return r;
		}
	}

	// get all the config resources in a scene with a base type of T - note these wont be loaded if they're streamed
	public List<T> GetResources<T>() where T : class
	{
		List<T> result = new List<T>();

		List<MonoBehaviour> found_resources = resources.FindAll( x => x != null && x as T != null );
		found_resources.ForEach(x => result.Add( x as T ));

		List<OnDemandConfigResource> onDemandResources = GetOnDemandResources<T>();
		// Only on-demand resources whose GetReference is non-null add anything, namely the T
		// component on that reference.
		List<OnDemandConfigResource> loadedOnDemandResources = onDemandResources.FindAll( x => x.GetReference() != null );
		foreach( var loadedResource in loadedOnDemandResources )
		{
			result.Add( loadedResource.GetReference().GetComponent<T>());
		}

		return result;
	}

	public OnDemandConfigResource GetOnDemandResource<T>( string id ) where T : class
	{
		if( id == null || id == string.Empty ) return null;

		OnDemandConfigResource result = onDemandResources.Find( x => x != null && x.Id == id );

		if( result == null )
		{
			Debug.LogError("No on demand resource found with id "+id);
			return null;
		}


		// Accepts the exact type T or any subclass of it; anything else logs an error and gives
		// null.
		if( result.Type != typeof(T) && result.Type.IsSubclassOf(typeof(T)) == false )
		{
			Debug.LogError("The on demand resource with id "+id+" is of not of the type supplied (expected: "+typeof(T)+", actual: "+result.GetType()+")");
			return null;
		}

		return result;
	}

	public List<OnDemandConfigResource> GetOnDemandResources<T>() where T : class
	{
		return onDemandResources.FindAll( x => x != null && (x.Type == ( typeof(T) ) || x.Type.IsSubclassOf( typeof(T) ) ) );
	}
}

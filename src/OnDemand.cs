/*
 * Serializable handles that name an asset inside an asset bundle, so it is loaded when needed
 * instead of being referenced directly. OnDemandReference keeps the bundle name, asset name and
 * guid, loads the asset through AssetBundleManager in the Load coroutine, and counts Load calls so
 * that Unload unloads the bundle only when the count reaches zero. Subclasses fix the referenced
 * and loaded types. OnDemandConfigResource adds an id and a type name that round-trip through a
 * plain config object, and its Reference setters reject objects that lack the required component.
 * OnDemandConfigResource<T> wraps one such resource and forwards every call to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/*
 * 
 **************
 * 
 *  On Demand classes - Small wrappers designed to be serialised and allow a resource to be loaded on demand from 
 *  an asset bundle rather than directly referenced in the inspector
 *          
 */

[System.Serializable]
public partial class OnDemandReference<REFERENCED_TYPE,LOADED_TYPE> : IOnDemandReference 
    where REFERENCED_TYPE : UnityEngine.Object
    where LOADED_TYPE : UnityEngine.Object
    {
    /// <summary>
    /// Asset name passed to LoadAssetAsync.
    /// </summary>
    [SerializeField]
    protected string name = string.Empty;

    [SerializeField]
    protected string assetBundleName = string.Empty;

    [SerializeField]
    protected string guid = string.Empty;

    /// <summary>
    /// Serialized object shown in the inspector; Load does not read it and fetches loadedReference
    /// from the bundle instead.
    /// </summary>
    [SerializeField]
    protected REFERENCED_TYPE reference;

    /// <summary>
    /// Result of Load, not serialized; IsLoaded tests it.
    /// </summary>
    [NonSerialized]
    protected LOADED_TYPE loadedReference;

    [NonSerialized]
    private bool finished;

    /// <summary>
    /// Number of Load calls not yet matched by an Unload.
    /// </summary>
    [NonSerialized]
    private int refCount;

    public string GUID
    {
        get { return guid; }
    }
    public string  Name { get { return name; } }
    public string  AssetBundleName { get { return assetBundleName; } }

    public LOADED_TYPE GetReference()
    {
        return loadedReference;
    }
    
    public void SetReference( LOADED_TYPE r )
    {
        loadedReference = r;
    }
    // loaded bit used internally
    public bool IsLoaded
    {
            get
        {
            return loadedReference != null;
        }
    }

    /// <summary>
    /// True when neither a bundle name nor a guid is set; the asset name is not checked.
    /// </summary>
    public bool IsNull
    {
            get
        {
            return (assetBundleName == string.Empty && guid == String.Empty);
        }
    }
    
    public bool Finished
    {
        get
        {
            return finished;
        }
    }
    [AdvancedInspector.Inspect]
    [AdvancedInspector.Background(1f, 0.5f, 0f)]
    public virtual REFERENCED_TYPE Reference
    { 
        // Assigning a new reference drops any loaded object, so IsLoaded is false until Load runs
        // again.
        set { 
            // clear the loaded reference
            loadedReference = null; 
            reference = value; 
        }
        
        get { return reference; }
    }
    
    /// <summary>
    /// Grey when nothing is set, green when the reference and both the bundle and asset names are
    /// set, and reddish when only one side is set; for example, no reference but name "x" gives
    /// (0.4, 0.3, 0.3).
    /// </summary>
    public Color GetInspectorColor()
    {
       if( Reference == null )
       {
           if( assetBundleName != string.Empty || name != string.Empty )
           {
               return new Color( 0.4f, 0.3f, 0.3f, 1.0f );
           }
           return new Color( 0.3f, 0.3f, 0.3f, 1.0f );
       }
       if( assetBundleName == string.Empty || name == string.Empty )
       {
            return new Color( 0.4f, 0.3f, 0.3f, 1.0f );
       }
       return new Color( 0.3f, 0.4f, 0.3f, 1.0f );
    }
    
    public IEnumerator Load( MonoBehaviour parent )
    {
        finished = false;
    
        // The count rises even when the object is already loaded, so each Load needs its own
        // Unload.
        refCount++;
        if( loadedReference != null )
        {
            finished = true;
            yield break;
        }
        
        AssetBundles.AssetBundleLoadAssetOperation request = null;
        request = AssetBundles.AssetBundleManager.LoadAssetAsync( assetBundleName , name, typeof(LOADED_TYPE) );
        // With no operation, the coroutine ends and Finished stays false.
        if (request == null)
            yield break;
        yield return request;
        
        loadedReference = request.GetAsset<LOADED_TYPE>();
        // A failed load gives back this call's count at once, which unloads the bundle if no other
        // user holds it.
        if( loadedReference == null )
        {
            Unload();
        }
        finished = true;
    }
    
    /// <summary>
    /// Two Loads make refCount 2; the first Unload keeps the bundle, and the second reaches 0,
    /// unloads it and clears both references. Extra calls at 0 do nothing.
    /// </summary>
    public void Unload( bool destroy = true )
    {
        if (refCount == 0) return;
        
        refCount--;
        if(refCount <= 0)
        {
            AssetBundles.AssetBundleManager.UnloadAssetBundle( assetBundleName, destroy );
            loadedReference = null;
            reference = null;
        }
        
    }
}

[System.Serializable]
public class OnDemandGameObject : OnDemandReference<GameObject,GameObject>
{
}

/// <summary>
/// The inspector holds a Texture2D, while the bundle load asks for a Sprite.
/// </summary>
[System.Serializable]
public class OnDemandSprite : OnDemandReference<Texture2D,Sprite>
{
}

[System.Serializable]
public class OnDemandAudioClip : OnDemandReference<AudioClip,AudioClip>
{
}

[System.Serializable]
public partial class OnDemandConfigResource : OnDemandReference<GameObject,GameObject>
{
	public partial class OnDemandConfigResourceConfig
	{
		public string name;
		public string assetBundleName;
		public string resourceType;
		public string id;
		public string guid;
	}

	[SerializeField]
	private string id = string.Empty;

	[SerializeField]
	private string resourceType = string.Empty;
	
	public string Id { get { return id; } }
	
	/// <summary>
	/// Resolves the stored type name; Initialise with a Type stores its assembly-qualified name so
	/// that this lookup can find it.
	/// </summary>
	[AdvancedInspector.Inspect]
	public Type Type { get { return Type.GetType(resourceType); } }

	[AdvancedInspector.Inspect]
	public override GameObject Reference
	{
		get { return base.Reference; }
		
		// Only objects with an IConfigResource component are accepted; anything else is logged and
		// the old reference stays.
		set { 
			if(value.GetComponent(typeof(IConfigResource)) == null)
			{
				Debug.LogError("[OnDemandConfigResource] Trying to reference something that's not a config resource - aborting");
				return;
			}
			base.Reference = value;
		}
	}
	
	/// <summary>
	/// Copies the serialized fields into a plain object; Initialise(config) restores them, so the
	/// two round-trip.
	/// </summary>
	public OnDemandConfigResourceConfig GetConfig()
	{
		OnDemandConfigResourceConfig config = new OnDemandConfigResourceConfig();
		config.name = this.name;
		config.assetBundleName = this.assetBundleName;
		config.resourceType = this.resourceType;
		config.id = this.id;
		config.guid = this.guid;
		return(config);
	}
	
	public void Initialise(OnDemandConfigResourceConfig r)
	{
		Initialise(r.name, r.assetBundleName, r.guid, r.id, r.resourceType);
	}
	
	/// <summary>
	/// Arguments come in the order name, bundle, guid, id, type.
	/// </summary>
	public void Initialise(string new_name, string asset_bundle_name, string new_guid, string new_id, string new_type)
	{	
		this.name = new_name;
		this.assetBundleName = asset_bundle_name;
		this.guid = new_guid;
		this.id = new_id;
		this.resourceType = new_type;		
	}	
	
	public void Initialise(string new_name, string asset_bundle_name, string new_guid, string new_id, Type new_type)
	{	
		Initialise(new_name, asset_bundle_name, new_guid, new_id, new_type.AssemblyQualifiedName);	
	}
}

[System.Serializable]
public class OnDemandCard : OnDemandConfigResource
{
		// Specialisation for Card type resources
	[AdvancedInspector.Inspect]
	public override GameObject Reference
	{
		get { return base.Reference; }
		
		// Cards must carry a Card component, and the base setter then still applies its
		// IConfigResource check.
		set { if(value.GetComponent<Card>() == null)
			{
				Debug.LogError("[OnDemandConfigResource] Trying to reference something that's not a card - aborting");
				return;
			}
			base.Reference = value;
		}
	}	
}

[System.Serializable]
public partial class RuntimeReference<REFERENCED_TYPE> where REFERENCED_TYPE : UnityEngine.Object
{
    /// <summary>
    /// Runtime-only reference, never serialized, so it is empty after deserialization.
    /// </summary>
    [NonSerialized]
    private REFERENCED_TYPE reference;

    [AdvancedInspector.Inspect]
    public REFERENCED_TYPE Reference
    {
        get { return reference; }
        set { reference = value; }
    }
}

/// <summary>
/// An on-demand config resource seen as holding a T: the registry's untyped entry converts to it
/// implicitly, and loading, unloading and the loaded object all go through that entry.
/// </summary>
public class OnDemandConfigResource<T> : IOnDemandReference where T : class
{
    private readonly OnDemandConfigResource resource;

    private OnDemandConfigResource(OnDemandConfigResource r)
    {
        resource = r;
    }

    /// <summary>
    /// A null resource converts to null instead of to a wrapper around null.
    /// </summary>
    public static implicit operator OnDemandConfigResource<T>(OnDemandConfigResource r)
    {
        return r == null ? null : new OnDemandConfigResource<T>(r);
    }

    public bool IsLoaded { get { return resource.IsLoaded; } }

    public bool IsNull { get { return resource.IsNull; } }

    public string GUID { get { return resource.GUID; } }

    public bool Finished { get { return resource.Finished; } }

    public IEnumerator Load(MonoBehaviour parent)
    {
        return resource.Load(parent);
    }

    public void Unload(bool destroy = true)
    {
        resource.Unload(destroy);
    }

    /// <summary>
    /// Returns the loaded GameObject itself; no conversion to T is made.
    /// </summary>
    public GameObject GetReference()
    {
        return resource.GetReference();
    }
}

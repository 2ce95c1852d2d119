/*
 * Registry of config resources by id, holding serialized scene objects in resources and lazily
 * resolved OnDemandConfigResource entries, looked up by id or by type. It is itself a patchable
 * config resource: GetConfig snapshots the version and on-demand entries, and LoadConfig rebuilds
 * the on-demand list from a patched snapshot.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector (InspectDefaultItems = true)]
public class ConfigResourceManager : Singleton<ConfigResourceManager>, IConfigResource
{
    private class ConfigResourceManagerConfig : ConfigBase
    {
        public string version;
        public List<OnDemandConfigResource.OnDemandConfigResourceConfig> onDemandResources = new List<OnDemandConfigResource.OnDemandConfigResourceConfig>();
    }

    public string version;

    [ReadOnly]
    public List<MonoBehaviour> resources;

    [ReadOnly] 
    public List<OnDemandConfigResource> onDemandResources;

    [Inspect]
    private string searchId;

    private bool patched = false;

    [Inspect]
    private void FindConfigItem()
    {
        foreach (var x in resources)
        {
            IConfigResource ire = x as IConfigResource;
            if (ire != null && ire.Id == searchId)
            {
                Debug.Log("Found Item: " + x.name, x.gameObject);
                return;
            }
        }

        Debug.Log("Item not found");
    }

    public void GetConfig(ref ConfigBase o)
    {
        o = new ConfigResourceManagerConfig();

        var manager = o as ConfigResourceManagerConfig;

        manager.version = version;

        // Each on-demand entry contributes its own config object, so a patch can change the list
        // by path.
        foreach (var odr in onDemandResources)
        {
            manager.onDemandResources.Add(odr.GetConfig());
        }
    }
    
    public void LoadConfig(object o)
    {
        // Applies only once per instance; later calls are ignored.
        if (patched)
        {
            return;
        }
        patched = true;

        var patch = o as ConfigResourceManagerConfig;

        // Existing entries are replaced wholesale by new instances initialised from the patched
        // config.
        onDemandResources.Clear();

        foreach (var odr in patch.onDemandResources)
        {
            OnDemandConfigResource o2 = new OnDemandConfigResource();
            o2.Initialise(odr);
            onDemandResources.Add(o2);
        }
    }

    [SerializeField]
    private ConfigId configId;

    public string Id
    {
        get
        {
            // Null until ResetId assigns a GUID.
            return (configId == null) ? null : configId.Value;
        }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, giving each new
    /// instance its own id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    protected override void Awake()
    {
        base.Awake();
        // Runs the same method that ConfigPatchManager's broadcast reaches by name.
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ConfigResourceManagerConfig>(this);
        }
    }

    public T GetResource<T>(string id) where T : class
    {
        if (id == null || id == string.Empty)
        {
            return null;
        }

        // Returns the first live entry with a matching Id.
        MonoBehaviour ret = resources.Find(x => x != null && (x as IConfigResource).Id == id);

        if (ret == null)
        {
            return null;
        }
        else
        {
            // A match of the wrong type logs an error and yields null.
            T t = ret as T;
            if (t == null)
            {
                Debug.LogError("The resource with id " + id + " is of not of the type supplied");
            }

            return t;
        }
    }

    public List<T> GetResources<T>() where T : class
    {
        List<T> ret = new List<T>();
        // Static resources come first, followed by on-demand entries of type T whose reference has
        // already resolved, each taken as its component of type T.
        List<MonoBehaviour> resources2 = resources.FindAll(x => x != null && x as T != null);

        resources2.ForEach(x => ret.Add(x as T));

        List<OnDemandConfigResource> x2 = GetOnDemandResources<T>();
        foreach (OnDemandConfigResource odr in x2.FindAll(x => x.GetReference() != null))
        {
            ret.Add (odr.GetReference().GetComponent<T>());
        }

        return ret;
    }

    public OnDemandConfigResource GetOnDemandResource<T>(string id) where T : class
    {
        if (id == null || id == string.Empty)
        {
            return null;
        }

        //Just returns a reference so that it can be resolved on demand without executing any async requests to assets bundles etc
        OnDemandConfigResource ret = onDemandResources.Find(x => x != null && x.Id == id);
        if (ret == null)
        {
            Debug.LogError("No on demand resource found with id " + id);
            return null;
        }
        else
        {
            // Accepts T itself or any class derived from it; IsSubclassOf is false for implemented
            // interfaces, so an interface T is rejected here.
            if (ret.Type != typeof(T) && !ret.Type.IsSubclassOf(typeof(T)))
            {
                Debug.LogError("The on demand resource with id " + id + " is of not of the type supplied (expected: " + typeof(T) + ", actual: " + ret.Type + ")");
                return null;
            }

            return ret;
        }
    }

    public List<OnDemandConfigResource> GetOnDemandResources<T>() where T : class
    {
        // Uses the same type rule as GetOnDemandResource, filtering the whole list.
        List<OnDemandConfigResource> ret = onDemandResources.FindAll(x => x != null && ((x.Type == typeof(T)) || (x.Type.IsSubclassOf(typeof(T)))));
        return ret;
    }
}

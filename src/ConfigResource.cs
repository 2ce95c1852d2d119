/*
 * Gives config classes a type tag and static helpers that turn config resource references into ids
 * for saving and resolve ids back into objects through ConfigResourceManager; ConfigId holds a
 * per-object GUID id.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Serialization;

public abstract class ConfigBase
{
    public string configType;

    public ConfigBase() {
        // Records the runtime subclass name, e.g. "ConfigResourceManagerConfig", so it appears in
        // the serialized JSON.
        configType = GetType().Name;
    }

    public static string Save(IConfigResource thing)
    {
        // A null reference saves as an empty string, which Load treats as no reference.
        return (thing == null) ? string.Empty : thing.Id;
    }

    public static T Load<T>(string id) where T : class
    {
        // A null id passes this check; the manager returns null for it, so the error is logged.
        if (id != string.Empty)
        {
            T result = Singleton<ConfigResourceManager>.Instance.GetResource<T>(id);
            if (result == null)
            {
                Debug.LogError("Couldn't find object of type " + typeof(T) + " with id " + id);
            }
            return result;
        }

        return (T)default(T);
    }

    public static List<string> Save<T>(List<T> things) where T : class
    {
        List<string> result = new List<string>();
        // Items that are not IConfigResource are dropped, so the id list can be shorter than the
        // input.
        foreach (T thing in things)
        {
            IConfigResource ire = thing as IConfigResource;
            if (ire != null)
            {
                result.Add(ConfigBase.Save(ire));
            }
        }

        return result;
    }

    public static List<T> Load<T>(List<string> ids) where T : class
    {
        List<T> things = new List<T>();
        if (ids.Count > 0)
        {
            foreach (string id in ids)
            {
                // Unlike the single-id Load, ids that don't resolve are skipped without logging.
                T thing = Singleton<ConfigResourceManager>.Instance.GetResource<T>(id);
                if (thing != null)
                {
                    things.Add(thing);
                }
            }
        }

        return things;
    }
}

[System.Serializable]
public class ConfigId
{
    //Inspect some things - for testing only
    [SerializeField, Inspect, ReadOnly]
    private string value = null;

    public string Value
    {
        get
        {
            return value;
        }
    }

    public void ResetValue()
    {
        // The value stays null until this runs; each call replaces it with a new GUID.
        value = Guid.NewGuid().ToString();
    }
}

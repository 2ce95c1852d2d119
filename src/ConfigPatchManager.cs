/*
 * Collects JSON config patches from two sources, a server endpoint and named analytics resources,
 * merges them per resource id, and applies them to live config objects. Once both ready flags are
 * set from outside, Update fetches the server patches, then the analytics patches in the callback,
 * broadcasts ApplyConfigPatches to every GameObject, and posts the analytics patches back to the
 * server. Each receiver calls ApplyConfigPatches<T>, which serializes its config to JSON, applies
 * the merged patch array, deserializes it as T and loads it back, recording the object so it is
 * patched only once.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Text;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ConfigPatchManager : Singleton<ConfigPatchManager>
{
    public class ConfigPatchPayload
    {
        public string player;
        public string sessionKey;
        public Dictionary<string, List<string>> patches;
    }

    private Dictionary<string, List<string>> awsPatches = new Dictionary<string, List<string>>();
    private Dictionary<string, List<string>> swrvePatches = new Dictionary<string, List<string>>();
    private List<MonoBehaviour> patchedObjects = new List<MonoBehaviour>();

    /// <summary>
    /// Merged view built lazily by Patches; null means it must be rebuilt, so each pull resets it.
    /// </summary>
    private Dictionary<string, List<string>> CachedPatches = null;

    public bool ServerPatchesReady { get; set; }
    public bool SwrvePatchesReady { get; set; }
    /// <summary>
    /// Maps test name to variant, read from analytics resources whose name contains "ab_test"; null
    /// until those resources are pulled.
    /// </summary>
    public Dictionary<string, string> Tests { get; set; }

    private bool patchedLiveObjects = false;

    public string GetPatch(string id)
    {
        if (id == null)
        {
            return null;
        }

        string patch = null;
        var patches = Patches;
        if (patches.ContainsKey(id))
        {
            // Joins the patch strings into one JSON array text: patches "{a}" and "{b}" give
            // "[{a},{b}]", an empty list gives "[]", and an unknown id returns null.
            patch = patches[id].Count == 0 ? "[]" : "[";
            int count = 0;
            foreach (string p in patches[id])
            {
                count++;
                if (count == patches[id].Count)
                {
                    patch += p + "]";
                }
                else
                {
                    patch += p + ",";
                }
            }
        }

        return patch;
    }

    private Dictionary<string, List<string>> Patches
    {
        get
        {
            if (CachedPatches != null)
            {
                return CachedPatches;
            }

            // Starts from the server patches and appends the analytics ones for shared ids, so in
            // a shared id's array the analytics entries come after the server entries.
            CachedPatches = new Dictionary<string, List<string>>(awsPatches);

            foreach (string key in swrvePatches.Keys)
            {
                if (CachedPatches.ContainsKey(key))
                {
                    CachedPatches[key].AddRange(swrvePatches[key]);
                }
                else
                {
                    CachedPatches[key] = new List<string>(swrvePatches[key]);
                }
            }

            return CachedPatches;
        }
    }

    public Dictionary<string, List<string>> SwrvePatches
    {
        get
        {
            return swrvePatches;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        ServerPatchesReady = false;
        SwrvePatchesReady = false;
        Tests = null;
    }

    private void Update()
    {
        // Runs the whole pull-and-apply sequence only once, on the first frame where both flags
        // are set.
        if (ServerPatchesReady && SwrvePatchesReady && !patchedLiveObjects)
        {
            ApplyConfigPatchesToLiveObjects();
            patchedLiveObjects = true;
        }

        //Remove items that are now null
        for (int i=patchedObjects.Count - 1; i >= 0; i--)
        {
            if (patchedObjects[i] == null)
            {
                patchedObjects.RemoveAt(i);
            }
        }
    }

    private void SendSwrvePatchesToServer()
    {
        if (SwrvePatches.Count > 0)
        {
            Debug.Log("Sending " + SwrvePatches.Count + " config patches to the server");

            ConfigPatchPayload payload = new ConfigPatchPayload();
            payload.player = Session.Instance.PlayerId;
            payload.sessionKey = Session.Instance.SessionKey;
            payload.patches = SwrvePatches;

            var request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/player/configpatch")), HTTPMethods.Post, (req, response) => {
                Debug.Log("config patch response:");
                Debug.Log(response.DataAsText);
            });

            request.RawData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
            request.AddHeader("Content-Type", "application/json");
            Debug.Log(JsonConvert.SerializeObject(payload));

            HTTPRequestManager.Instance.AddRequest(request);
        }
    }

    public void PullServerPatches(Action on_pulled)
    {
        // The query carries Session.version, so patches are requested for that version value.
        var request = new HTTPRequest(new Uri(Session.Instance.GetUri(string.Format("v1/config/patch?version={0}", Session.version))), HTTPMethods.Get, (req, response) => {

            Debug.Log(response.DataAsText);

            awsPatches = new Dictionary<string, List<string>>();

            // The response is a JSON object mapping each id to an array; each array element is
            // stored as its JSON text.
            Dictionary<string, object> patches = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            foreach (string key in patches.Keys)
            {
                Debug.Log(key);
                if (!awsPatches.ContainsKey(key))
                {
                    awsPatches[key] = new List<string>();
                }
                JArray j = patches[key] as JArray;
                foreach (JToken val in j)
                {
                    Debug.Log(val.ToString());
                    awsPatches[key].Add(val.ToString());
                }
            }

            // Invalidates the merged cache so the next Patches read includes the new data.
            CachedPatches = null;

            on_pulled();
        });

        HTTPRequestManager.Instance.AddRequest(request);
    }

    private void PullSwrvePatches()
    {
        if (KongregateAPI.GetAPI() != null)
        {
            swrvePatches = new Dictionary<string, List<string>>();
            CachedPatches = null;

            Tests = new Dictionary<string, string>();

            // A JSON list of resource names; null or empty leaves no analytics patches and an
            // empty Tests map.
            string resourceNames = KongregateAPI.GetAPI().Analytics.GetResourceNames();
            if (resourceNames != null && resourceNames != string.Empty)
            {
                var resources = JsonConvert.DeserializeObject<List<string>>(resourceNames);
                foreach (var resourceName in resources)
                {
                    if (resourceName.Contains("ab_test"))
                    {
                        string test_name = KongregateAPI.GetAPI().Analytics.GetResourceAsString(resourceName, "test_name", "null");
                        if (test_name != "null")
                        {
                            string variant = KongregateAPI.GetAPI().Analytics.GetResourceAsString(resourceName, "variant", "0");
                            // For a duplicate test name the first variant read is kept.
                            if (!Tests.ContainsKey(test_name))
                            {
                                Tests[test_name] = variant;
                            }
                        }
                    }
                    else 
                    {
                        // Reads up to 11 attributes per resource, "patch" and then "patch1" to
                        // "patch10"; the "{}" default marks a missing attribute, which is skipped.
                        for (int i=0; i <= 10; i++)
                        {
                            string patch_attribute = (i == 0) ? "patch" : "patch" + i;
                            string patch = KongregateAPI.GetAPI().Analytics.GetResourceAsString(resourceName, patch_attribute, "{}");
                            if (patch != "{}")
                            {
                                Debug.Log(string.Format("Found patch for resource {0}: {1}", resourceName, patch));
                                if (!swrvePatches.ContainsKey(resourceName))
                                {
                                    swrvePatches[resourceName] = new List<string>();
                                }

                                swrvePatches[resourceName].Add(patch);
                            }
                        }
                    }
                }
            }
        }
    }

    private void ApplyConfigPatchesToLiveObjects()
    {
        // Analytics patches are read only after the server response arrives, so both sources are
        // in place before the broadcast goes out.
        PullServerPatches(() => {

            PullSwrvePatches();

            MonoBehaviour[] objs = FindObjectsOfType<MonoBehaviour>();

            List<GameObject> gameobjs = new List<GameObject>();
            // SendMessage on a component reaches every MonoBehaviour on its GameObject, so
            // tracking GameObjects delivers the message to each object's components once.
            foreach (MonoBehaviour mb in objs)
            {
                if (!gameobjs.Contains(mb.gameObject))
                {
                    gameobjs.Add(mb.gameObject);
                    mb.SendMessage("ApplyConfigPatches", SendMessageOptions.DontRequireReceiver);
                }
            }

            SendSwrvePatchesToServer();
        });
    }

    public void ApplyConfigPatches<T>(IConfigResource r, bool force = false) where T : ConfigBase
    {
        // Unless forced, nothing is applied before both sources are marked ready; such objects get
        // another chance when the broadcast arrives.
        if (!force)
        {
            if (!SwrvePatchesReady || !ServerPatchesReady)
            {
                return;
            }
        }

        // An object is patched at most once, until it is destroyed and pruned in Update.
        if (patchedObjects.Contains(r as MonoBehaviour))
        {
            return;
        }

        string patch = GetPatch(r.Id);
        if (patch != null)
        {
            ConfigBase o = null;
            // The resource fills o with a fresh config snapshot; round-tripping it through JSON
            // lets the patch edit it by path.
            r.GetConfig(ref o);

            string serializedO = JsonConvert.SerializeObject(o);

            JToken original = JToken.Parse(serializedO);
            PatchDocument patchDoc = PatchDocument.Parse(patch);

            patchDoc.ApplyTo(original);

            Debug.Log("Applying patch: " + r);
            Debug.Log(original);

            // ConfigBase is abstract, so deserializing needs the concrete type T to rebuild the
            // object.
            o = JsonConvert.DeserializeObject<T>(original.ToString()) as ConfigBase;

            r.LoadConfig(o);

            patchedObjects.Add(r as MonoBehaviour);
        }
    }
}

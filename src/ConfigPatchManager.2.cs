/*
 * Gathers JSON patch lists for config resources from two sources, the server config-patch endpoint
 * (awsPatches) and KongregateAPI analytics resources (swrvePatches), merges them by resource id
 * and applies them to live config objects. Once both ServerPatchesReady and SwrvePatchesReady are
 * true, Update runs ApplyConfigPatchesToLiveObjects a single time: it pulls server patches, then
 * in that callback pulls the other source, messages each GameObject to apply patches and posts
 * swrvePatches back to the server. ApplyConfigPatches<T> round-trips a resource's config through
 * JSON, applies the patch document and reloads it, remembering each patched object so it is
 * patched at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KongregateLocalisation;
using AdvancedInspector;

public partial class ConfigPatchManager : Singleton<ConfigPatchManager> {
    public ConfigPatchManager() 
    {
        awsPatches= new Dictionary<string, List<string>>();
        swrvePatches = new Dictionary<string, List<string>>();
        patchedObjects = new List<MonoBehaviour>();
    }

    /// <summary>
    /// Joins every patch for the id into one JSON array string, so two entries p1 and p2 give
    /// "[p1,p2]"; a null id or an id with no patches gives null.
    /// </summary>
    public string GetPatch(string id)
    {
        if( id == null )
        {
            return null;
        }

        string patch = null;

        var patches = Patches;

        if( patches.ContainsKey( id ))
        {
            // we have a patch that needs applying
            patch = "[" + string.Join( ",", patches[id].ToArray() ) + "]";
        }

        return patch;
    }

	/// <summary>
	/// The merge is built on first read from a copy of awsPatches with swrvePatches appended per
	/// key, so for a shared key the server entries come first; both pulls reset CachedPatches to
	/// null so the next read rebuilds it.
	/// </summary>
	private Dictionary<string, List<string>> Patches { get
	{
		if(CachedPatches != null) return CachedPatches; // use the cache if have it

		// first time merge here
		CachedPatches = new Dictionary<string, List<string>>(awsPatches);

		foreach (string key in swrvePatches.Keys)
		{
			if(CachedPatches.ContainsKey( key ))
			{
				CachedPatches[ key ].AddRange( swrvePatches[ key ] );
			} else {
				CachedPatches[ key ] = new List<string>( swrvePatches[ key ] );
			}
		}

		return CachedPatches;
	} }

	public Dictionary<string, List<string>> SwrvePatches { get { return swrvePatches; } }

	protected override void Awake()
	{
		base.Awake();

		ServerPatchesReady = false;
		SwrvePatchesReady = false;
		Tests = null;
	}

	void Update()
	{
		// patchedLiveObjects makes the live patch pass run once, even though the two ready flags
		// stay true on later frames.
		if( ServerPatchesReady && SwrvePatchesReady && patchedLiveObjects == false )
		{
			ApplyConfigPatchesToLiveObjects();
			patchedLiveObjects = true;
		}

		// remove any in patchedObjects that are null (have been destroy)
		for( int i = patchedObjects.Count -1 ; i >= 0 ; --i )
		{
			if( patchedObjects[i] == null ) patchedObjects.RemoveAt(i);
		}
	}

	void SendSwrvePatchesToServer()
	{
		if( SwrvePatches.Count > 0)
		{
			Debug.Log("Sending "+SwrvePatches.Count+" config patches to the server");
			ConfigPatchPayload payload = new ConfigPatchPayload();
			payload.player = Session.Instance.PlayerId;
			payload.sessionKey = Session.Instance.SessionKey;
			// Only the KongregateAPI-sourced patches are posted, not the merged set.
			payload.patches = SwrvePatches;

			var httpRequest = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/player/configpatch")), HTTPMethods.Post, (request, response) =>
			{
				Debug.Log("config patch response:");
				Debug.Log(response.DataAsText);
			});

			httpRequest.RawData = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
			httpRequest.AddHeader("Content-Type", "application/json");
			Debug.Log(JsonConvert.SerializeObject(payload.patches));

			HTTPRequestManager.Instance.AddRequest(httpRequest,true);
		}
	}

	public partial class ConfigPatchPayload
	{
		
	}

	public void PullServerPatches(Action on_pulled)
	{
		var httpRequest = new HTTPRequest(new Uri(Session.Instance.GetUri(string.Format("v1/config/patch?version={0}",Session.version))), HTTPMethods.Get, (request, response) => {
			Debug.Log(response.DataAsText);
			// The dictionary is rebuilt from scratch on each response, so server patches that are
			// no longer returned disappear locally.
			awsPatches = new Dictionary<string, List<string>>();

			var patches = JsonConvert.DeserializeObject<Dictionary<string, object >>(response.DataAsText);
			foreach (string key in patches.Keys)
			{
				Debug.Log(key);
				if(!awsPatches.ContainsKey(key))
				{
					awsPatches[key] = new List<string>();
				}

				var patch = patches[ key ] as JArray;
				foreach( var p in patch )
				{
					Debug.Log( p.ToString());
					awsPatches[ key ].Add( p.ToString());
				}
			}

			CachedPatches = null; // clear the cache
			// on_pulled runs only after this response has been parsed, so callers can rely on
			// awsPatches being current inside it.
			on_pulled();
		});

		HTTPRequestManager.Instance.AddRequest(httpRequest,true);
	}

	void PullSwrvePatches()
	{
		if(KongregateAPI.GetAPI() != null )
		{
			// clear the patches ready for a pull
			swrvePatches = new Dictionary<string, List<string>>();

			// clear cache too
			CachedPatches = null;

			// Tests maps each AB test name to its variant; if several resources name the same
			// test, the first variant seen is kept.
			Tests = new Dictionary<string, string>();

			string resources = KongregateAPI.GetAPI().Analytics.GetResourceNames();
			if( resources != null && resources != string.Empty )
			{
				List<string> resource_names = JsonConvert.DeserializeObject<List<string>>(resources);
				foreach( string resource in resource_names)
				{
					if( resource.Contains("ab_test"))
					{
						// this is an AB test
						string test_name = KongregateAPI.GetAPI().Analytics.GetResourceAsString(resource, "test_name","null");
						if( test_name != "null")
						{
							string variant = KongregateAPI.GetAPI().Analytics.GetResourceAsString(resource, "variant","0");
							if(!Tests.ContainsKey(test_name))
							{
								Tests[ test_name ] = variant;
							}
						}
					} else {
						// Eleven names are tried, "patch" then "patch1" to "patch10"; a value
						// equal to the "{}" default means that slot holds no patch and it is
						// skipped.
						for( int i = 0 ; i <= 10 ; ++i )
						{
							// hack because when there's only one patch we name it "patch" with no zero on the end
							string patch_name = (i != 0) ? "patch"+i.ToString() : "patch";
							string patch_value = KongregateAPI.GetAPI().Analytics.GetResourceAsString(resource, patch_name,"{}");
							if(patch_value != "{}" )
							{
								Debug.Log(string.Format("Found patch for resource {0}: {1}",resource,patch_value));
								// patch found add to set of patches
								if( !swrvePatches.ContainsKey( resource ) )
								{
									swrvePatches[ resource ] = new List<string>();
								}
								swrvePatches[ resource ].Add( patch_value );
							}
						}
					}
				}
			}
		}
	}

	void ApplyConfigPatchesToLiveObjects()
	{
		PullServerPatches( () => 
		{
			// PullSwrvePatches runs synchronously here, after the server pull finished, so both
			// sources are loaded before any object is messaged.
			PullSwrvePatches();

			MonoBehaviour[] all_objects = FindObjectsOfType<MonoBehaviour>();
			List<GameObject> go_list = new List<GameObject>();

			foreach( MonoBehaviour mb in all_objects )
			{
				// go_list makes each GameObject receive one SendMessage, which Unity delivers to
				// every component on it, so objects with several MonoBehaviours are not messaged
				// repeatedly.
				if( go_list.Contains( mb.gameObject ) == false )
				{
					go_list.Add( mb.gameObject );

					mb.SendMessage("ApplyConfigPatches", SendMessageOptions.DontRequireReceiver );
				}
			}

			// then send swrve patches to the server
			SendSwrvePatchesToServer();
		});
	}

	public void ApplyConfigPatches<T>( IConfigResource r, bool force = false ) where T : ConfigBase
	{
		// force skips only the readiness check; an object already in patchedObjects is still left
		// alone.
		if(force == false )
		{
			if( SwrvePatchesReady == false || ServerPatchesReady == false )
			{
				return;
			}
		}

		if( patchedObjects.Contains( r as MonoBehaviour )) return;

		var patchString = GetPatch( r.Id );

		if( patchString != null )
		{
			ConfigBase sc = null;
			r.GetConfig( ref sc );

			string json = JsonConvert.SerializeObject( sc );

			JToken token = JToken.Parse(json);

			PatchDocument patch = PatchDocument.Parse( patchString );
			patch.ApplyTo(token);
			
			Debug.Log("Applying patch: "+r);
			Debug.Log(token);

			// The patched JSON is read back as T and handed to LoadConfig, so T must be the
			// concrete config class that resource's LoadConfig casts to.
			sc = (ConfigBase)JsonConvert.DeserializeObject<T>(token.ToString());

			r.LoadConfig( sc );

			patchedObjects.Add( r as MonoBehaviour );
		}
	}
}

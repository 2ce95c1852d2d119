/*
 * Manages where remote asset bundles come from and how they reach the device. Config values
 * (remote bundle list, content version, cache expiration) arrive through the config patch system,
 * which Awake applies before it uses expirationDelay and acts on a clear-cache flag that
 * CleanCache leaves in PlayerPrefs, so a clear requested now takes effect at the next Awake.
 * Initialise runs as a coroutine: it points AssetBundleManager at the server for the chosen server
 * type, waits for the bundle size table, loads the manifest and reports Success or NetworkFailure
 * to the session's state machine. DownloadAll, after confirmation, fetches each remote bundle
 * still needing download and uses the size table for overall progress.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using AssetBundles;
using System.Linq;
using Newtonsoft.Json;
using System;
using BestHTTP;

public partial class ContentDownloader : Singleton<ContentDownloader>, IConfigResource
{
	// Bundle names are lower case (IsRemoteBundle lower-cases before looking up).
	public List<string> remoteBundles = new List<string>();

	/// <summary>
	/// Only carried through GetConfig and LoadConfig; the bundle lookups here use remoteBundles.
	/// </summary>
	public List<string> webglRemoteBundles = new List<string>();

	// The content version, the folder of the content server the bundles come from.
	public string version;

	/// <summary>
	/// Copied into Caching.expirationDelay in Awake, so any patched value must be loaded by
	/// ApplyConfigPatches before that line.
	/// </summary>
	public int expirationDelay;

	/// <summary>
	/// Serialized identity of this config resource; Id gives null while it is unset, and Reset
	/// creates a fresh one.
	/// </summary>
	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Set by the first LoadConfig call so later loads are ignored and the first config applied
	/// wins.
	/// </summary>
	private bool patched;

	/// <summary>
	/// Bundle name to size, read from bundle_sizes.json; stays null until the request in Initialise
	/// succeeds, and Initialise waits for it to become non-null.
	/// </summary>
	private Dictionary<string, long> bundleSizes;

	public bool Downloading { get; private set; }

	public bool Initialised { get; private set; }

	private List<string> RemoteBundles { get { return remoteBundles; } }

	/// <summary>
	/// Creates the config object when the caller passes null, then writes the current values into
	/// it; the lists are assigned by reference, not copied.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new ContentDownloaderConfig();

		var config = o as ContentDownloaderConfig;
		config.remoteBundles = remoteBundles;
		config.webglRemoteBundles = webglRemoteBundles;
		config.version = version;
        config.expirationDelay = expirationDelay;
    }
	
	/// <summary>
	/// Only the first call has any effect; the lists are taken over by reference, so later edits to
	/// the config's lists show up here too.
	/// </summary>
	public void LoadConfig(object o)
	{
		if (patched)
			return;
		patched = true;

		var config = o as ContentDownloaderConfig;
		remoteBundles = config.remoteBundles;
		webglRemoteBundles = config.webglRemoteBundles;
		version = config.version;
        expirationDelay = config.expirationDelay;
    }
	
	public string Id { get { return (configId == null ? null : configId.Value); } }
	public void ResetId() { configId = new ConfigId(); configId.ResetValue(); }
	
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, which gives it a new
	/// id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

	/// <summary>
	/// Patches are applied before Caching.expirationDelay is set so that the patched delay is the
	/// one Unity uses.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		ApplyConfigPatches();

        Downloading = false;
        Initialised = false;

        Caching.expirationDelay = expirationDelay;

        // The flag is written by CleanCache's Yes button; the flag is then put back to 0 whether
        // or not ClearCache reported success, so a clear is attempted once per request.
        if (PlayerPrefs.GetInt("clean_cache", 0) == 1)
        {
            bool ok = Caching.ClearCache();
            Debug.Log("Cleaning cache result: " + ok);

        }
        PlayerPrefs.SetInt("clean_cache", 0);
 
    }

	/// <summary>
	/// Does nothing when no ConfigPatchManager exists; called from both Awake and Initialise, and
	/// LoadConfig ignores every load after the first.
	/// </summary>
	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ContentDownloaderConfig>(this, true);
	}

	/// <summary>
	/// Case-insensitive linear search over the keys, so 'Levels' matches a key 'levels'. Returns 0
	/// both before the table is loaded and when the bundle isn't listed, which a caller can't tell
	/// apart from a real size of 0.
	/// </summary>
	public long GetBundleSize(string bundle)
	{
        if (bundleSizes == null)
        {
            Debug.LogWarning("Trying to get the size of a bundle but sizes haven't been initialised");
            return 0;
        }
        foreach (var key in bundleSizes.Keys)
        {
            if (key.ToLower() == bundle.ToLower())
            {
                return bundleSizes[key];
            }
        }
        Debug.LogWarning("Could not find size info for bundle " + bundle);
		return 0;
	}

	/// <summary>
	/// Only the argument is lower-cased, so an entry stored as 'Levels' would never match.
	/// </summary>
	public bool IsRemoteBundle(string bundle)
	{
		return RemoteBundles.Contains(bundle.ToLower());
	}

	/// <summary>
	/// The source directory and remote URL are set first because the size request builds its URL
	/// through AssetBundleManager.GetBundleUrl.
	/// </summary>
	public IEnumerator Initialise(Session.ServerType server_type)
	{
		ApplyConfigPatches();

		AssetBundleManager.SetSourceAssetBundleDirectory(string.Format("/{0}/{1}/", "AssetBundles", AssetBundles.Utility.GetPlatformName()));
		SetRemoteUri (server_type);

        // The size table is fetched once per instance; on a failed request NetworkFailure is sent
        // and bundleSizes stays null.
        if (bundleSizes == null)
        {
            HTTPRequest request = new HTTPRequest(new Uri(AssetBundleManager.GetBundleUrl("bundle_sizes.json")), HTTPMethods.Get, (req, response) =>
            {
                if (response != null && response.IsSuccess)
                {
                    bundleSizes = JsonConvert.DeserializeObject<Dictionary<string, long>>(response.DataAsText);
                } else { Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure"); }
            });
            request.UseAlternateSSL = true;
            request.Send();
        }

        // Polls once per frame until the response callback has stored the size table.
        while (bundleSizes == null)
            yield return new WaitForEndOfFrame();

        // A null operation counts as success without loading a manifest; otherwise the manifest
        // load is awaited and AssetBundleManager.Initialised chooses between Success and
        // NetworkFailure.
        AssetBundleLoadManifestOperation init_request = AssetBundleManager.Initialize();
        
        if (init_request != null)
        {
            yield return StartCoroutine(init_request);

            if (AssetBundleManager.Initialised)
            {
                Initialised = true;
                Debug.Log("AssetBundle Manager initialised");
                Session.Instance.GetComponent<StateMachine>().SendEvent("Success");
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
            }
        }
        else
        {
            Initialised = true;
            Session.Instance.GetComponent<StateMachine>().SendEvent("Success");
        }

        // Localisation starts after the state machine has been told the result, on every path.
        yield return StartCoroutine(LocalisationManager.Instance.Initialise());
	}

	/// <summary>
	/// Local uses the session's LocalServerIP on port 7888 and gets no version folder; the other
	/// listed types append their folder and then the content version, e.g. Staging with version
	/// '1.2' ends in 'staging/1.2/'. An unlisted type gets no server folder but still the version.
	/// </summary>
	private void SetRemoteUri(Session.ServerType server_type)
	{
        string uri = "https://media.content.example/assetbundles/";
        if (server_type == Session.ServerType.Local)
        {
            uri = "http://" + Session.Instance.LocalServerIP + ":7888/";
        }
        else if (server_type == Session.ServerType.Staging)
        {
            uri += "staging/";
        }
        else if (server_type == Session.ServerType.Release)
        {
            uri += "release/";
        }
        else if (server_type == Session.ServerType.Production)
        {
            uri += "production/";
        }
        else if (server_type == Session.ServerType.Submission)
        {
            uri += "submission/";
        }

        if (server_type != Session.ServerType.Local)
            uri += version;

        // Ensures the base URL ends in a slash when version does not, so bundle names can be
        // appended directly.
        if (!uri.EndsWith("/"))
            uri += "/";

		AssetBundleManager.SetSourceAssetBundleURL(uri);
	}

	/// <summary>
	/// Only records the request: Yes sets and saves the clean_cache flag, and the cache is actually
	/// cleared in Awake the next time it runs.
	/// </summary>
	public void CleanCache()
	{
        MessageBoxManager.Instance.Enqueue(
            "SETTINGS_CLEAR_CACHE_DESC".Localise(), false, new List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonDataAction(
                    "FE_YES".Localise(), (MessageBox.ButtonData o) =>
                    {
                        PlayerPrefs.SetInt("clean_cache", 1);
                        PlayerPrefs.Save();
                    },
                    MessageBox.ButtonData.ButtonType.Generic
                ),
                new MessageBox.ButtonDataAction(
                    "FE_NO".Localise(), (MessageBox.ButtonData o) =>
                    {
                    },
                    MessageBox.ButtonData.ButtonType.Cancel
                )
            }
        );
    }

    /// <summary>
    /// Asks for confirmation first; Yes starts DoDownloadAll on this component, No does nothing.
    /// </summary>
    public void DownloadAll()
	{
        MessageBoxManager.Instance.Enqueue(
            "SETTINGS_DOWNLOAD_ALL_DESC".Localise(), false, new List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonDataAction(
                    "FE_YES".Localise(), (MessageBox.ButtonData o) =>
                    {
                        StartCoroutine(DoDownloadAll());
                    },
                    MessageBox.ButtonData.ButtonType.Generic
                ),
                new MessageBox.ButtonDataAction(
                    "FE_NO".Localise(), (MessageBox.ButtonData o) =>
                    {
                    },
                    MessageBox.ButtonData.ButtonType.Cancel
                )
            }
        );
    }

    /// <summary>
    /// True when AssetBundleManager.IsDownload is false for every remote bundle; an empty list also
    /// gives true.
    /// </summary>
    public bool AllDownloaded
    {
        get
        {
            foreach (string bundle in this.RemoteBundles)
                if (AssetBundleManager.IsDownload(bundle))
                    return false;

            return true;
        }
    }

    /// <summary>
    /// Sums the sizes of the bundles still to fetch so AssetBundleManager can show progress against
    /// a fixed total in manual size mode, e.g. sizes 3000 and 2000 give TotalDownloadSize 5000; a
    /// bundle missing from the size table adds 0.
    /// </summary>
    private IEnumerator DoDownloadAll()
    {
        var downloads = new List<string>();
        long total_size = 0;
        foreach (string bundle in this.RemoteBundles)
        {
            if (AssetBundleManager.IsDownload(bundle))
            {
                downloads.Add(bundle);
                total_size += GetBundleSize(bundle);
            }
        }

        // Nothing to fetch, so it returns before touching manual size mode or the connecting UI.
        if (downloads.Count == 0)
        {
            yield break;
        }

        AssetBundleManager.ManualDownloadSizeMode = true;
        AssetBundleManager.TotalDownloadSize = total_size;

        // This Push is matched by a Pop on both the failure exit and the success exit, and manual
        // size mode is switched off on both.
        ConnectingUI.Instance.Push();
        foreach (string bundle in downloads)
        {
            AssetBundleLoadOperation operation = AssetBundleManager.DownloadAsync(bundle);
            while (!operation.IsDone())
                yield return new WaitForEndOfFrame();

            // A successful bundle is unloaded straight away; the first failure shows an error,
            // restores the UI and size mode, and stops without trying the remaining bundles.
            if (operation.CompletedSuccessfully())
            {
                AssetBundleManager.UnloadAssetBundle(bundle, true);
            }
            else
            {
                MessageBoxManager.Instance.Enqueue(LocalisationManager.Instance.GetLocalisedText("SESSION_DOWNLOAD_FAILED"), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
                ConnectingUI.Instance.Pop();
                AssetBundleManager.ManualDownloadSizeMode = false;
                yield break;
            }
        }

        ConnectingUI.Instance.Pop();

        AssetBundleManager.ManualDownloadSizeMode = false;

        // Hides the parent object of the Settings download-all button once every collected bundle
        // has downloaded.
        Settings.Instance.downloadAllButton.transform.parent.gameObject.gameObject.SetActive(false);
    }

    private partial class ContentDownloaderConfig : ConfigBase
    {
        /// <summary>
        /// These fields match the outer class's config fields and are copied one to one by
        /// GetConfig and LoadConfig.
        /// </summary>
        public List<string> remoteBundles;
        public List<string> webglRemoteBundles;
        public string version;
        public int expirationDelay;
    }
}

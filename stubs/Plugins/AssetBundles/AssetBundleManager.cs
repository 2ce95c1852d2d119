// Stand-in for the AssetBundle Manager sample (customised by the game). There is no Unity bundle
// format here, so the form is the plainest that works:
// - the source is a base URL (SetSourceAssetBundleURL; http(s) or file), and a bundle named N is the
//   file at `source + N`, fetched once into the cache folder `persistentDataPath/AssetBundles/`;
// - the manifest is JSON at `source + Utility.GetPlatformName()`, e.g. http://host:port/Linux,
//   listing the bundles: {"bundles": ["a", "b"]}; once it is loaded, a bundle it does not list fails;
// - a loaded bundle's assets are blank placeholders of the asked type named after the asset, but a
//   prefab the host registered (RegisterPrefab) is built by the host, and a level in a bundle is the
//   scene of that name that the host registered with SceneManager.
// Loads are counted per bundle: each DownloadAsync / LoadAssetAsync / LoadLevelAsync takes one
// reference and each UnloadAssetBundle gives one back. The manager is a hidden DontDestroyOnLoad
// object whose Update advances downloads and operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace AssetBundles
{
    /// <summary>A bundle that is in the cache and loaded; its placeholder assets are made once each.</summary>
    public class LoadedAssetBundle
    {
        internal readonly string path;
        internal int referencedCount = 1;
        readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();

        internal LoadedAssetBundle(string path)
        {
            this.path = path;
        }

        internal UnityEngine.Object LoadAsset(string assetName, Type type)
        {
            string key = type.FullName + "/" + assetName;
            if (assets.TryGetValue(key, out UnityEngine.Object found) && found != null)
            {
                return found;
            }
            UnityEngine.Object asset;
            if (type == typeof(GameObject) && AssetBundleManager.prefabs.TryGetValue(assetName, out Func<GameObject> build))
            {
                asset = build();
            }
            else if (type == typeof(GameObject))
            {
                GameObject go = new GameObject(assetName);
                UnityEngine.Object.DontDestroyOnLoad(go);
                asset = go;
            }
            else if (typeof(UnityEngine.Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
            {
                asset = (UnityEngine.Object)Activator.CreateInstance(type, true);
                asset.name = assetName;
            }
            else
            {
                return null;
            }
            assets[key] = asset;
            return asset;
        }

        internal void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (UnityEngine.Object asset in assets.Values)
                {
                    if (asset != null)
                    {
                        UnityEngine.Object.Destroy(asset);
                    }
                }
            }
            assets.Clear();
        }
    }

    public class AssetBundleManager : MonoBehaviour
    {
        sealed class Download
        {
            internal Task<byte[]> fetch;
            internal int references;
        }

        static string baseDownloadingURL = "";
        static HashSet<string> manifest;
        static AssetBundleManager driver;
        static readonly Dictionary<string, LoadedAssetBundle> loaded = new Dictionary<string, LoadedAssetBundle>();
        static readonly Dictionary<string, Download> downloads = new Dictionary<string, Download>();
        static readonly Dictionary<string, string> errors = new Dictionary<string, string>();
        static readonly List<AssetBundleLoadOperation> inProgress = new List<AssetBundleLoadOperation>();

        internal static readonly Dictionary<string, Func<GameObject>> prefabs = new Dictionary<string, Func<GameObject>>();

        /// <summary>
        /// The host names a prefab a bundle holds and the method that builds it (an inactive object
        /// kept for Instantiate), as it registers scenes; other GameObject assets are blank.
        /// </summary>
        public static void RegisterPrefab(string assetName, Func<GameObject> build)
        {
            prefabs[assetName] = build;
        }

        /// <summary>True once a manifest has been loaded.</summary>
        public static bool Initialised
        {
            get { return manifest != null; }
        }

        /// <summary>When true the caller keeps TotalDownloadSize; when false it counts the downloads in flight.</summary>
        public static bool ManualDownloadSizeMode { get; set; }

        public static long TotalDownloadSize { get; set; }

        /// <summary>Bundles that came with the player: a folder under StreamingAssets beside the program.</summary>
        public static void SetSourceAssetBundleDirectory(string relativePath)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "StreamingAssets") + relativePath;
            SetSourceAssetBundleURL(new Uri(Path.GetFullPath(folder)).AbsoluteUri);
        }

        public static void SetSourceAssetBundleURL(string absolutePath)
        {
            baseDownloadingURL = absolutePath.EndsWith("/") ? absolutePath : absolutePath + "/";
        }

        public static string GetBundleUrl(string bundleName)
        {
            return baseDownloadingURL + bundleName;
        }

        /// <summary>Starts fetching the manifest for this platform.</summary>
        public static AssetBundleLoadManifestOperation Initialize()
        {
            EnsureDriver();
            AssetBundleLoadManifestOperation op = new AssetBundleLoadManifestOperation(GetBundleUrl(Utility.GetPlatformName()));
            inProgress.Add(op);
            return op;
        }

        /// <summary>True while the bundle is not yet in the local cache.</summary>
        public static bool IsDownload(string assetBundleName)
        {
            return !File.Exists(CachePath(assetBundleName));
        }

        /// <summary>Fetches the bundle into the cache if needed and loads it.</summary>
        public static AssetBundleLoadOperation DownloadAsync(string assetBundleName)
        {
            LoadAssetBundle(assetBundleName);
            return new AssetBundleDownloadOperation(assetBundleName);
        }

        public static AssetBundleLoadAssetOperation LoadAssetAsync(string assetBundleName, string assetName, Type type)
        {
            LoadAssetBundle(assetBundleName);
            return Start(new AssetBundleLoadAssetOperation(assetBundleName, assetName, type));
        }

        public static AssetBundleLoadOperation LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive)
        {
            LoadAssetBundle(assetBundleName);
            return Start(new AssetBundleLoadLevelOperation(assetBundleName, levelName, isAdditive));
        }

        /// <summary>Gives back one reference; at none the bundle is unloaded (and its assets destroyed if asked).</summary>
        public static void UnloadAssetBundle(string assetBundleName, bool unloadAllLoadedObjects)
        {
            if (loaded.TryGetValue(assetBundleName, out LoadedAssetBundle bundle))
            {
                if (--bundle.referencedCount <= 0)
                {
                    bundle.Unload(unloadAllLoadedObjects);
                    loaded.Remove(assetBundleName);
                }
            }
            else if (downloads.TryGetValue(assetBundleName, out Download download))
            {
                download.references--;
            }
        }

        /// <summary>The bundle if it is loaded; null while it is on its way, or with the error if it failed.</summary>
        public static LoadedAssetBundle GetLoadedAssetBundle(string assetBundleName, out string error)
        {
            if (errors.TryGetValue(assetBundleName, out error))
            {
                return null;
            }
            loaded.TryGetValue(assetBundleName, out LoadedAssetBundle bundle);
            return bundle;
        }

        internal static void SetManifest(IEnumerable<string> bundleNames)
        {
            manifest = new HashSet<string>(bundleNames);
        }

        /// <summary>The bytes at a URL (http, https or file); fails on a non-2xx status or after a minute.</summary>
        internal static async Task<byte[]> Fetch(string url)
        {
            Uri uri = new Uri(url);
            if (uri.IsFile)
            {
                return await File.ReadAllBytesAsync(uri.LocalPath).ConfigureAwait(false);
            }
            using (CancellationTokenSource timeout = new CancellationTokenSource(BestHTTP.HTTPManager.RequestTimeout))
            using (HttpResponseMessage answer = await BestHTTP.HTTPManager.Client.GetAsync(uri, timeout.Token).ConfigureAwait(false))
            {
                if (!answer.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("HTTP " + (int)answer.StatusCode + " for " + url);
                }
                return await answer.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            }
        }

        static string CachePath(string assetBundleName)
        {
            return Path.Combine(Application.persistentDataPath, "AssetBundles", assetBundleName);
        }

        static T Start<T>(T op) where T : AssetBundleLoadOperation
        {
            EnsureDriver();
            if (op.Update())
            {
                inProgress.Add(op);
            }
            return op;
        }

        static void LoadAssetBundle(string name)
        {
            EnsureDriver();
            if (loaded.TryGetValue(name, out LoadedAssetBundle bundle))
            {
                bundle.referencedCount++;
                return;
            }
            if (downloads.TryGetValue(name, out Download pending))
            {
                pending.references++;
                return;
            }
            errors.Remove(name);
            if (manifest != null && !manifest.Contains(name))
            {
                errors[name] = "Asset bundle " + name + " is not in the manifest";
                return;
            }
            if (!IsDownload(name))
            {
                loaded[name] = new LoadedAssetBundle(CachePath(name));
                return;
            }
            string url = GetBundleUrl(name);
            string path = CachePath(name);
            Download download = new Download { references = 1 };
            download.fetch = PlayerLoop.Await(Task.Run(async () =>
            {
                byte[] data = await Fetch(url).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string part = path + ".part";
                await File.WriteAllBytesAsync(part, data).ConfigureAwait(false);
                File.Move(part, path, true);
                return data;
            }));
            downloads[name] = download;
            if (!ManualDownloadSizeMode)
            {
                TotalDownloadSize++;
            }
        }

        static void EnsureDriver()
        {
            if (driver == null)
            {
                GameObject go = new GameObject("AssetBundleManager");
                DontDestroyOnLoad(go);
                driver = go.AddComponent<AssetBundleManager>();
            }
        }

        /// <summary>The manager's state lives as long as its driver: a new run of the engine starts without it.</summary>
        void OnDestroy()
        {
            if (driver == this)
            {
                driver = null;
                manifest = null;
                loaded.Clear();
                downloads.Clear();
                errors.Clear();
                inProgress.Clear();
                ManualDownloadSizeMode = false;
                TotalDownloadSize = 0;
            }
        }

        void Update()
        {
            foreach (KeyValuePair<string, Download> entry in downloads.ToArray())
            {
                Download download = entry.Value;
                if (!download.fetch.IsCompleted)
                {
                    continue;
                }
                downloads.Remove(entry.Key);
                if (!ManualDownloadSizeMode && TotalDownloadSize > 0)
                {
                    TotalDownloadSize--;
                }
                if (!download.fetch.IsCompletedSuccessfully)
                {
                    string cause = download.fetch.Exception != null ? download.fetch.Exception.GetBaseException().Message : "timed out";
                    errors[entry.Key] = "Failed downloading bundle " + entry.Key + " from " + GetBundleUrl(entry.Key) + ": " + cause;
                }
                else if (download.references > 0)
                {
                    loaded[entry.Key] = new LoadedAssetBundle(CachePath(entry.Key)) { referencedCount = download.references };
                }
            }
            foreach (AssetBundleLoadOperation op in inProgress.ToArray())
            {
                if (!op.Update())
                {
                    inProgress.Remove(op);
                }
            }
        }
    }
}

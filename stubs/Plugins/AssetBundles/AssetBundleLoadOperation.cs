// Stand-in for the AssetBundle Manager sample's load operations. Each is an IEnumerator that a
// coroutine can `yield return` (it waits while !IsDone()); AssetBundleManager ticks their Update
// from the player loop until it returns false.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AssetBundles
{
    public abstract class AssetBundleLoadOperation : IEnumerator
    {
        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return !IsDone();
        }

        public void Reset()
        {
        }

        /// <summary>Advances the operation; true while it still needs ticking.</summary>
        public abstract bool Update();

        public abstract bool IsDone();

        public abstract bool CompletedSuccessfully();

        /// <summary>How far along it is, 0 to 1.</summary>
        public virtual float Progress
        {
            get { return 0f; }
        }
    }

    /// <summary>Fetches the manifest, `source URL + platform name`: JSON such as {"bundles": ["a", "b"]}.</summary>
    public class AssetBundleLoadManifestOperation : AssetBundleLoadOperation
    {
        readonly string url;
        System.Threading.Tasks.Task<byte[]> fetch;
        bool done;
        bool succeeded;

        internal AssetBundleLoadManifestOperation(string url)
        {
            this.url = url;
            fetch = PlayerLoop.Await(AssetBundleManager.Fetch(url));
        }

        /// <summary>
        /// Where the sample reads an AssetBundleManifest asset out of the platform bundle, this
        /// parses the fetched bytes as JSON and passes the names to SetManifest; a failed fetch or
        /// parse only logs and sets no manifest.
        /// </summary>
        public override bool Update()
        {
            if (done || !fetch.IsCompleted)
            {
                return !done;
            }
            done = true;
            try
            {
                JToken bundles = JObject.Parse(System.Text.Encoding.UTF8.GetString(fetch.Result))["bundles"];
                AssetBundleManager.SetManifest(bundles.ToObject<List<string>>());
                succeeded = true;
            }
            catch (Exception e)
            {
                Exception cause = e is AggregateException a ? a.GetBaseException() : e;
                Debug.LogError("Failed to load the asset bundle manifest " + url + ": " + cause.Message);
            }
            return false;
        }

        public override bool IsDone()
        {
            return done;
        }

        public override bool CompletedSuccessfully()
        {
            return done && succeeded;
        }

        public override float Progress
        {
            get { return done ? 1f : 0f; }
        }
    }

    /// <summary>Waits for a bundle, then takes one asset of the asked type out of it.</summary>
    public class AssetBundleLoadAssetOperation : AssetBundleLoadOperation
    {
        readonly string bundleName;
        readonly string assetName;
        readonly Type type;
        string error;
        UnityEngine.Object asset;
        bool done;

        internal AssetBundleLoadAssetOperation(string bundleName, string assetName, Type type)
        {
            this.bundleName = bundleName;
            this.assetName = assetName;
            this.type = type;
        }

        public T GetAsset<T>() where T : UnityEngine.Object
        {
            return asset as T;
        }

        /// <summary>
        /// Unlike the sample's asset operation, which starts an asynchronous load request and then
        /// waits on it, this makes the asset on the first tick that finds the bundle loaded, so it
        /// is done within that tick.
        /// </summary>
        public override bool Update()
        {
            if (done)
            {
                return false;
            }
            LoadedAssetBundle bundle = AssetBundleManager.GetLoadedAssetBundle(bundleName, out error);
            if (error != null)
            {
                done = true;
                Debug.LogError(error);
            }
            else if (bundle != null)
            {
                asset = bundle.LoadAsset(assetName, type);
                done = true;
            }
            return !done;
        }

        public override bool IsDone()
        {
            return done;
        }

        public override bool CompletedSuccessfully()
        {
            return done && asset != null;
        }

        public override float Progress
        {
            get { return done ? 1f : 0f; }
        }
    }

    /// <summary>Waits for a bundle, then loads the scene of that name that the host registered.</summary>
    public class AssetBundleLoadLevelOperation : AssetBundleLoadOperation
    {
        readonly string bundleName;
        readonly string levelName;
        readonly bool isAdditive;
        AsyncOperation sceneLoad;
        string error;
        bool done;

        internal AssetBundleLoadLevelOperation(string bundleName, string levelName, bool isAdditive)
        {
            this.bundleName = bundleName;
            this.levelName = levelName;
            this.isAdditive = isAdditive;
        }

        public override bool Update()
        {
            if (done)
            {
                return false;
            }
            if (sceneLoad == null)
            {
                LoadedAssetBundle bundle = AssetBundleManager.GetLoadedAssetBundle(bundleName, out error);
                if (error == null && bundle != null)
                {
                    sceneLoad = SceneManager.LoadSceneAsync(levelName, isAdditive ? LoadSceneMode.Additive : LoadSceneMode.Single);
                    if (sceneLoad == null)
                    {
                        error = "There is no scene " + levelName + " in bundle " + bundleName;
                    }
                }
                if (error != null)
                {
                    Debug.LogError(error);
                    done = true;
                }
                return !done;
            }
            done = sceneLoad.isDone;
            return !done;
        }

        public override bool IsDone()
        {
            return done;
        }

        public override bool CompletedSuccessfully()
        {
            return done && error == null;
        }

        public override float Progress
        {
            get { return done ? 1f : sceneLoad != null ? sceneLoad.progress : 0f; }
        }
    }
}

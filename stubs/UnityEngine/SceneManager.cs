// Stand-in for the Unity engine: SceneManager. There are no scene files: the host registers, under
// each scene's name, a method that builds the scene's objects. Loading a scene (single mode) destroys
// what is not DontDestroyOnLoad and builds the new one; Awake and OnEnable run once it is built.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal const string DontDestroyOnLoadScene = "DontDestroyOnLoad";

        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string building;
        static string activeScene = "";

        /// <summary>The host names a scene and the method that builds its objects.</summary>
        public static void RegisterScene(string sceneName, Action build)
        {
            builders[sceneName] = build;
        }

        internal static string SceneBeingBuilt
        {
            get { return building ?? activeScene; }
        }

        public static void LoadScene(string sceneName)
        {
            Load(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            PlayerLoop.RunOnMainThread(() =>
            {
                Load(sceneName, mode);
                op.Complete();
            });
            return op;
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (!builders.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.All.ToArray())
                {
                    if (!go.destroyed && go.transform.parent == null && go.scene != DontDestroyOnLoadScene)
                    {
                        go.DestroyNow();
                    }
                }
                activeScene = sceneName;
                Time.LevelLoaded();
            }
            string previous = building;
            building = sceneName;
            Lifecycle.BeginDefer();
            try
            {
                build();
            }
            finally
            {
                building = previous;
                Lifecycle.EndDefer();
            }
        }

        internal static void ResetScenes()
        {
            activeScene = "";
            building = null;
        }
    }
}

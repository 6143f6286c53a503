// Stand-in for the Unity engine (UnityEngine.SceneManagement): one scene in the build; loading it again destroys every object not kept by DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handleValue;

        internal Scene(int handle)
        {
            handleValue = handle;
        }

        public int handle => handleValue;

        public string name => handleValue == SceneManager.DontDestroyHandle ? "DontDestroyOnLoad" : handleValue != 0 ? SceneManager.MainSceneName : null;

        public string path => handleValue == SceneManager.DontDestroyHandle || handleValue == 0 ? "" : "Assets/Scenes/" + SceneManager.MainSceneName + ".unity";

        public int buildIndex => handleValue == SceneManager.DontDestroyHandle || handleValue == 0 ? -1 : 0;

        public bool isLoaded => handleValue != 0;

        public bool IsValid() => handleValue != 0;

        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (var go in ObjectRegistry.GameObjects())
            {
                if ((object)go.transform.parent == null && go.scene.handleValue == handleValue)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }

        public bool Equals(Scene other) => handleValue == other.handleValue;

        public override bool Equals(object other) => other is Scene scene && Equals(scene);

        public override int GetHashCode() => handleValue;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handleValue == rhs.handleValue;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handleValue != rhs.handleValue;
    }

    public static class SceneManager
    {
        internal const string MainSceneName = "Main";
        internal const int DontDestroyHandle = -1;
        private static int activeHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;

        public static int sceneCountInBuildSettings => 1;

        public static Scene GetActiveScene() => new Scene(activeHandle);

        public static Scene GetSceneAt(int index)
        {
            if (index != 0)
            {
                throw new ArgumentException("Index " + index + " is out of range: there is one scene loaded.");
            }
            return GetActiveScene();
        }

        internal static Scene SceneOf(GameObject go) =>
            go.transform.root.gameObject.isAsset ? default :
            new Scene(go.transform.root.gameObject.dontDestroyOnLoad ? DontDestroyHandle : activeHandle);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex != 0)
            {
                Debug.LogError("Cannot load scene: Invalid scene index " + sceneBuildIndex + ".");
                return;
            }
            // The reload is done at once, before LoadScene returns. Unity's LoadScene does not
            // finish until the next frame.
            Reload(mode);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!string.Equals(sceneName, MainSceneName, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Reload(mode);
        }

        /// <summary>Loads the one scene afresh: the old one's objects go (unless kept), then the events are raised.</summary>
        private static void Reload(LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in old.GetRootGameObjects())
                {
                    if (!go.isDestroyed)
                    {
                        go.DestroyNow();
                    }
                }
                sceneUnloaded?.Invoke(old);
            }
            // Additive also makes the new handle active, and SceneOf then reports old objects as
            // in the new scene. In Unity an additive load keeps both scenes and leaves the active
            // scene as it was, while sceneCount here stays 1.
            activeHandle++;
            var loaded = GetActiveScene();
            activeSceneChanged?.Invoke(old, loaded);
            sceneLoaded?.Invoke(loaded, mode);
        }

        internal static void ResetScenes() => activeHandle = 1;
    }
}

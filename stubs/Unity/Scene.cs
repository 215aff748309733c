// Stand-in for UnityEngine.SceneManagement: Scene, SceneManager (immediate loads that destroy what is not DontDestroyOnLoad).
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle;
        readonly string _name;
        internal Scene(int handle, string name, int buildIndex) { this.handle = handle; _name = name; this.buildIndex = buildIndex; }
        public string name => _name;
        public int buildIndex { get; }
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle != 0;
        public string path => _name == null ? "" : "Assets/Scenes/" + _name + ".unity";
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { var s = this; return GameObject.all.Where(g => !g.destroyed && g.transform.parent == null && g.scene_ == s).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 2;
        internal static Scene active = new(1, "", 0), ddol = new(-1, "DontDestroyOnLoad", -1);
        public static Action<string> HostSceneBuilder;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 0;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => active;
        public static bool SetActiveScene(Scene scene) { if (!scene.IsValid()) return false; var old = active; active = scene; activeSceneChanged?.Invoke(old, scene); return true; }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex.ToString(), LoadSceneMode.Single, sceneBuildIndex);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, mode, -1);
        static void LoadScene(string sceneName, LoadSceneMode mode, int index)
        {
            var old = active;
            var scene = new Scene(nextHandle++, sceneName, index);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in old.GetRootGameObjects()) Object.DestroyNow(g);
                sceneUnloaded?.Invoke(old);
                active = scene;
                activeSceneChanged?.Invoke(old, scene);
            }
            Time.levelLoadTime = Time.time;
            var prev = active; active = scene;
            HostSceneBuilder?.Invoke(sceneName);
            if (mode == LoadSceneMode.Additive) active = prev;
            sceneLoaded?.Invoke(scene, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneName, mode);
            var op = new AsyncOperation(); op.Complete(); return op;
        }
        public static Scene GetSceneByName(string name) => active.name == name ? active : default;
    }
}

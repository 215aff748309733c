// Stand-in for UnityEngine.SceneManagement: Scene, SceneManager (immediate loads that destroy what is not DontDestroyOnLoad).
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int handle;
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public string name { get; }
        public bool IsValid() => handle != 0;
        internal GameObject[] GetRootGameObjects() { var s = this; return GameObject.all.Where(g => !g.destroyed && g.transform.parent == null && g.scene_ == s).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 2;
        internal static Scene active = new(1, ""), ddol = new(-1, "DontDestroyOnLoad");
        public static Action<string> HostSceneBuilder;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        // Single mode only: the old scene's objects go at once, then the host builds the new one.
        public static void LoadScene(string sceneName)
        {
            // Unity's LoadScene finishes in a later frame, with sceneLoaded raised after the new
            // objects wake; here all of it, sceneLoaded included, happens before this call
            // returns.
            var scene = new Scene(nextHandle++, sceneName);
            foreach (var g in active.GetRootGameObjects()) Object.DestroyNow(g);
            active = scene;
            HostSceneBuilder?.Invoke(sceneName);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}

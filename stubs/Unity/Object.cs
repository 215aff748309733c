// Stand-in for UnityEngine (object model): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain managed memory. GameObjects and assets are tracked in
    /// static lists, lifecycle messages are looked up and invoked by reflection, and Instantiate
    /// copies component fields by reflection with references remapped to the clones. Several engine
    /// checks are absent.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId;
        internal bool destroyed;
        int id = ++nextId;
        string _name;
        public HideFlags hideFlags;
        // Assets (every Object that is neither GameObject nor Component), for FindObjectsOfTypeAll and Find*ByType.
        static readonly List<WeakReference<Object>> assets = new();
        public Object() { if (this is not GameObject && this is not Component) assets.Add(new(this)); }
        internal static IEnumerable<Object> Assets()
        {
            assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
            foreach (var w in assets.ToArray()) if (w.TryGetTarget(out var o)) yield return o;
        }
        public string name
        {
            get => this is Component c ? c.gameObject?.name : _name ?? "";
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }
        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Destroy takes effect at the end of the frame (after t seconds of game time).
        internal static readonly List<(Object o, float t)> pending = new();
        public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) pending.Add((obj, Time.time + t)); }
        /// <summary>
        /// allowDestroyingAssets is ignored, so an asset is marked destroyed here regardless. Unity
        /// refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => DestroyNow(obj);
        internal static void DestroyNow(Object o)
        {
            if (!Alive(o)) return;
            switch (o)
            {
                case GameObject g: g.DestroyTree(); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
                // There is no check for other components that require this one, so it is removed
                // regardless, where Unity refuses to remove a component another one depends on
                // through RequireComponent.
                case Component c: c.Teardown(); c.go.comps.Remove(c); break;
                default: o.destroyed = true; break;
            }
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            // Any child, or a component on one, moves its whole root into the don't-destroy scene.
            // Unity only accepts root GameObjects, or components on them, and warns otherwise.
            if (g != null) g.transform.root.gameObject.scene_ = SceneManager.ddol;
        }

        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? at)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // The field copy is shallow, so arrays, lists and other reference-type fields stay
                // shared between the asset and its clone. Unity copies an asset's serialized data
                // instead.
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId; copy._name = original.name + "(Clone)";
                assets.Add(new(copy));
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = GameObject.CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            var st = srcGo.transform; var rt = root.transform;
            if (parent != null)
            {
                rt.SetParentRaw(parent);
                if (worldStays && at == null) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else { rt.localPosition = st.position; rt.localRotation = st.rotation; }
            if (at != null) { rt.position = at.Value.p; rt.rotation = at.Value.r; }
            // Every instance field is copied, private and non-serialized ones included, where
            // Unity copies only serialized fields and leaves the rest at their defaults.
            // Collections other than arrays and List<> (dictionaries, for example) end up shared
            // with the original.
            foreach (var pair in map) if (pair.Value is Component c) GameObject.CopyFields(pair.Key, c, map);
            root.Activate();
            return original is GameObject ? root : (Object)map[original];
        }

        static IEnumerable<T> Live<T>(bool inactive) where T : class
        {
            foreach (var g in GameObject.all.ToArray())
                if (!g.destroyed && (inactive || g.activeInHierarchy))
                    foreach (var c in g.comps) if (c is T t) yield return t;
            if (typeof(Object).IsAssignableFrom(typeof(T)) && !typeof(Component).IsAssignableFrom(typeof(T)))
            {
                if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                    foreach (var g in GameObject.all.ToArray()) if (inactive || g.activeInHierarchy) yield return g as T;
                foreach (var o in Assets()) if (o is T t) yield return t;
            }
        }
        internal static T[] FindAll<T>(bool inactive, bool sort) where T : class
        {
            var r = Live<T>(inactive).Distinct().ToArray();
            return sort ? r.OrderBy(o => (o as Object).id).ToArray() : r;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false, sortMode == FindObjectsSortMode.InstanceID);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID);
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive, false);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true, false);
        // There is no Resources folder here: Load finds nothing (Photon's ResourceCache holds the prefabs).
        public static T Load<T>(string path) where T : Object => null;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity, which calls both on
        /// a ScriptableObject when it is created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> comps = new();
        internal bool active = true;
        internal Scene scene_;
        /// <summary>
        /// Any int is accepted here. Unity throws unless the layer is in the range 0 to 31.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag only compares strings. Unity rejects
        /// tags that are not defined in its tag manager.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this(null) { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        GameObject(string name, bool withTransform)
        {
            this.name = name ?? "New Game Object";
            scene_ = SceneManager.active;
            all.Add(this);
            if (withTransform) Attach(new Transform());
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>();
            // Cylinder, Plane and Quad get a BoxCollider here, where Unity gives a Cylinder a
            // CapsuleCollider and a Plane or Quad a MeshCollider. No Mesh is assigned to the
            // MeshFilter.
            g.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : typeof(BoxCollider));
            return g;
        }

        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.scene_;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value) { if (value != active) Change(this, () => active = value); }

        // Runs a change to the hierarchy and sends Awake/OnEnable/OnDisable to the behaviours it (de)activates.
        internal static void Change(GameObject g, Action change)
        {
            var before = g.Tree(true).SelectMany(x => x.comps.OfType<Behaviour>()).Select(b => (b, was: b.LiveNow)).ToList();
            change();
            foreach (var (b, was) in before) b.FlipActive(was);
        }
        internal void Activate() { foreach (var b in Tree(true).SelectMany(x => x.comps.OfType<Behaviour>()).ToList()) b.FlipActive(false); }

        internal IEnumerable<GameObject> Tree(bool inactive)
        {
            if (destroyed || !(inactive || activeInHierarchy)) yield break;
            yield return this;
            foreach (var k in transform.kids.ToArray()) foreach (var x in k.gameObject.Tree(inactive)) yield return x;
        }
        internal void DestroyTree()
        {
            var tree = Tree(true).ToList();
            var bs = tree.SelectMany(x => x.comps.OfType<Behaviour>()).ToList();
            foreach (var b in bs) b.Teardown();
            transform.parent?.kids.Remove(transform);
            foreach (var x in tree) { x.destroyed = true; foreach (var c in x.comps) c.destroyed = true; all.Remove(x); }
        }

        T Attach<T>(T c) where T : Component { c.go = this; comps.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform have) return have;
                var rt = new RectTransform { go = this }; rt.CopyFrom(transform); comps[0] = rt; return rt;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.types) if (GetComponent(t) == null) AddComponent(t);
            var c = Attach((Component)Activator.CreateInstance(componentType, true));
            if (c is Behaviour b) b.FlipActive(false);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(x => x.comps).OfType<T>().ToArray();
        IEnumerable<GameObject> Up(bool inactive) { for (var t = transform; t != null; t = t.parent) if (inactive || t.gameObject.activeInHierarchy) yield return t.gameObject; }
        public T GetComponentInParent<T>(bool includeInactive = false) => Up(includeInactive).SelectMany(x => x.comps).OfType<T>().FirstOrDefault();

        // Instantiate: copies the tree (inactive where the original is), then fields with references remapped.
        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, false) { active = false, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = g;
            foreach (var c in src.comps)
            {
                if (c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g; g.comps.Add(n); map[c] = n;
                if (n is Transform nt) nt.CopyFrom((Transform)c);
                if (n is Behaviour nb) nb.enabledRaw = ((Behaviour)c).enabledRaw;
            }
            foreach (var k in src.transform.kids.ToArray())
                if (!k.destroyed) CloneTree(k.gameObject, map).transform.SetParentRaw(g.transform);
            g.active = src.active;
            return g;
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        internal static void CopyFields(object from, Component to, Dictionary<object, object> map)
        {
            var t = to.GetType();
            if (!fieldCache.TryGetValue(t, out var fs))
            {
                var l = new List<FieldInfo>();
                for (var x = t; x != typeof(Component) && x != typeof(Behaviour) && x != typeof(MonoBehaviour) && x != typeof(Transform) && x != typeof(RectTransform); x = x.BaseType)
                    l.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[t] = fs = l.ToArray();
            }
            foreach (var f in fs) f.SetValue(to, Remap(f.GetValue(from), map));
        }
        static object Remap(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // Every UnityEvent on the clone starts empty, so listeners set up on the original,
                // persistent ones included, are lost. Unity keeps persistent listeners when it
                // instantiates.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a when !a.GetType().GetElementType().IsPrimitive:
                    { var n = (Array)a.Clone(); for (int i = 0; i < n.Length; i++) n.SetValue(Remap(n.GetValue(i), map), i); return n; }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    { var n = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) n.Add(Remap(x, map)); return n; }
                default: return v;
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        internal virtual void Teardown() => destroyed = true;
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true, awoken;
        public bool enabled { get => enabledRaw; set { if (value == enabledRaw) return; bool was = LiveNow; enabledRaw = value; FlipActive(was); } }
        public bool isActiveAndEnabled => LiveNow;
        internal bool LiveNow => enabledRaw && !destroyed && go != null && go.activeInHierarchy;
        internal virtual void FlipActive(bool was)
        {
            if (destroyed || go == null) return;
            bool goActive = go.activeInHierarchy;
            if (goActive && !awoken) { awoken = true; Msg("Awake"); if (destroyed) return; }
            bool now = LiveNow;
            if (now && !was) Msg("OnEnable");
            else if (was && !now) Msg("OnDisable");
            if (!goActive && this is MonoBehaviour m) m.StopAllCoroutines();
        }
        internal override void Teardown()
        {
            if (LiveNow) Msg("OnDisable");
            if (this is MonoBehaviour m) m.StopAllCoroutines();
            if (awoken) Msg("OnDestroy");
            destroyed = true;
            MonoBehaviour.all.Remove(this as MonoBehaviour);
        }
        static readonly Dictionary<(Type, string), MethodInfo> msgs = new();
        internal object Msg(string message)
        {
            if (this is not MonoBehaviour) return null;
            var key = (GetType(), message);
            if (!msgs.TryGetValue(key, out var mi))
            {
                for (var x = GetType(); x != null && x != typeof(MonoBehaviour) && mi == null; x = x.BaseType)
                    mi = x.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                msgs[key] = mi;
            }
            if (mi == null) return null;
            try { return mi.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new();
        internal bool started;
        internal readonly List<Coroutine> routines = new();
        public MonoBehaviour() { all.Add(this); }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            if (!c.Step()) routines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in routines.Where(c => c.root == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
    }
}

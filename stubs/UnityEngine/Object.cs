// Stand-in for Unity's engine (UnityEngine): plain object tree, no renderer/physics/sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        [SerializeField] string _name = "";
        public HideFlags hideFlags;

        public Object() { All.Add(this); }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            // A zero delay destroys the object at once here, running OnDisable and OnDestroy
            // inside the call, whereas Unity defers destruction until after the current Update
            // loop.
            if (t > 0f) EngineHost.delayed.Add((Time.time + t, obj)); else Kill(obj);
        }
        public static void DestroyImmediate(Object obj) => Kill(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, and objects marked as prefab assets are destroyed too,
        /// whereas Unity refuses to destroy assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Kill(obj);
        public static void DontDestroyOnLoad(Object target) { var g = target as GameObject ?? (target as Component)?.gameObject; if (g != null) g.transform.root.gameObject.keep = true; }

        internal static void Kill(Object obj)
        {
            if (Dead(obj)) return;
            // Destroying a Transform destroys its whole GameObject here, while Unity refuses and
            // logs an error asking for the GameObject to be destroyed instead.
            if (obj is Transform tr) obj = tr.gameObject;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) { go.active = false; go.transform.Walk(t => t.gameObject.Notify(false)); }
                go.transform.Walk(t => { foreach (var c in t.gameObject.comps.ToArray()) { if (c.awoken) EngineHost.Call(c, "OnDestroy"); c.MarkDead(); } t.gameObject.MarkDead(); });
                go.transform.Detach();
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.isActiveAndEnabled) EngineHost.Call(c, "OnDisable");
                if (c.awoken) EngineHost.Call(c, "OnDestroy");
                c.gameObject.comps.Remove(c);
                c.MarkDead();
            }
            else obj.MarkDead();
        }
        internal void MarkDead() { destroyed = true; All.Remove(this); }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Place(Instantiate(original), position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Place(Instantiate(original, parent), position, rotation);

        static T Place<T>(T o, Vector3 p, Quaternion r) where T : Object
        {
            var t = o is GameObject g ? g.transform : (o as Component)?.transform;
            if (t != null) { t.position = p; t.rotation = r; }
            return o;
        }

        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            foreach (var kv in map) if (!(kv.Key is GameObject)) CopyFields(kv.Key, kv.Value, map);
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform;
            Vector3 p = srcGo.transform.position; Quaternion r = srcGo.transform.rotation;
            if (parent != null) { rt.SetParentRaw(parent); if (worldStays) { rt.position = p; rt.rotation = r; } }
            if (root.activeInHierarchy) rt.Walk(t => t.gameObject.Notify(true));
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.GetType()) { layer = src.layer, tag = src.tag };
            go.active = src.active; go.hideFlags = src.hideFlags;
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.comps)
                if (!(c is Transform)) { var n = (Component)Activator.CreateInstance(c.GetType(), true); n.gameObject = go; go.comps.Add(n); map[c] = n; }
            foreach (Transform ch in src.transform) CloneTree(ch.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>();
            // UnityEvent fields are never copied to a clone here, while Unity copies their
            // serialized persistent listeners; Dictionary fields are copied, which Unity's
            // serializer does not do.
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((fi.IsPublic || fi.IsDefined(typeof(SerializeField), false)) && !fi.IsInitOnly && !fi.IsNotSerialized
                        && !typeof(Delegate).IsAssignableFrom(fi.FieldType) && !typeof(Events.UnityEventBase).IsAssignableFrom(fi.FieldType)) l.Add(fi);
            return fieldCache[t] = l.ToArray();
        }

        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array a) { var b = (Array)a.Clone(); for (int i = 0; i < b.Length; i++) b.SetValue(Remap(a.GetValue(i), map), i); return b; }
            // Any other reference value, such as an instance of a plain [Serializable] class, is
            // shared by original and clone here, while Unity gives the clone its own serialized
            // copy.
            var gt = v?.GetType();
            if (gt == null || !gt.IsGenericType) return v;
            if (gt.GetGenericTypeDefinition() == typeof(List<>)) { var n2 = (IList)Activator.CreateInstance(gt); foreach (var e in (IList)v) n2.Add(Remap(e, map)); return n2; }
            if (gt.GetGenericTypeDefinition() == typeof(Dictionary<,>)) { var n3 = (IDictionary)Activator.CreateInstance(gt); foreach (DictionaryEntry e in (IDictionary)v) n3[Remap(e.Key, map)] = Remap(e.Value, map); return n3; }
            return v;
        }

        // ---- finding ----
        static IEnumerable<T> Live<T>(bool inactive) where T : Object =>
            All.OfType<T>().Where(o => { var g = o as GameObject ?? (o as Component)?.gameObject; return g == null ? !(o is Component) : !g.IsAsset && (inactive || g.activeInHierarchy); }).ToList();
        /// <summary>
        /// sortMode is ignored and results come in creation order, whereas Unity sorts by instance
        /// ID when InstanceID is requested.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool active = true, asset, keep;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(tt, true);
            transform.gameObject = this; comps.Add(transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal bool IsAsset => transform.root.gameObject.asset;
        public bool activeSelf => active;
        // prefab assets are never "in the hierarchy", but GetComponent*InChildren/InParent still see their active parts
        internal bool Chain => active && (transform.parent == null || transform.parent.gameObject.Chain);
        public bool activeInHierarchy => Chain && !IsAsset;
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy; active = value;
            if (was != activeInHierarchy) transform.Walk(t => t.gameObject.Notify(!was));
        }

        // called for every object of a subtree whose activeInHierarchy flipped (only acts on those really affected)
        internal void Notify(bool on)
        {
            if (activeInHierarchy != on) return;
            foreach (var c in comps.ToArray())
            {
                if (on && !c.awoken) { c.awoken = true; EngineHost.Call(c, "Awake"); }
                if (c is Behaviour b && b.enabled && !c.destroyed) EngineHost.Call(c, on ? "OnEnable" : "OnDisable");
                if (!on && c is MonoBehaviour m) m.StopAllCoroutines();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                var old = transform; var n = (Transform)Activator.CreateInstance(componentType, true);
                n.gameObject = this; n.localPosition = old.localPosition; n.localRotation = old.localRotation; n.localScale = old.localScale;
                n.p = old.p; if (n.p != null) n.p.kids[n.p.kids.IndexOf(old)] = n;
                n.kids.AddRange(old.kids); foreach (var k in old.kids) k.p = n;
                comps[0] = transform = n; old.MarkDead();
                return n;
            }
            // As Unity: one Graphic (Image, Text...) a GameObject; adding a second answers null.
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) && comps.Exists(x => x is UI.Graphic)) return null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this; comps.Add(c);
            if (activeInHierarchy)
            {
                c.awoken = true; EngineHost.Call(c, "Awake");
                if (c is Behaviour b && b.enabled && !c.destroyed) EngineHost.Call(c, "OnEnable");
            }
            return c;
        }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.Chain) foreach (var c in t.gameObject.comps.OfType<T>()) return c;
            return default;
        }
        IEnumerable<Component> InChildren(bool inactive)
        {
            var l = new List<Component>();
            transform.Walk(t => { if (inactive || t.gameObject.Chain) l.AddRange(t.gameObject.comps); });
            return l;
        }
        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject Find(string name)
        {
            var p = name.TrimStart('/').Split(new[] { '/' }, 2);
            return All.OfType<GameObject>().Where(g => g.name == p[0] && (name[0] != '/' || g.transform.parent == null))
                .Select(g => p.Length == 1 ? g : g.transform.Find(p[1])?.gameObject).FirstOrDefault(g => g != null && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (gameObject != null && gameObject.activeInHierarchy && awoken) EngineHost.Call(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        /// <summary>
        /// The coroutine starts even when the GameObject is inactive, whereas Unity refuses to
        /// start it and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(this, routine); EngineHost.coroutines.Add(c); c.Step(); return c; }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in EngineHost.coroutines) if (c.owner == this && c.stack.Contains(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineHost.coroutines) if (c.owner == this) c.done = true; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only Awake is called here; Unity also calls OnEnable on a newly created
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { var s = (T)Activator.CreateInstance(typeof(T), true); EngineHost.Call(s, "Awake"); return s; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        static readonly object NextFrame = new object();
        object wait; float until; int frame;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // a coroutine waiting on this one resumes in the same frame
        void Finish() { done = true; foreach (var c in EngineHost.coroutines.ToArray()) if (c.wait == this) c.Step(); }

        bool Waiting()
        {
            switch (wait)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time + 1e-4f < until;
                case Coroutine c: return !c.done;
                // WaitForEndOfFrame falls into this case and resumes in the next frame, whereas
                // Unity resumes it at the end of the same frame.
                default: return Time.frameCount <= frame;
            }
        }

        internal void Step()
        {
            while (!done)
            {
                if (owner == null) { done = true; return; }
                if (Waiting()) return;
                wait = null;
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); } catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); if (stack.Count == 0) Finish(); continue; }
                var y = top.Current;
                if (y is IEnumerator ie) { stack.Push(ie); continue; }
                wait = y ?? NextFrame; frame = Time.frameCount;
                if (y is WaitForSeconds w) until = Time.time + w.seconds;
                if (!(y is Coroutine)) return;
            }
        }
    }

    // Host loop for programs/tests that drive the engine stand-in.
    public static class EngineHost
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(float at, Object obj)> delayed = new List<(float, Object)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // null: headless when the command line has -nographics (SystemInfo.graphicsDeviceType == Null); true/false forces it
        public static bool? Headless;
        // names of the audio clips started by AudioSource.Play/PlayOneShot, in order
        public static readonly List<string> SoundLog = new List<string>();

        public static void Frame(float deltaTime = 0.02f)
        {
            Time.unscaledDeltaTime = deltaTime; Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime; Time.unscaledTime += deltaTime; Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            Input.BeginFrame();
            foreach (var d in delayed.Where(d => d.at <= Time.time).ToList()) { delayed.Remove(d); Object.Kill(d.obj); }
            var live = Object.All.OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToList();
            foreach (var m in live) if (!m.started && m.isActiveAndEnabled) { m.started = true; Call(m, "Start"); }
            foreach (var m in live) if (m.isActiveAndEnabled) Call(m, "Update");
            foreach (var m in live) if (m.isActiveAndEnabled) Call(m, "LateUpdate");
            // Coroutines resume after LateUpdate here; in Unity, yield null and WaitForSeconds
            // resume after Update and before LateUpdate.
            foreach (var c in coroutines.ToList()) c.Step();
            coroutines.RemoveAll(c => c.done);
            Input.EndFrame();
        }

        public static void Frames(int count, float deltaTime = 0.02f) { for (int i = 0; i < count; i++) Frame(deltaTime); }

        // Makes a GameObject behave like a prefab asset: not in the scene, no Update, still usable by Instantiate.
        public static GameObject MarkPrefab(GameObject go) { go.asset = true; return go; }

        // Calls a Unity message (any visibility, walking base classes); exceptions are logged like Unity does.
        internal static void Call(object target, string name)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var mi))
            {
                for (var t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                methods[(type, name)] = mi;
            }
            try { mi?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform p;
        internal readonly List<Transform> kids = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => p; set => SetParent(value); }
        public Transform root => p == null ? this : p.root;
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, sc = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            SetParentRaw(parent);
            if (worldPositionStays) { position = pos; rotation = rot; localScale = p == null ? sc : Div(sc, p.lossyScale); }
            if (was != gameObject.activeInHierarchy) Walk(t => t.gameObject.Notify(!was));
        }
        internal void SetParentRaw(Transform np) { Detach(); p = np; np?.kids.Add(this); }
        internal void Detach() { p?.kids.Remove(this); p = null; }
        internal void Walk(Action<Transform> a) { a(this); foreach (var k in kids.ToArray()) k.Walk(a); }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) if ((t = t.kids.FirstOrDefault(k => k.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.p) if (t == parent) return true; return false; }
        public int GetSiblingIndex() => p == null ? 0 : p.kids.IndexOf(this);
        public void SetSiblingIndex(int index) { if (p == null) return; p.kids.Remove(this); p.kids.Insert(Mathf.Clamp(index, 0, p.kids.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 position { get => p == null ? localPosition : p.TransformPoint(localPosition); set => localPosition = p == null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p == null ? localRotation : p.rotation * localRotation; set => localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
        public Vector3 lossyScale => p == null ? localScale : Vector3.Scale(p.lossyScale, localScale);
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public Vector3 TransformPoint(Vector3 v) => position + rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformPoint(Vector3 v) => Div(Quaternion.Inverse(rotation) * (v - position), lossyScale);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
    }
}

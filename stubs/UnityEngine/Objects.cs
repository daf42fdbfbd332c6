// Stands in for Unity: objects, game objects, components, behaviours and transforms. Not the engine; only what Torlavex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int lastId;
        static readonly Dictionary<int, WeakReference<Object>> registry = new Dictionary<int, WeakReference<Object>>();
        static int purgeAt = 4096;
        int id;
        string objectName = "";
        internal bool destroyed;

        public Object() { Register(); }

        void Register()
        {
            id = Interlocked.Increment(ref lastId);
            lock (registry)
            {
                registry[id] = new WeakReference<Object>(this);
                if (registry.Count < purgeAt) return;
                var dead = new List<int>();
                foreach (var pair in registry) if (!pair.Value.TryGetTarget(out var o) || o.destroyed) dead.Add(pair.Key);
                foreach (var key in dead) registry.Remove(key);
                purgeAt = Math.Max(4096, registry.Count * 2);
            }
        }

        // A copy made by Instantiate shares its original's arrays until this gives it its own.
        internal virtual void Cloned() { }

        internal static List<Object> AllLive()
        {
            var list = new List<Object>();
            lock (registry) foreach (var pair in registry) if (pair.Value.TryGetTarget(out var o) && !o.destroyed) list.Add(o);
            list.Sort((a, b) => a.id.CompareTo(b.id));
            return list;
        }

        internal static void Forget(Object o) { lock (registry) registry.Remove(o.id); }

        public string name
        {
            get => this is Component c && c.go is not null ? c.go.objectName : objectName;
            set { if (this is Component c && c.go is not null) c.go.objectName = value; else objectName = value; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => (other is Object || other is null) && Same(this, other as Object);
        public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        static bool Same(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.destroyed;
            if (an) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => EngineLoop.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => EngineLoop.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, so anything is destroyed at once; Unity refuses to
        /// destroy assets unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.go;
            if (go is null) return;
            // A child, or a component on a child, marks its whole root as kept; Unity accepts only
            // root objects and warns for any other.
            go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.go;
            if (source is null)
            {
                // Copied field by field, non-serialized and private fields included; Unity copies
                // only serialized data into the new instance and leaves the other fields at their
                // initial values.
                var copy = (Object)original.MemberwiseClone();
                copy.destroyed = false;
                copy.Register();
                copy.objectName = original.objectName + "(Clone)";
                copy.Cloned();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.activeFlag = false;
            root.objectName = source.objectName + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component c) { Remap(c, map); c.RemapRefs(map); }
            var t = root.transform;
            if (pose.HasValue) { t.SetParent(parent, false); t.SetPositionAndRotation(pose.Value.p, pose.Value.r); }
            else if (parent is not null && worldStays)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            else t.SetParent(parent, false);
            root.activeFlag = source.activeFlag;
            EngineLoop.RefreshTree(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.objectName, false) { activeFlag = source.activeFlag };
            go.tag = source.tag; go.layer = source.layer; go.hideFlags = source.hideFlags;
            map[source] = go;
            var st = source.transform; var t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[st] = t;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included.
                // Remap then repoints references into the copied tree and gives arrays and List<T>
                // fields their own copies. Other reference fields, such as dictionaries, stay
                // shared with the original. Unity copies only serialized fields and leaves the
                // rest at their initial values.
                var copy = (Component)c.MemberwiseClone();
                copy.destroyed = false;
                copy.Register();
                copy.Unstarted();
                copy.go = go;
                copy.Cloned();
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in st.children)
            {
                var clone = CloneTree(child.go, map);
                clone.transform.parentT = t;
                t.children.Add(clone.transform);
                EngineLoop.Roots.Remove(clone);
            }
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                    var value = f.GetValue(c);
                    if (value is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                    else if (value is Array a && !(a is byte[]))
                    {
                        var copy = (Array)a.Clone();
                        if (typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                            for (var i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                        f.SetValue(c, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                        f.SetValue(c, copy);
                    }
                }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false, sortMode, int.MaxValue).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Find<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode, int.MaxValue).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => First<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => First<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => First<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => First<T>(findObjectsInactive == FindObjectsInactive.Include);

        static T First<T>(bool inactive) where T : Object { var found = Find<T>(inactive, FindObjectsSortMode.None, 1); return found.Count > 0 ? found[0] : null; }

        internal static List<T> Find<T>(bool inactive, FindObjectsSortMode sort, int max) where T : Object
        {
            var result = new List<T>();
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(GameObject).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object))
            {
                foreach (var root in EngineLoop.Roots.ToArray()) Walk(root, inactive, result, max);
                if (typeof(T) == typeof(Object)) foreach (var o in AllLive()) if (!(o is GameObject || o is Component) && result.Count < max) result.Add((T)o);
            }
            else foreach (var o in AllLive()) if (o is T t && result.Count < max) result.Add(t);
            if (sort == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.id.CompareTo(b.id));
            return result;
        }

        static void Walk<T>(GameObject go, bool inactive, List<T> result, int max) where T : Object
        {
            if (result.Count >= max || go.destroyed || (!inactive && !go.activeFlag)) return;
            if (go is T g) result.Add(g);
            foreach (var c in go.components) if (c is T t && result.Count < max) result.Add(t);
            foreach (var child in go.transform.children.ToArray()) Walk(child.go, inactive, result, max);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true, persistent;
        readonly Transform t;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var type in components) AddComponent(type); }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            t = new Transform { go = this };
            components.Add(t);
            EngineLoop.Roots.Add(this);
        }

        public Transform transform => t;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, and CompareTag only compares strings; Unity rejects a tag
        /// that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored; Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool CompareTag(string tag) => this.tag == tag;
        public SceneManagement.Scene scene => destroyed ? default : t.root.go.persistent ? SceneManagement.Scene.DontDestroyOnLoad : SceneManagement.Scene.Loaded;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && !destroyed && (t.parentT is null || t.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed) return;
            activeFlag = value;
            EngineLoop.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException($"AddComponent on the destroyed game object {name}.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent: {componentType} is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform)) return t;
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { need.m_Type0, need.m_Type1, need.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);
            // No DisallowMultipleComponent check is made, so a second copy of such a component is
            // added; Unity refuses the second copy.
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) EngineLoop.Refresh(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T found) return found; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component is not null; }
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in components) if (c is T found) results.Add(found); }
        public Component[] GetComponents(Type type) => components.FindAll(type.IsInstanceOfType).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, 1);
            return list.Count > 0 ? list[0] : default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, includeInactive, list, int.MaxValue);
            return list.Find(type.IsInstanceOfType);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(this, includeInactive, list, int.MaxValue); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(this, includeInactive, result, int.MaxValue); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var go = this; go is not null; go = go.t.parentT?.go)
                if (includeInactive || go.activeInHierarchy) { var c = go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var go = this; go is not null; go = go.t.parentT?.go)
                if (includeInactive || go.activeInHierarchy) foreach (var c in go.components) if (c is T found) list.Add(found);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool inactive, List<T> list, int max)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) { if (list.Count >= max) return; if (c is T found) list.Add(found); }
            foreach (var child in go.t.children) Collect(child.go, inactive, list, max);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in EngineLoop.Roots)
                    if (root.name == parts[0] && root.activeInHierarchy)
                    {
                        var found = parts.Length == 1 ? root.t : root.t.Find(parts[1]);
                        if (found is not null && found.go.activeInHierarchy) return found.go;
                    }
                return null;
            }
            foreach (var go in Find<GameObject>(false, FindObjectsSortMode.None, int.MaxValue)) if (go.name == name) return go;
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) { foreach (var go in Find<GameObject>(false, FindObjectsSortMode.None, int.MaxValue)) if (go.tag == tag) return go; return null; }
        public static GameObject[] FindGameObjectsWithTag(string tag) => Find<GameObject>(false, FindObjectsSortMode.None, int.MaxValue).FindAll(go => go.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Only a mesh filter and a mesh renderer are added, and only if those types exist in
            // this assembly, with no mesh or collider; Unity gives each primitive its mesh and a
            // matching collider.
            foreach (var name in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" })
                if (typeof(GameObject).Assembly.GetType(name) is Type component) go.AddComponent(component);
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, live;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);

        internal virtual void Unstarted() { awoken = false; live = false; }
        // A copy made by Instantiate points its own references to the copied tree (the game's fields are remapped by Clone).
        internal virtual void RemapRefs(Dictionary<Object, Object> map) { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (!destroyed && go is not null) EngineLoop.Refresh(this); }
        }
        public bool isActiveAndEnabled => live && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started, startQueued;
        internal Action update, lateUpdate, fixedUpdate;
        CancellationTokenSource destroyCancellation;

        internal override void Unstarted()
        {
            base.Unstarted();
            started = startQueued = false;
            update = lateUpdate = fixedUpdate = null;
            destroyCancellation = null;
        }

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (destroyCancellation == null) { destroyCancellation = new CancellationTokenSource(); if (destroyed) destroyCancellation.Cancel(); }
                return destroyCancellation.Token;
            }
        }
        internal void CancelDestroyToken() { try { destroyCancellation?.Cancel(); } catch (Exception e) { Debug.LogException(e); } }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine, null);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, null, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);

        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.Send(so, "Awake");
            EngineLoop.Send(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        internal Transform() { }

        /// <summary>
        /// Set only when this transform's own local values change; Unity also sets it on children
        /// when a parent moves.
        /// </summary>
        public bool hasChanged { get; set; } = true;
        public Vector3 localPosition { get => lp; set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get => lr; set { lr = value; hasChanged = true; } }
        public Vector3 localScale { get => ls; set { ls = value; hasChanged = true; } }
        public Vector3 position
        {
            get => parentT is null ? lp : parentT.TransformPoint(lp);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get { var local = Matrix4x4.TRS(lp, lr, ls); return parentT is null ? local : parentT.localToWorldMatrix * local; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        static float Over(float a, float b) => b == 0f ? 0f : a / b;
        static Vector3 Unscale(Vector3 v, Vector3 s) => new Vector3(Over(v.x, s.x), Over(v.y, s.y), Over(v.z, s.z));

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = lp + lr * Vector3.Scale(ls, position);
            return parentT is null ? p : parentT.TransformPoint(p);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = parentT is null ? position : parentT.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 vector)
        {
            var v = lr * Vector3.Scale(ls, vector);
            return parentT is null ? v : parentT.TransformVector(v);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = parentT is null ? vector : parentT.InverseTransformVector(vector);
            return Unscale(Quaternion.Inverse(lr) * v, ls);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var r = this; while (r.parentT is not null) r = r.parentT; return r; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            if (parent is not null && parent.IsChildOf(this)) { Debug.LogError($"Cannot parent {name} under its own child {parent.name}."); return; }
            var wp = position; var wr = rotation; var ws = lossyScale;
            var wasActive = go.activeInHierarchy;
            if (parentT is null) EngineLoop.Roots.Remove(go); else parentT.children.Remove(this);
            parentT = parent;
            if (parent is null) EngineLoop.Roots.Add(go); else parent.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                localScale = parent is null ? ws : Unscale(ws, parent.lossyScale);
            }
            hasChanged = true;
            if (go.activeInHierarchy != wasActive) EngineLoop.RefreshTree(go);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in t.children) if (child.name == part) { next = child; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public void DetachChildren() { foreach (var child in children.ToArray()) child.SetParent(null, true); }
        public int GetSiblingIndex() => parentT is null ? EngineLoop.Roots.IndexOf(go) : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentT is null) Move(EngineLoop.Roots, go, index); else Move(parentT.children, this, index);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        static void Move<T>(List<T> list, T item, int index)
        {
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void Translate(Vector3 translation, Space relativeTo = Space.Self)
            => position = position + (relativeTo == Space.Self ? TransformDirection(translation) : translation);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; hasChanged = true; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) { localPosition = lp; localRotation = lr; }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>What a physics ray met.</summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    /// <summary>
    /// Physics queries. The stand-in has no colliders (the game adds none), so a ray meets nothing.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }
}

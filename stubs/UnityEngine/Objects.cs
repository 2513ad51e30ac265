// Stand-in for part of UnityEngine (Object, GameObject, Component, MonoBehaviour, ScriptableObject, Resources), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        // Every live object, in creation order (the key is the instance id).
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();
        static readonly List<(Object obj, float due)> s_pending = new List<(Object, float)>();
        static int s_nextId;

        int m_id;
        string m_name = "";
        internal bool m_destroyed;
        // Lifecycle state; it lives here so that Instantiate's field copy never touches it.
        internal bool m_awoken, m_started;

        public Object() { Register(); }

        internal void Register()
        {
            if (m_id != 0) return;
            m_id = ++s_nextId;
            s_live[m_id] = this;
        }

        public string name
        {
            get => this is Component c && !(c.m_gameObject is null) ? c.m_gameObject.m_name : m_name;
            set { if (this is Component c && !(c.m_gameObject is null)) c.m_gameObject.m_name = value; else m_name = value; }
        }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y.m_destroyed;
            if (y is null) return x.m_destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_id;

        /// <summary>
        /// This does nothing here, unlike Unity, which keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Destroy happens at the end of the current frame (Engine.Frame), or once the delay has passed.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj) s_pending.Add((obj, Time.time + Math.Max(0f, t)));
        }

        internal static void RunPendingDestroys(float now)
        {
            for (int i = 0; i < s_pending.Count;)
            {
                if (s_pending[i].due > now + 1e-4f) { i++; continue; }
                var o = s_pending[i].obj;
                s_pending.RemoveAt(i);
                DestroyNow(o);
                i = 0;   // OnDestroy may have changed the list
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed) return;
            if (o is GameObject go)
            {
                foreach (var c in go.m_components.ToArray()) if (!(c is Transform)) Lifecycle.Shutdown(c);
                foreach (var child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                var t = go.transform;
                t.m_parent?.m_children.Remove(t);
                t.m_parent = null;
                foreach (var c in go.m_components) c.Kill();
                go.m_components.Clear();
                go.Kill();
            }
            else if (o is Transform) { }   // Unity refuses to destroy a Transform on its own
            else if (o is Component c)
            {
                Lifecycle.Shutdown(c);
                c.m_gameObject?.m_components.Remove(c);
                c.Kill();
            }
            else
            {
                if (o is ScriptableObject) Lifecycle.Shutdown(o);
                o.Kill();
            }
        }

        internal void Kill()
        {
            m_destroyed = true;
            // A MemberwiseClone copy shares the id, so only the registered object is removed.
            if (s_live.TryGetValue(m_id, out var o) && ReferenceEquals(o, this)) s_live.Remove(m_id);
        }

        // ---- Instantiate -------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null);
        /// <summary>
        /// The rotation argument is ignored here and only the position is applied, unlike Unity,
        /// which also gives the copy that rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);

        static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? position) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                // A plain object (ScriptableObject, texture, ...): a copy of what Unity serialises of it.
                var copy = Create(original.GetType());
                CopyFields(original, copy, typeof(Object), null);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                if (copy is ScriptableObject) Lifecycle.Wake(copy);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(srcGo, map);
            foreach (var kv in map)
            {
                if (kv.Key is Transform st) ((Transform)kv.Value).CopyLayout(st);
                else if (kv.Key is Component) CopyFields(kv.Key, kv.Value, typeof(Component), map);
            }
            root.name = srcGo.name + "(Clone)";
            Transform rt = root.transform;
            if (parent) rt.SetParent(parent, false);
            if (position.HasValue) rt.position = position.Value;
            else if (parent is null || worldStays) rt.position = srcGo.transform.position;
            Lifecycle.Refresh(root);
            return (T)map[original];
        }

        // Builds the copy's objects and components (without running any of their messages yet).
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { hideFlags = src.hideFlags };
            go.m_activeSelf = src.m_activeSelf;
            if (src.transform is RectTransform) go.AddComponentRaw(typeof(RectTransform));
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.m_components)
                if (!(c is Transform)) map[c] = go.AddComponentRaw(c.GetType());
            foreach (var child in src.transform.m_children)
            {
                Transform ct = CloneTree(child.gameObject, map).transform;
                ct.m_parent = go.transform;
                go.transform.m_children.Add(ct);
            }
            return go;
        }

        internal static Object Create(Type t)
        {
            Object o;
            try { o = (Object)Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { o = (Object)RuntimeHelpers.GetUninitializedObject(t); }
            o.Register();
            return o;
        }

        // Copies what Unity serialises: the public fields declared below `stop` whose type it can
        // store. References into the copied hierarchy are remapped; arrays, lists and [Serializable] classes are copied,
        // and other fields (dictionaries, delegates, plain classes) keep what the clone's constructor gave them.
        static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
        {
            // Only public fields pass the check below, so private fields are never copied here,
            // unlike Unity, which also copies private fields marked [SerializeField].
            for (Type t = from.GetType(); t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && f.IsPublic && Serialized(f.FieldType))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static bool Serialized(Type t)
        {
            if (t.IsArray) return Serialized(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialized(t.GetGenericArguments()[0]);
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var c) ? c : o;
                case Array a:
                    var na = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(Remap(e, map));
                    return nl;
                case string _: return v;
                default:
                    if (v.GetType().IsValueType) return v;
                    var copy = Activator.CreateInstance(v.GetType(), true);
                    CopyFields(v, copy, typeof(object), map);
                    return copy;
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.Values.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)AddComponentRaw(typeof(Transform));
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.m_Type0) is null) AddComponent(rc.m_Type0);
            var c = AddComponentRaw(componentType);
            Lifecycle.Refresh(this);
            return c;
        }

        // Adds without running Awake; a RectTransform replaces the Transform, keeping its place.
        internal Component AddComponentRaw(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t) && !(m_transform is null))
            {
                if (t.IsInstanceOfType(m_transform)) return m_transform;
                var old = m_transform;
                var nt = (Transform)Create(t);
                nt.m_gameObject = this;
                nt.m_localPosition = old.m_localPosition;
                nt.m_parent = old.m_parent;
                if (!(old.m_parent is null)) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
                foreach (var ch in old.m_children) { ch.m_parent = nt; nt.m_children.Add(ch); }
                m_components[0] = m_transform = nt;
                old.Kill();
                return nt;
            }
            var c = (Component)Create(t);
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(this, includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(this, includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; !(t is null); t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_components) if (c is T found) return found;
            return default;
        }

        // Depth first: this object's components, then each child's subtree; inactive ones are
        // skipped unless asked for.
        static IEnumerable<Component> Tree(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (var c in go.m_components.ToArray()) yield return c;
            foreach (var child in go.m_transform.m_children.ToArray())
                foreach (var c in Tree(child.gameObject, includeInactive)) yield return c;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Create(type);
            // Only Awake runs here, unlike Unity, which also calls OnEnable on a new
            // ScriptableObject.
            Lifecycle.Wake(so);
            return so;
        }
    }

    // Unity's messages (Awake, Start, Update, OnGUI, OnDestroy), found by reflection as Unity does.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }

        internal static bool Has(Object o, string name) => Find(o.GetType(), name) != null;

        // Exceptions are printed and swallowed, as Unity logs them and goes on.
        internal static void Call(Object o, string name)
        {
            if (!(o is MonoBehaviour || o is ScriptableObject)) return;
            var m = Find(o.GetType(), name);
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e)
            {
                System.Console.Error.WriteLine("Exception in " + o.GetType().FullName + "." + name + ": " + e.InnerException);
            }
        }

        internal static void Wake(Object o)
        {
            if (!o.m_awoken) { o.m_awoken = true; Call(o, "Awake"); }
        }

        internal static void Shutdown(Object o)
        {
            if (o.m_awoken) Call(o, "OnDestroy");
        }

        // Brings a component's state in line with its object: Awake the first time it is active
        // in the hierarchy.
        internal static void Refresh(Component c)
        {
            // Only Awake is driven here, so turning an object on or off never calls OnEnable or
            // OnDisable, unlike Unity, which calls them on every change of active state.
            if (c.m_destroyed) return;
            bool active = c.m_gameObject.activeInHierarchy;
            if (active && !c.m_awoken) { c.m_awoken = true; Call(c, "Awake"); }
        }

        internal static void Refresh(GameObject go)
        {
            foreach (var c in go.m_components.ToArray()) Refresh(c);
            foreach (var child in go.transform.m_children.ToArray()) Refresh(child.gameObject);
        }
    }
}

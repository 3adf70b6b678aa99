// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: identity with
// Unity's fake null, names, layers, tags, active state, components found by type, Awake when an object
// is active, Instantiate (a deep clone of the tree; fields copied as Unity serializes them) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_doomed = new List<Object>();
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        [NonSerialized] private int m_id = ++s_nextId;
        [NonSerialized] internal bool m_dead;
        private string m_name = "";

        /// <summary>
        /// The name stays readable after the object is destroyed in this stub. Unity throws a
        /// MissingReferenceException when name is read on a destroyed object.
        /// </summary>
        public virtual string name { get { return m_name; } set { m_name = value; } }

        public int GetInstanceID() { return m_id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && m_dead; }

        public override int GetHashCode() { return m_id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_dead;
            bool bNull = (object)b == null || b.m_dead;
            if ((object)a == null || (object)b == null)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Unity defers Destroy to the end of the frame (Engine.Step); DestroyImmediate acts at once.
        public static void Destroy(Object obj)
        {
            if (obj != null && !s_doomed.Contains(obj))
            {
                s_doomed.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
            {
                obj.Kill();
            }
        }

        internal virtual void Kill() { m_dead = true; }

        // Host side, as Unity's: the object's root outlives Engine.Reset.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? ((Component)target).gameObject;
            Engine.s_kept.Add(go.transform.root.gameObject);
        }

        internal static void FlushDestroys()
        {
            while (s_doomed.Count > 0)
            {
                Object o = s_doomed[0];
                s_doomed.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Clone(original, parent, instantiateInWorldSpace, null, default(Quaternion));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, false, position, rotation);
        }

        private static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot) where T : Object
        {
            GameObject src = original as GameObject ?? (original is Component oc ? oc.gameObject : null);
            if (src == null)
            {
                // An object that belongs to no GameObject is copied with MemberwiseClone and keeps
                // its name unchanged. Unity appends (Clone) to the name of every object it
                // instantiates.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_id = ++s_nextId;
                return (T)copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject go = CopyTree(src, map);
            foreach (KeyValuePair<Object, Object> kv in map)
            {
                if (kv.Key is Component && !(kv.Key is Transform))
                {
                    CopyFields(kv.Key, kv.Value, map);
                }
            }
            go.name = src.name + "(Clone)";
            Transform t = go.transform;
            if (parent == null || worldStays)
            {
                t.SetPositionAndRotation(pos ?? src.transform.position, pos.HasValue ? rot : src.transform.rotation);
            }
            if (parent != null)
            {
                t.SetParent(parent, worldStays);
            }
            GameObject.WakeTree(go);
            return original is GameObject ? (T)(Object)go : (T)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.name, src.transform is RectTransform, src.activeSelf);
            go.layer = src.layer;
            go.m_tag = src.m_tag;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c is Transform st)
                {
                    go.transform.CopyPose(st);
                    map[c] = go.transform;
                    continue;
                }
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
            }
            return go;
        }

        // Unity copies serialized fields: every field of its own components, and the public (not readonly,
        // not [NonSerialized]) fields of scripts; private script fields keep their initial values.
        // References into the cloned tree (also inside arrays and lists) point at the clones.
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            FieldInfo[] fields;
            if (!s_fields.TryGetValue(from.GetType(), out fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    string ns = t.Namespace ?? "";
                    bool builtin = t.Assembly == typeof(Object).Assembly && (ns.StartsWith("UnityEngine") || ns == "TMPro");
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Private fields marked [SerializeField] fail this test, so a script's
                        // clone keeps their initial values. Unity copies those fields as well.
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (builtin || f.IsPublic))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = s_fields[from.GetType()] = list.ToArray();
            }
            foreach (FieldInfo f in fields)
            {
                // A public field of a type Unity cannot serialize, such as a Dictionary or a
                // delegate, passes through Remap unchanged, so the clone shares the original's
                // instance. Unity leaves such a field at the value the clone's own initializer
                // gave it.
                f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            Object o;
            if (v is Object uo)
            {
                return map.TryGetValue(uo, out o) ? o : uo;
            }
            if (v is Array a)
            {
                Array na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++)
                {
                    na.SetValue(Remap(na.GetValue(i), map), i);
                }
                return na;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l)
                {
                    nl.Add(Remap(e, map));
                }
                return nl;
            }
            // A null field of a [Serializable] class type stays null in the clone here. Unity's
            // serializer writes such a field as a new empty instance, so the clone ends up with an
            // object.
            Type vt = v == null ? null : v.GetType();
            if (vt != null && vt.IsClass && vt.Assembly != typeof(object).Assembly && vt.IsDefined(typeof(SerializableAttribute), false))
            {
                // A [Serializable] plain class is a value to Unity: each clone gets its own copy.
                object c = RuntimeHelpers.GetUninitializedObject(vt);
                for (Type t = vt; t != null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        f.SetValue(c, f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute), false) ? Remap(f.GetValue(v), map) : f.GetValue(v));
                    }
                }
                return c;
            }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly HashSet<string> s_tags = new HashSet<string>
        {
            "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController", "snappoint"
        };
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        private bool m_active;
        private int m_layer;
        internal string m_tag = "Untagged";

        public GameObject(string name) : this(name, false, true)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0, true)
        {
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, bool rect, bool active)
        {
            this.name = name;
            m_active = active;
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            Engine.s_objects.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_active; } }

        public bool activeInHierarchy
        {
            get { return m_active && !m_dead && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy); }
        }

        public int layer { get { return m_layer; } set { m_layer = value; } }

        public string tag
        {
            get { return m_tag; }
            set
            {
                if (!s_tags.Contains(value))
                {
                    // This stub throws a plain Exception for an unknown tag. Unity throws a
                    // UnityException with the same message, so code that catches UnityException
                    // behaves differently.
                    throw new Exception("Tag: " + value + " is not defined.");
                }
                m_tag = value;
            }
        }

        public void SetActive(bool value)
        {
            if (m_active != value)
            {
                m_active = value;
                WakeTree(this);
            }
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Register(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // RequireComponent and DisallowMultipleComponent are ignored here. Unity adds any
            // required components first and refuses a second copy of a component marked
            // DisallowMultipleComponent.
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy)
            {
                Wake(c);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                list.AddRange(GetComponents<T>());
            }
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.Collect(list, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default(T);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        // Awake for every not yet awoken script on an object that is active in the hierarchy, parents first.
        internal static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components.ToArray())
            {
                if (go.activeInHierarchy)
                {
                    Wake(c);
                }
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                WakeTree(child.gameObject);
            }
        }

        private static void Wake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_dead)
            {
                mb.m_awoken = true;
                Engine.Send(mb, 0);
            }
        }

        internal override void Kill()
        {
            if (m_dead)
            {
                return;
            }
            KillTree();
            Transform p = m_transform.m_parent;
            if (p != null)
            {
                p.m_children.Remove(m_transform);
                m_transform.m_parent = null;
            }
        }

        private void KillTree()
        {
            foreach (Component c in m_components.ToArray())
            {
                c.Die();
            }
            m_dead = true;
            Engine.s_objects.Remove(this);
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.gameObject.KillTree();
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

        // Destroying a component removes it from its object; a Transform goes only with its object.
        internal override void Kill()
        {
            if (!m_dead && !(this is Transform))
            {
                Die();
                m_gameObject.m_components.Remove(this);
            }
        }

        internal void Die()
        {
            if (this is MonoBehaviour mb && mb.m_awoken)
            {
                Engine.Send(mb, 5);
            }
            m_dead = true;
            Engine.Unregister(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool isActiveAndEnabled { get { return m_enabled && !m_dead && m_gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
    }
}

// Plain stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): not Unity's code. Written from what DragonBorn, the other
// stand-ins and the example call. UnityEngine.StandIn drives the messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_all = new List<Object>();
        private int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";

        public Object() { s_all.Add(this); }

        public virtual string name { get { return m_name; } set { m_name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_id; }

        public override string ToString() { return name; }

        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && m_destroyed); }

        public override int GetHashCode() { return m_id; }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            return an && bn;
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !(o is null) && !o.m_destroyed; }

        // A copy with its own identity; references are fixed up by the caller.
        internal Object CloneRaw()
        {
            Object c = (Object)MemberwiseClone();
            c.m_id = ++s_nextId;
            s_all.Add(c);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Copy(original, null, false);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Copy(original, null, false, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Copy(original, parent, worldPositionStays);
        }

        private static T Copy<T>(T original, Transform parent, bool worldStays, Vector3? pos = null, Quaternion? rot = null) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object plain = original.CloneRaw();
                plain.name = original.name + "(Clone)";
                return (T)plain;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values)
            {
                if (o is Component c) Remap(c, map);
            }
            Transform t = copy.transform;
            if (parent != null)
            {
                Vector3 wp = source.transform.position;
                Quaternion wr = source.transform.rotation;
                t.m_parent = parent;
                parent.m_children.Add(t);
                if (worldStays) { t.position = wp; t.rotation = wr; }
            }
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            copy.WakeTree();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CloneTree(GameObject g, Dictionary<Object, Object> map)
        {
            GameObject c = (GameObject)g.CloneRaw();
            c.m_components = new List<Component>();
            c.m_keep = false;
            map[g] = c;
            foreach (Component comp in g.m_components)
            {
                Component cc = (Component)comp.CloneRaw();
                cc.m_gameObject = c;
                cc.m_awoken = false;
                cc.OnCopied();
                c.m_components.Add(cc);
                map[comp] = cc;
                StandIn.Register(cc);
            }
            Transform ct = (Transform)map[g.transform];
            c.m_transform = ct;
            ct.m_parent = null;
            ct.m_children = new List<Transform>();
            foreach (Transform child in g.transform.m_children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                cg.m_transform.m_parent = ct;
                ct.m_children.Add(cg.m_transform);
            }
            return c;
        }

        // References inside the copied tree point at the copies; collections are copied.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o)
                    {
                        if (map.TryGetValue(o, out Object m)) f.SetValue(c, m);
                    }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        Array na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                        {
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) na.SetValue(m, i);
                        }
                        f.SetValue(c, na);
                    }
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        IList nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                        f.SetValue(c, nl);
                    }
                    else if (v is IDictionary dict && v.GetType().IsGenericType)
                    {
                        IDictionary nd = (IDictionary)Activator.CreateInstance(v.GetType());
                        foreach (DictionaryEntry e in dict) nd[e.Key] = e.Value;
                        f.SetValue(c, nd);
                    }
                }
            }
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            StandIn.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A Component passed here is ignored, unlike Unity, which keeps that component's
            // GameObject and its hierarchy alive.
            if (target is GameObject g) g.m_keep = true;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            // This only constructs the object, while Unity also sends Awake and OnEnable to a
            // newly created ScriptableObject.
            return new T();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        private bool m_active = true;
        internal bool m_keep;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public bool activeSelf { get { return m_active; } }

        public bool activeInHierarchy
        {
            get { return m_active && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Deactivating sends nothing and activating sends only Awake, whereas Unity sends
            // OnDisable and OnEnable to enabled behaviours.
            m_active = value;
            if (value) WakeTree();
        }

        // Awake for every component that has not had it yet, once its object is active.
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
            {
                if (!c.m_awoken && !c.m_destroyed)
                {
                    c.m_awoken = true;
                    StandIn.Send(c, "Awake");
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.WakeTree();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            StandIn.Register(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            // Unity also sends OnEnable right after Awake to an enabled behaviour on an active
            // object, but only Awake is sent here.
            if (activeInHierarchy)
            {
                c.m_awoken = true;
                StandIn.Send(c, "Awake");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && c is T t) return t;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results);
        }

        private void Collect<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && c is T t) results.Add(t);
            }
            foreach (Transform child in m_transform.m_children) child.gameObject.Collect(includeInactive, results);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) c.DestroyNow();
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.m_transform; } }
        public override string name { get { return m_gameObject != null ? m_gameObject.name : base.name; } set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        // A copied component gets its own collections (see Object.Instantiate).
        internal virtual void OnCopied() { }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gameObject.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Unity sends OnDisable before OnDestroy to an active, enabled behaviour. Here only
            // OnDestroy is sent, and only if Awake has already run.
            if (m_awoken) StandIn.Send(this, "OnDestroy");
            m_gameObject?.m_components.Remove(this);
            StandIn.Unregister(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag: changing it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && !m_destroyed && m_gameObject.activeInHierarchy; } }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal IEnumerator m_routine;
        internal double m_resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        internal bool m_started;

        internal override void OnCopied() { m_coroutines = new List<Coroutine>(); m_started = false; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // There is no check that the object is active, whereas Unity refuses to start a
            // coroutine on an inactive GameObject and logs an error.
            var co = new Coroutine { m_routine = routine };
            m_coroutines.Add(co);
            StandIn.Advance(co, this);
            return co;
        }
    }
}

// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour
// and Transform. Only the members Portal Peek and its host call. Objects are destroyed at once
// (Unity waits for the end of the frame); engine messages (Awake, Update, LateUpdate,
// OnDestroy, OnWillRenderObject) are found by name, as Unity does.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();

        private readonly int m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;

        public Object()
        {
            lock (s_live)
            {
                s_live.Add(this);
            }
        }

        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed)
            {
                return;
            }
            obj.OnDestroying();
        }

        public static void DontDestroyOnLoad(Object target) { }

        // Marks this object dead; GameObject and Component first tear down what they hold.
        internal virtual void OnDestroying()
        {
            m_destroyed = true;
            lock (s_live)
            {
                s_live.Remove(this);
            }
        }

        internal static List<T> LiveOfType<T>()
        {
            List<T> found = new List<T>();
            lock (s_live)
            {
                foreach (Object o in s_live)
                {
                    if (o is T t)
                    {
                        found.Add(t);
                    }
                }
            }
            return found;
        }

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive)
            {
                // Two distinct destroyed objects compare equal here, while Unity compares their
                // instance IDs and finds them unequal; a destroyed object still equals null in
                // both.
                return aLive == bLive;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Only reference identity here; Unity's Equals applies the same liveness rule as ==, so a
        /// destroyed object equals null there but not here.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;
        /// <summary>
        /// Unity also appends the type in parentheses; here only the name is returned.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component
        {
            T c = (T)System.Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (activeInHierarchy)
            {
                c.WakeUp();
            }
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.Register(mb);
            }
        }

        // Awake runs on first activation, as when the game instantiates an inactive prefab.
        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            // Only Awake is sent here; Unity also sends OnEnable and, when deactivating,
            // OnDisable.
            m_activeSelf = value;
            if (activeInHierarchy)
            {
                WakeAll();
            }
        }

        private void WakeAll()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!m_destroyed && activeInHierarchy)
                {
                    c.WakeUp();
                }
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                if (child.gameObject.activeInHierarchy)
                {
                    child.gameObject.WakeAll();
                }
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive, false);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    found.Add(t);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Collect(found, includeInactive, firstOnly);
                if (firstOnly && found.Count > 0)
                {
                    return;
                }
            }
        }

        internal override void OnDestroying()
        {
            base.OnDestroying();
            foreach (Transform child in transform.m_children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component c in m_components.ToArray())
            {
                Destroy(c);
            }
            transform.SetParent(null, true);
        }
    }

    public class Component : Object
    {
        private bool m_awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal bool Awoken => m_awake;

        internal void WakeUp()
        {
            if (m_awake || m_destroyed)
            {
                return;
            }
            m_awake = true;
            Engine.Send(this, "Awake");
        }

        internal override void OnDestroying()
        {
            base.OnDestroying();
            if (m_awake)
            {
                Engine.Send(this, "OnDestroy");
            }
            gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal IEnumerator m_routine;
        internal MonoBehaviour m_owner;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the first step now, then one step a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // There is no check that the object is active, while Unity refuses to start a
            // coroutine on an inactive GameObject and logs an error.
            Coroutine c = new Coroutine { m_routine = routine, m_owner = this };
            Engine.Resume(c);
            return c;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent is null ? q : parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((parent is null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.m_children.Remove(this);
            parent = newParent;
            parent?.m_children.Add(this);
            // Only position and rotation are kept here; Unity also adjusts localScale to keep the
            // world scale.
            if (worldPositionStays)
            {
                SetPositionAndRotation(p, r);
            }
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; !(t is null); t = t.parent)
            {
                if (ReferenceEquals(t, other))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

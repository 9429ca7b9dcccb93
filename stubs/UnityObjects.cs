// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour,
// Time, Debug, coroutines, rigidbodies, colliders and raycasts). Unity is not available here: this
// keeps the state the mod sets and reads, and renders or simulates nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        private static int _nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id;
        internal bool destroyed;

        public Object()
        {
            _id = _nextId++;
            Live.Add(this);
        }

        public string name { get; set; }

        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => _id;

        public static void Destroy(Object obj)
        {
            // Destruction happens at once: components and child objects go in the same call, and
            // no OnDestroy message is sent. Unity delays destruction until after the current
            // Update loop and calls OnDestroy on the behaviours.
            if (IsNull(obj)) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live)
                if (o is T t && !(o is Component c && c.gameObject == null)) return t;
            return null;
        }

        public override string ToString() => name ?? GetType().Name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.Live)
                if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public int layer { get; set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The name is copied once here, so renaming the GameObject later leaves the
            // component's name as it was. In Unity, a component's name is always its GameObject's
            // name.
            c.name = name;
            components.Add(c);
            c.OnAdded();
            // Only Awake is sent here. Unity also sends OnEnable right after Awake, and Start
            // before the component's first Update.
            if (c is MonoBehaviour mb) mb.Invoke("Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Component c in components.ToArray()) Destroy(c);
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            if (transform.parent != null) transform.parent.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject != null ? gameObject.transform : null;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual void OnAdded() { }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            if (gameObject != null) gameObject.components.Remove(this);
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in gameObject.components.ToArray())
            {
                // This looks on every component, not only scripts, for a parameterless method of
                // that name. Unity sends the message only to MonoBehaviours.
                MethodInfo m = c.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(c, null);
                received = true;
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && !destroyed && gameObject != null;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal MonoBehaviour owner;
    }

    public sealed class WaitForFixedUpdate { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Running.Add(co);
            Advance(co);
            return co;
        }

        /// <summary>Host side: calls a Unity message (Awake, Start, Update, ...) when the class declares it.</summary>
        public void Invoke(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, null);
                return;
            }
        }

        /// <summary>Host side: resumes the coroutines waiting on a frame (fixedStep false) or a physics step.</summary>
        public static void ResumeCoroutines(bool fixedStep)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.owner.destroyed) { Running.Remove(co); continue; }
                // Any yielded value other than WaitForFixedUpdate, whether null or a timed wait,
                // resumes on the next frame call. Unity holds a WaitForSeconds until its time has
                // passed.
                if ((co.waiting is WaitForFixedUpdate) != fixedStep) continue;
                Advance(co);
            }
        }

        private static void Advance(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                if (!top.MoveNext())
                {
                    co.stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waiting = top.Current;
                return;
            }
            Running.Remove(co);
        }
    }

    public static class Time
    {
        /// <summary>
        /// These change only when the host sets them. In Unity, all of these except fixedDeltaTime
        /// are read-only and advance with the game clock.
        /// </summary>
        public static float deltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[WRN] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[ERR] " + message);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (_parent != null) _parent.children.Remove(this);
            _parent = newParent;
            if (_parent != null) _parent.children.Add(this);
            // Only position and rotation are restored. Unity also adjusts localScale so the world
            // scale stays the same.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = FromTo(up, value) * rotation;
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = FromTo(right, value) * rotation;
        }

        private static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            from = from.normalized;
            to = to.normalized;
            Vector3 axis = Vector3.Cross(from, to);
            float dot = Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (dot > 0f) return Quaternion.identity;
                axis = Vector3.Cross(from, Mathf.Abs(from.x) < 0.9f ? Vector3.right : Vector3.up);
            }
            return Quaternion.AngleAxis(Mathf.Acos(dot) / Mathf.Deg2Rad, axis.normalized);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        public Transform Find(string childName)
        {
            // This matches direct children by exact name only. Unity's Find also accepts a path
            // such as a/b through nested children.
            foreach (Transform c in children)
                if (c.name == childName) return c;
            return null;
        }
    }

    public class Rigidbody : Component
    {
        public readonly List<KeyValuePair<Vector3, ForceMode>> forces = new List<KeyValuePair<Vector3, ForceMode>>();

        public void AddForce(Vector3 force, ForceMode mode) => forces.Add(new KeyValuePair<Vector3, ForceMode>(force, mode));
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>An axis-aligned box in its transform's space; the only collider raycasts hit.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            bool any = false;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                if (!box.enabled || box.gameObject == null || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Transform t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin) - box.center;
                Vector3 d = t.InverseTransformPoint(origin + dir) - box.center - o;
                Vector3 half = box.size * 0.5f;
                float tMin = 0f, tMax = float.MaxValue;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                    float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float ha = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                    if (Mathf.Abs(da) < 1e-9f)
                    {
                        miss = oa < -ha || oa > ha;
                        continue;
                    }
                    float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                    tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                    tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                    miss = tMin > tMax;
                }
                // A ray that starts inside a box hits it at distance 0. Unity's raycasts do not
                // detect colliders that contain the ray's origin.
                if (miss || tMin > maxDistance || (any && tMin >= hitInfo.distance)) continue;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * tMin, distance = tMin, collider = box };
            }
            return any;
        }
    }
}

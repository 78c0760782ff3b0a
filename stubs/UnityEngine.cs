// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Events): only
// the members the plugin calls, plus EngineLoop, the frame driver with which the host's part runs
// frames. Objects, hierarchy cloning, messages, transforms, ray casts against box colliders and scene
// loading do their work here; rendering, audio and physics simulation are not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene active = new() { name = "Main" };
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Destroys every root object not kept by DontDestroyOnLoad, then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Unlike Unity, which only finishes loading a scene on the next frame, this stub does
            // it at once. The old roots are destroyed and sceneLoaded is raised before LoadScene
            // returns, so code after the call already sees the new scene.
            foreach (GameObject root in EngineLoop.Objects.Where(o => o.transform.parent == null && !o.keepOnLoad).ToList())
            {
                Object.Destroy(root);
            }
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o && this == o;
        public override string ToString() => name;

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform transform = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            transform.position = position;
            transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Clones a ScriptableObject's fields, or a GameObject's whole hierarchy (the hierarchy of a
        /// component, returning the copied component): each component is a new instance whose
        /// public and [SerializeField] fields are copied, with references to the copied hierarchy
        /// pointing at the copies. Awake and OnEnable run once the copy is placed, if it is active.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // A cloned ScriptableObject gets no Awake or OnEnable here, and neither does one made
            // by CreateInstance. Unity sends both messages when a ScriptableObject instance is
            // created.
            if (original is ScriptableObject)
            {
                Object asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, new Dictionary<Object, Object>());
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            if (parent == null || worldPositionStays)
            {
                root.transform.localPosition = source.transform.position;
                root.transform.localRotation = source.transform.rotation;
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, worldPositionStays);
            }
            else
            {
                EngineLoop.Refresh(root);
            }
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new(source.name) { layer = source.layer, selfActive = source.selfActive };
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Where(c => !(c is Transform)))
            {
                map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            }
            foreach (Transform child in source.transform)
            {
                CloneTree(child.gameObject, map).transform.SetParentQuietly(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && !field.IsInitOnly)
                    {
                        field.SetValue(target, Remap(field.GetValue(source), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                case string:
                    return value;
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array array:
                    Array arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            // Some values are of reference types that Unity cannot serialize, such as a
            // Dictionary. This stub copies such a value as the same reference, so the original and
            // the clone share one object. Unity does not copy such a field, so the clone keeps the
            // value from its own initializer.
            return value;
        }

        /// <summary>
        /// Unity's Destroy waits until the end of the current frame, and the object stays usable
        /// until then. In this stub it destroys at once, so the object compares equal to null right
        /// after the call.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// Sends OnDisable and OnDestroy where Unity would, then marks the object (and a game
        /// object's components and children) destroyed.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            // Destroying a Transform is silently ignored in this stub. Unity refuses it too, but
            // it logs an error.
            if (obj == null || obj is Transform)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform)
                {
                    DestroyImmediate(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToList())
                {
                    EngineLoop.Retire(component);
                }
                gameObject.transform.SetParentQuietly(null);
                gameObject.destroyed = true;
                EngineLoop.Objects.Remove(gameObject);
                return;
            }
            if (obj is Component c)
            {
                EngineLoop.Retire(c);
            }
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            // Unity applies DontDestroyOnLoad only to root objects and warns when it is given a
            // child. This stub quietly marks the child's root, so the whole hierarchy survives
            // LoadScene.
            gameObject.transform.root.gameObject.keepOnLoad = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool selfActive = true;
        internal bool keepOnLoad;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            EngineLoop.Objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            selfActive = value;
            EngineLoop.Refresh(this);
        }

        internal Component Attach(Component component)
        {
            component.owner = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            EngineLoop.Refresh(this);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.Where(c => !c.destroyed).OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledNow, started;
    }

    /// <summary>
    /// The engine's player loop, which the host's part drives one frame at a time.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private static float fixedTime;

        public static IEnumerable<T> Live<T>() where T : Component =>
            Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.Where(c => !c.destroyed).OfType<T>()).ToList();

        /// <summary>
        /// Advances the clocks by one frame of the given length, then sends Start to behaviours that
        /// have not started, FixedUpdate for each fixed step that fell in the frame, and Update, in
        /// [DefaultExecutionOrder] order.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            List<MonoBehaviour> behaviours = Live<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started && b.enabledNow))
            {
                b.started = true;
                Send(b, "Start");
            }
            // Unity caps the fixed steps run in one frame by Time.maximumDeltaTime, but nothing
            // caps them here. For example, one call of Frame(1f) with the default 0.02 step sends
            // FixedUpdate 50 times.
            for (fixedTime += deltaTime; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
            {
                foreach (MonoBehaviour b in behaviours.Where(b => b.enabledNow)) Send(b, "FixedUpdate");
            }
            foreach (MonoBehaviour b in behaviours.Where(b => b.enabledNow)) Send(b, "Update");
        }

        /// <summary>
        /// Sends Awake and OnEnable to behaviours below root that are now active in the hierarchy,
        /// and OnDisable to those that no longer are.
        /// </summary>
        internal static void Refresh(GameObject root)
        {
            foreach (Transform t in root.transform.Subtree().ToList())
            {
                foreach (MonoBehaviour b in t.gameObject.components.OfType<MonoBehaviour>().ToList())
                {
                    bool active = t.gameObject.activeInHierarchy && !b.destroyed;
                    if (active && !b.enabledNow)
                    {
                        if (!b.awoken)
                        {
                            b.awoken = true;
                            Send(b, "Awake");
                        }
                        b.enabledNow = true;
                        Send(b, "OnEnable");
                    }
                    else if (!active && b.enabledNow)
                    {
                        b.enabledNow = false;
                        Send(b, "OnDisable");
                    }
                }
            }
        }

        internal static void Retire(Component component)
        {
            if (component is MonoBehaviour b)
            {
                if (b.enabledNow)
                {
                    b.enabledNow = false;
                    Send(b, "OnDisable");
                }
                if (b.awoken) Send(b, "OnDestroy");
            }
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            if (!Messages.TryGetValue((behaviour.GetType(), message), out MethodInfo method))
            {
                for (Type t = behaviour.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(behaviour.GetType(), message)] = method;
            }
            try
            {
                // Unity runs a Start that returns IEnumerator as a coroutine. Here any such
                // message method is only invoked, and the enumerator it returns is dropped, so
                // only the code before its first yield runs.
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in a message is logged and the frame goes on.
                Console.Error.WriteLine($"{message} of {behaviour.GetType().Name}: {e.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public sealed class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            SetParentQuietly(newParent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            EngineLoop.Refresh(gameObject);
        }

        internal void SetParentQuietly(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        internal IEnumerable<Transform> Subtree() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Subtree()));

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>
        /// Unity's convention: a rotation about z, then x, then y, in degrees.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float degrees, Vector3 axis)
            {
                float half = degrees * Mathf.Deg2Rad / 2f, s = (float)Math.Sin(half);
                return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
            }
            return Axis(y, Vector3.up) * Axis(x, new Vector3(1f, 0f, 0f)) * Axis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        /// <summary>
        /// Angles in [0, 360): looking 60 degrees up reads x = 300.
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2f * (y * z - w * x), m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                static float Degrees(double radians) => (float)((radians * Mathf.Rad2Deg % 360.0 + 360.0) % 360.0);
                return new Vector3(Degrees(Math.Asin(Mathf.Clamp(-m12, -1f, 1f))), Degrees(Math.Atan2(m02, m22)), Degrees(Math.Atan2(m10, m11)));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color grey => new(0.5f, 0.5f, 0.5f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0), Rad2Deg = (float)(180.0 / Math.PI);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3((float)Source.NextDouble() * 2f - 1f, (float)Source.NextDouble() * 2f - 1f, (float)Source.NextDouble() * 2f - 1f);
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>
        /// Casts against the box colliders active in the scene and reports the nearest hit within
        /// maxDistance. A ray that starts inside a box does not hit it.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool hit = false;
            // The layerMask is ignored in this stub, so a box collider on any layer can be hit.
            // Unity only tests colliders whose layer bit is set in the mask.
            foreach (BoxCollider box in EngineLoop.Live<BoxCollider>())
            {
                if (box.Intersect(origin, dir, out float distance) && distance <= maxDistance && (!hit || distance < hitInfo.distance))
                {
                    hit = true;
                    hitInfo = new RaycastHit { point = origin + dir * distance, distance = distance, collider = box };
                }
            }
            return hit;
        }
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - (transform.position + transform.rotation * center)), d = inverse * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (Math.Abs(os[i]) > half[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (-half[i] - os[i]) / ds[i], t2 = (half[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0f;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> Assets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stand-in only: the game's stand-in puts its content here, as Unity's build would.
        /// </summary>
        public static void Register(string path, Object asset)
        {
            if (!Assets.TryGetValue(path, out List<Object> list)) Assets[path] = list = new List<Object>();
            list.Add(asset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance) =>
            path != null && Assets.TryGetValue(path, out List<Object> list) ? list.FirstOrDefault(a => a != null && systemTypeInstance.IsInstanceOfType(a)) : null;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
        /// <summary>
        /// Unity's Shader.Find gives null for a shader name it cannot find. This stub returns a new
        /// Shader for any name, so a failed lookup never shows up.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new();
        public Material(Shader shader) { name = shader.name; }
        public Material(Material source) { name = source.name; colors = new Dictionary<int, Color>(source.colors); }
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color value) ? value : default;
    }

    public sealed class Sprite : Object { }

    public class Renderer : Component
    {
        /// <summary>
        /// In Unity, Renderer.material is a property that gives each renderer its own copy of the
        /// material on first access. Here it is a plain field, so renderers assigned one Material
        /// share it, and SetColor on one changes all of them.
        /// </summary>
        public Material material;
    }

    public class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Unity applies a force during the next physics step, and Force and Acceleration are
            // scaled by that step. Here velocity changes at once. Nothing moves the body by its
            // velocity, and there is no gravity.
            velocity += mode switch
            {
                ForceMode.Force => force * (Time.fixedDeltaTime / mass),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / mass,
                _ => force
            };
        }

        /// <summary>
        /// The position is ignored here, so no torque arises. Unity also turns the body when the
        /// force acts away from its centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
    }

    public sealed class ParticleSystem : Component
    {
        public Color startColor = Color.white;
        public float emissionRate = 10f;
        /// <summary>
        /// Play and Stop only set this flag. Nothing is emitted or simulated, and emissionRate and
        /// startColor are only stored.
        /// </summary>
        public bool isPlaying { get; private set; }
        public MainModule main => new(this);
        public EmissionModule emission => new(this);

        public void Play(bool withChildren = true) => Each(withChildren, p => p.isPlaying = true);
        public void Stop(bool withChildren = true) => Each(withChildren, p => p.isPlaying = false);

        private void Each(bool withChildren, Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) action(p);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public Color startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public float rateOverTime { get => system.emissionRate; set => system.emissionRate = value; }
            public float rateOverTimeMultiplier { get => system.emissionRate; set => system.emissionRate = value; }
        }
    }
}

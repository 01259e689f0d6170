// Stand-in for the Unity engine's player loop, time and copying (Object.Instantiate): the host's
// driver calls Engine.Frame, which runs the lifecycle of the scene's MonoBehaviours; copies carry
// every component with its serialized data deep-copied and references into the copy remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        /// <summary>
        /// This stub has no time scale, so unscaled values always equal the scaled ones, whereas in
        /// Unity they differ when Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Engine
    {
        /// <summary>While set, new GameObjects are prefabs (outside the scene, no lifecycle).</summary>
        public static bool creatingPrefab;
        /// <summary>Run after each fixed step's FixedUpdates and after each frame's Updates.</summary>
        public static event Action onFixedUpdate, onUpdate;

        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> awake = new HashSet<MonoBehaviour>(), started = new HashSet<MonoBehaviour>();
        static readonly List<(Object target, float time)> doomed = new List<(Object, float)>();
        static readonly List<(MonoBehaviour target, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static float accumulator;

        static void Call(MonoBehaviour b, string name)
        {
            Type type = b.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static T[] Live<T>() where T : Object => live.Where(b => b).OfType<T>().ToArray();

        static bool Running(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour b) || awake.Contains(b)) return;
            awake.Add(b);
            live.Add(b);
            Call(b, "Awake");
            if (Running(b)) Call(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (!go.inScene) return;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (active && !awake.Contains(b)) { if (b.gameObject.activeInHierarchy) Awaken(b); }
                else if (awake.Contains(b) && b.enabled) Call(b, active ? "OnEnable" : "OnDisable");
            }
        }

        internal static void EnabledChanged(MonoBehaviour b, bool enabled)
        {
            if (awake.Contains(b) && b.gameObject.activeInHierarchy) Call(b, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void Retire(MonoBehaviour b)
        {
            if (!awake.Remove(b)) return;
            if (Running(b)) Call(b, "OnDisable");
            Call(b, "OnDestroy");
            live.Remove(b);
            started.Remove(b);
        }

        internal static void ScheduleDestroy(Object o, float delay) => doomed.Add((o, Time.time + delay));
        internal static void Invoke(MonoBehaviour b, string method, float delay) => invokes.Add((b, method, Time.time + delay));
        internal static void CancelInvoke(MonoBehaviour b) => invokes.RemoveAll(i => i.target == b);

        /// <summary>Puts a GameObject made outside the scene into it and wakes its components.</summary>
        public static void Enter(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.inScene = true;
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.GetComponentsInChildren<Component>(false).ToArray()) Awaken(c);
        }

        static void ForRunning(Action<MonoBehaviour> action)
        {
            foreach (MonoBehaviour b in live.ToArray())
                if (Running(b)) action(b);
        }

        static void StartPending() => ForRunning(b => { if (started.Add(b)) Call(b, "Start"); });

        /// <summary>One frame: the fixed steps it covers, then Update, invokes, LateUpdate and the destroys due.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            accumulator += deltaTime;
            StartPending();
            // Fixed steps are not capped here, so a long frame runs every step it covers, whereas
            // Unity limits the catch-up by Time.maximumDeltaTime.
            while (accumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                accumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                StartPending();
                ForRunning(b => Call(b, "FixedUpdate"));
                onFixedUpdate?.Invoke();
            }
            Time.time += deltaTime;
            StartPending();
            ForRunning(b => Call(b, "Update"));
            onUpdate?.Invoke();
            foreach (var i in invokes.Where(i => i.time <= Time.time).ToArray())
            {
                invokes.Remove(i);
                if (i.target) Call(i.target, i.method);
            }
            ForRunning(b => Call(b, "LateUpdate"));
            foreach (var d in doomed.Where(d => d.time <= Time.time).ToArray())
            {
                doomed.Remove(d);
                Object.DestroyImmediate(d.target);
            }
            Time.frameCount++;
        }

        /// <summary>Destroys every object in the scene, as unloading it would.</summary>
        public static void Clear()
        {
            // Only roots that hold a live MonoBehaviour are destroyed, so scene objects without
            // one remain, whereas unloading a scene in Unity destroys all of its objects except
            // those kept with DontDestroyOnLoad.
            foreach (MonoBehaviour b in live.ToArray()) if (b && !b.transform.root.gameObject.persistent) Object.DestroyImmediate(b.transform.root.gameObject);
            doomed.Clear();
            invokes.Clear();
        }
    }

    public static class Copier
    {
        internal static Object Copy(Object original, Transform parent, bool inScene, Vector3? position = null, Quaternion? rotation = null)
        {
            GameObject sourceRoot = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (sourceRoot == null)
            {
                Object asset = original.CloneAsset();
                asset.ResetIdentity();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            bool wasPrefab = Engine.creatingPrefab;
            Engine.creatingPrefab = true;
            GameObject root;
            try { root = CopyObject(sourceRoot.transform, null, map).gameObject; }
            finally { Engine.creatingPrefab = wasPrefab; }
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map, true);
            root.name = sourceRoot.name + "(Clone)";
            if (parent) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (inScene && (parent == null || parent.gameObject.inScene)) Engine.Enter(root);
            return map[original];
        }

        /// <summary>A copy that stays a prefab: outside the scene, no lifecycle.</summary>
        public static Object CopyPrefab(Object original) => Copy(original, null, false);

        static Transform CopyObject(Transform from, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(from.name) { layer = from.gameObject.layer, activeSelfFlag = from.gameObject.activeSelfFlag };
            map[from.gameObject] = go;
            Transform t = go.transform;
            map[from] = t;
            t.localPos = from.localPos; t.localRot = from.localRot; t.localScl = from.localScl;
            if (parent) { t.parentT = parent; parent.children.Add(t); }
            foreach (Component c in from.gameObject.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType());
                copy.go = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in from.children) CopyObject(child, t, map);
            return t;
        }

        static bool Serialized(FieldInfo f, bool stub) =>
            !f.IsStatic && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && (stub || f.IsPublic || f.IsDefined(typeof(SerializeField)));

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool unityObject)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object) && t != typeof(MonoBehaviour)
                 && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool stub = t.Assembly == typeof(Copier).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f, stub || !unityObject)) continue;
                    if (!Copyable(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static bool Copyable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || t.IsArray || typeof(Object).IsAssignableFrom(t)
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) || t.IsSerializable || t == typeof(object);

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return v;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) copy.Add(CopyValue(e, map));
                    return copy;
            }
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || !(type.IsValueType || type.IsSerializable) || type.Namespace == "System") return v;
            object result = FormatterServices.GetUninitializedObject(type);
            CopyFields(v, result, map, false);
            return result;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public static class Application
    {
        /// <summary>
        /// Quit below only raises this event, whereas Unity's Quit also ends a built player.
        /// </summary>
        public static event Action quitting;
        /// <summary>Raised by the host when the game quits.</summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so every run gives the same sequence until InitState is called, whereas
        /// Unity seeds its generator differently at each start.
        /// </summary>
        static System.Random random = new System.Random(1);
        public static void InitState(int seed) => random = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their upper end,
        /// whereas in Unity both include it.
        /// </summary>
        public static float value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => random.Next(min, max);
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}

// Stand-in for Unity's player loop: the frame loop (Awake / OnEnable / Start / FixedUpdate / Update /
// LateUpdate, OnGUI, coroutines, Invoke, end-of-frame Destroy), Instantiate's hierarchy clone, scenes and
// Time. `Engine` is the host's side: Frame() advances one frame, Reset() gives a fresh world,
// RegisterScene() names the scene builders, Prefab() builds an asset outside the scene.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives the imitated player loop from static state shared by every call: the registry of live
    /// GameObjects, the deferred Awake list, and the pending destroys, coroutines and invokes.
    /// Loops take snapshots with ToList, so a message handler can add or destroy objects while a
    /// pass is running. Messages are found by reflection and cached per type and name. Awake and
    /// OnEnable are held back while Build runs and sent when the outermost Build returns.
    /// Instantiate first builds the copied tree, then copies serialized fields, pointing references
    /// inside the tree at their copies.
    /// </summary>
    public static class Engine
    {
        static List<GameObject> objects = new List<GameObject>();
        static List<Component> deferred = new List<Component>();
        static int deferDepth;
        static List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static List<Coroutine> coroutines = new List<Coroutine>();
        static List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        static string pendingScene;
        static float fixedAccumulator;
        static readonly EngineSyncContext syncContext = new EngineSyncContext();
        internal static bool BuildingAsset;

        /// <summary>Raised by Reset() so that other stand-ins can drop their static state.</summary>
        public static event Action Resetting;
        /// <summary>True once Application.Quit() was called.</summary>
        public static bool QuitRequested { get; internal set; }

        class InvokeEntry { public MonoBehaviour target; public string method; public float at; }

        // ── host calls ──────────────────────────────────────────────────────────────
        public static void RegisterScene(string name, Action build) => sceneBuilders[name] = build;

        /// <summary>Builds an asset (a prefab): it lives outside the scene and gets no callbacks.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build = null)
        {
            bool was = BuildingAsset;
            BuildingAsset = true;
            try { var go = new GameObject(name); build?.Invoke(go); return go; }
            finally { BuildingAsset = was; }
        }

        /// <summary>Runs build with Awake / OnEnable held back until it returns, as a scene load does.</summary>
        public static void Build(Action build)
        {
            deferDepth++;
            try { build(); }
            finally { if (--deferDepth == 0) FlushDeferred(); }
        }

        /// <summary>A fresh world: every object destroyed, the clock at zero, input, services and stores emptied.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToList())
                if (!go.destroyed && go.transform.parentField == null) DestroyNow(go);
            foreach (var go in objects.ToList()) MarkDestroyed(go);
            objects = new List<GameObject>();
            deferred = new List<Component>();
            deferDepth = 0;
            pendingDestroy = new List<(Object, float)>();
            coroutines = new List<Coroutine>();
            invokes = new List<InvokeEntry>();
            pendingScene = null;
            fixedAccumulator = 0f;
            SceneManager.activeScene = new SceneManagement.Scene();
            Time.ResetClock();
            QuitRequested = false;
            PlayerPrefs.Unload();
            GUILayout.Reset();
            Physics.ClearContacts();
            InputSystem.InputHost.Reset();
            Unity.Services.Core.UnityServices.Reset();
            Unity.Services.Authentication.AuthenticationService.Reset();
            Unity.Services.Lobbies.LobbyService.Reset();
            Firebase.Auth.FirebaseAuth.Reset();
            Firebase.Firestore.FirebaseFirestore.Reset();
            while (syncContext.queue.TryDequeue(out _)) { }
            Resetting?.Invoke();
        }

        public static void Frame() => Frame(1f / 60f);

        public static void Frame(float dt)
        {
            SynchronizationContext.SetSynchronizationContext(syncContext);
            Time.BeginFrame(dt);
            syncContext.Pump();
            CallStarts();

            fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            // This stub has no maximumDeltaTime cap, so a large dt runs as many FixedUpdate steps
            // as fit, where Unity limits the time one frame may add. Time.time also keeps the
            // frame's value during FixedUpdate, where Unity reports the fixed-step time.
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Step();
            }
            Time.deltaTime = frameDelta;

            Broadcast("Update");
            syncContext.Pump();
            ResumeCoroutines(Phase.Update);
            RunInvokes();
            Broadcast("LateUpdate");
            // OnGUI runs once per frame here, unlike Unity, which calls it once for each GUI
            // event, so at least for layout and for repaint.
            foreach (var mb in ActiveBehaviours().ToList())
                if (mb.started && mb.isActiveAndEnabled && FindMethod(mb.GetType(), "OnGUI") != null) { GUILayout.BeginOnGUI(mb.gameObject); Call(mb, "OnGUI"); }
            ResumeCoroutines(Phase.EndOfFrame);
            RunDestroys();
            if (pendingScene != null)
            {
                var s = pendingScene;
                pendingScene = null;
                LoadSceneNow(s);
                RunDestroys(); // what the new scene's Awake destroyed goes before any Start
            }
        }

        /// <summary>Sends a message such as OnApplicationPause(true) to every active behaviour, as the player does.</summary>
        public static void SendToAll(string message, params object[] args)
        {
            foreach (var mb in ActiveBehaviours()) Call(mb, message, args);
        }

        // ── registry and lookups ────────────────────────────────────────────────────
        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || go.isAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components.ToList())
                    if (c is T t && !c.destroyed) yield return t;
            }
        }

        static IEnumerable<MonoBehaviour> ActiveBehaviours()
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToList())
                    if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed && mb.awoken) yield return mb;
            }
        }

        // ── components and activation ───────────────────────────────────────────────
        internal static Component AttachComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            go.components.Add(c);
            return c;
        }

        internal static Component ReplaceTransform(GameObject go, Type type)
        {
            var old = go.transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.owner = go;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.parentField = old.parentField;
            if (old.parentField != null) old.parentField.children[old.parentField.children.IndexOf(old)] = t;
            t.children.AddRange(old.children);
            foreach (var ch in t.children) ch.parentField = t;
            go.components[0] = t;
            old.destroyed = true;
            return t;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.owner.isAsset) return;
            if (deferDepth > 0) { deferred.Add(c); return; }
            if (c.owner.activeInHierarchy) AwakeAndEnable(c);
        }

        static void AwakeAndEnable(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.owner.activeInHierarchy) Call(c, "OnEnable");
        }

        static void FlushDeferred()
        {
            var list = deferred;
            deferred = new List<Component>();
            foreach (var c in list)
                if (!c.destroyed && !c.awoken && c.owner.activeInHierarchy) AwakeAndEnable(c);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.owner == null || b.destroyed || !b.awoken || !b.owner.activeInHierarchy) return;
            Call(b, b.enabled ? "OnEnable" : "OnDisable");
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            if (go.isAsset || deferDepth > 0) return;
            foreach (var g in Subtree(go).ToList())
            {
                if (g.destroyed || !g.activeSelf) continue;
                if (nowActive && !g.activeInHierarchy) continue;
                foreach (var c in g.components.ToList())
                {
                    if (nowActive) AwakeAndEnable(c);
                    else
                    {
                        if (c is Behaviour b && b.enabled && c.awoken) Call(c, "OnDisable");
                        if (c is MonoBehaviour mb) StopCoroutine(mb, null, null);
                    }
                }
            }
        }

        static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (var ch in go.transform.children.ToList())
            {
                if (!ch.gameObject.activeSelf) continue;
                foreach (var g in Subtree(ch.gameObject)) yield return g;
            }
        }

        static void CallStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var mb in ActiveBehaviours().ToList())
                {
                    if (mb.started || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    any = true;
                    Call(mb, "Start");
                }
            }
        }

        static void Broadcast(string message)
        {
            foreach (var mb in ActiveBehaviours().ToList())
                if (mb.started && mb.isActiveAndEnabled) Call(mb, message);
        }

        // ── messages ────────────────────────────────────────────────────────────────
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.IsGenericMethod);
                if (m != null) break;
            }
            methodCache[(type, name)] = m;
            return m;
        }

        /// <summary>Calls a message method by name, as Unity does; an exception is logged and the loop goes on.</summary>
        internal static void Call(Component c, string name, params object[] args)
        {
            var m = FindMethod(c.GetType(), name);
            if (m == null) return;
            var ps = m.GetParameters();
            object[] callArgs = ps.Length == 0 ? null : ps.Select((p, i) => i < args.Length ? args[i] : null).ToArray();
            try
            {
                var result = m.Invoke(c, callArgs);
                if (result is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        // ── coroutines ──────────────────────────────────────────────────────────────
        enum Phase { Update, EndOfFrame }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy || owner.destroyed)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.owner != owner) continue;
                if (co != null && c != co) continue;
                if (routine != null && !c.stack.Contains(routine)) continue;
                c.done = true;
                coroutines.Remove(c);
            }
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { Finish(co); return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(co); return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.waitStart = Time.time;
                co.waitStartUnscaled = Time.unscaledTime;
                co.waitFrame = Time.frameCount;
                return;
            }
        }

        static void Finish(Coroutine co) { co.done = true; coroutines.Remove(co); }

        static bool Ready(Coroutine co, Phase phase)
        {
            switch (co.wait)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds w: return phase == Phase.Update && Time.time >= co.waitStart + w.seconds;
                case WaitForSecondsRealtime w: return phase == Phase.Update && Time.unscaledTime >= co.waitStartUnscaled + w.waitTime;
                case CustomYieldInstruction c: return phase == Phase.Update && !c.keepWaiting;
                case Coroutine other: return phase == Phase.Update && other.done;
                default: return phase == Phase.Update && Time.frameCount > co.waitFrame;
            }
        }

        static void ResumeCoroutines(Phase phase)
        {
            foreach (var co in coroutines.ToList())
                if (!co.done && Ready(co, phase)) { co.wait = null; Step(co); }
        }

        // ── Invoke ──────────────────────────────────────────────────────────────────
        internal static void AddInvoke(MonoBehaviour mb, string method, float time)
            => invokes.Add(new InvokeEntry { target = mb, method = method, at = Time.time + time });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => invokes.RemoveAll(i => i.target == (object)mb && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var inv in invokes.ToList())
            {
                if (inv.target.destroyed) { invokes.Remove(inv); continue; }
                if (Time.time < inv.at || !invokes.Contains(inv)) continue;
                invokes.Remove(inv);
                Call(inv.target, inv.method);
            }
        }

        // ── Destroy ─────────────────────────────────────────────────────────────────
        internal static void ScheduleDestroy(Object obj, float t) => pendingDestroy.Add((obj, Time.time + t));

        static void RunDestroys()
        {
            foreach (var p in pendingDestroy.ToList())
            {
                if (p.at > Time.time) continue;
                pendingDestroy.Remove(p);
                DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var tree = AllOf(go).ToList();
                foreach (var g in tree)
                    foreach (var c in g.components.ToList())
                        if (c is Behaviour b && b.enabled && c.awoken && g.activeInHierarchy) Call(c, "OnDisable");
                foreach (var g in tree)
                    foreach (var c in g.components.ToList())
                        if (c.awoken && !(c is Transform)) Call(c, "OnDestroy");
                go.transform.parentField?.children.Remove(go.transform);
                go.transform.parentField = null;
                foreach (var g in tree) MarkDestroyed(g);
            }
            else if (obj is Component c)
            {
                // This stub ignores a destroyed Transform without any message, unlike Unity, which
                // logs an error.
                if (c is Transform) return;
                if (c is Behaviour b && b.enabled && c.awoken && c.owner.activeInHierarchy) Call(c, "OnDisable");
                if (c.awoken) Call(c, "OnDestroy");
                c.destroyed = true;
                c.owner.components.Remove(c);
                Forget(c);
            }
            else obj.destroyed = true;
        }

        static IEnumerable<GameObject> AllOf(GameObject go)
        {
            yield return go;
            foreach (var ch in go.transform.children.ToList())
                foreach (var g in AllOf(ch.gameObject)) yield return g;
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) { c.destroyed = true; Forget(c); }
            objects.Remove(go);
        }

        static void Forget(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            foreach (var co in coroutines.Where(x => x.owner == (object)mb).ToList()) Finish(co);
            invokes.RemoveAll(i => i.target == (object)mb);
        }

        // ── scenes ──────────────────────────────────────────────────────────────────
        internal static void RequestScene(string name)
        {
            if (!sceneBuilders.ContainsKey(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return; }
            pendingScene = name;
        }

        internal static void LoadSceneNow(string name)
        {
            foreach (var go in objects.ToList())
                if (!go.destroyed && !go.isAsset && go.transform.parentField == null && !go.persistent) DestroyNow(go);
            SceneManager.activeScene = new SceneManagement.Scene(name);
            Build(sceneBuilders[name]);
            SceneManager.RaiseLoaded(SceneManager.activeScene);
        }

        // ── Instantiate ─────────────────────────────────────────────────────────────
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcRoot = original as GameObject ?? ((Component)original).gameObject;
            var root = CloneTree(srcRoot, map);
            foreach (var pair in map.ToList()) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, 0);
            root.name = srcRoot.name + "(Clone)";
            var rt = root.transform;
            if (parent != null)
            {
                rt.parentField = parent;
                parent.children.Add(rt);
                if (worldPositionStays && position == null) { rt.position = srcRoot.transform.position; rt.rotation = srcRoot.transform.rotation; }
            }
            else { rt.localPosition = srcRoot.transform.position; rt.localRotation = srcRoot.transform.rotation; }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            foreach (var g in AllOf(root)) foreach (var c in g.components) ComponentAdded(c);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag };
            go.activeSelfField = src.activeSelfField;
            map[src] = go;
            foreach (var c in src.components)
            {
                var copy = AttachComponent(go, c.GetType());
                map[c] = copy;
            }
            foreach (var ch in src.transform.children)
            {
                var cc = CloneTree(ch.gameObject, map);
                cc.transform.parentField = go.transform;
                go.transform.children.Add(cc.transform);
            }
            return go;
        }

        static readonly Assembly stubAssembly = typeof(Engine).Assembly;

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    if (t.Assembly == stubAssembly) { yield return f; continue; }
                    if (f.IsInitOnly) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) yield return f;
                }
        }

        static readonly object Skip = new object();

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (var f in SerializedFields(src.GetType()))
            {
                var v = CopyValue(f.GetValue(src), map, depth);
                if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || type.IsValueType) return v;
            if (v is Delegate || depth > 10) return Skip;
            if (type.IsArray)
            {
                var a = (Array)v;
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = CopyValue(a.GetValue(i), map, depth + 1); if (!ReferenceEquals(e, Skip)) copy.SetValue(e, i); }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) { var x = CopyValue(e, map, depth + 1); if (!ReferenceEquals(x, Skip)) list.Add(x); }
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                if (map.TryGetValue(v, out var done)) return done;
                var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
                map[v] = copy;
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return Skip;
        }

        class EngineSyncContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            internal void Pump()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }

    // ── yield instructions ──────────────────────────────────────────────────────────
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float waitStart, waitStartUnscaled;
        internal int waitFrame;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime;
        float until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// realtimeSinceStartup only moves when a frame begins, by the dt given to Frame, unlike
        /// Unity, where it reads the real clock and changes within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>
        /// fixedDeltaTime is a constant here and cannot be set, unlike Unity's settable property,
        /// which has the same 0.02 default.
        /// </summary>
        internal const float fixedDeltaTime = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void ResetClock()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; }
        public Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        internal static Scene activeScene;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => activeScene;
        /// <summary>Loads at the end of the current frame: what is not DontDestroyOnLoad goes, the scene's builder runs.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);
        /// <summary>
        /// mode is ignored in this stub, so an Additive load unloads the current scene just as
        /// Single does, and sceneLoaded always reports Single. Unity keeps the loaded scenes on an
        /// additive load.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.RequestScene(sceneName);
        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}

// The headless runtime behind the UnityEngine stand-in: frame loop with simulated time, messages,
// coroutines, destruction, Instantiate's deep copy and scene loading. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// Each Step passes this fixed length to Time.Advance and adds it to dspTime, unlike Unity,
        /// where a frame's length follows the real time it took.
        /// </summary>
        public const float FrameStep = 0.02f;
        public static bool Realtime;
        public static string DataPath;
        public static Action<string> Output = Console.WriteLine;
        public static event Action FrameStart, FrameEnd, Resetting;
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        public static readonly Dictionary<string, Object> Prefabs = new Dictionary<string, Object>();
        public static int Frame { get; private set; }
        public static bool QuitRequested { get; internal set; }

        internal static int building;
        internal static bool Building => building > 0;
        internal static bool PrefabBuilding;
        internal static string activeScene = "";
        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> doomed = new List<(Object, double)>();
        static string pendingScene;
        static readonly Stopwatch wall = new Stopwatch();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Reset(string dataPath)
        {
            foreach (var r in roots.ToList()) DestroyNow(r);
            roots.Clear(); live.Clear(); doomed.Clear();
            pendingScene = null; activeScene = ""; Frame = 0; QuitRequested = false;
            DataPath = dataPath;
            Time.Reset();
            AudioSettings.dspTime = 0;
            wall.Restart();
            Resetting?.Invoke();
        }

        public static void Boot(string firstScene)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || asm.FullName.StartsWith("System") || asm.FullName.StartsWith("Microsoft")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && !m.ContainsGenericParameters)
                            Guard(() => m.Invoke(null, null));
            }
            LoadNow(firstScene);
        }

        public static GameObject BuildPrefab(string name, Action<GameObject> build)
        {
            bool was = PrefabBuilding;
            PrefabBuilding = true;
            building++;
            try
            {
                var root = new GameObject(name);
                build?.Invoke(root);
                Prefabs[name] = root;
                return root;
            }
            finally { building--; PrefabBuilding = was; }
        }

        public static IEnumerable<GameObject> Roots()
            => roots.Where(r => r.world == World.Scene).Concat(roots.Where(r => r.world == World.Kept)).ToList();

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameStep);
            for (int i = 0; i < frames && !QuitRequested; i++) Step();
        }

        public static void Step()
        {
            if (Realtime)
            {
                double due = (Frame + 1) * (double)FrameStep * 1000;
                double now = wall.Elapsed.TotalMilliseconds;
                if (due > now) Thread.Sleep((int)(due - now));
            }
            Frame++;
            Time.Advance(FrameStep);
            AudioSettings.dspTime += FrameStep;
            Guard(() => FrameStart?.Invoke());

            var snap = live.ToArray();
            foreach (var mb in snap)
                if (!mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    if (Call(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                }
            foreach (var mb in snap) if (mb.started && mb.hasUpdate && mb.isActiveAndEnabled) Call(mb, "Update");
            foreach (var mb in live.ToArray())
            {
                foreach (var co in mb.coroutines.ToArray()) if (co.Ready(false)) co.Advance();
                if (mb.invokes.Count > 0 && !mb.destroyed) mb.RunInvokes();
            }
            foreach (var mb in snap) if (mb.started && mb.hasLateUpdate && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
            foreach (var d in doomed.Where(d => d.at <= Time.timeAsDouble).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.obj);
            }
            foreach (var mb in live.ToArray())
                foreach (var co in mb.coroutines.ToArray()) if (co.Ready(true)) co.Advance();
            if (pendingScene != null)
            {
                string s = pendingScene;
                pendingScene = null;
                LoadNow(s);
            }
            Guard(() => FrameEnd?.Invoke());
        }

        public static void Quit()
        {
            foreach (var mb in live.ToArray()) if (!mb.destroyed) Call(mb, "OnApplicationQuit");
        }

        /// <summary>Sends a message with arguments to every live behaviour (OnApplicationFocus and the like).</summary>
        public static void Broadcast(string message, params object[] args)
        {
            foreach (var mb in live.ToArray()) if (mb.isActiveAndEnabled) Call(mb, message, args);
        }

        internal static void RequestScene(string name) => pendingScene = name;

        internal static void LoadNow(string name)
        {
            if (!Scenes.TryGetValue(name, out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            Scene old = SceneManager.GetActiveScene();
            foreach (var r in roots.Where(r => r.world == World.Scene).ToList()) DestroyNow(r);
            activeScene = name;
            building++;
            try { Guard(build); }
            finally { building--; }
            foreach (var r in roots.Where(r => r.world == World.Scene).ToList()) if (r.activeSelf) Activate(r);
            SceneManager.RaiseLoaded(old, SceneManager.GetActiveScene());
        }

        internal static void AddRoot(GameObject go) { if (!roots.Contains(go)) roots.Add(go); }
        internal static void RemoveRoot(GameObject go) => roots.Remove(go);

        internal static void Activate(GameObject go)
        {
            if (Building || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                Sleep(c);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (Transform child in go.transform) Deactivate(child.gameObject);
        }

        internal static void Wake(Component c)
        {
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour mb)
                {
                    // As in Unity, only scripts that have Update/LateUpdate are called each frame (most UI has neither).
                    mb.hasUpdate = Method(mb.GetType(), "Update", 0) != null;
                    mb.hasLateUpdate = Method(mb.GetType(), "LateUpdate", 0) != null;
                    live.Add(mb);
                }
                Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.notifiedEnabled && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                c.notifiedEnabled = true;
                Call(c, "OnEnable");
            }
        }

        internal static void Sleep(Component c)
        {
            if (!c.notifiedEnabled) return;
            c.notifiedEnabled = false;
            Call(c, "OnDisable");
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj is null) return;
            doomed.Add((obj, Time.timeAsDouble + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                Bury(go);
                if (go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
                else roots.Remove(go);
            }
            else if (obj is Component c)
            {
                Sleep(c);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.awoken) Call(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour m) live.Remove(m);
            }
            else obj.destroyed = true;
        }

        static void Bury(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.awoken) Call(c, "OnDestroy");
                c.destroyed = true;
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); live.Remove(mb); }
            }
            foreach (Transform child in go.transform) Bury(child.gameObject);
            go.destroyed = true;
        }

        // ---- messages ----
        static MethodInfo Method(Type type, string name, int argCount)
        {
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == argCount);
                methods[(type, name)] = m;
            }
            return m;
        }

        internal static object Call(Component target, string name, params object[] args)
        {
            MethodInfo m = Method(target.GetType(), name, args.Length);
            if (m == null || target.destroyed) return null;
            object result = null;
            Guard(() => result = m.Invoke(target, args));
            return result;
        }

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Output("[exception] " + e.GetType().Name + ": " + e.Message + " " + e.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            }
        }

        // ---- Instantiate ----
        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (original is Component comp)
            {
                var copy = Clone(comp.gameObject, parent);
                return (T)(Object)copy.components[comp.gameObject.components.IndexOf(comp)];
            }
            // Any other Object comes back as the same instance here rather than a copy, unlike
            // Unity's Instantiate, which also clones assets such as a ScriptableObject.
            if (!(original is GameObject go)) return original;
            var map = new Dictionary<Object, Object>();
            bool wasPrefab = PrefabBuilding;
            PrefabBuilding = false;
            building++;
            GameObject result;
            try
            {
                result = CopyTree(go, map);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
                result.name = go.name + "(Clone)";
                if (parent != null) result.transform.SetParent(parent, false);
            }
            finally { building--; PrefabBuilding = wasPrefab; }
            Activate(result);
            return (T)(Object)result;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name);
            if (!src.activeSelf) g.SetActive(false);
            map[src] = g;
            if (src.transform is RectTransform srt)
            {
                var rt = (RectTransform)g.AddComponent(typeof(RectTransform));
                rt.sizeDelta = srt.sizeDelta; rt.anchoredPosition = srt.anchoredPosition; rt.pivot = srt.pivot;
                rt.anchorMin = srt.anchorMin; rt.anchorMax = srt.anchorMax; rt.offsetMin = srt.offsetMin; rt.offsetMax = srt.offsetMax;
            }
            // Only local position and scale are carried over here, not rotation, unlike Unity's
            // Instantiate, which copies the whole transform of the original.
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localScale = src.transform.localScale;
            map[src.transform] = g.transform;
            foreach (var c in src.components.Skip(1))
            {
                var n = g.Attach((Component)Activator.CreateInstance(c.GetType()));
                if (c is Behaviour b) ((Behaviour)n).isEnabled = b.enabled;
                map[c] = n;
            }
            foreach (Transform child in src.transform) CopyTree(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        static readonly Assembly StubAssembly = typeof(Engine).Assembly;
        static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Unity copies serialized state: all of an engine type's state, a script's public and [SerializeField] fields.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == StubAssembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engineType) continue;
                    bool serialized = engineType || (!f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))));
                    if (serialized) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType || v is Delegate || depth > 8) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type type = v.GetType();
            if (v is Array a)
            {
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            // A UnityEvent field gets a fresh empty event here, so the clone has no listeners at
            // all, while Unity's Instantiate keeps the persistent listeners serialized on the
            // original's event.
            if (type.Namespace == "UnityEngine.Events") return Activator.CreateInstance(type);
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = ShallowCopy.Invoke(v, null);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            // Any other reference, and a delegate, is shared with the original here, whereas Unity
            // does not serialize such types, so in Unity the clone keeps its own initial value for
            // that field.
            return v;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        object wait;
        double until;
        int frameYielded;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal void Advance()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more = false;
                Engine.Guard(() => more = top.MoveNext());
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { stack.Push(nested); continue; }
                wait = cur;
                frameYielded = Engine.Frame;
                if (cur is WaitForSeconds w) until = Time.timeAsDouble + w.seconds;
                else if (cur is WaitForSecondsRealtime r) until = Time.realtimeSinceStartupAsDouble + r.waitTime;
                return;
            }
        }

        internal bool Ready(bool endOfFrame)
        {
            if (done) return false;
            if (endOfFrame) return wait is WaitForEndOfFrame;
            switch (wait)
            {
                case WaitForEndOfFrame _: return false;
                case WaitForSeconds _: return Time.timeAsDouble >= until - 1e-9;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartupAsDouble >= until - 1e-9;
                case Coroutine c: return c.done;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case AsyncOperation op: return op.isDone;
                default: return Engine.Frame > frameYielded;
            }
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        /// <summary>
        /// keepWaiting is always false in this stub, while in Unity it stays true until the
        /// real-time wait has passed; here Coroutine.Ready does the timing instead.
        /// </summary>
        public override bool keepWaiting => false;
    }
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
        /// <summary>
        /// progress is only ever 0 or 1 here, while Unity reports values in between as an operation
        /// proceeds.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene { name = Engine.activeScene };
        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);
        internal static void RaiseLoaded(Scene old, Scene now)
        {
            Engine.Guard(() => sceneLoaded?.Invoke(now, LoadSceneMode.Single));
            Engine.Guard(() => activeSceneChanged?.Invoke(old, now));
        }
        static SceneManager() { Engine.Resetting += () => { activeSceneChanged = null; sceneLoaded = null; }; }
    }
}

// Stand-in for the Unity player loop: the stand-in-only frame driver, object registry and message dispatch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // stand-in only: the host's side of the engine (frame loop, keys, screen, scene end)
    public static class StandIn
    {
        /// <summary>
        /// Every frame advances the clock by exactly this amount, whereas Unity's frame time
        /// follows real elapsed time.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Component> Components = new();
        internal static readonly List<Object> PendingDestroys = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly HashSet<KeyCode> KeysDown = new();
        internal static readonly List<string> ScreenLines = new();
        internal static int Version, SceneHandle = 1, FrameCount;
        internal static double Now, FixedNow;
        internal static bool InFixed;
        internal static System.Random Rng = new(1);
        static readonly HashSet<KeyCode> keysNext = new();
        static readonly HashSet<Component> live = new();
        static readonly List<Component> pendingStart = new();
        static readonly Dictionary<Type, Array> found = new();
        static readonly List<Exception> errors = new();
        static Component[][] phases;
        static int foundVersion = -1;

        public static IReadOnlyList<string> ScreenText => ScreenLines;
        public static IReadOnlyList<Exception> Errors => errors;
        public static void PressKey(KeyCode key) => keysNext.Add(key);
        public static void Seed(int seed) => Rng = new System.Random(seed);
        public static void RunSeconds(float seconds) => Step((int)Math.Ceiling(seconds / FrameTime - 1e-4));

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        static void Frame()
        {
            FrameCount++;
            KeysDown.Clear();
            KeysDown.UnionWith(keysNext);
            keysNext.Clear();
            Now += FrameTime;
            RunStarts();
            // This loop has no cap on fixed steps per frame, unlike Unity, which limits catch-up
            // with Time.maximumDeltaTime.
            while (FixedNow + Time.fixedDeltaTime <= Now + 1e-7)
            {
                FixedNow += Time.fixedDeltaTime;
                InFixed = true;
                Run(Phases()[1], m => m.FixedUpdate);
                try { Physics.StandInStep(Time.fixedDeltaTime); }
                catch (Exception error) { Report(error); }
                InFixed = false;
            }
            RunStarts();
            Run(Phases()[0], m => m.Update);
            RunCoroutines();
            Run(Phases()[2], m => m.LateUpdate);
            ScreenLines.Clear();
            Run(Phases()[3], m => m.OnGUI);
            FlushDestroys();
        }

        public static void EndScene()
        {
            FlushDestroys();
            foreach (var go in Objects.Where(g => g.transform.parentT == null && !g.keep && !g.asset).ToArray()) DestroyNow(go);
            FlushDestroys();
            var previous = new Scene(SceneHandle);
            SceneHandle++;
            try { SceneManager.Raise(previous, new Scene(SceneHandle)); }
            catch (Exception error) { Report(error); }
        }

        // stand-in only: a prefab asset (not in the scene, never wakes, not found, kept across scenes)
        public static void MakeAsset(GameObject root)
        {
            root = root.transform.Root().gameObject;
            root.asset = true;
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                if (c.enabledCalled) { c.enabledCalled = false; live.Remove(c); phases = null; }
            Version++;
        }

        internal static void Send(GameObject target, string message, object argument)
        {
            if (!target || !target.activeH) return;
            foreach (var c in target.comps.ToArray())
            {
                if (!(c is MonoBehaviour mb) || !mb.enabledSelf || c.destroyed) continue;
                var m = c.Messages.Named(message, argument);
                if (m != null) Call(c, m, m.GetParameters().Length == 1 ? new[] { argument } : null);
            }
        }

        internal static T[] Find<T>() where T : Object
        {
            if (foundVersion != Version) { found.Clear(); foundVersion = Version; }
            if (!found.TryGetValue(typeof(T), out var list))
                found[typeof(T)] = list = Components.OfType<T>().Where(c => c is Component k && k.go.activeH && k.Enabled && !k.go.IsAsset).ToArray();
            return (T[])list.Clone();
        }

        internal static void Report(Exception error)
        {
            if (error is TargetInvocationException { InnerException: not null } t) error = t.InnerException;
            errors.Add(error);
            Debug.LogError(error);
        }

        static void Call(Component c, MethodInfo m, object[] args = null)
        {
            if (m == null) return;
            object result;
            try { result = m.Invoke(c, args); }
            catch (Exception error) { Report(error); return; }
            if (result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        // Recomputes activeInHierarchy below go and sends Awake/OnEnable or OnDisable as it changes.
        internal static void Refresh(GameObject go)
        {
            bool now = go.activeInHierarchy;
            if (now == go.activeH || go.destroyed) return;
            go.activeH = now;
            Version++;
            if (!go.IsAsset)
                foreach (var c in go.comps.ToArray())
                {
                    if (go.activeH != now || c.destroyed) break;
                    if (now) Wake(c);
                    else Sleep(c);
                }
            foreach (var child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, c.Messages.Awake);
            }
            if (c.Enabled && c.go.activeH && !c.destroyed) Enable(c);
        }

        static void Sleep(Component c)
        {
            Disable(c);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void Enable(Component c)
        {
            if (c.enabledCalled) return;
            c.enabledCalled = true;
            var m = c.Messages;
            if (m.Looped) { live.Add(c); phases = null; }
            if (m.Start == null) c.started = true;
            else if (!c.started) pendingStart.Add(c);
            Call(c, m.OnEnable);
        }

        internal static void Disable(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            if (c.Messages.Looped) { live.Remove(c); phases = null; }
            Call(c, c.Messages.OnDisable);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj || obj.dying || obj is Transform) return;
            obj.dying = true;
            if (obj is GameObject go)
            {
                var tree = go.GetComponentsInChildren<Transform>(true).Select(x => x.gameObject).ToArray();
                foreach (var g in tree) g.dying = true;
                foreach (var g in tree) foreach (var c in g.comps.ToArray()) Sleep(c);
                foreach (var g in tree) foreach (var c in g.comps.ToArray()) if (c.awoken) Call(c, c.Messages.OnDestroy);
                go.transform.parentT?.children.Remove(go.transform);
                foreach (var g in tree)
                {
                    foreach (var c in g.comps) { c.destroyed = true; Components.Remove(c); }
                    g.destroyed = true;
                    Objects.Remove(g);
                }
            }
            else if (obj is Component c)
            {
                Sleep(c);
                if (c.awoken) Call(c, c.Messages.OnDestroy);
                c.go.comps.Remove(c);
                Components.Remove(c);
            }
            obj.destroyed = true;
            Version++;
        }

        static void FlushDestroys()
        {
            while (PendingDestroys.Count > 0)
            {
                var batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        static readonly Func<Messages, MethodInfo>[] phaseMessages = { m => m.Update, m => m.FixedUpdate, m => m.LateUpdate, m => m.OnGUI };

        static Component[][] Phases()
        {
            if (phases != null) return phases;
            var sorted = Sorted(live);
            return phases = phaseMessages.Select(p => sorted.Where(c => p(c.Messages) != null).ToArray()).ToArray();
        }

        static Component[] Sorted(IEnumerable<Component> list) =>
            list.OrderBy(c => c.Messages.Order).ThenBy(c => c.GetInstanceID()).ToArray();

        static void Run(Component[] list, Func<Messages, MethodInfo> message)
        {
            foreach (var c in list)
                if (c.enabledCalled && c.started && !c.destroyed) Call(c, message(c.Messages));
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = Sorted(pendingStart);
                pendingStart.Clear();
                foreach (var c in batch)
                {
                    if (c.started || !c.enabledCalled || c.destroyed) continue;
                    c.started = true;
                    Call(c, c.Messages.Start);
                }
            }
        }

        static void RunCoroutines()
        {
            int count = Coroutines.Count;
            for (int i = 0; i < count; i++)
            {
                var co = Coroutines[i];
                if (co.Ready) co.Advance();
            }
            Coroutines.RemoveAll(co => co.done);
        }

        // The Unity messages of one type, found by reflection on private and public instance methods.
        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> cache = new();
            readonly Type type;
            readonly Dictionary<string, MethodInfo> named = new();
            internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
            internal int Order;
            internal bool Looped => Update != null || FixedUpdate != null || LateUpdate != null || OnGUI != null;

            Messages(Type t)
            {
                type = t;
                Awake = Get("Awake"); OnEnable = Get("OnEnable"); Start = Get("Start"); Update = Get("Update");
                FixedUpdate = Get("FixedUpdate"); LateUpdate = Get("LateUpdate"); OnGUI = Get("OnGUI");
                OnDisable = Get("OnDisable"); OnDestroy = Get("OnDestroy");
                Order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
            }

            internal static Messages Of(Type t)
            {
                if (!cache.TryGetValue(t, out var m)) cache[t] = m = new Messages(t);
                return m;
            }

            MethodInfo Get(string name, Type argument = null)
            {
                for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        var p = m.GetParameters();
                        if (argument == null ? p.Length == 0 : p.Length == 1 && p[0].ParameterType.IsAssignableFrom(argument)) return m;
                    }
                return null;
            }

            internal MethodInfo Named(string name, object argument)
            {
                var key = name + "/" + argument?.GetType().FullName;
                if (!named.TryGetValue(key, out var m))
                    named[key] = m = (argument != null ? Get(name, argument.GetType()) : null) ?? Get(name);
                return m;
            }
        }
    }
}

// Stands in for Unity: the player loop (boot hooks, frames, messages, coroutines, destroy, quit). Not the engine; only what Torlavex calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Func<bool> ready, Action then)> waits = new List<(Func<bool>, Action)>();
        static readonly List<(MonoBehaviour owner, string method, double at, float repeat)> invokes = new List<(MonoBehaviour, string, double, float)>();
        static readonly List<(Object target, double at)> doomed = new List<(Object, double)>();
        static readonly LoopContext context = new LoopContext();
        static bool quitAsked, focusSent;
        static int quitCode;


        public static bool Booted { get; private set; }
        public static bool HasQuit { get; private set; }
        public static int ExitCode { get; private set; }

        public static void Boot(Action loadScene = null, params Assembly[] gameAssemblies)
        {
            if (Booted) Reset();
            Booted = true;
            context.thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Begin();
            var assemblies = gameAssemblies != null && gameAssemblies.Length > 0 ? gameAssemblies : GameAssemblies();
            var hooks = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (var assembly in assemblies.Distinct())
            {
                if (assembly == typeof(EngineLoop).Assembly) continue;
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => !t.ContainsGenericParameters))
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } hook && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                            hooks.Add((method, hook.loadType));
            }
            void RunHooks(RuntimeInitializeLoadType when)
            {
                foreach (var (method, _) in hooks.Where(h => h.when == when))
                    try { method.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            RunHooks(RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunHooks(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunHooks(RuntimeInitializeLoadType.BeforeSceneLoad);
            if (loadScene != null)
                try { loadScene(); } catch (Exception e) { Debug.LogException(e); }
            Time.SceneLoaded();
            Safe(SceneManagement.SceneManager.NotifyLoaded);
            RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // The loaded assemblies built against this one, and those the entry program references.
        static Assembly[] GameAssemblies()
        {
            var found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            foreach (var name in Assembly.GetEntryAssembly()?.GetReferencedAssemblies() ?? new AssemblyName[0])
                try { found.Add(Assembly.Load(name)); } catch (Exception) { }
            var engine = typeof(EngineLoop).Assembly.GetName().Name;
            return found.Distinct().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == engine)).ToArray();
        }

        public static void Step()
        {
            if (SynchronizationContext.Current != context) { context.thread = Thread.CurrentThread; SynchronizationContext.SetSynchronizationContext(context); }
            Time.NextFrame();
            var began = Time.realtimeSinceStartupAsDouble;
            Safe(InputSystem.InputSystem.Update);
            for (var fixedSteps = Time.FixedSteps(); fixedSteps > 0; fixedSteps--)
            {
                Time.inFixedStep = true;
                foreach (var b in Snapshot()) if (b.started && b.live && b.fixedUpdate != null) Safe(b.fixedUpdate);
                Time.inFixedStep = false;
            }
            RunStarts();
            if (!focusSent) { focusSent = true; foreach (var b in Snapshot()) if (b.live) Send(b, "OnApplicationFocus", true); }
            foreach (var b in Snapshot()) if (b.started && b.live && b.update != null) Safe(b.update);
            ResumeCoroutines(false);
            context.RunPosted();
            RunWaits();
            RunInvokes();
            Safe(UIElements.Scheduler.Tick);
            RunStarts();
            foreach (var b in Snapshot()) if (b.started && b.live && b.lateUpdate != null) Safe(b.lateUpdate);
            Application.BeforeRender();
            Rendering.RenderPipelineManager.RenderFrame();
            ResumeCoroutines(true);
            RunDestroys(false);
            Time.lastFrameMs = (Time.realtimeSinceStartupAsDouble - began) * 1000.0;
            if (quitAsked) Quit();
        }

        public static int Run(int maxFrames = int.MaxValue)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (var frame = 0; frame < maxFrames && !HasQuit; frame++)
            {
                var started = clock.Elapsed.TotalSeconds;
                Step();
                var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : Application.isBatchMode ? 0 : 60;
                if (fps <= 0 || Time.captureDeltaTime > 0f || HasQuit) continue;
                var rest = 1.0 / fps - (clock.Elapsed.TotalSeconds - started);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            return HasQuit ? ExitCode : -1;
        }

        public static void Pause(bool paused)
        {
            foreach (var b in Snapshot()) if (b.live) Send(b, "OnApplicationPause", paused);
        }

        public static void Focus(bool focused)
        {
            Application.isFocused = focused;
            Application.RaiseFocus(focused);
            foreach (var b in Snapshot()) if (b.live) Send(b, "OnApplicationFocus", focused);
        }

        public static void Reset()
        {
            foreach (var root in Roots.ToArray()) DestroyNow(root);
            Roots.Clear(); behaviours.Clear(); toStart.Clear(); coroutines.Clear(); waits.Clear(); invokes.Clear(); doomed.Clear();
            context.Clear();
            quitAsked = focusSent = HasQuit = Booted = false;
            ExitCode = 0;
            Resources.ClearCache();
            Time.Begin();
        }

        internal static void AskQuit(int code) { quitAsked = true; quitCode = code; }

        static void Quit()
        {
            quitAsked = false;
            if (!Application.AllowQuit()) return;
            foreach (var b in Snapshot()) if (b.live) Send(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var root in Roots.ToArray()) DestroyNow(root);
            ExitCode = quitCode;
            HasQuit = true;
        }

        static MonoBehaviour[] Snapshot() => behaviours.ToArray();

        static void Safe(Action action)
        {
            if (action == null) return;
            try { action(); } catch (Exception e) { Debug.LogException(e); }
        }

        // Messages: instance methods by name, of any access, found on the class or its bases.
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        static MethodInfo Message(Type type, string name, int arguments)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name, arguments), out var found)) return found;
                for (var t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arguments && !m.ContainsGenericParameters);
                return messages[(type, name, arguments)] = found;
            }
        }

        internal static object Send(Object target, string name, params object[] arguments)
        {
            var method = Message(target.GetType(), name, arguments.Length);
            if (method == null) return null;
            try { return method.Invoke(target, arguments); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return null;
        }

        static Action Bind(MonoBehaviour b, string name)
        {
            var method = Message(b.GetType(), name, 0);
            return method != null && method.ReturnType == typeof(void) ? (Action)Delegate.CreateDelegate(typeof(Action), b, method) : null;
        }

        // Activation: Awake once the game object is active, OnEnable/OnDisable when active-and-enabled flips.
        internal static void RefreshTree(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Refresh(c);
            foreach (var child in go.transform.children.ToArray()) RefreshTree(child.go);
        }

        internal static void Refresh(Component c)
        {
            if (c.destroyed || c.go.destroyed) return;
            var active = c.go.activeInHierarchy;
            if (active && !c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour m)
                {
                    m.update = Bind(m, "Update"); m.lateUpdate = Bind(m, "LateUpdate"); m.fixedUpdate = Bind(m, "FixedUpdate");
                    var order = Order(m);
                    var at = behaviours.FindLastIndex(b => Order(b) <= order);
                    behaviours.Insert(at + 1, m);
                    Send(m, "Awake");
                    if (c.destroyed) return;
                    active = c.go.activeInHierarchy;
                }
            }
            var want = active && c.awoken && (!(c is Behaviour b) || b.enabled);
            if (want == c.live) return;
            c.live = want;
            if (!(c is MonoBehaviour mb)) return;
            if (want)
            {
                Send(mb, "OnEnable");
                if (!mb.started && !mb.startQueued) { mb.startQueued = true; toStart.Add(mb); }
            }
            else
            {
                Send(mb, "OnDisable");
                if (!c.go.activeInHierarchy) StopCoroutines(mb);
            }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(MonoBehaviour b)
        {
            if (!orders.TryGetValue(b.GetType(), out var order))
                orders[b.GetType()] = order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        static void RunStarts()
        {
            while (toStart.Count > 0)
            {
                var batch = toStart.ToArray();
                toStart.Clear();
                foreach (var b in batch)
                {
                    b.startQueued = false;
                    if (b.destroyed || b.started) continue;
                    if (!b.live) continue;
                    b.started = true;
                    var start = Message(b.GetType(), "Start", 0);
                    if (start == null) continue;
                    try
                    {
                        if (start.Invoke(b, null) is IEnumerator routine) StartCoroutine(b, routine);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
                }
            }
        }

        // Coroutines: each runs its nested enumerators on one stack; a yielded value says when it resumes.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("StartCoroutine: the routine is null.");
            if (!owner.go.activeInHierarchy || owner.destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine coroutine, IEnumerator routine)
        {
            foreach (var c in coroutines)
                if (c.owner == owner && (ReferenceEquals(c, coroutine) || (routine != null && ReferenceEquals(c.routine, routine)))) c.done = true;
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in coroutines) if (ReferenceEquals(c.owner, owner)) c.done = true; }

        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; break; }
                var e = c.stack.Peek();
                bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception error) { Debug.LogException(error, c.owner); c.done = true; break; }
                if (c.done) break;
                if (!moved) { c.stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y;
                c.waitFrame = Time.frameCount;
                if (y is WaitForSeconds seconds) c.waitUntil = Time.timeAsDouble + seconds.seconds;
                return;
            }
            c.stack.Clear();
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.timeAsDouble >= c.waitUntil;
                case Coroutine other: return !endOfFrame && (other.done || other == null);
                case AsyncOperation operation: return !endOfFrame && operation.isDone;
                // Yielding a Task holds the coroutine until the task completes. Unity has no such
                // case: it treats a Task like any other unrecognised yielded object and resumes on
                // the next frame.
                case Task task: return !endOfFrame && task.IsCompleted;
                // Every other yielded value, null included, resumes on the first Update pass of a
                // later frame. This also covers a yielded WaitForFixedUpdate, so it does not
                // resume right after the fixed step as it would in Unity.
                default: return !endOfFrame && Time.frameCount > c.waitFrame;
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
                if (!c.done && (c.owner.destroyed || !c.owner.go.activeInHierarchy)) c.done = true;
                else if (!c.done && Ready(c, endOfFrame)) Advance(c);
            coroutines.RemoveAll(c => c.done);
        }

        // Waits polled once a frame (Awaitable, AsyncOperation.completed, Resources.LoadAsync).
        internal static void When(Func<bool> ready, Action then) { lock (waits) waits.Add((ready, then)); }

        static void RunWaits()
        {
            (Func<bool> ready, Action then)[] now;
            lock (waits) now = waits.ToArray();
            foreach (var w in now)
            {
                bool ready;
                try { ready = w.ready(); } catch (Exception e) { Debug.LogException(e); ready = true; }
                if (!ready) continue;
                lock (waits) waits.Remove(w);
                Safe(w.then);
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat)
            => invokes.Add((owner, method, Time.timeAsDouble + time, repeat));
        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => invokes.Exists(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (Time.timeAsDouble < i.at || !i.owner.live) continue;
                invokes.Remove(i);
                if (i.repeat > 0f) invokes.Add((i.owner, i.method, i.at + i.repeat, i.repeat));
                Send(i.owner, i.method);
            }
        }

        // Destroy: at the end of the frame (or after t seconds); DestroyImmediate at once.
        internal static void Destroy(Object target, float t)
        {
            if (!Object.Alive(target)) return;
            if (target is Transform) { Debug.LogError("Destroying the transform component is not allowed; destroy its game object."); return; }
            doomed.Add((target, t > 0f ? Time.timeAsDouble + t : double.MinValue));
        }

        static void RunDestroys(bool all)
        {
            var now = doomed.Where(d => all || d.at <= Time.timeAsDouble).ToArray();
            foreach (var d in now) doomed.Remove(d);
            foreach (var d in now) DestroyNow(d.target);
        }

        internal static void DestroyNow(Object target)
        {
            if (!Object.Alive(target)) return;
            switch (target)
            {
                case GameObject go:
                    if (go.transform.parentT is null) Roots.Remove(go); else go.transform.parentT.children.Remove(go.transform);
                    Tear(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed; destroy its game object.");
                    break;
                case Component c:
                    if (c.live && c is MonoBehaviour m) { c.live = false; Send(m, "OnDisable"); }
                    c.go.components.Remove(c);
                    End(c);
                    break;
                default:
                    target.destroyed = true;
                    if (target is ScriptableObject) { Send(target, "OnDisable"); Send(target, "OnDestroy"); }
                    Object.Forget(target);
                    break;
            }
        }

        static void Tear(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c.live && c is MonoBehaviour m) { c.live = false; Send(m, "OnDisable"); }
            foreach (var child in go.transform.children.ToArray()) Tear(child.go);
            foreach (var c in go.components.ToArray()) End(c);
            go.destroyed = true;
            Object.Forget(go);
        }

        static void End(Component c)
        {
            var awoken = c.awoken;
            c.live = false;
            if (c is MonoBehaviour m)
            {
                StopCoroutines(m);
                invokes.RemoveAll(i => ReferenceEquals(i.owner, m));
                if (awoken) Send(m, "OnDestroy");
                behaviours.Remove(m);
                toStart.Remove(m);
                m.CancelDestroyToken();
            }
            c.destroyed = true;
            Object.Forget(c);
        }

        // async/await continuations posted on the loop thread run during Step, as in Unity.
        sealed class LoopContext : SynchronizationContext
        {
            internal Thread thread;
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == thread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;

            internal void RunPosted()
            {
                for (var n = posted.Count; n > 0 && posted.TryDequeue(out var item); n--)
                    try { item.callback(item.state); } catch (Exception e) { Debug.LogException(e); }
            }
            internal void Clear() { while (posted.TryDequeue(out _)) { } }
        }
    }
}

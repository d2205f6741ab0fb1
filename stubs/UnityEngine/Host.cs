// Stand-in for the engine's player loop. The host (the example or a test) starts play, runs frames
// and quits; each frame advances Time, calls Start and Update, steps coroutines, runs OnGUI, runs work
// posted to the main thread and carries out destroys.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine {
    public static partial class EngineHost {
        private static readonly List<Component> s_components = new();
        private static readonly List<(Object obj, float at)> s_destroys = new();
        private static MainThreadContext s_context;

        public static bool IsPlaying { get; private set; }

        static partial void InputBeginFrame();
        static partial void InputEndFrame();
        static partial void GUIBeginFrame();
        static partial void GraphicsBeginFrame();
        static partial void ResetInput();
        static partial void ResetUI();
        static partial void ResetGraphics();
        static partial void ResetLocalization();

        /// <summary>
        /// Starts play like a scene load: every existing component gets Awake and OnEnable in
        /// creation order; the calling thread becomes the main thread.
        /// </summary>
        public static void StartPlay() {
            if (IsPlaying) return;
            IsPlaying = true;
            s_context = new MainThreadContext(Thread.CurrentThread);
            SynchronizationContext.SetSynchronizationContext(s_context);
            Time.Reset();
            foreach (var c in s_components.ToArray())
                Wake(c);
        }

        /// <summary>
        /// Runs one frame of deltaTime seconds.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f) {
            if (!IsPlaying) StartPlay();
            InputBeginFrame();
            GraphicsBeginFrame();
            Time.Advance(deltaTime);
            var live = Behaviours().ToArray();
            foreach (var b in live)
                if (!b.Started && IsLive(b)) {
                    b.Started = true;
                    b.SendMessageNow("Start");
                }
            foreach (var b in live)
                if (b.Started && IsLive(b)) b.SendMessageNow("Update");
            foreach (var b in live)
                if (b.Started && IsLive(b)) b.SendMessageNow("LateUpdate");
            // Coroutines step after LateUpdate in this stub; in Unity a coroutine that yields null
            // resumes after Update and before LateUpdate.
            foreach (var b in live)
                if (b.gameObject.activeInHierarchy) b.StepCoroutines();
            GUIBeginFrame();
            // OnGUI runs once per frame here; Unity calls OnGUI several times a frame, once for
            // each GUI event such as layout and repaint.
            foreach (var b in Behaviours().ToArray())
                if (b.Started && IsLive(b)) b.SendMessageNow("OnGUI");
            s_context.RunPosted();
            DestroyDue();
            InputEndFrame();
        }

        /// <summary>
        /// Quits like the player: OnApplicationQuit to every script, then the scene is unloaded.
        /// </summary>
        public static void Quit() {
            if (!IsPlaying) return;
            foreach (var b in Behaviours().Where(b => b.gameObject.activeInHierarchy).ToArray())
                b.SendMessageNow("OnApplicationQuit");
            PlayerPrefs.Save();
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToArray())
                DestroyNow(go);
            IsPlaying = false;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>
        /// Drops every object without messages, for a fresh scene.
        /// </summary>
        public static void Reset() {
            IsPlaying = false;
            foreach (var go in GameObject.All) go.IsDestroyed = true;
            foreach (var c in s_components) c.IsDestroyed = true;
            GameObject.All.Clear();
            s_components.Clear();
            s_destroys.Clear();
            SynchronizationContext.SetSynchronizationContext(null);
            Time.Reset();
            PlayerPrefs.Reload();
            ResetInput();
            ResetUI();
            ResetGraphics();
            ResetLocalization();
        }

        private static IEnumerable<MonoBehaviour> Behaviours() => s_components.OfType<MonoBehaviour>();

        private static bool IsLive(MonoBehaviour b) => !b.IsDestroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void ComponentAdded(Component c) {
            s_components.Add(c);
            if (IsPlaying) Wake(c);
        }

        /// <summary>
        /// Awake once the object is active, then OnEnable if the script is enabled.
        /// </summary>
        private static void Wake(Component c) {
            if (c is not MonoBehaviour b || b.IsDestroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.Awoken) {
                b.Awoken = true;
                b.SendMessageNow("Awake");
            }
            if (b.enabled && !b.OnEnableCalled && !b.IsDestroyed && b.gameObject.activeInHierarchy) {
                b.OnEnableCalled = true;
                b.SendMessageNow("OnEnable");
            }
        }

        private static void Sleep(MonoBehaviour b, bool stopCoroutines) {
            if (stopCoroutines) b.StopAllCoroutines();
            if (!b.OnEnableCalled) return;
            b.OnEnableCalled = false;
            b.SendMessageNow("OnDisable");
        }

        internal static void EnabledChanged(Behaviour behaviour) {
            if (!IsPlaying || behaviour is not MonoBehaviour b) return;
            if (b.enabled) Wake(b);
            else Sleep(b, false);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active) {
            if (!IsPlaying) return;
            var scripts = go.GetComponentsInChildren<MonoBehaviour>(true)
                .OrderBy(s => s_components.IndexOf(s)).ToArray();
            foreach (var s in scripts) {
                if (active) Wake(s);
                else if (!s.gameObject.activeInHierarchy) Sleep(s, true);
            }
        }

        internal static void ScheduleDestroy(Object obj, float at) {
            lock (s_destroys) s_destroys.Add((obj, at));
        }

        private static void DestroyDue() {
            List<Object> due;
            lock (s_destroys) {
                due = s_destroys.Where(d => d.at <= Time.time).Select(d => d.obj).ToList();
                s_destroys.RemoveAll(d => d.at <= Time.time);
            }
            foreach (var obj in due)
                if (obj) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj) {
            switch (obj) {
                case GameObject go:
                    foreach (Transform child in go.transform)
                        DestroyNow(child.gameObject);
                    foreach (var c in go.Components.ToArray())
                        DestroyNow(c);
                    go.transform.parent?.DetachChild(go.transform);
                    GameObject.All.Remove(go);
                    break;
                // Destroying a Transform is silently ignored in this stub; Unity logs an error
                // saying that destroying the Transform component is not permitted.
                case Transform:
                    return;
                case Component c:
                    if (c is MonoBehaviour b) {
                        if (IsPlaying) Sleep(b, true);
                        if (b.Awoken && IsPlaying) b.SendMessageNow("OnDestroy");
                    }
                    c.gameObject?.Components.Remove(c);
                    s_components.Remove(c);
                    break;
            }
            obj.IsDestroyed = true;
        }

        /// <summary>
        /// SynchronizationContext.Current on the main thread: Post runs the callback there during
        /// the next frame.
        /// </summary>
        private sealed class MainThreadContext : SynchronizationContext {
            private readonly Thread _main;
            private readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _posted = new();

            public MainThreadContext(Thread main) => _main = main;

            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state) {
                if (Thread.CurrentThread == _main) {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s => { d(s); done.Set(); }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void RunPosted() {
                var n = _posted.Count;
                for (var i = 0; i < n && _posted.TryDequeue(out var item); i++) {
                    try {
                        item.cb(item.state);
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}

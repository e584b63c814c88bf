// Stand-in for the Unity engine's player loop and input: the host-facing API in
// UnityEngine.StandIn (EngineLoop.RunFrame, HostInput) plus Time and Input, and the main
// thread's synchronization context: an await on the main thread continues in a later frame on
// the main thread, as in the engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>The host drives the engine with one RunFrame call per frame.</summary>
    public static partial class EngineLoop
    {
        /// <summary>Raised at the end of each frame, after destruction (hosts hook checks here).</summary>
        public static event Action FrameEnded;

        private static readonly MainThreadContext Context = new MainThreadContext();

        /// <summary>Makes the calling thread the engine's main thread: awaits on it continue in the frame loop.</summary>
        public static void EnterMainThread()
        {
            if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context);
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

            /// <summary>Runs what was posted before this frame's turn; later posts wait for the next frame.</summary>
            public void Run()
            {
                for (int count = _posted.Count; count > 0 && _posted.TryDequeue(out var work); count--)
                {
                    try { work.Callback(work.State); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        /// <summary>
        /// Runs one frame: advances Time, processes queued async scene loads/unloads, runs pending
        /// Start, Update, coroutines, Invoke, LateUpdate, OnGUI, end-of-frame coroutines, and the
        /// destructions queued by Object.Destroy.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            if (deltaTime < 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            EnterMainThread();
            Time.Advance(deltaTime);
            HostInput.BeginFrame();

            SceneRegistry.ProcessQueue();
            Context.Run();
            Lifecycle.RunStarts();
            Lifecycle.RunMessage("FixedUpdate");
            Lifecycle.RunMessage("Update");
            Coroutines.Run(endOfFrame: false);
            Lifecycle.RunMessage("LateUpdate");
            AudioListener.RunFilterReads(deltaTime);
            Lifecycle.RunMessage("OnGUI");
            Coroutines.Run(endOfFrame: true);
            Lifecycle.FlushDestroyQueue();

            HostInput.EndFrame();
            Action ended = FrameEnded;
            if (ended != null)
            {
                try { ended(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    /// <summary>Keys the host presses and releases; Input reads them per frame.</summary>
    public static partial class HostInput
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingUp = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static void Press(KeyCode key)
        {
            lock (s_Held)
            {
                if (s_Held.Add(key)) s_PendingDown.Add(key);
            }
        }

        public static void Release(KeyCode key)
        {
            lock (s_Held)
            {
                if (s_Held.Remove(key)) s_PendingUp.Add(key);
            }
        }

        internal static bool IsHeld(KeyCode key)
        {
            lock (s_Held) return s_Held.Contains(key) || Up.Contains(key) && Down.Contains(key);
        }

        internal static void BeginFrame()
        {
            lock (s_Held)
            {
                Down.Clear(); Up.Clear();
                Down.UnionWith(s_PendingDown); Up.UnionWith(s_PendingUp);
                s_PendingDown.Clear(); s_PendingUp.Clear();
            }
        }

        internal static void EndFrame()
        {
            lock (s_Held) { Down.Clear(); Up.Clear(); }
        }
    }
}

namespace UnityEngine
{
    public static partial class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static double s_Time;
        private static double s_Unscaled;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt;
            smoothDeltaTime = deltaTime;
            s_Time += deltaTime;
            s_Unscaled += dt;
        }

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Real time since start: the host's frame clock or the wall clock, whichever is further.</summary>
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        public static double realtimeSinceStartupAsDouble => Math.Max(s_Clock.Elapsed.TotalSeconds, s_Unscaled);
    }

    public static partial class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandIn.HostInput.Down.Contains(key);
        public static bool GetKey(KeyCode key) => StandIn.HostInput.IsHeld(key);
    }
}

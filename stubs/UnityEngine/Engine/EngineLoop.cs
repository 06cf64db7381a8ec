// Stand-in for Unity's engine API (not the real engine): the frame loop hook the player and the tests drive.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>Drives the stand-in engine: scene loading, frames, shutdown, and the main-thread SynchronizationContext.</summary>
    public static class EngineLoop
    {
        static MainThreadContext context;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; set; }

        /// <summary>Exit code passed to Application.Quit(int).</summary>
        public static int ExitCode { get; set; }

        /// <summary>The main-thread context (pumped in Frame).</summary>
        public static SynchronizationContext Context => context;

        /// <summary>Thread that called Install.</summary>
        public static int MainThreadId { get; private set; }

        /// <summary>Raised at the start of every frame, after time advances (input frame boundary).</summary>
        public static event Action BeforeFrame;

        /// <summary>Raised by Reset so other stand-in parts can drop their state.</summary>
        public static event Action Resetting;

        /// <summary>Makes the calling thread the main thread and installs the SynchronizationContext on it.</summary>
        public static void Install()
        {
            if (context == null) context = new MainThreadContext();
            MainThreadId = Environment.CurrentManagedThreadId;
            context.mainThread = MainThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        static void EnsureInstalled()
        {
            if (context == null || SynchronizationContext.Current != context) Install();
        }

        /// <summary>Drops every object and all engine state (for tests), then installs the context.</summary>
        public static void Reset()
        {
            Runtime.Clear();
            context?.Drain();
            Time.ResetAll();
            Screen.ResetAll();
            QualitySettings.ResetAll();
            RenderSettings.ResetAll();
            PlayerPrefs.Forget();
            Resources.Forget();
            QuitRequested = false;
            ExitCode = 0;
            try { Resetting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            Install();
        }

        /// <summary>From here until EndSceneLoad, new objects wait for their Awake/OnEnable.</summary>
        public static void BeginSceneLoad()
        {
            EnsureInstalled();
            Runtime.sceneLoading = true;
        }

        /// <summary>Runs Awake for all waiting objects, then OnEnable, in creation order.</summary>
        public static void EndSceneLoad()
        {
            EnsureInstalled();
            Runtime.EndSceneLoad();
        }

        /// <summary>Stand-in hook: makes a root GameObject a prefab asset (outside the scene: no messages, not found, not hit,
        /// activeInHierarchy false); Instantiate of it gives live scene objects.</summary>
        public static GameObject MakePrefab(GameObject root)
        {
            root.transform.SetParent(null, true);
            bool was = root.activeInHierarchy;
            root.isPrefab = true;
            if (was) Runtime.Refresh(root);
            return root;
        }

        /// <summary>One whole frame: time, input boundary, posted work, Start, Update, coroutines, LateUpdate, end of frame, Destroy.</summary>
        public static void Frame(float realDeltaSeconds)
        {
            EnsureInstalled();
            Time.Advance(realDeltaSeconds);
            Hook(BeforeFrame);
            context.Pump();
            Runtime.RunStarts();
            Runtime.RunUpdates(false);
            Coroutines.Tick(false);
            Runtime.RunUpdates(true);
            Coroutines.Tick(true);
            Runtime.ProcessDestroyQueue();
            Runtime.Compact();
        }

        /// <summary>OnApplicationQuit, then OnDisable/OnDestroy of all live objects; saves PlayerPrefs.</summary>
        public static void Shutdown()
        {
            EnsureInstalled();
            context.Pump();
            Runtime.Shutdown();
            PlayerPrefs.Save();
        }

        static void Hook(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Queue of work posted to the main thread; run in Frame.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal int mainThread;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                done.Wait();
                if (error != null) throw error;
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                int n = queue.Count;
                for (int i = 0; i < n && queue.TryDequeue(out var item); i++)
                {
                    try { item.cb(item.state); } catch (Exception e) { Debug.LogException(e); }
                }
            }

            internal void Drain() { while (queue.TryDequeue(out _)) { } }
        }
    }
}

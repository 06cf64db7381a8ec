// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: init, the callback
// pump and the call-result / callback handles. Results and callbacks are queued and delivered only
// inside SteamAPI.RunCallbacks, as Steam does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public enum ESteamAPIInitResult
    {
        k_ESteamAPIInitResult_OK = 0,
        k_ESteamAPIInitResult_FailedGeneric = 1,
        k_ESteamAPIInitResult_NoSteamClient = 2,
        k_ESteamAPIInitResult_VersionMismatch = 3,
    }

    public static class SteamAPI
    {
        /// <summary>
        /// Stand-in only: what InitEx answers. OK unless the environment variable QUAVIVEX_STEAM_INIT
        /// names another result (e.g. NoSteamClient), so a "Steam that fails to start" can be tried.
        /// </summary>
        public static ESteamAPIInitResult StandInInitResult { get; set; } = FromEnvironment();

        internal static bool Initialized { get; private set; }

        static ESteamAPIInitResult FromEnvironment()
        {
            string v = Environment.GetEnvironmentVariable("QUAVIVEX_STEAM_INIT");
            return !string.IsNullOrEmpty(v)
                && (Enum.TryParse(v, true, out ESteamAPIInitResult r) || Enum.TryParse("k_ESteamAPIInitResult_" + v, true, out r))
                ? r : ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
        }

        /// <summary>Starts a fresh Steam session: nothing queued, no handles registered, no stats set, no rich presence.</summary>
        public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg)
        {
            Dispatcher.Clear();
            SteamUserStats.Clear();
            var r = StandInInitResult;
            Initialized = r == ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
            if (Initialized) SteamFriends.SignIn();
            OutSteamErrMsg = Initialized ? "" : "Steam stand-in set to fail (" + r + ")";
            return r;
        }

        /// <summary>Delivers every result and callback queued before this call.</summary>
        public static void RunCallbacks()
        {
            if (Initialized) Dispatcher.Run();
        }

        /// <summary>Leaves the lobbies this copy owns and drops every pending delivery.</summary>
        public static void Shutdown()
        {
            if (!Initialized) return;
            SteamMatchmaking.LeaveOwned();
            SteamFriends.SignOut();
            Dispatcher.Clear();
            Initialized = false;
        }
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    /// <summary>Queue of pending deliveries, plus the handles waiting for them.</summary>
    static class Dispatcher
    {
        static readonly object gate = new object();
        static readonly Queue<Action> pending = new Queue<Action>();
        static readonly Dictionary<ulong, object> calls = new Dictionary<ulong, object>();
        static readonly List<object> callbacks = new List<object>();
        static ulong nextCall = 1;

        internal static void Clear()
        {
            lock (gate) { pending.Clear(); calls.Clear(); callbacks.Clear(); }
        }

        /// <summary>An async call: the result is made (and the work done) in the next RunCallbacks.</summary>
        internal static SteamAPICall_t Post<T>(Func<T> make) where T : struct
        {
            lock (gate)
            {
                var handle = new SteamAPICall_t(nextCall++);
                pending.Enqueue(() =>
                {
                    T result = make();
                    CallResult<T> target;
                    lock (gate)
                    {
                        target = calls.TryGetValue(handle.m_SteamAPICall, out var o) ? o as CallResult<T> : null;
                        if (target != null) calls.Remove(handle.m_SteamAPICall);
                    }
                    target?.Deliver(result);
                });
                return handle;
            }
        }

        internal static void Listen(object callback)
        {
            lock (gate) callbacks.Add(callback);
        }

        /// <summary>A callback: delivered in the next RunCallbacks to every handle registered for its type.</summary>
        internal static void Raise<T>(T value) where T : struct
        {
            lock (gate)
                pending.Enqueue(() =>
                {
                    Callback<T>[] targets;
                    lock (gate) targets = callbacks.OfType<Callback<T>>().ToArray();
                    foreach (var t in targets) t.Deliver(value);
                });
        }

        internal static void Watch(ulong handle, ulong replaced, object target)
        {
            lock (gate)
            {
                if (replaced != 0 && calls.TryGetValue(replaced, out var o) && o == target) calls.Remove(replaced);
                calls[handle] = target;
            }
        }

        internal static void Run()
        {
            // Only what was queued before this call; deliveries queued by handlers wait for the next
            // one, and so does the rest if a handler throws.
            int n;
            lock (gate) n = pending.Count;
            for (int i = 0; i < n; i++)
            {
                Action a;
                lock (gate) { if (pending.Count == 0) return; a = pending.Dequeue(); }
                a();
            }
        }
    }

    /// <summary>Receives the result of one async call; a new Set replaces the pending call.</summary>
    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        APIDispatchDelegate func;
        ulong handle;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { func = func };

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            Dispatcher.Watch(hAPICall.m_SteamAPICall, handle, this);
            handle = hAPICall.m_SteamAPICall;
        }

        internal void Deliver(T result)
        {
            handle = 0;
            func?.Invoke(result, false);
        }
    }

    /// <summary>A callback registration: its delegate gets every callback of its type that Steam raises.</summary>
    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T> { func = func };
            Dispatcher.Listen(c);
            return c;
        }

        internal void Deliver(T value) => func?.Invoke(value);
    }
}

// Stand-in for Unity Gaming Services' core package (Unity.Services.Core), not the real service:
// initialisation is local and always succeeds, after a tiny delay on the thread pool.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    /// <summary>Options for <see cref="UnityServices.InitializeAsync"/> (the stand-in keeps only the profile).</summary>
    public class InitializationOptions
    {
        internal string Profile;
    }

    public static class UnityServices
    {
        static readonly object gate = new object();
        static Task initTask;
        static volatile ServicesInitializationState state;

        public static ServicesInitializationState State => state;

        /// <summary>Initialises the services once; later calls share the first call's task.</summary>
        public static Task InitializeAsync(InitializationOptions options)
        {
            lock (gate)
            {
                if (initTask != null) return initTask;
                state = ServicesInitializationState.Initializing;
                return initTask = Task.Run(async () =>
                {
                    await Task.Delay(1).ConfigureAwait(false);
                    state = ServicesInitializationState.Initialized;
                });
            }
        }
    }

    /// <summary>Base of every service failure (sign-in, relay, …).</summary>
    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message, Exception innerException = null)
            : base(message, innerException) { }
    }
}

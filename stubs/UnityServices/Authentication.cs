// Stand-in for Unity's Authentication service (Unity.Services.Authentication), not the real service:
// anonymous sign-in succeeds on this machine once UnityServices is initialised.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// Imitates anonymous sign-in locally: the shared service waits briefly on the thread pool and
    /// throws AuthenticationException unless UnityServices has finished initialising. Otherwise it
    /// marks itself signed in, with no network request.
    /// </summary>
    public class SignInOptions { }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();

        sealed class LocalAuthentication : IAuthenticationService
        {
            volatile bool signedIn;

            public bool IsSignedIn => signedIn;

            public Task SignInAnonymouslyAsync(SignInOptions options = null) => Task.Run(async () =>
            {
                await Task.Delay(1).ConfigureAwait(false);
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    throw new AuthenticationException(0, "Unity Services are not initialized.");
                signedIn = true;
            });
        }
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message, Exception innerException = null)
            : base(errorCode, message, innerException) { }
    }

    public static class AuthenticationExtensions
    {
        /// <summary>Chooses the sign-in profile: letters, digits, '-' and '_', at most 30 characters.</summary>
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            bool ok = !string.IsNullOrEmpty(profile) && profile.Length <= 30;
            for (int i = 0; ok && i < profile.Length; i++)
                ok = char.IsAsciiLetterOrDigit(profile[i]) || profile[i] == '-' || profile[i] == '_';
            if (!ok) throw new AuthenticationException(0, $"Invalid profile name '{profile}'.");
            options.Profile = profile;
            return options;
        }
    }
}

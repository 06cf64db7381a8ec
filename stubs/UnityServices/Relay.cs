// Stand-in for Unity Relay (Unity.Services.Relay, .Relay.Models, and RelayServerData from
// Unity.Networking.Transport.Relay), not the real service: an allocation is a free loopback port,
// and its join code is a file "<CODE>" holding "port\npid" in the "relay" folder that every copy of
// the game on this machine shares (QUAVIVEX_SHARED, default <temp>/QuaviVex-shared).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

[assembly: InternalsVisibleTo("Unity.Netcode")]

namespace Unity.Networking.Transport.Relay
{
    /// <summary>What the transport needs to reach a relay allocation: here, a loopback port.</summary>
    public struct RelayServerData
    {
        /// <summary>
        /// This port is the struct's only data; Unity's RelayServerData instead carries the relay
        /// endpoint, the allocation id, connection data, an HMAC key and a secure flag.
        /// </summary>
        internal readonly ushort Port;
        internal RelayServerData(ushort port) { Port = port; }
    }
}

namespace Unity.Services.Relay.Models
{
    /// <summary>
    /// Only AllocationId is public here; Unity Relay's Allocation also exposes the relay server's
    /// endpoints, connection data and key, and this stub replaces them with a loopback port.
    /// </summary>
    public class Allocation
    {
        public Guid AllocationId { get; }
        internal readonly ushort Port;
        internal Allocation(Guid id, ushort port) { AllocationId = id; Port = port; }
    }

    /// <summary>
    /// This class has no public members, unlike Unity Relay's JoinAllocation, which carries the
    /// allocation id, connection data and the relay endpoints.
    /// </summary>
    public class JoinAllocation
    {
        internal readonly ushort Port;
        internal JoinAllocation(ushort port) { Port = port; }
    }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType)
            => new RelayServerData(Checked(allocation, connectionType).Port);

        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType)
            => new RelayServerData(Checked(allocation, connectionType).Port);

        static T Checked<T>(T allocation, string connectionType)
        {
            if (allocation == null) throw new ArgumentNullException(nameof(allocation));
            if (connectionType is not ("udp" or "dtls" or "ws" or "wss"))
                throw new ArgumentException($"Invalid connection type '{connectionType}'.", nameof(connectionType));
            return allocation;
        }
    }
}

namespace Unity.Services.Relay
{
    public enum RelayExceptionReason { Unauthorized = 1, AllocationNotFound, JoinCodeNotFound, NetworkError }

    public class RelayServiceException : RequestFailedException
    {
        public RelayExceptionReason Reason { get; }

        public RelayServiceException(RelayExceptionReason reason, string message, Exception innerException = null)
            : base((int)reason, message, innerException) { Reason = reason; }
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new LocalRelay();

        sealed class LocalRelay : IRelayService
        {
            const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            readonly ConcurrentDictionary<Guid, Allocation> allocations = new ConcurrentDictionary<Guid, Allocation>();

            static string Folder()
            {
                string shared = Environment.GetEnvironmentVariable("QUAVIVEX_SHARED");
                if (string.IsNullOrEmpty(shared)) shared = Path.Combine(Path.GetTempPath(), "QuaviVex-shared");
                return Directory.CreateDirectory(Path.Combine(shared, "relay")).FullName;
            }

            // Every answer arrives a moment later on the thread pool, as a web request's would.
            static Task<T> Later<T>(Func<T> work) => Task.Run(async () =>
            {
                await Task.Delay(1).ConfigureAwait(false);
                if (!AuthenticationService.Instance.IsSignedIn)
                    throw new RelayServiceException(RelayExceptionReason.Unauthorized, "Not signed in.");
                return work();
            });

            /// <summary>
            /// The region argument is ignored in this stub, while Unity Relay uses it to choose the
            /// region where the allocation is made.
            /// </summary>
            public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) => Later(() =>
            {
                if (maxConnections < 1 || maxConnections > 100)
                    throw new ArgumentOutOfRangeException(nameof(maxConnections));
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var allocation = new Allocation(Guid.NewGuid(), port);
                allocations[allocation.AllocationId] = allocation;
                return allocation;
            });

            public Task<string> GetJoinCodeAsync(Guid allocationId) => Later(() =>
            {
                if (!allocations.TryGetValue(allocationId, out var allocation))
                    throw new RelayServiceException(RelayExceptionReason.AllocationNotFound, "Allocation not found.");
                string folder = Folder();
                while (true)
                {
                    var code = new char[6];
                    for (int i = 0; i < code.Length; i++) code[i] = Alphabet[Random.Shared.Next(Alphabet.Length)];
                    try
                    {
                        using var file = new StreamWriter(new FileStream(Path.Combine(folder, new string(code)), FileMode.CreateNew));
                        file.Write($"{allocation.Port}\n{Environment.ProcessId}\n");
                        return new string(code);
                    }
                    catch (IOException) when (File.Exists(Path.Combine(folder, new string(code)))) { } // taken: draw again
                }
            });

            public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Later(() =>
            {
                string code = (joinCode ?? "").Trim().ToUpperInvariant();
                string path = code.Length == 6 && code.AsSpan().IndexOfAnyExcept(Alphabet) < 0
                    ? Path.Combine(Folder(), code) : null;
                string[] lines = path != null && File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
                // A code whose host process has ended is gone, as Relay drops an abandoned allocation.
                if (lines.Length < 2 || !ushort.TryParse(lines[0], out ushort port) || !int.TryParse(lines[1], out int pid)
                    || !Alive(pid))
                    throw new RelayServiceException(RelayExceptionReason.JoinCodeNotFound, $"Join code '{joinCode}' not found.");
                return new JoinAllocation(port);
            });

            static bool Alive(int pid)
            {
                try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
                catch (ArgumentException) { return false; }
                catch (InvalidOperationException) { return false; }
            }
        }
    }
}

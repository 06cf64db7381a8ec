// Stand-in for Unity Transport's NetworkTransport for Netcode (Unity.Netcode.Transports.UTP), not the
// real package: it only keeps where to listen or connect, from whichever of SetConnectionData and
// SetRelayServerData came last. The host always listens on 127.0.0.1 ("0.0.0.0" included); relay
// data is a loopback port that the Relay stand-in resolved from a join code.
using System;
using System.Net;
using Unity.Networking.Transport.Relay;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        string address = "127.0.0.1";
        string listenAddress;
        ushort port = 7777;
        RelayServerData? relay;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            address = ipv4Address;
            this.port = port;
            this.listenAddress = listenAddress;
            relay = null;
        }

        public void SetRelayServerData(RelayServerData serverData) => relay = serverData;

        internal override IPEndPoint StandInEndpoint(bool listen, out string error)
        {
            error = null;
            if (relay is RelayServerData r) return new IPEndPoint(IPAddress.Loopback, r.Port);
            string text = (listen ? listenAddress ?? address : address)?.Trim();
            if (string.Equals(text, "localhost", StringComparison.OrdinalIgnoreCase)) text = "127.0.0.1";
            if (text != null && IPAddress.TryParse(text, out var ip))
                return new IPEndPoint(listen ? IPAddress.Loopback : ip, port);
            error = $"Invalid network address '{text}'.";
            return null;
        }
    }
}

// Stand-in for the FishNet networking library, as far as the mod reads it: whether this machine
// runs the server, its own client connection, and the owner of a networked object.
// Written from what the mod calls; not FishNet's code.
using UnityEngine;

namespace FishNet
{
    using FishNet.Managing.Client;

    public static class InstanceFinder
    {
        public static bool IsServerStarted { get; set; }
        public static ClientManager ClientManager { get; set; }
    }
}

namespace FishNet.Managing.Client
{
    using FishNet.Connection;

    public sealed class ClientManager
    {
        public NetworkConnection Connection { get; set; }
    }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        private readonly string _address;

        public NetworkConnection(int clientId, string address)
        {
            ClientId = clientId;
            _address = address;
        }

        public int ClientId { get; }
        public bool IsValid { get { return ClientId >= 0; } }

        /// <summary>The transport's address of the peer; the Steam transport's is the SteamID64.</summary>
        public string GetAddress() { return _address; }
    }
}

namespace FishNet.Object
{
    using FishNet.Connection;

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkConnection Owner { get; set; }
    }
}

namespace FishNet.Object.Synchronizing
{
    public sealed class SyncVar<T>
    {
        public SyncVar(T value) { Value = value; }

        public T Value { get; set; }
    }
}

// Stand-in for FishNet: network behaviours, connections and the reader of an RPC, in one process.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppFishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned;
        /// <summary>True on the host for every object of the session.</summary>
        public bool IsServer;
        public bool IsOwner;
        public Connection.NetworkConnection Owner;
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        public int ClientId;
        /// <summary>Stand-in: what was sent to this connection, for a test to read.</summary>
        public readonly List<(string Key, string Value)> Outbox = new();
    }
}

namespace Il2CppFishNet.Serializing
{
    /// <summary>The values of one RPC, read in order.</summary>
    public sealed class PooledReader
    {
        private readonly Queue<object> values;
        public PooledReader(params object[] values) => this.values = new Queue<object>(values);
        public string ReadString() => (string)values.Dequeue();
        public bool ReadBoolean() => (bool)values.Dequeue();
    }
}

namespace Il2CppFishNet.Transporting
{
    public enum Channel { Reliable, Unreliable }
}

// Stand-in for the game's player scripts: the networked Player (one process holds the session's players),
// its inventory, camera and first-person viewmodel.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : NetworkBehaviour
    {
        public static Player Local;
        public static List<Player> PlayerList = new();

        public Avatar Avatar;
        public bool IsArrested, IsTased, IsUnconscious, IsRagdolled, IsSleeping, IsInVehicle;
        /// <summary>Stand-in: values this client sent toward the server, for a test to deliver.</summary>
        public readonly List<(string Key, string Value)> Outbox = new();
        /// <summary>Stand-in: what the game's own value logic stored.</summary>
        public readonly Dictionary<string, string> Values = new();

        public bool IsLocalPlayer => Local != null && Local.Pointer == Pointer;

        public void SetEquippable_Networked(string assetPath) => Avatar?.SetEquippable(assetPath);

        public void SendEquippable_Networked(string assetPath) => Avatar?.SetEquippable(assetPath);

        public void SendEquippableMessage_Networked_Vector(string message, int receipt, Vector3 data)
            => Avatar?.CurrentEquippable?.ReceiveMessage(message, new Il2CppSystem.Object(data));

        public void SendValue(string variableName, string value, bool sendToOwner)
        {
            if (IsServer) RpcLogic___SendValue_3589193952(variableName, value, sendToOwner);
            else Outbox.Add((variableName, value));
        }

        /// <summary>The server's entry for a value that a client sent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcReader___Server_SendValue_3589193952(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
            => RpcLogic___SendValue_3589193952(PooledReader0.ReadString(), PooledReader0.ReadString(), PooledReader0.ReadBoolean());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SendValue_3589193952(string variableName, string value, bool sendToOwner)
            => Values[variableName] = value;

        /// <summary>To the local player's connection it runs here; to another it waits in that connection's outbox.</summary>
        public void ReceiveValue(NetworkConnection conn, string variableName, string value)
        {
            if (Local != null && ReferenceEquals(Local.Owner, conn)) RpcLogic___ReceiveValue_3895153758(variableName, value);
            else conn.Outbox.Add((variableName, value));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveValue(string variableName, string value) => RpcLogic___ReceiveValue_3895153758(variableName, value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveValue_3895153758(string variableName, string value) => Values[variableName] = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public sealed class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public Equippable Equippable;
        public bool HotbarEnabled = true;
        public bool EquippingEnabled = true;
        public List<ItemInstance> Items = new();
    }

    public sealed class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        public int ActiveUIElementCount;
        public bool FreeCamEnabled;
        /// <summary>The field of view from the player's settings.</summary>
        public float DefaultFOV = 70f;

        public void OverrideFOV(float fov, float lerpTime) => Camera.fieldOfView = fov;

        public void StopFOVOverride(float lerpTime) => Camera.fieldOfView = DefaultFOV;
    }

    /// <summary>The first-person arms: an avatar of its own that holds the equipped item.</summary>
    public sealed class ViewmodelAvatar : MonoBehaviour
    {
        public Avatar Avatar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBoneTransforms() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}

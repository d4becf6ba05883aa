/*
 * Hooks the game's player value RPCs with Harmony so the host's per-gun shop settings can travel
 * to peers as one versioned snapshot, and decides whether purchases are allowed. A prefix and a
 * finalizer on the server RPC reader keep a per-thread chain of the player and connection being
 * read, which AuthenticatedSender checks against the player's owner. All session state is static:
 * Start captures the local player, its role, fresh nonces and the local snapshot, and Reset clears
 * all of it and drops any applied host settings.
 */
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace ScheduleIEndgameArsenal;

/// <summary>
/// One host snapshot of the shop settings, sent to every peer.
/// </summary>
internal static partial class ArsenalNetworkSession
{
    /// <summary>
    /// Value key that Reply sends every snapshot message under through ReceiveValue.
    /// </summary>
    const string Key = "jdoe.endgamearsenal.protocol1";
    /// <summary>
    /// Innermost RPC read in progress on this thread, or null outside one; nested reads link to the
    /// outer one through Previous.
    /// </summary>
    [ThreadStatic] static ReaderScope reader;
    static ArsenalSettings settings;
    static string fingerprint = "";
    static nint localPointer;
    static int acceptedRevision = -1;
    /// <summary>
    /// allPeersReady starts true and Reset sets it back to true.
    /// </summary>
    static bool running, server, received, applied, warned, allPeersReady = true;
    static long nextTick, nextHello, started;
    static readonly Dictionary<int, Peer> peers = new();
    static readonly Dictionary<int, (nint Pointer, long Time, bool Warned)> waitingPeers = new();
    static WeaponShopSettings[] snapshot = [];
    static string clientNonce = "", hostNonce = "";
    static int failures, revision;

    /// <summary>
    /// The host's answer depends only on allPeersReady. A client also needs a running non-server
    /// session that has received and applied the snapshot, and its local player must be the same
    /// object captured in Start, so a different local player blocks buying.
    /// </summary>
    public static bool CanPurchase
    {
        get
        {
            var local = Player.Local;
            if (local == null || !local.IsSpawned) return false;
            return local.IsServer
                ? allPeersReady
                : running && !server && received && applied && local.Pointer == localPointer;
        }
    }

    public static string UnavailableReason => "Waiting for matching Endgame Arsenal on every player and the host's shop settings.";

    public static void Initialize(Harmony harmony, ArsenalSettings value)
    {
        settings = value;
        // The module version id of this mod's compiled assembly, as 32 hex digits without hyphens;
        // Reply sends it in every snapshot.
        fingerprint = typeof(ArsenalNetworkSession).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        // The finalizer restores the outer reader scope even when reading throws, so a failed read
        // cannot leave a stale sender behind for later checks.
        harmony.Patch(
            AccessTools.Method(typeof(Player), "RpcReader___Server_SendValue_3589193952"),
            Patch(nameof(BeforeReader)),
            finalizer: Patch(nameof(AfterReader)));
        harmony.Patch(
            AccessTools.Method(typeof(Player), "RpcLogic___SendValue_3589193952"),
            Patch(nameof(BeforeSendValue)));
        harmony.Patch(
            AccessTools.Method(typeof(Player), "RpcLogic___ReceiveValue_3895153758"),
            Patch(nameof(BeforeReceiveValue)));
        harmony.Patch(
            AccessTools.Method(typeof(Player), nameof(Player.ReceiveValue), [typeof(string), typeof(string)]),
            Patch(nameof(BeforeDirectReceiveValue)));
    }

    static HarmonyMethod Patch(string name) => new(typeof(ArsenalNetworkSession), name);

    /// <summary>
    /// __2 is the connection the RPC arrived on; __state hands this scope to AfterReader.
    /// </summary>
    static void BeforeReader(Player __instance, NetworkConnection __2, out ReaderScope __state)
    {
        __state = new ReaderScope(__instance, __2, reader);
        reader = __state;
    }

    static Exception? AfterReader(Exception? __exception, ReaderScope? __state)
    {
        // Pops only when this scope is still innermost; returning __exception passes any exception
        // on unchanged.
        if (__state is not null && ReferenceEquals(reader, __state)) reader = __state.Previous;
        return __exception;
    }

    /// <summary>
    /// During an RPC read, the sender must be a connection with a non-negative client id whose
    /// pointer and id both equal the player's owner, and the player must be the one being read.
    /// Outside a read, only the host's own local player passes.
    /// </summary>
    static bool AuthenticatedSender(Player player) => player.IsSpawned
        && player.Owner is not null
        && (reader is not null
            ? reader.Player.Pointer == player.Pointer
                && reader.Sender is not null
                && reader.Sender.ClientId >= 0
                && reader.Sender.Pointer == player.Owner.Pointer
                && reader.Sender.ClientId == player.Owner.ClientId
            : player.IsServer && player.IsLocalPlayer && Player.Local?.Pointer == player.Pointer);

    /// <summary>
    /// Direct ReceiveValue calls go through the same handler as the RPC logic path.
    /// </summary>
    static bool BeforeDirectReceiveValue(Player __instance, string __0, string __1)
        => BeforeReceiveValue(__instance, __0, __1);

    /// <summary>
    /// Does nothing on the host, before a snapshot arrives, or when the state is unchanged. For
    /// example, applied false with success true sets applied and asks for another apply.
    /// </summary>
    public static void SettingsApplied(bool success)
    {
        if (!running || server || !received || applied == success) return;
        applied = success;
        settings?.RequestApply();
    }

    static void Start(Player local, long now)
    {
        // Reset runs first so no peer, nonce or host setting from an earlier session survives.
        Reset();
        localPointer = local.Pointer;
        server = local.IsServer;
        clientNonce = Guid.NewGuid().ToString("N");
        hostNonce = server ? Guid.NewGuid().ToString("N") : "";
        snapshot = settings!.LocalSnapshot();
        // revision starts at 1, while Reset leaves acceptedRevision at -1.
        revision = 1;
        started = now;
        running = true;
    }

    /// <summary>
    /// Sends to the player's owner connection, echoing nonce alongside the fingerprint, host nonce,
    /// current revision and snapshot.
    /// </summary>
    static void Reply(Player player, string nonce) => player.ReceiveValue(
        player.Owner!, Key,
        ArsenalNetworkProtocol.Encode(new ArsenalNetMessage(ArsenalNetKind.Snapshot, nonce, fingerprint, hostNonce, revision, snapshot)));

    public static void Reset()
    {
        warned = received = applied = running = server = false;
        allPeersReady = true;
        localPointer = 0;
        clientNonce = hostNonce = "";
        snapshot = [];
        revision = 0;
        acceptedRevision = -1;
        started = nextHello = nextTick = 0;
        peers.Clear();
        waitingPeers.Clear();
        reader = null;
        // Clearing host settings puts the local settings back in force and fires the change
        // callback if a host snapshot was active.
        settings?.SetHostSettings(null);
    }

    static void Report(Exception ex)
    {
        // Only the first five failures are logged; Reset does not clear the counter.
        if (failures++ < 5)
            MelonLoader.MelonLogger.Warning("Endgame Arsenal co-op: " + ex.GetType().Name + ": " + ex.Message);
    }

    sealed record Peer(Player Player, string Nonce);

    sealed record ReaderScope(Player Player, NetworkConnection Sender, ReaderScope? Previous);
}

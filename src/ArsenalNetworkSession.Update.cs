using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleIEndgameArsenal;

internal static partial class ArsenalNetworkSession
{
    const long TickInterval = 250, HelloInterval = 2000, AnswerTimeout = 15000;

    /// <summary>
    /// Runs every frame. Times are milliseconds of unscaled game time, so pausing does not stall
    /// the session.
    /// </summary>
    public static void Update()
    {
        try
        {
            var local = Player.Local;
            if (local == null || !local.IsSpawned)
            {
                if (running) Reset();
                return;
            }
            var now = (long)(Time.unscaledTime * 1000d);
            if (!running || local.Pointer != localPointer) Start(local, now);
            if (now < nextTick) return;
            nextTick = now + TickInterval;
            if (server) UpdateHost(now);
            else UpdateClient(local, now);
        }
        catch (Exception ex) { Report(ex); }
    }

    static void UpdateHost(long now)
    {
        // A local settings change becomes a new revision that every ready peer is sent.
        var local = settings!.LocalSnapshot();
        if (!local.SequenceEqual(snapshot))
        {
            snapshot = local;
            revision++;
            foreach (var peer in peers.Values) Reply(peer.Player, peer.Nonce);
        }
        var present = new HashSet<int>();
        foreach (var player in Player.PlayerList)
        {
            if (player == null || !player.IsSpawned || player.Owner == null || player.Pointer == localPointer) continue;
            var id = player.Owner.ClientId;
            present.Add(id);
            if (peers.TryGetValue(id, out var peer) && peer.Player.Pointer == player.Pointer) continue;
            peers.Remove(id);
            if (!waitingPeers.TryGetValue(id, out var waiting) || waiting.Pointer != player.Pointer)
                waitingPeers[id] = waiting = (player.Pointer, now, false);
            if (!waiting.Warned && now - waiting.Time >= AnswerTimeout)
            {
                waitingPeers[id] = (waiting.Pointer, waiting.Time, true);
                MelonLogger.Warning("Endgame Arsenal co-op: player " + id +
                    " has not answered; arsenal purchases wait until every player runs the same Endgame Arsenal.");
            }
        }
        // Players that left are neither peers nor waited for.
        foreach (var id in peers.Keys.Where(id => !present.Contains(id)).ToArray()) peers.Remove(id);
        foreach (var id in waitingPeers.Keys.Where(id => !present.Contains(id)).ToArray()) waitingPeers.Remove(id);
        var ready = waitingPeers.Count == 0;
        if (ready == allPeersReady) return;
        allPeersReady = ready;
        // Stan's buttons read CanPurchase, so they are refreshed through an apply.
        settings.RequestApply();
    }

    static void UpdateClient(Player local, long now)
    {
        if (received) return;
        if (now >= nextHello)
        {
            nextHello = now + HelloInterval;
            local.SendValue(Key, ArsenalNetworkProtocol.Encode(
                new ArsenalNetMessage(ArsenalNetKind.Hello, clientNonce, fingerprint)), false);
        }
        if (warned || now - started < AnswerTimeout) return;
        warned = true;
        MelonLogger.Warning("Endgame Arsenal co-op: the host has not sent its shop settings; " +
            "arsenal purchases stay closed until it runs the same Endgame Arsenal.");
    }

    /// <summary>
    /// Prefix on the server's SendValue logic. Traffic under Key never reaches the game.
    /// </summary>
    static bool BeforeSendValue(Player __instance, string __0, string __1)
    {
        if (__0 != Key) return true;
        try
        {
            if (!running || !server || __instance == null || !AuthenticatedSender(__instance) ||
                !ArsenalNetworkProtocol.TryDecode(__1, out var message) ||
                message!.Kind != ArsenalNetKind.Hello || message.Fingerprint != fingerprint) return false;
            peers[__instance.Owner!.ClientId] = new Peer(__instance, message.ClientNonce);
            waitingPeers.Remove(__instance.Owner.ClientId);
            Reply(__instance, message.ClientNonce);
            // The new peer sees what everyone already holds, and readiness is recounted next frame.
            AvatarWeapons.ReplayHeldWeapons();
            nextTick = 0;
        }
        catch (Exception ex) { Report(ex); }
        return false;
    }

    /// <summary>
    /// Prefix on ReceiveValue's logic. Traffic under Key never reaches the game.
    /// </summary>
    static bool BeforeReceiveValue(Player __instance, string __0, string __1)
    {
        if (__0 != Key) return true;
        try
        {
            if (!running || server || __instance == null || __instance.Pointer != localPointer ||
                !ArsenalNetworkProtocol.TryDecode(__1, out var message) || message!.Kind != ArsenalNetKind.Snapshot ||
                message.ClientNonce != clientNonce || message.Fingerprint != fingerprint) return false;
            // Revisions count per host session, so a new host nonce starts the count over.
            if (message.HostNonce != hostNonce)
            {
                hostNonce = message.HostNonce!;
                acceptedRevision = -1;
            }
            if (message.Revision <= acceptedRevision) return false;
            acceptedRevision = message.Revision;
            var first = !received;
            received = true;
            // A changed snapshot must be applied before purchases open again; SettingsApplied
            // reports it.
            if (settings!.SetHostSettings(message.Settings)) applied = false;
            if (first) AvatarWeapons.ReplayLocalWeapon();
        }
        catch (Exception ex) { Report(ex); }
        return false;
    }
}

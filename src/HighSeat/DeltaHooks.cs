/*
 * Ties network lifecycle events to delta bookkeeping. On the server, a new connection or added ZDO
 * peer gets the delta RPCs registered, and a removed peer is forgotten. ZDOMan shutdown clears the
 * peers, the delta cache and the history. Each action runs inside Safely, so an exception is
 * logged as a warning rather than thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HighSeat;

internal static class DeltaHooks {
    private static void Listen(ZNet net, ZNetPeer peer) {
        if (net != null && net.IsServer()) Safely(() => DeltaPeers.Listen(peer));
    }

    private static void Forget() {
        DeltaPeers.Clear();
        DeltaCache.Clear();
        History.Clear();
    }

    private static void Safely(Action action) {
        try { action(); }
        catch (Exception e) { HighSeat.Log.LogWarning($"delta bookkeeping skipped: {e.Message}"); }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class Opened {
        private static void Postfix(ZNet __instance, ZNetPeer peer) => Listen(__instance, peer);
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
    private static class Added {
        private static void Postfix(ZNetPeer netPeer) => Listen(ZNet.instance, netPeer);
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemovePeer))]
    private static class Removed {
        private static void Postfix(ZNetPeer netPeer) => Safely(() => DeltaPeers.Left(netPeer));
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown))]
    private static class Closed {
        private static void Postfix() => Safely(Forget);
    }
}

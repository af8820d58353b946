using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HighSeat;

internal static class DeltaPeers {
    // Keyed by the ZRpc rather than the ZNetPeer.
    private static readonly Dictionary<ZRpc, DeltaPeer> ByRpc = new Dictionary<ZRpc, DeltaPeer>();

    // Peers whose game could not read a delta package: told once, then the game's format.
    private static readonly HashSet<ZRpc> GaveUp = new HashSet<ZRpc>();
    private static bool _warned;

    public static int Count => ByRpc.Count;
    public static bool Any => ByRpc.Count > 0;

    public static DeltaPeer Of(ZNetPeer peer) {
        DeltaPeer found;
        // Null means the peer never advertised the format or gave up, and it gets full records.
        return ByRpc.Count > 0 && peer.m_rpc != null && ByRpc.TryGetValue(peer.m_rpc, out found)
            ? found
            : null;
    }

    public static void Listen(ZNetPeer peer) {
        if (peer?.m_rpc == null) return;
        peer.m_rpc.Register<int>(DeltaFormat.HelloRpc, Hello);
        peer.m_rpc.Register<ZPackage>(DeltaFormat.FullCopyRpc, FullCopy);
    }

    /// <summary>
    /// Drops both the advertisement and the give-up mark for the leaving peer.
    /// </summary>
    public static void Left(ZNetPeer peer) {
        if (peer?.m_rpc == null) return;
        ByRpc.Remove(peer.m_rpc);
        GaveUp.Remove(peer.m_rpc);
    }

    public static void Clear() {
        ByRpc.Clear();
        GaveUp.Clear();
    }

    private static void Hello(ZRpc rpc, int version) {
        try {
            // A peer that gave up stays on the game's format even if it says hello again.
            if (GaveUp.Contains(rpc)) return;
            if (version == DeltaFormat.Version) {
                ByRpc[rpc] = new DeltaPeer(version);
                return;
            }
            // A version of 0 from a peer that had advertised the format means its game could
            // not read a delta package: it gets the game's own format from then on, once only.
            if (version == 0 && ByRpc.Remove(rpc) && GaveUp.Add(rpc)) Resend(rpc);
        } catch (Exception e) { Warn("a player's delta hello", e); }
    }

    private static void Resend(ZRpc rpc) {
        HighSeat.Log.LogWarning("a player's game could not read a delta package; it gets the " +
            "game's own format from now on");
        var to = ZDOMan.instance?.FindPeer(rpc);
        if (to == null) return;
        // Emptying the peer's held set means every zdo is treated as unsent and goes out in full.
        // Interest entries for that peer are dropped as well.
        to.m_zdos.Clear();
        foreach (var ps in SyncPeers.All) {
            if (ps.Peer == to) Interest.Remove(ps);
        }
    }

    private static void FullCopy(ZRpc rpc, ZPackage ids) {
        try {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var peer = ZDOMan.instance?.FindPeer(rpc);
            if (peer == null) return;
            // A count above MaxAskedIds is cut down to it, and a negative count reads nothing.
            int count = Math.Min(ids.ReadInt(), DeltaFormat.MaxAskedIds);
            for (int i = 0; i < count; i++) {
                var id = ids.ReadZDOID();
                // Only ids the peer is recorded as holding are resent. Removing the id first means
                // the writer sends a full record.
                if (peer.m_zdos.Remove(id)) peer.ForceSendZDO(id);
            }
        } catch (Exception e) { Warn("a player's full-copy request", e); }
    }

    private static void Warn(string what, Exception e) {
        // Only the first failure in the whole run is logged.
        if (_warned) return;
        _warned = true;
        HighSeat.Log.LogWarning($"{what} could not be read and was dropped (logged once): {e.Message}");
    }
}

// Who advertised the delta format. Absent means send the game's own format.
internal sealed class DeltaPeer {
    public readonly int Version;

    public DeltaPeer(int version) => Version = version;
}

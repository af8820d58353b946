namespace HighSeat;

// On the server, writes a routed call meant for everyone into one package once and sends that
// package to every ready peer, instead of serializing it again for each peer.
[HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RouteRPC))]
internal static class RouteBroadcast
{
    private const string Method = "RoutedRPC";

    private static readonly int Hash = Method.GetStableHashCode();
    private static readonly ZPackage Pkg = new ZPackage();

    private static ZPackage _routed;              // the game's own copy, made on first need
    private static bool _busy;                    // set while sending, so routes made meanwhile go the game's way
    private static int _size;                     // the size of the finished package

    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData rpcData, bool __runOriginal)
    {
        // Write runs before _busy is set; while it is set, any RouteRPC made during SendAll goes
        // the game's way.
        if (!__runOriginal || _busy || !ServerBroadcast(__instance, rpcData) || !Write(rpcData)) return true;
        _busy = true;
        try { SendAll(__instance, rpcData); }
        finally { _busy = false; _routed = null; }
        return false;
    }

    private static bool ServerBroadcast(ZRoutedRpc router, ZRoutedRpc.RoutedRPCData data)
        => data != null && router.m_server && data.m_targetPeerID == ZRoutedRpc.Everybody && NetGate.Broadcast;

    // Serializes the call once after the header, then writes its length into the slot the
    // header left for it.
    private static bool Write(ZRoutedRpc.RoutedRPCData data)
    {
        try
        {
            // For example, the 4-byte hash puts the slot at 4; a 100-byte package then gets 100
            // - 4 - 4 = 92 as the length.
            int at = Head();
            data.Serialize(Pkg);
            _size = Pkg.Size();
            // This overwrites the zero placeholder.
            Pkg.m_stream.Position = at;
            Pkg.m_writer.Write(_size - at - 4);
            Pkg.m_writer.Flush();
            // The position goes back to the end, so the package keeps its full size.
            Pkg.m_stream.Position = _size;
            return true;
        }
        catch (System.Exception e) { NetGate.Fail(NetGate.Feature.Broadcast, e); return false; }
    }

    // The method hash, the method name when debugging, then a placeholder for the length.
    private static int Head()
    {
        Pkg.Clear();
        Pkg.Write(Hash);
        // The name is written only in debug mode, the same as the call header the game writes.
        if (ZRpc.m_DEBUG) Pkg.Write(Method);
        int at = Pkg.Size();
        Pkg.Write(0);
        return at;
    }

    // Skips the sender and the peers that are not ready.
    private static void SendAll(ZRoutedRpc router, ZRoutedRpc.RoutedRPCData data)
    {
        foreach (ZNetPeer peer in router.m_peers)
            if (data.m_senderPeerID != peer.m_uid && peer.IsReady()) SendTo(peer.m_rpc, data);
    }

    // Any other socket, or a package a send has changed, gets the game's own call instead.
    private static void SendTo(ZRpc rpc, ZRoutedRpc.RoutedRPCData data)
    {
        // The gate is checked again for each peer, because a failure during the loop turns it off.
        if (!NetGate.Broadcast || !SteamDirect.Is(rpc.m_socket) || !Intact())
            rpc.Invoke(Method, new object[] { Routed(data) });
        else if (rpc.IsConnected())
        {
            // The counters are kept by hand because Invoke is bypassed.
            rpc.m_sentPackages++;
            rpc.m_sentData += _size;
            // The same package object goes to every socket; Intact checks it before each later
            // send.
            rpc.m_socket.Send(Pkg);
        }
    }

    // The game's package, built the way it would itself, the first time it is needed.
    private static ZPackage Routed(ZRoutedRpc.RoutedRPCData data)
    {
        // Built once per broadcast at most; the Prefix's finally drops it.
        if (_routed == null) { _routed = new ZPackage(); data.Serialize(_routed); }
        return _routed;
    }

    // The package must still have the size it was written with.
    private static bool Intact()
    {
        // A changed length means a send wrote into the shared package.
        if (Pkg.m_stream.Length == _size) return true;
        NetGate.Fail(NetGate.Feature.Broadcast,
            new System.InvalidOperationException("a socket's Send wrote into the broadcast package"));
        return false;
    }
}

namespace HighSeat;

// Hands a whole outgoing package to Steam's networking sockets directly, as one reliable
// message, when the socket has nothing queued; otherwise the game's own Send runs.
[HarmonyLib.HarmonyPatch(typeof(ZSteamSocket), nameof(ZSteamSocket.Send))]
internal static class SteamDirect
{
    // k_nSteamNetworkingSend_Reliable is 8 in the API's send flags.
    private const int Reliable = 8;

    public static bool Is(ISocket socket) => socket != null && socket.GetType() == typeof(ZSteamSocket);

    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static bool Prefix(ZSteamSocket __instance, ZPackage pkg, bool __runOriginal)
    {
        // If another prefix already skipped the original, or the gate is off, the game's Send
        // runs.
        if (!__runOriginal || pkg == null || !NetGate.Direct) return true;
        // The original is skipped only when Steam accepted the message.
        try { return !Sent(__instance, pkg); }
        catch (System.Exception e) { NetGate.Fail(NetGate.Feature.Direct, e); return true; }
    }

    // Only a connected socket with an empty queue sends directly, so messages keep their order.
    private static bool Sent(ZSteamSocket socket, ZPackage pkg)
    {
        // An empty package, a disconnected socket or anything queued falls back to the game's
        // Send.
        if (pkg.Size() == 0 || !socket.IsConnected() || socket.m_sendQueue.Count > 0) return false;
        // TryGetBuffer fails when the stream's buffer is not exposed; in that case the game's Send
        // runs.
        if (!pkg.m_stream.TryGetBuffer(out System.ArraySegment<byte> bytes)) return false;
        if (Hand(socket.m_con, bytes) != Steamworks.EResult.k_EResultOK) return false;
        // The byte total is kept here because the game's Send is skipped.
        socket.m_totalSent += bytes.Count;
        return true;
    }

    // The bytes are copied to native memory, which is freed once the call returns; a dedicated
    // server uses the game server interface.
    private static Steamworks.EResult Hand(Steamworks.HSteamNetConnection connection, System.ArraySegment<byte> bytes)
    {
        // Size is never zero here, because Sent rejects empty packages.
        nint native = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Count);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(bytes.Array, bytes.Offset, native, bytes.Count);
            uint size = (uint)bytes.Count;
            // The interface follows SendChecks.GameServerApi, which is decided once per process at
            // the first check.
            return SendChecks.GameServerApi
                ? Steamworks.SteamGameServerNetworkingSockets.SendMessageToConnection(connection,
                    native, size, Reliable, out _)
                : Steamworks.SteamNetworkingSockets.SendMessageToConnection(connection,
                    native, size, Reliable, out _);
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(native); }
    }
}

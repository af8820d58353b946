// Stand-in for how the game's Steam socket sends (every package goes into its send queue, and the
// queue is handed to Steam's networking sockets, one message a package, the game-server interface
// on a dedicated server) and for those two Steam interfaces, which keep every message they are
// handed, per connection, as the bytes read from the native pointer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Steamworks;

public partial class ZSteamSocket
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Send(ZPackage pkg)
    {
        if (pkg.Size() == 0 || !IsConnected()) return;
        m_sendQueue.Enqueue(pkg.GetArray());
        SendQueuedPackages();
    }

    // Sends from the front of the queue until Steam refuses one; what Steam took counts as sent
    // and is kept, as the stand-in socket keeps what it sends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendQueuedPackages()
    {
        while (IsConnected() && m_sendQueue.Count > 0)
        {
            byte[] data = m_sendQueue.Peek();
            IntPtr native = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, native, data.Length);
            EResult result = ZNet.instance != null && ZNet.instance.IsDedicated()
                ? SteamGameServerNetworkingSockets.SendMessageToConnection(m_con, native, (uint)data.Length, 8, out long _)
                : SteamNetworkingSockets.SendMessageToConnection(m_con, native, (uint)data.Length, 8, out long _);
            Marshal.FreeHGlobal(native);
            if (result != EResult.k_EResultOK) return;
            m_sendQueue.Dequeue();
            m_totalSent += data.Length;
            Sent.Add(data);
        }
    }
}

namespace Steamworks
{
    public static class SteamNetworkingSockets
    {
        /// <summary>The messages handed to each connection, in order.</summary>
        public static readonly Dictionary<uint, List<byte[]>> Sent = new Dictionary<uint, List<byte[]>>();

        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber) =>
            Messages.Keep(Sent, hConn, pData, cbData, out pOutMessageNumber);
    }

    public static class SteamGameServerNetworkingSockets
    {
        /// <summary>The messages handed to each connection, in order.</summary>
        public static readonly Dictionary<uint, List<byte[]>> Sent = new Dictionary<uint, List<byte[]>>();

        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber) =>
            Messages.Keep(Sent, hConn, pData, cbData, out pOutMessageNumber);
    }

    static class Messages
    {
        // A message's number is its place in its connection's order, from 1.
        internal static EResult Keep(Dictionary<uint, List<byte[]>> sent, HSteamNetConnection connection, IntPtr data, uint size, out long number)
        {
            if (!sent.TryGetValue(connection.m_HSteamNetConnection, out List<byte[]> messages))
                sent[connection.m_HSteamNetConnection] = messages = new List<byte[]>();
            byte[] bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, (int)size);
            messages.Add(bytes);
            number = messages.Count;
            return EResult.k_EResultOK;
        }
    }
}

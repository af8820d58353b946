// Stand-in for the game's transport sockets: ZSteamSocket over Steam's networking sockets (its
// connection, the peer's Steam identity, its send queue and sent total) and ZPlayFabSocket for
// crossplay (the peer's platform id). Both keep what they are sent, as the stand-in socket does.
using System.Collections.Generic;
using Splatform;

public partial class ZSteamSocket : ZSocketStandIn
{
    public Steamworks.HSteamNetConnection m_con;
    public Steamworks.SteamNetworkingIdentity m_peerID;
    public Queue<byte[]> m_sendQueue = new Queue<byte[]>();
    public int m_totalSent;
    /// <summary>How often the game asked this socket for its host name (a run reads it).</summary>
    public int HostNameAsked;

    // The peer's SteamID as text.
    public override string GetHostName()
    {
        HostNameAsked++;
        return m_peerID.GetSteamID().ToString();
    }
}

public partial class ZPlayFabSocket : ZSocketStandIn
{
    public PlatformUserID m_platformPlayerId;

    // The peer's platform id as text ("Steam_7656...", "Xbox_...").
    public override string GetHostName() => m_platformPlayerId.ToString();
}

namespace Steamworks
{
    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
    }

    public struct SteamNetworkingIdentity
    {
        CSteamID m_steamID;
        public void SetSteamID(CSteamID steamID) => m_steamID = steamID;
        public CSteamID GetSteamID() => m_steamID;
    }
}

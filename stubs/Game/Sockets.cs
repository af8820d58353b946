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

    public override string GetHostName() => m_peerID.GetSteamID().ToString();
}

public partial class ZPlayFabSocket : ZSocketStandIn
{
    public PlatformUserID m_platformPlayerId;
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

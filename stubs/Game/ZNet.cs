// Stand-in for the game's session (ZNet): server, dedicated server or client, its peers, the
// player list, the admin and ban lists, the world's clock, and the RPCs a peer's connection
// registers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

/// <summary>
/// Holds the session as a MonoBehaviour: its peers, player rows, admin and ban lists, and a clock
/// that Update advances each frame, from where a server also sends player lists. A new connection
/// joins the peers and registers server-side or client-side RPCs according to m_isServer at that
/// moment, so the flag must be set before connecting. A joining peer is refused once ten players
/// are listed, on a differing password, or on a banned id or name; otherwise it gets a character
/// ZDO it owns, the list is rebuilt, and the admin list and history go out.
/// </summary>
public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket }

public class World
{
    public string m_name = "World";
    public List<ZNet.CrossNetworkUserInfo> m_playerHistory = new List<ZNet.CrossNetworkUserInfo>();
    /// <summary>The global keys as the world was last saved with them.</summary>
    public Dictionary<string, string> m_savedGlobalKeys = new Dictionary<string, string>();
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    public struct CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
        public string m_displayName;
        public string m_serverAssignedDisplayName;
        public string m_playfabId;

        public static bool operator ==(CrossNetworkUserInfo a, CrossNetworkUserInfo b) =>
            a.m_id == b.m_id && a.m_displayName == b.m_displayName &&
            a.m_serverAssignedDisplayName == b.m_serverAssignedDisplayName && a.m_playfabId == b.m_playfabId;
        public static bool operator !=(CrossNetworkUserInfo a, CrossNetworkUserInfo b) => !(a == b);
        public override bool Equals(object o) => o is CrossNetworkUserInfo u && u == this;
        public override int GetHashCode() => m_id.GetHashCode();
        public override string ToString() => m_id + " (" + m_displayName + ")";
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    static bool m_openServer;
    static bool m_publicServer;
    static string m_serverPassword = string.Empty;
    static string m_ServerName = string.Empty;

    public bool m_isServer;
    public bool m_isDedicated;
    public double m_netTime = 2700.0;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<string> m_adminList = new List<string>();
    public List<string> m_bannedList = new List<string>();
    public Platform m_steamPlatform = new Platform("Steam");

    void Awake()
    {
        instance = this;
        if (m_world == null) m_world = new World();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The game's start-up tells the session what kind of server it is before it starts.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password)
    {
        // The server argument is ignored in this stub, unlike the game, which records it as
        // whether this side is the server; here m_isServer is set on the instance instead.
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_serverPassword = password ?? string.Empty;
        m_ServerName = serverName;
    }

    public static bool HasPassword() => m_serverPassword.Length > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
        if (m_isServer) SendPlayerLists(Time.deltaTime);
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    public double GetTimeSeconds() => m_netTime;
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer != null && Player.m_localPlayer.m_nview.IsValid() ? Player.m_localPlayer.m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public List<PlayerInfo> GetPlayerList() => m_players;
    public List<string> GetAdminList() => m_adminList;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public bool LocalPlayerIsAdminOrHost()
    {
        if (m_isServer) return true;
        string me = UserInfo.GetLocalUser().UserId.ToString();
        return me.Length > 0 && m_adminList.Contains(me);
    }

    public int GetNrOfPlayers() => m_players.Count;

    public void SetNetTime(double time) => m_netTime = time;

    // A new connection's peer gets the calls this side answers on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (!m_isServer) peer.m_rpc.Register<ZPackage>("AdminList", RPC_AdminList);
        if (m_isServer) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer) peer.m_rpc.Register<ZPackage>("ServerSyncedPlayerData", RPC_ServerSyncedPlayerData);
        if (!m_isServer) peer.m_rpc.Register<ZPackage>("HistoricalPlayerList", RPC_HistoricalPlayerList);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    /// <summary>A run connects a peer over a socket, as a connection arriving does.</summary>
    public ZNetPeer Connect(ISocket socket, bool server)
    {
        ZNetPeer peer = new ZNetPeer(socket, server);
        OnNewConnection(peer);
        return peer;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZDOMan.instance?.RemovePeer(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        m_players.RemoveAll(p => p.m_characterID == peer.m_characterID && !p.m_characterID.IsNone());
        peer.Dispose();
    }

    // A joining peer says who it is; a full server, a wrong password or a banned id turns it away.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string name = pkg.ReadString();
        string platformId = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string password = pkg.ReadString();
        if (GetNrOfPlayers() >= 10)
        {
            Refuse(peer, ConnectionStatus.ErrorFull);
            return;
        }
        if (password != m_serverPassword)
        {
            Refuse(peer, ConnectionStatus.ErrorPassword);
            return;
        }
        if (m_bannedList.Contains(platformId) || m_bannedList.Contains(name))
        {
            Refuse(peer, ConnectionStatus.ErrorBanned);
            return;
        }
        peer.m_uid = uid;
        peer.m_playerName = name;
        peer.m_refPos = refPos;
        ZDO character = ZDOMan.instance.CreateNewZDO(refPos, "Player".GetStableHashCode());
        character.SetOwner(uid);
        peer.m_characterID = character.m_uid;
        UpdatePlayerList();
        ZDOMan.instance.AddPeer(peer);
        SendAdminList(peer);
        SendHistoricalPlayerList();
    }

    void Refuse(ZNetPeer peer, ConnectionStatus status)
    {
        peer.m_rpc.Invoke("Error", (int)status);
        Disconnect(peer);
    }

    // The server sends the admin list as a package of the ids.
    public void SendAdminList(ZNetPeer peer)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_adminList.Count);
        foreach (string id in m_adminList) pkg.Write(id);
        peer.m_rpc.Invoke("AdminList", pkg);
    }

    void RPC_AdminList(ZRpc rpc, ZPackage pkg)
    {
        m_adminList.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_adminList.Add(pkg.ReadString());
    }
}

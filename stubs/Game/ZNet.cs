// Stand-in for the game's session (ZNet): server, dedicated server or client, its peers, the
// player list, the admin and ban lists, the world's clock, and the RPCs a peer's connection
// registers.
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket }

public class World
{
    public string m_name = "World";
    public List<ZNet.CrossNetworkUserInfo> m_playerHistory = new List<ZNet.CrossNetworkUserInfo>();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    public struct CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
        public string m_displayName;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public string m_serverAssignedDisplayName;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public bool m_isServer;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<string> m_adminList = new List<string>();
    public List<string> m_bannedList = new List<string>();
    public Platform m_steamPlatform = new Platform("Steam");
    double m_netTime;

    void Awake()
    {
        instance = this;
        if (m_world == null) m_world = new World();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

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

    /// <summary>The world's clock, in seconds; the console's skiptime moves it on.</summary>
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    // A new connection's peer gets the calls this side answers on it.
    void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (!m_isServer) peer.m_rpc.Register<ZPackage>("AdminList", RPC_AdminList);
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
        ZRoutedRpc.instance?.RemovePeer(peer);
        m_players.RemoveAll(p => p.m_characterID == peer.m_characterID && !p.m_characterID.IsNone());
        peer.Dispose();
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

// Stand-in for what the game sets up when a world is entered: the session (hosted, dedicated or
// client), the scene's managers, the local player and remote peers joining. A run calls these in
// place of the game's start-up; each leaves the game's own classes in the state the game would.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public static class StandIn
{
    static GameObject s_root;
    static long s_nextPeer = 2000;

    /// <summary>A hosted world: a server with a local player.</summary>
    public static ZNet Host(string name = "Host", string platformId = "Steam_76561190000000001", params string[] admins) =>
        Start(true, false, name, platformId, admins);

    /// <summary>A dedicated server: no local player.</summary>
    public static ZNet Dedicated(params string[] admins) => Start(true, true, null, null, admins);

    /// <summary>A client connected to a server over one peer; the admin list arrives later, if the server sends it.</summary>
    public static ZNet Client(string name = "Client", string platformId = "Steam_76561190000000002") =>
        Start(false, false, name, platformId, new string[0]);

    static ZNet Start(bool server, bool dedicated, string name, string platformId, string[] admins)
    {
        Leave();
        long session = server ? 1000 : 1500;
        new ZDOMan(session);
        new ZRoutedRpc(server).SetUID(session);
        if (platformId != null) UserInfo.SetLocalUser(name, new PlatformUserID(platformId));
        s_root = new GameObject("_GameMain");
        ZNet net = s_root.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_isDedicated = dedicated;
        net.m_adminList.AddRange(admins);
        s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<ZoneSystem>();
        s_root.AddComponent<EnvMan>();
        s_root.AddComponent<Console>();
        s_root.AddComponent<Minimap>();
        if (!server)
        {
            ZNetPeer host = net.Connect(new ZSocketStandIn(), true);
            host.m_uid = 1000;
            host.m_playerName = "Server";
        }
        if (!dedicated)
        {
            Player me = MakePlayer(name, Vector3.zero, session);
            Player.m_localPlayer = me;
            if (server) net.m_players.Add(Info(name, platformId, me.m_nview.GetZDO().m_uid, Vector3.zero));
        }
        return net;
    }

    static Player MakePlayer(string name, Vector3 position, long owner)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        ZNetView view = go.AddComponent<ZNetView>();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        zdo.SetOwner(owner);
        view.SetZDO(zdo);
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        go.AddComponent<PlayerController>();
        return player;
    }

    static ZNet.PlayerInfo Info(string name, string platformId, ZDOID character, Vector3 position) => new ZNet.PlayerInfo
    {
        m_name = name,
        m_host = platformId,
        m_characterID = character,
        m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = new PlatformUserID(platformId), m_displayName = name },
        m_serverAssignedDisplayName = name,
        m_position = position,
        m_publicPosition = true,
    };

    /// <summary>A remote player joins a server over a socket that keeps what it is sent.</summary>
    public static ZNetPeer AddPeer(string name, string platformId, Vector3 position, ISocket socket = null)
    {
        ZNet net = ZNet.instance;
        ZNetPeer peer = net.Connect(socket ?? new ZSocketStandIn(), false);
        peer.m_uid = ++s_nextPeer;
        peer.m_playerName = name;
        peer.m_refPos = position;
        ZDO character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        character.SetOwner(peer.m_uid);
        peer.m_characterID = character.m_uid;
        net.m_players.Add(Info(name, platformId, character.m_uid, position));
        return peer;
    }

    /// <summary>On a client, the player list as the server reports it: one more player with this id.</summary>
    public static void ListPlayer(string name, string platformId, long peerUid) =>
        ZNet.instance.m_players.Add(Info(name, platformId, new ZDOID(peerUid, 1u), Vector3.zero));

    /// <summary>On a client, the server sends its admin list over the server peer.</summary>
    public static void ServerSendsAdminList(params string[] admins)
    {
        ZNetPeer server = ZNet.instance.GetServerPeer();
        ZPackage pkg = new ZPackage();
        pkg.Write("AdminList".GetStableHashCode());
        ZPackage list = new ZPackage();
        list.Write(admins.Length);
        foreach (string id in admins) list.Write(id);
        pkg.Write(list);
        pkg.SetPos(0);
        server.m_rpc.HandlePackage(pkg);
    }

    /// <summary>Leaves the world: every object of the scene is destroyed and the session ends.</summary>
    public static void Leave()
    {
        foreach (Player p in new List<Player>(Player.GetAllPlayers())) Object.Destroy(p.gameObject);
        if (s_root != null) Object.Destroy(s_root);
        s_root = null;
        ZDOMan.instance?.ShutDown();
        ZRoutedRpc.instance = null;
        ZNet.m_world = null;
    }
}

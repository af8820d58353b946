// Stand-in for what the game sets up when a world is entered: the session (hosted, dedicated or
// client), the scene's managers, the local player and remote peers joining. A run calls these in
// place of the game's start-up; each leaves the game's own classes in the state the game would.
// The world's prefabs (items, creatures, pieces and other objects) load when a run asks for them.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public static class StandIn
{
    static GameObject s_root;
    static long s_nextPeer = 2000;
    static GameObject s_prefabRoot;
    static Texture2D s_atlas;
    static readonly List<GameObject> s_prefabs = new List<GameObject>();
    static readonly string[] s_weathers = { "Clear", "Twilight_Clear", "Misty", "LightRain", "Rain", "ThunderStorm", "SnowStorm", "Ashrain" };

    /// <summary>The password a server is started with, and peers join with.</summary>
    public static string ServerPassword = string.Empty;

    /// <summary>Whether a dedicated server is listed publicly, which needs a valid password.</summary>
    public static bool Public;

    /// <summary>A hosted world: a server with a local player.</summary>
    public static ZNet Host(string name = "Host", string platformId = "Steam_76561190000000001", params string[] admins) =>
        Start(true, false, name, platformId, admins);

    /// <summary>A dedicated server: no local player. Null when the game refuses a public server's password.</summary>
    public static ZNet Dedicated(params string[] admins)
    {
        GameObject start = new GameObject("FejdStartup");
        bool valid = !Public || start.AddComponent<FejdStartup>().IsPublicPasswordValid(ServerPassword, null);
        Object.Destroy(start);
        return valid ? Start(true, true, null, null, admins) : null;
    }

    /// <summary>A client connected to a server over one peer; the admin list arrives later, if the server sends it.</summary>
    public static ZNet Client(string name = "Client", string platformId = "Steam_76561190000000002") =>
        Start(false, false, name, platformId, new string[0]);

    static ZNet Start(bool server, bool dedicated, string name, string platformId, string[] admins)
    {
        Leave();
        if (server) ZNet.SetServer(true, true, Public || !dedicated, "Highseat", ServerPassword);
        long session = server ? 1000 : 1500;
        new ZDOMan(session);
        new ZRoutedRpc(server).SetUID(session);
        if (platformId != null) UserInfo.SetLocalUser(name, new PlatformUserID(platformId));
        // A dedicated server runs without graphics.
        SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        s_root = new GameObject("_GameMain");
        ZNet net = s_root.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_isDedicated = dedicated;
        net.m_adminList.AddRange(admins);
        s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<MonoUpdaters>();
        s_root.AddComponent<ZoneSystem>();
        EnvMan env = s_root.AddComponent<EnvMan>();
        foreach (string weather in s_weathers) env.m_environments.Add(new EnvSetup { m_name = weather });
        s_root.AddComponent<Console>();
        s_root.AddComponent<Minimap>();
        s_root.AddComponent<Game>().m_playerProfile.m_playerName = name ?? string.Empty;
        s_root.AddComponent<Chat>();
        if (server && dedicated) ZSteamMatchmaking.instance.RegisterServer("Highseat", ZNet.HasPassword(), "1.0.0", Public, ZNet.m_world.m_name);
        else if (server) ZSteamMatchmaking.instance.CreateLobby(109775240000000001UL);
        if (!server)
        {
            ZNetPeer host = net.Connect(new ZSocketStandIn(), true);
            host.m_uid = 1000;
            host.m_playerName = "Server";
        }
        if (!dedicated)
        {
            // The game's camera, at the player.
            GameObject camera = new GameObject("GameCamera") { tag = "MainCamera" };
            camera.transform.SetParent(s_root.transform);
            camera.AddComponent<Camera>();
            Player me = MakePlayer(name, Vector3.zero, session);
            Player.m_localPlayer = me;
            net.m_characterID = me.m_nview.GetZDO().m_uid;
        }
        if (server) net.UpdatePlayerList();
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
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        go.AddComponent<PlayerController>();
        return player;
    }

    static ZNet.PlayerInfo Info(string name, string platformId, ZDOID character, Vector3 position) => new ZNet.PlayerInfo
    {
        m_name = name,
        m_characterID = character,
        m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = new PlatformUserID(platformId), m_displayName = name, m_serverAssignedDisplayName = name },
        m_position = position,
        m_publicPosition = true,
    };

    /// <summary>
    /// The world's prefabs load into its scene: items of each kind with icons, creatures, build
    /// pieces, other networked objects, the player, and an effect that is not networked. They are
    /// made once, under an inactive root so that none of them wakes, and their names translate
    /// through Localization (one item's name has no translation).
    /// </summary>
    public static void LoadPrefabs()
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
            s_atlas = new Texture2D(256, 256);
            Item("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Item("HelmetBronze", "Bronze helmet", ItemDrop.ItemData.ItemType.Helmet);
            Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool);
            Item("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo);
            Item("CookedMeat", "Cooked boar meat", ItemDrop.ItemData.ItemType.Consumable);
            Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            Item("TrophyBoar", "Boar trophy", ItemDrop.ItemData.ItemType.Trophy);
            Item("BoneFragments", null, ItemDrop.ItemData.ItemType.Material);
            Creature("Boar", "Boar");
            Creature("Greydwarf", "Greydwarf");
            Creature("Neck", "Neck");
            Build("wood_wall", "Wood wall").gameObject.AddComponent<WearNTear>();
            Build("piece_workbench", "Workbench");
            Prefab("Pinetree_01");
            Prefab("rock4_copper");
            Prefab("Player").AddComponent<Player>().m_name = "$player";
            Prefab("vfx_HitSparks", false);
        }
        ZNetScene.instance.m_prefabs.AddRange(s_prefabs);
    }

    static GameObject Prefab(string name, bool networked = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform);
        if (networked) go.AddComponent<ZNetView>();
        s_prefabs.Add(go);
        return go;
    }

    // "$token" for a name, and its words when it has a translation.
    static string Token(string kind, string prefab, string words)
    {
        string token = kind + "_" + prefab.ToLowerInvariant();
        if (words != null) Localization.instance.m_translations[token] = words;
        return "$" + token;
    }

    // Each icon is the next 64 by 64 cell of one atlas.
    static Sprite Icon()
    {
        int n = s_prefabs.Count;
        return Sprite.Create(s_atlas, new Rect(n % 4 * 64f, n / 4 % 4 * 64f, 64f, 64f), Vector2.zero);
    }

    static void Item(string name, string words, ItemDrop.ItemData.ItemType type)
    {
        Sprite icon = Icon();
        ItemDrop item = Prefab(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = Token("item", name, words), m_itemType = type, m_icons = new[] { icon } };
    }

    static void Creature(string name, string words) => Prefab(name).AddComponent<Character>().m_name = Token("enemy", name, words);

    static Piece Build(string name, string words)
    {
        Sprite icon = Icon();
        Piece piece = Prefab(name).AddComponent<Piece>();
        piece.m_name = Token("piece", name, words);
        piece.m_icon = icon;
        return piece;
    }

    /// <summary>
    /// A remote player connects to a server over a socket that keeps what it is sent and says who
    /// it is (a plain socket gives the platform id as the session's backend reads it: Steam the
    /// SteamID, crossplay the whole id); the peer is ready unless the server turned it away.
    /// </summary>
    public static ZNetPeer AddPeer(string name, string platformId, Vector3 position, ISocket socket = null, string password = null)
    {
        socket = socket ?? new ZSocketStandIn();
        if (socket.GetType() == typeof(ZSocketStandIn))
            ((ZSocketStandIn)socket).HostName = ZNet.m_onlineBackend == OnlineBackendType.Steamworks ? new PlatformUserID(platformId).m_userID : platformId;
        ZNetPeer peer = ZNet.instance.Connect(socket, false);
        ShowAs(peer, name);
        ZPackage info = new ZPackage();
        info.Write(++s_nextPeer);
        info.Write(name);
        info.Write(platformId);
        info.Write(position);
        info.Write(password ?? ServerPassword);
        Send(peer, "PeerInfo", info);
        return peer;
    }

    /// <summary>The peer's game tells the server the name its platform shows for it.</summary>
    public static void ShowAs(ZNetPeer peer, string displayName)
    {
        ZPackage data = new ZPackage();
        data.Write(1);
        data.Write("platformDisplayName");
        data.Write(displayName);
        Send(peer, "ServerSyncedPlayerData", data);
    }

    /// <summary>A call arriving over a peer's socket, as that peer's game sends it.</summary>
    public static void Send(ZNetPeer peer, string method, params object[] args)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        ZRpc.Serialize(args, ref pkg);
        pkg.SetPos(0);
        peer.m_rpc.HandlePackage(pkg);
    }

    /// <summary>A routed call arriving over a peer's socket, from that peer.</summary>
    public static void Route(ZNetPeer peer, long target, string method, params object[] args)
    {
        ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData
        {
            m_msgID = peer.m_uid + 1, m_senderPeerID = peer.m_uid, m_targetPeerID = target, m_targetZDO = ZDOID.None,
            m_methodHash = method.GetStableHashCode(),
        };
        ZRpc.Serialize(args, ref data.m_parameters);
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        Send(peer, "RoutedRPC", pkg);
    }

    /// <summary>On a client, the player list as the server reports it: one more player with this id.</summary>
    public static void ListPlayer(string name, string platformId, long peerUid) =>
        ZNet.instance.m_players.Add(Info(name, platformId, new ZDOID(peerUid, 1u), Vector3.zero));

    /// <summary>On a client, the server sends its admin list over the server peer.</summary>
    public static void ServerSendsAdminList(params string[] admins)
    {
        ZPackage list = new ZPackage();
        list.Write(admins.Length);
        foreach (string id in admins) list.Write(id);
        Send(ZNet.instance.GetServerPeer(), "AdminList", list);
    }

    /// <summary>Leaves the world: every object of the scene (each instance it shows) is destroyed and the session ends.</summary>
    public static void Leave()
    {
        foreach (Player p in new List<Player>(Player.GetAllPlayers())) Object.Destroy(p.gameObject);
        if (ZNetScene.instance != null)
            foreach (ZNetView view in new List<ZNetView>(ZNetScene.instance.m_instances.Values)) Object.Destroy(view.gameObject);
        if (s_root != null) Object.Destroy(s_root);
        s_root = null;
        ZDOMan.instance?.ShutDown();
        ZRoutedRpc.instance = null;
        ZNet.m_world = null;
    }
}

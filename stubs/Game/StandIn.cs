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
        EnvMan env = s_root.AddComponent<EnvMan>();
        foreach (string weather in s_weathers) env.m_environments.Add(new EnvSetup { m_name = weather });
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
        go.AddComponent<Skills>();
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

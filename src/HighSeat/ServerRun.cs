using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// The server run: what a server does with the objects and zones around its players. It is active
// on a server with a loaded world, and knows the kinds of objects it deals with by their prefab.
internal static class ServerRun
{
    [System.Flags]
    private enum Kind : byte
    {
        None = 0,
        Creature = 1,
        Spawner = 2,
        Altar = 4
    }

    /// <summary>
    /// Decided once per prefab and world; a new scene means a new world and starts over.
    /// </summary>
    private static readonly Dictionary<int, Kind> Kinds = [];
    private static ZNetScene _scene;

    // A server whose session, objects, zones and scene are all up.
    public static bool Active
    {
        get
        {
            ZNet net = ZNet.instance;
            return net != null && net.IsServer() && ZDOMan.instance != null && ZoneSystem.instance != null
                && ZNetScene.instance != null;
        }
    }

    // The objects the run deals with: creatures, spawners and altars.
    public static bool Is(ZDO zdo) => Of(zdo.GetPrefab()) != Kind.None;

    public static bool IsCreature(ZDO zdo) => (Of(zdo.GetPrefab()) & Kind.Creature) != 0;

    public static bool IsAltar(ZDO zdo) => (Of(zdo.GetPrefab()) & Kind.Altar) != 0;

    // Whatever makes creatures: the wild spawns of a zone, spawn points, nests and altars.
    public static bool IsSpawner(GameObject go) =>
        go.GetComponent<SpawnSystem>() != null || go.GetComponent<CreatureSpawner>() != null
        || go.GetComponent<SpawnArea>() != null || go.GetComponent<OfferingBowl>() != null;

    private static Kind Of(int prefab)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != _scene) { _scene = scene; Kinds.Clear(); }
        if (!Kinds.TryGetValue(prefab, out Kind kind))
        {
            kind = Decide(scene != null ? scene.GetPrefab(prefab) : null);
            Kinds[prefab] = kind;
        }
        return kind;
    }

    // An unknown prefab is none of these.
    private static Kind Decide(GameObject go)
    {
        if (go == null) return Kind.None;
        Kind kind = Kind.None;
        if (go.GetComponent<BaseAI>() != null) kind |= Kind.Creature;
        if (IsSpawner(go)) kind |= Kind.Spawner;
        if (go.GetComponent<OfferingBowl>() != null) kind |= Kind.Altar;
        return kind;
    }
}

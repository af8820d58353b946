using System.Collections.Generic;
using HarmonyLib;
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

    // A part of the run that failed hands that scene back to the game's own code.
    private static void Fail(string part, System.Exception e) =>
        Log.LogWarning($"the server run's {part} failed, so the game's own runs for the rest of this session: {e}");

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

    /// <summary>
    /// The game's create and destroy pass on the server: around the host's own player the game's
    /// way; around each ready peer, in near sectors held full everything, elsewhere only what the
    /// host keeps and the far objects, and the distant objects further out. The objects are made
    /// at a pace and the instances no longer wanted removed a share a pass.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    private static class ObjectPass
    {
        // How often a new removal queue is planned; between plans each pass marks its stayers.
        private const float PlanSeconds = 1f;

        private static readonly List<ZDO> Near = [];
        private static readonly List<ZDO> Distant = [];
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = [];
        private static readonly HashSet<ZoneSystem.SectorIndex> DistantSeen = [];
        private static ZNetScene _failedIn;
        private static float _planned = float.NegativeInfinity;

        private static bool Prefix(ZNetScene __instance)
        {
            if (!Active || __instance == _failedIn) return true;
            try
            {
                Pass(__instance);
                return false;
            }
            catch (System.Exception e)
            {
                _failedIn = __instance;
                Fail("object pass", e);
                return true;
            }
            finally
            {
                Near.Clear();
                Distant.Clear();
            }
        }

        private static void Pass(ZNetScene scene)
        {
            ZNet net = ZNet.instance;
            ZDOMan man = ZDOMan.instance;
            SimulationDistance sim = ZoneSystem.instance.m_simulationDistance;
            float now = Time.time;
            Visited.Clear();
            DistantSeen.Clear();
            // A dedicated server has no player of its own to look around.
            if (!net.IsDedicated())
                man.FindSectorObjects(ZoneSystem.GetZone(net.GetReferencePosition()), sim, Near, Distant, Visited);
            FullSectors.NewTick();
            AreaShape shape = AreaShape.For(sim);
            // Every peer's near sectors come before any distant one, so a sector near one player
            // and distant to another is taken as near.
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady()) Around(man, shape, ZoneSystem.GetZone(peer.GetRefPos()), AreaShape.Near, now);
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady()) Around(man, shape, ZoneSystem.GetZone(peer.GetRefPos()), AreaShape.Distant, now);
            // The still objects of kept places join the near ones, in sectors not taken yet.
            KeptPlaces.AddStill(Near, Visited);

            CreatePace.Create(scene, Near, Distant);
            if (now - _planned >= PlanSeconds)
            {
                _planned = now;
                PacedRemove.Plan(scene, Near, Distant);
            }
            else
            {
                PacedRemove.Keep(Near, Distant);
            }
            PacedRemove.Step(scene);
        }

        private static void Around(ZDOMan man, AreaShape shape, Vector2s centre, byte level, float now)
        {
            for (int dy = -shape.Radius; dy <= shape.Radius; dy++)
                for (int dx = -shape.Radius; dx <= shape.Radius; dx++)
                {
                    if (shape.At(dx, dy) != level) continue;
                    var zone = new Vector2s(centre.x + dx, centre.y + dy);
                    ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(zone);
                    // A sector already taken in this pass, whole or lone, is passed over.
                    if (index.Sector == 0 || Visited.Contains(index) || LoneSectors.LoadedLone(index.Sector, now)) continue;
                    if (level == AreaShape.Distant)
                    {
                        if (DistantSeen.Add(index)) man.FindDistantObjects(zone, Distant, Visited);
                    }
                    else if (FullSectors.IsFull(index.Sector, now))
                    {
                        man.FindObjects(zone, Near, Visited);
                    }
                    else
                    {
                        LoneSectors.AddNear(index.Sector, Near, now);
                        LoneSectors.AddFar(index.Sector, Distant, now);
                    }
                }
        }
    }

    // The game's zone upkeep on the server: before the zones age, the ground under the players and
    // of kept places is kept loaded.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.UpdateTTL))]
    private static class ZoneUpkeep
    {
        private static ZoneSystem _failedIn;

        private static void Prefix(ZoneSystem __instance)
        {
            if (!Active || __instance == _failedIn) return;
            try
            {
                PlayerGround.Keep(__instance);
                KeptPlaces.KeepGround(__instance);
            }
            catch (System.Exception e)
            {
                _failedIn = __instance;
                Fail("zone upkeep", e);
            }
        }
    }
}

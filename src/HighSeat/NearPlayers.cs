using System.Collections.Generic;
using UnityEngine;
using static ZDO;

namespace HighSeat;

// The players present as of one settlement pass: the host's own player when
// not dedicated, and every ready peer, indexed by the zones around each.
internal static class NearPlayers
{
    private static readonly List<long> Uids = [];
    private static readonly List<Vector2s> Zones = [];
    /// <summary>
    /// The key is every zone within reach of a player's zone. The value is that player's position
    /// in Uids and Zones.
    /// </summary>
    private static readonly Dictionary<Vector2s, List<int>> ByZone = [];  // every zone a player counts in
    private static readonly Stack<List<int>> Spare = [];                  // their lists, reused

    public static int Count => Uids.Count;
    public static long UidOf(int index) => Uids[index];
    public static Vector2s ZoneOf(int index) => Zones[index];

    /// <summary>
    /// Players are indexed out to 2 zones when NearSimulationDistance exceeds 1, and to 1 zone
    /// otherwise.
    /// </summary>
    public static int Reach(SimulationDistance sim) =>
        sim.NearSimulationDistance > 1 ? 2 : 1;

    public static void Build()
    {
        // The per-zone lists go back to Spare for reuse by Add.
        Clear();
        int reach = Reach(ZNet.instance.GetSyncedSimulationDistance());

        if (!ZNet.instance.IsDedicated())
            Add(ZDOMan.GetSessionID(), ZNet.instance.GetReferencePosition(), reach);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady()) Add(peer.m_uid, peer.GetRefPos(), reach);
    }

    // How many of the recorded players have the point in their active area,
    // and the last of them.
    public static int CountAt(Vector3 point, out long single)
    {
        single = 0;
        // A point whose zone is in nobody's reach counts 0 without further checks.
        if (!ByZone.TryGetValue(ZoneSystem.GetZone(point), out var near)) return 0;

        int count = 0;
        foreach (int index in near)
            if (ZNetScene.InActiveArea(point, Zones[index]))
            {
                count++;
                // single is meaningful only when the count is 1. With more, it is just the last
                // player counted.
                single = Uids[index];
            }
        return count;
    }

    // The same count, asked of the players' current positions.
    public static int CountLive(Vector3 point, out long single)
    {
        single = 0;
        int near = 0;
        // This reads current positions rather than the snapshot from Build, so it also works
        // between passes, as in FreshSpawns.
        if (!ZNet.instance.IsDedicated() && ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition()))
        {
            near++;
            single = ZDOMan.GetSessionID();
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && ZNetScene.InActiveArea(point, peer.GetRefPos()))
            {
                near++;
                single = peer.m_uid;
            }
        return near;
    }

    private static void Add(long uid, Vector3 position, int reach)
    {
        // The new player's position in Uids, recorded before the Add.
        int index = Uids.Count;
        Vector2s zone = ZoneSystem.GetZone(position);
        Uids.Add(uid);
        Zones.Add(zone);

        // With a reach of 2, each player is listed in 5 × 5 = 25 zones.
        for (int dy = -reach; dy <= reach; dy++)
            for (int dx = -reach; dx <= reach; dx++)
            {
                Vector2s at = new(zone.x + dx, zone.y + dy);
                if (!ByZone.TryGetValue(at, out var list))
                {
                    list = Spare.Count > 0 ? Spare.Pop() : [];
                    ByZone[at] = list;
                }
                list.Add(index);
            }
    }

    private static void Clear()
    {
        foreach (List<int> list in ByZone.Values) { list.Clear(); Spare.Push(list); }
        ByZone.Clear();
        Uids.Clear();
        Zones.Clear();
    }
}

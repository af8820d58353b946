// Stand-in for the game's ZDO sending: the ZDOs of each sector, the connected peers with the
// revisions each holds, and the per-frame send that gives each peer, twenty times a second, the
// ZDOs of its area it does not hold yet, nearest first, in a "ZDOData" package: the ids to drop,
// then each record (id, owner revision, data revision, owner, position, data block), then an empty id.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    const float c_SendInterval = 0.05f;
    const int c_SendBytes = 10240;
    const int c_MinSendBytes = 2048;

    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_SectorCount];
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public int m_zdosSent;
    readonly HashSet<uint> m_dirtySectors = new HashSet<uint>();
    float m_sendTimer;
    readonly List<ZDO> m_tempToSync = new List<ZDO>();
    readonly List<ZDO> m_tempDistant = new List<ZDO>();
    readonly List<ZDO> m_tempForced = new List<ZDO>();
    readonly HashSet<ZoneSystem.SectorIndex> m_tempVisited = new HashSet<ZoneSystem.SectorIndex>();
    readonly ZPackage m_tempData = new ZPackage();

    /// <summary>A connected peer, with the revisions of each ZDO it was sent.</summary>
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
                m_syncTime = syncTime;
            }
        }

        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        /// <summary>Sent in the next package even if held.</summary>
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        /// <summary>Held ZDOs that left the peer's area: the next package tells it to drop them.</summary>
        public readonly HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();
        // Where the last send looked from, whether it sent all it found, and how many ZDOs the
        // peer held after it.
        internal Vector2s m_sentZone;
        internal bool m_sentAll;
        internal int m_sentHeld;

        public bool ShouldSend(ZDO zdo) => !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info)
            || zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;

        public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = FindPeer(netPeer.m_rpc);
        if (peer != null) m_peers.Remove(peer);
    }

    public ZDOPeer FindPeer(ZRpc rpc) => m_peers.Find(p => p.m_peer.m_rpc == rpc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        List<ZDO> list = m_objectsBySector[sectorIndex.Sector];
        if (list == null) m_objectsBySector[sectorIndex.Sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex) => m_objectsBySector[sectorIndex.Sector]?.Remove(zdo);

    /// <summary>A ZDO changed: its sector holds something new to send.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDirtySector(ZDO zdo) => m_dirtySectors.Add(zdo.GetSectorIndex().Sector);

    /// <summary>A ZDO moved to another sector: each peer holding it that no longer has it in its area is told to drop it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ZDOSectorInvalidated(ZDO zdo)
    {
        foreach (ZDOPeer peer in m_peers)
        {
            Vector2s zone = ZoneSystem.GetZone(peer.m_peer.GetRefPos());
            if (!InArea(peer.m_peer.m_simulationDistance, zone, zdo.GetSector(), zdo.Distant) && peer.m_zdos.Remove(zdo.m_uid))
                peer.m_invalidSector.Add(zdo.m_uid);
        }
    }

    /// <summary>The ZDOs of one zone, unless its sector was visited already; the sector is then visited.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(sector);
        if (index.Sector == 0u || !visited.Add(index)) return;
        List<ZDO> list = m_objectsBySector[index.Sector];
        if (list != null) objects.AddRange(list);
    }

    /// <summary>The distant ZDOs of one zone, unless its sector was visited already.</summary>
    public void FindDistantObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(sector);
        if (index.Sector == 0u || visited.Contains(index)) return;
        List<ZDO> list = m_objectsBySector[index.Sector];
        if (list == null) return;
        foreach (ZDO zdo in list)
            if (zdo.Distant) objects.Add(zdo);
    }

    /// <summary>The ZDOs of the area around a zone: all of those in near zones, the distant ones further out.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance sim, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects,
        HashSet<ZoneSystem.SectorIndex> visited)
    {
        int total = Math.Max(sim.NearSimulationDistance, sim.TotalSimulationDistance);
        for (int dy = -total; dy <= total; dy++)
            for (int dx = -total; dx <= total; dx++)
            {
                Vector2s zone = new Vector2s(sector.x + dx, sector.y + dy);
                if (InArea(sim, sector, zone, false)) FindObjects(zone, sectorObjects, visited);
                else if (InArea(sim, sector, zone, true)) FindDistantObjects(zone, distantSectorObjects, visited);
            }
    }

    // Near zones reach every ZDO, the rest of the total distance distant ZDOs only. A classic area
    // is square; any other is round.
    static bool InArea(SimulationDistance sim, Vector2s centre, Vector2s zone, bool distant)
    {
        int reach = distant ? Math.Max(sim.NearSimulationDistance, sim.TotalSimulationDistance) : sim.NearSimulationDistance;
        int dist = Math.Max(Math.Abs(zone.x - centre.x), Math.Abs(zone.y - centre.y));
        return dist == 0 || dist <= reach && (sim.IsClassic || ZoneSystem.instance.ZonesWithinRadius(centre, zone, reach, distant));
    }

    /// <summary>The forced ZDOs that still exist go to the front of the list; ids of ZDOs gone are forgotten.</summary>
    public void AddForceSendZdos(ZDOPeer peer, List<ZDO> syncList)
    {
        if (peer.m_forceSend.Count == 0) return;
        peer.m_forceSend.RemoveWhere(id => GetZDO(id) == null);
        m_tempForced.Clear();
        foreach (ZDOID id in peer.m_forceSend) m_tempForced.Add(GetZDO(id));
        syncList.InsertRange(0, m_tempForced);
    }

    /// <summary>The ZDOs' per-frame work: a server hands out its objects, then each peer is sent its own.</summary>
    public void Update(float dt)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) ReleaseZDOS(dt);
        SendZDOToPeers(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < c_SendInterval) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer);
        m_dirtySectors.Clear();
    }

    void SendZDOs(ZDOPeer peer)
    {
        int room = c_SendBytes - peer.m_peer.m_socket.GetSendQueueSize();
        if (room < c_MinSendBytes)
        {
            peer.m_sentAll = false;
            return;
        }
        Vector3 refPos = peer.m_peer.GetRefPos();
        Vector2s zone = ZoneSystem.GetZone(refPos);
        m_tempToSync.Clear();
        // Nothing changed in the area, the peer stayed in its zone, still holds all it held and
        // the last package held all that was found: there is nothing new to look for.
        if (!peer.m_sentAll || zone != peer.m_sentZone || peer.m_zdos.Count != peer.m_sentHeld ||
            AreaChanged(peer.m_peer.m_simulationDistance, zone))
            CreateSyncList(peer, zone, refPos);
        AddForceSendZdos(peer, m_tempToSync);
        peer.m_sentZone = zone;
        peer.m_sentAll = true;
        peer.m_sentHeld = peer.m_zdos.Count;
        if (m_tempToSync.Count == 0 && peer.m_invalidSector.Count == 0) return;

        ZPackage pkg = new ZPackage();
        pkg.Write(peer.m_invalidSector.Count);
        foreach (ZDOID id in peer.m_invalidSector) pkg.Write(id);
        float time = Time.time;
        foreach (ZDO zdo in m_tempToSync)
        {
            if (pkg.Size() > room)
            {
                peer.m_sentAll = false;
                break;
            }
            // A forced ZDO goes even if held; one listed twice goes once.
            if (!peer.m_forceSend.Remove(zdo.m_uid) && !peer.ShouldSend(zdo)) continue;
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            m_tempData.Clear();
            zdo.Serialize(m_tempData);
            pkg.Write(m_tempData);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, time);
            m_zdosSent++;
        }
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        peer.m_invalidSector.Clear();
        peer.m_sentHeld = peer.m_zdos.Count;
    }

    bool AreaChanged(SimulationDistance sim, Vector2s zone)
    {
        foreach (uint sector in m_dirtySectors)
            if (InArea(sim, zone, ZoneSystem.IndexToSector(sector), true)) return true;
        return false;
    }

    // What the peer does not hold yet, nearest first.
    void CreateSyncList(ZDOPeer peer, Vector2s zone, Vector3 refPos)
    {
        m_tempDistant.Clear();
        m_tempVisited.Clear();
        FindSectorObjects(zone, peer.m_peer.m_simulationDistance, m_tempToSync, m_tempDistant, m_tempVisited);
        m_tempToSync.AddRange(m_tempDistant);
        m_tempToSync.RemoveAll(zdo => !peer.ShouldSend(zdo));
        m_tempToSync.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
    }
}

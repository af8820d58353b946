// Stand-in for the game's hand-out of objects (ZDOMan): every two seconds a server releases the
// objects near itself and near each peer: an object that player owns outside its near area goes
// back to nobody, and one in its near area that nobody near owns becomes that player's. Also a ZDO
// sent at once to one peer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    const float c_ReleaseInterval = 2f;
    float m_releaseZDOTimer;
    readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    readonly List<ZDO> m_tempNearDistant = new List<ZDO>();
    readonly HashSet<ZoneSystem.SectorIndex> m_tempNearVisited = new HashSet<ZoneSystem.SectorIndex>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < c_ReleaseInterval) return;
        m_releaseZDOTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        foreach (ZDOPeer peer in m_peers) ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        FindNearObjects(zone, m_tempNearObjects);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            bool inArea = ZNetScene.InActiveArea(zdo.GetPosition(), zone);
            if (zdo.GetOwner() == uid)
            {
                if (!inArea) zdo.SetOwner(0L);
            }
            else if (inArea && (!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner()))) zdo.SetOwner(uid);
        }
    }

    /// <summary>The objects of the near area around a zone and one ring more.</summary>
    void FindNearObjects(Vector2s zone, List<ZDO> objects)
    {
        objects.Clear();
        m_tempNearDistant.Clear();
        m_tempNearVisited.Clear();
        int reach = ZoneSystem.instance.m_simulationDistance.NearSimulationDistance + 1;
        FindSectorObjects(zone, new SimulationDistance(reach, reach, true), objects, m_tempNearDistant, m_tempNearVisited);
    }

    /// <summary>Whether a point lies in the near area of the player with this id (the server's own, or a peer's).</summary>
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == s_sessionID) return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == peerID) peer.ForceSendZDO(id);
    }
}
